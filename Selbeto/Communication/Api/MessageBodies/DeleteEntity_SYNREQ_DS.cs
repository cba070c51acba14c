using System;
using System.Collections.Generic;

using Newtonsoft.Json;

using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Api.Interfaces;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{

    
    /// <summary>
    /// Sync request. Its entity and hostContainer can be swapped from local identifiers to global
    /// urns once the server has issued them.
    /// </summary>
    [Serializable]
    public class DeleteEntity_SYNREQ_DS : DeleteEntity_LOCRES_DA, IEntitiesMissingGlobalUrns, IThemesMissingGlobalUrns
    {
        [JsonProperty(Required = Required.Always)]
        public new Situation_SYNREQ_DS situation;
        
        /// <summary>
        /// Keeps the local identifier after entity has been replaced by its global urn.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid entityLocalUrn;

        public IEnumerable<Guid> GetEntitiesMissingGlobalUrns()
        {
            // Both identifiers are reported as possibly local. The caller decides which ones are
            // in the map.
            return new List<Guid> {entity, hostContainer};
        }

        /// <summary>
        /// Rewrites entity and hostContainer where the map holds them; one that is not in the map
        /// is left as it is. A map value of Guid.Empty means "not yet issued": then nothing is
        /// rewritten and false is returned.
        /// </summary>
        public bool FixEntitiesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            if (!localAndGlobalUrns.ContainsKey(entity) && !localAndGlobalUrns.ContainsKey(hostContainer))
                //nothing to do
                return false;

            Guid entityGlobalUrn, hostContainerGlobalUrn;
            bool hasEntity = localAndGlobalUrns.TryGetValue(entity, out entityGlobalUrn);
            bool hasHostContainer = localAndGlobalUrns.TryGetValue(hostContainer, out hostContainerGlobalUrn);
            //otherwise the entity has not been created in the DB yet, and it will be stamped with a globalUrn at its creation
            if ((hasEntity && entityGlobalUrn == Guid.Empty) || (hasHostContainer && hostContainerGlobalUrn == Guid.Empty))
                return false;

            if (hasEntity)
                entity = entityGlobalUrn;
            if (hasHostContainer)
                hostContainer = hostContainerGlobalUrn;

            return true;
        }

        public IEnumerable<Guid> GetThemesMissingGlobalUrns()
        {
            // Only the theme in the situation can refer to a locally made theme.
            return new List<Guid> {situation.inTheme};
        }

        /// <summary>
        /// Returns true even when the mapped value is Guid.Empty and inTheme is left unchanged.
        /// </summary>
        public bool FixThemesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            if (!localAndGlobalUrns.ContainsKey(situation.inTheme))
                //nothing to do
                return false;

            if (localAndGlobalUrns[situation.inTheme] != Guid.Empty)
                situation.inTheme = localAndGlobalUrns[situation.inTheme];
            //otherwise the theme has not been created in the DB yet, and the situation.inTheme will be stamped with a globalUrn at its creation

            return true;
        }
    }
}
