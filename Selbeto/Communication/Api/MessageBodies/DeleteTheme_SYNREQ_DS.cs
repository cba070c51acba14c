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
    [Serializable]
    public class DeleteTheme_SYNREQ_DS : DeleteTheme_LOCRES_DA, IEntitiesMissingGlobalUrns, IThemesMissingGlobalUrns
    {
        [JsonProperty(Required = Required.Always)]
        public new Situation_SYNREQ_DS situation;

        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid themeLocalUrn;

        /// <summary>
        /// entitiesNewOwners is optional in JSON; without it no entity is listed.
        /// </summary>
        public IEnumerable<Guid> GetEntitiesMissingGlobalUrns()
        {
            return entitiesNewOwners == null ? new List<Guid>() : entitiesNewOwners.Keys.ToList();
        }

        public bool FixEntitiesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            // The method returns early only when no key of entitiesNewOwners appears in the map.
            if (entitiesNewOwners == null || localAndGlobalUrns.Keys.Intersect(entitiesNewOwners.Keys).ToList().Count == 0)
                //nothing to do
                return false;

            // Nothing is swapped while an entity in the map has no global urn yet.
            if (entitiesNewOwners.Keys.Any(key => localAndGlobalUrns.ContainsKey(key) && localAndGlobalUrns[key] == Guid.Empty))
                return false;

            // we process the entries globalUrns which must be fixed; an entity that is not in the
            // map is left as it is
            foreach (var pair in entitiesNewOwners.ToList())
            {
                if (!localAndGlobalUrns.ContainsKey(pair.Key))
                    continue;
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
            var res = entitiesNewOwners == null ? new List<Guid>() : entitiesNewOwners.Values.ToList();
            res.Add(situation.inTheme);
            return res;
        }

        public bool FixThemesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            // The method continues if either the situation theme or any owner value appears in the
            // map.
            var owners = entitiesNewOwners ?? new Dictionary<Guid, Guid>();
            if (!localAndGlobalUrns.ContainsKey(situation.inTheme) &&
                localAndGlobalUrns.Keys.Intersect(owners.Values).ToList().Count == 0)
                //nothing to do
                return false;

            // Nothing is swapped while an owner theme in the map has no global urn yet.
            if (owners.Values.Any(value => localAndGlobalUrns.ContainsKey(value) && localAndGlobalUrns[value] == Guid.Empty))
                return false;

            if (localAndGlobalUrns.ContainsKey(situation.inTheme) && localAndGlobalUrns[situation.inTheme] != Guid.Empty)
                situation.inTheme = localAndGlobalUrns[situation.inTheme];
            //otherwise the theme has not been created in the DB yet, and the situation.inTheme will be stamped with a globalUrn at its creation

            foreach (var pair in owners.ToList())
            {
                //we leave the keys as they are, and an owner theme that is not in the map too
                if (!localAndGlobalUrns.ContainsKey(pair.Value))
                    continue;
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
