using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Api.Interfaces;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    /// <summary>
    /// Sync request. The entity keys and owner-theme values of entitiesNewOwners, and the situation
    /// theme, can be swapped for global urns.
    /// </summary>
    [System.SerializableAttribute()]
    public class DeleteTheme_SYNREQ_DS : DeleteTheme_LOCRES_DA, IEntitiesMissingGlobalUrns, IThemesMissingGlobalUrns
    {
        [JsonProperty(Required = Required.Always)]
        public new Situation_SYNREQ_DS situation;

        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid themeLocalUrn;

        /// <summary>
        /// Throws if entitiesNewOwners is null, because the property is optional in JSON.
        /// </summary>
        public IEnumerable<Guid> GetEntitiesMissingGlobalUrns()
        {
            return entitiesNewOwners.Keys.ToList();
        }

        public bool FixEntitiesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            // The method returns early only when no key of entitiesNewOwners appears in the map.
            if (localAndGlobalUrns.Keys.Intersect(entitiesNewOwners.Keys).ToList().Count == 0)
                //nothing to do
                return false;

            // we process the entries globalUrns which must be fixed
            foreach (var pair in entitiesNewOwners.ToList())
            {
                if (localAndGlobalUrns[pair.Key] != Guid.Empty)
                {
                    // The global key is added before the local key is removed. Add throws if that
                    // global key is already present.
                    entitiesNewOwners.Add(localAndGlobalUrns[pair.Key], pair.Value);
                    entitiesNewOwners.Remove(pair.Key);
                }
                else
                    return false;
            }

            return true;
        }

        public IEnumerable<Guid> GetThemesMissingGlobalUrns()
        {
            // The owner themes and the situation theme may all still be local. Duplicates are not
            // removed.
            var res = entitiesNewOwners.Values.ToList();
            res.Add(situation.inTheme);
            return res;
        }

        public bool FixThemesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            // The method continues if either the situation theme or any owner value appears in the
            // map.
            if (!localAndGlobalUrns.ContainsKey(situation.inTheme) &&
                localAndGlobalUrns.Keys.Intersect(entitiesNewOwners.Values).ToList().Count == 0)
                //nothing to do
                return false;

            if (localAndGlobalUrns[situation.inTheme] != Guid.Empty)
                situation.inTheme = localAndGlobalUrns[situation.inTheme];
            //otherwise the theme has not been created in the DB yet, and the situation.inTheme will be stamped with a globalUrn at its creation

            foreach (var pair in entitiesNewOwners.ToList())
            {
                //we leave the keys as they are
                if (localAndGlobalUrns[pair.Value] != Guid.Empty)
                {
                    // Only the values are rewritten. The keys are handled by
                    // FixEntitiesMissingGlobalUrns.
                    entitiesNewOwners[pair.Key] = localAndGlobalUrns[pair.Value];
                }
                else
                    return false;
            }

            return true;
        }
    }
}
