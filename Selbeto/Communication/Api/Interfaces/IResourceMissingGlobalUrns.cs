/*
 * Same contract as for entities, applied to resources: list GUIDs lacking global URNs, then take a
 * local and global URN map.
 */
using System;
using System.Collections.Generic;

namespace Selbeto.Communication.Api.Interfaces {
    public interface IResourceMissingGlobalUrns {
        IEnumerable<Guid> GetResourcesMissingGlobalUrns();

        bool FixResourcesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns);
    }
}
