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
    [System.SerializableAttribute()]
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
        /// Returns true only when both entity and hostContainer were rewritten. A map value of
        /// Guid.Empty means "not yet issued".
        /// </summary>
        public bool FixEntitiesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            if (!localAndGlobalUrns.ContainsKey(entity) && !localAndGlobalUrns.ContainsKey(hostContainer))
                //nothing to do
                return false;

            // If entity is replaced and hostContainer then maps to Empty, entity stays rewritten
            // while the method returns false.
            if (localAndGlobalUrns[entity] != Guid.Empty)
                entity = localAndGlobalUrns[entity];
            //otherwise the entity has not been created in the DB yet, and it will be stamped with a globalUrn at its creation
            else
                return false;

            if (localAndGlobalUrns[hostContainer] != Guid.Empty)
                hostContainer = localAndGlobalUrns[hostContainer];
            else
                return false;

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
