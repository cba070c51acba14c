/*
 * Contract for entities lacking global URNs: one method lists their GUIDs, the other takes a map
 * pairing local and global URNs and returns a bool.
 */
using System;
using System.Collections.Generic;

namespace Selbeto.Communication.Api.Interfaces {
    public interface IEntitiesMissingGlobalUrns {
        IEnumerable<Guid> GetEntitiesMissingGlobalUrns();

        bool FixEntitiesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns);
    }
}
