/*
 * Classify_SYNREQ_DS body whose entries may still hold local identifiers; it lists those
 * identifiers and then rewrites them from a map the caller supplies. Three Get/Fix pairs cover
 * entity identifiers (association selbeto), theme identifiers (association inTheme) and resource
 * identifiers (entry globalUrn). Each Get collects distinct Guids from add and then from remove,
 * and the matching Fix replaces Guids that map to a non-empty value. Each Fix returns false when a
 * needed Guid is not a key of the map, so the map is expected to hold a key for each Guid its Get
 * returned. add, remove and each entry's associations must be non-null, because the walks
 * enumerate them directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Api.Interfaces;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class Classify_SYNREQ_DS : BaseClassifySerialization, IEntitiesMissingGlobalUrns, IThemesMissingGlobalUrns, IResourceMissingGlobalUrns
    {
        public Situation_Classify_SYNREQ_DS situation;
        public List<AddResource> add;
        public List<RemoveResource> remove;

        /// <summary>
        /// Collects each distinct selbeto identifier found in the associations of both lists, in
        /// first-seen order; the Where reads the list as it grows, so duplicates are dropped.
        /// </summary>
        public IEnumerable<Guid> GetEntitiesMissingGlobalUrns()
        {
            var missing = new List<Guid>();
            foreach (var association in add.SelectMany(addResource => addResource.associations.Where(association => !missing.Contains(association.selbeto))))
            {
                missing.Add(association.selbeto);
            }

            foreach (var association in remove.SelectMany(removeResource => removeResource.associations.Where(association => !missing.Contains(association.selbeto))))
            {
                missing.Add(association.selbeto);
            }
            return missing;
        }

        /// <summary>
        /// Rewrites each association's selbeto through the map, add entries first. A key absent
        /// from the map stops the walk with false, leaving earlier associations already rewritten;
        /// a key mapped to Guid.Empty is left as it is. Example: with {A→G, B→Guid.Empty}, selbeto
        /// A becomes G, B stays B and the result is true; a third value C would return false.
        /// </summary>
        public bool FixEntitiesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            foreach (var association in add.SelectMany(addResource => addResource.associations))
            {
                if (!localAndGlobalUrns.ContainsKey(association.selbeto))
                    return false;
                if (localAndGlobalUrns[association.selbeto] != Guid.Empty)
                    association.selbeto = localAndGlobalUrns[association.selbeto];
            }

            foreach (var association in remove.SelectMany(removeResource => removeResource.associations))
            {
                if (!localAndGlobalUrns.ContainsKey(association.selbeto))
                    return false;
                if (localAndGlobalUrns[association.selbeto] != Guid.Empty)
                    association.selbeto = localAndGlobalUrns[association.selbeto];
            }

            return true;
        }

        /// <summary>
        /// Same walk as the entity version, keyed on inTheme instead of selbeto.
        /// </summary>
        public IEnumerable<Guid> GetThemesMissingGlobalUrns()
        {
            var missing = new List<Guid>();
            foreach (var association in add.SelectMany(addResource => addResource.associations.Where(association => !missing.Contains(association.inTheme))))
            {
                missing.Add(association.inTheme);
            }

            foreach (var association in remove.SelectMany(removeResource => removeResource.associations.Where(association => !missing.Contains(association.inTheme))))
            {
                missing.Add(association.inTheme);
            }
            return missing;
        }

        /// <summary>
        /// Same rules as FixEntitiesMissingGlobalUrns, applied to inTheme instead of selbeto.
        /// </summary>
        public bool FixThemesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            foreach (var association in add.SelectMany(addResource => addResource.associations))
            {
                if (!localAndGlobalUrns.ContainsKey(association.inTheme))
                    return false;
                if (localAndGlobalUrns[association.inTheme] != Guid.Empty)
                    association.inTheme = localAndGlobalUrns[association.inTheme];
            }

            foreach (var association in remove.SelectMany(removeResource => removeResource.associations))
            {
                if (!localAndGlobalUrns.ContainsKey(association.inTheme))
                    return false;
                if (localAndGlobalUrns[association.inTheme] != Guid.Empty)
                    association.inTheme = localAndGlobalUrns[association.inTheme];
            }
            return true;
        }

        /// <summary>
        /// True only when base.IsSendable() holds and at least one add entry has both localUrn and
        /// globalUrn equal to Guid.Empty; an empty add list gives false. The loop does not stop at
        /// the first match, so every entry is visited.
        /// </summary>
        public bool IsSendable()
        {
            var isContentItemAlreadyThere = false;
            foreach (var addResource in add)
            {
                if (addResource.localUrn == Guid.Empty && addResource.globalUrn == Guid.Empty)
                    isContentItemAlreadyThere = true;
            }

            return base.IsSendable() && isContentItemAlreadyThere;
        }

        /// <summary>
        /// An add entry counts only when its globalUrn is non-empty and equal to its localUrn:
        /// local X with global X gives X, while local X with global Y is skipped. Every remove
        /// entry's globalUrn counts. Duplicates are dropped because each Where reads the growing
        /// list.
        /// </summary>
        public IEnumerable<Guid> GetResourcesMissingGlobalUrns()
        {
            var missing = new List<Guid>();
            foreach (var addResource in this.add.Where(addResource => addResource.globalUrn != Guid.Empty && addResource.globalUrn == addResource.localUrn && !missing.Contains(addResource.globalUrn)))
            {
                missing.Add(addResource.globalUrn);
            }

            foreach (var removeResource in this.remove.Where(removeResource => !missing.Contains(removeResource.globalUrn)))
            {				
                missing.Add(removeResource.globalUrn);
            }

            return missing;
        }

        /// <summary>
        /// Add entries whose localUrn equals globalUrn must be keys of the map, or the method
        /// returns false; other add entries are rewritten only when their globalUrn is a key. Each
        /// remove entry's globalUrn must be a key. A key mapped to Guid.Empty leaves the value
        /// unchanged, and entries rewritten before a false return stay rewritten.
        /// </summary>
        public bool FixResourcesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            foreach (var addResource in this.add)
            {
                if (addResource.localUrn == addResource.globalUrn && !localAndGlobalUrns.ContainsKey(addResource.globalUrn))
                    return false;
                if (localAndGlobalUrns.ContainsKey(addResource.globalUrn) && localAndGlobalUrns[addResource.globalUrn] != Guid.Empty)
                    addResource.globalUrn = localAndGlobalUrns[addResource.globalUrn];
            }

            foreach (var removeResource in this.remove)
            {
                if (!localAndGlobalUrns.ContainsKey(removeResource.globalUrn))
                    return false;
                if (localAndGlobalUrns[removeResource.globalUrn] != Guid.Empty)
                    removeResource.globalUrn = localAndGlobalUrns[removeResource.globalUrn];
            }
            return true;
        }

        /// <summary>
        /// Both Guids are optional here and are read through OptionalGuidConverter; whether they
        /// are equal is what decides how GetResourcesMissingGlobalUrns and
        /// FixResourcesMissingGlobalUrns treat the entry.
        /// </summary>
        [Serializable]
        public new class AddResource : BaseClassify.AddResource
        {
            [JsonProperty(Required = Required.Default)]
            [JsonConverter( typeof( OptionalGuidConverter ) )]
            public Guid localUrn;

            [JsonProperty( Required = Required.Default )]
            [JsonConverter( typeof( OptionalGuidConverter ) )]
            public Guid globalUrn;

            [JsonProperty( Required = Required.Default )]
            public Dictionary<string, string> storageUnits;
        }

        /// <summary>
        /// Remove entries need globalUrn, which FixResourcesMissingGlobalUrns rewrites in place.
        /// </summary>
        [Serializable]
        public new class RemoveResource : BaseClassify.RemoveResource
        {
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid globalUrn;
            [JsonProperty(Required = Required.Default)]
            public Dictionary<string, string> storageUnits;
        }
    }

}
