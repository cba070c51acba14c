using System;
using System.Collections.Generic;

namespace Selbeto.Communication.Api.MessageBodies
{
    public partial class CreateTheme_SYNREQ_DS
    {
        // Every id in this body is a new local id that the server pairs with a global urn, so
        // there is nothing to swap and fixing always succeeds.
        public IEnumerable<Guid> GetEntitiesMissingGlobalUrns()
        {
            return new List<Guid>();
        }

        public bool FixEntitiesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            return true;
        }

        public IEnumerable<Guid> GetThemesMissingGlobalUrns()
        {
            return new List<Guid>();
        }

        public bool FixThemesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            return true;
        }
    }
}
