/*
 * Same list-then-map contract as for entities, applied to themes instead.
 */
using System;
using System.Collections.Generic;

namespace Selbeto.Communication.Api.Interfaces {
    public interface IThemesMissingGlobalUrns {
        IEnumerable<Guid> GetThemesMissingGlobalUrns();

        bool FixThemesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns);
    }
}
