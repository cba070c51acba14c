/*
 * CreateSelbeto_SYNREQ_DS hides situation, selbeto and structure, adds a required localUrn to
 * selbeto, and resolves two identifiers through the missing-global-urn interfaces:
 * structure.hostContainer as the entity and situation.inTheme as the theme. Each Get returns
 * exactly that one Guid, and the matching Fix replaces it from the caller's map. Both read the
 * hiding fields, so the base-class situation and structure are neither read nor changed.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Api.Interfaces;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class CreateSelbeto_SYNREQ_DS : CreateSelbeto_LOCREQ_AD, IEntitiesMissingGlobalUrns, IThemesMissingGlobalUrns
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNREQ_DS situation;
        [JsonProperty(Required = Required.Always)]
        public new Selbeto selbeto;
        [JsonProperty(Required = Required.Always)]
        public new CreateSelbeto_LOCRES_DA.Structure structure;

        [Serializable]
        public new class Selbeto : CreateSelbeto_LOCREQ_AD.Selbeto
        {
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid localUrn;
        }

        public IEnumerable<Guid> GetEntitiesMissingGlobalUrns()
        {
            return new List<Guid> { structure.hostContainer };
        }

        /// <summary>
        /// Stricter than the classify variant: a missing key and a mapping to Guid.Empty both
        /// return false and leave hostContainer unchanged. Example: {H→G} turns hostContainer H
        /// into G and returns true.
        /// </summary>
        public bool FixEntitiesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            if (!localAndGlobalUrns.ContainsKey(structure.hostContainer))
                return false;
            if (localAndGlobalUrns[structure.hostContainer] != Guid.Empty)
                structure.hostContainer = localAndGlobalUrns[structure.hostContainer];
            else
                return false;
            return true;
        }

        public IEnumerable<Guid> GetThemesMissingGlobalUrns()
        {
            return new List<Guid>{situation.inTheme};
        }

        /// <summary>
        /// Same rules as FixEntitiesMissingGlobalUrns, applied to situation.inTheme.
        /// </summary>
        public bool FixThemesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            if (!localAndGlobalUrns.ContainsKey(situation.inTheme))
                return false;
            if (localAndGlobalUrns[situation.inTheme] != Guid.Empty)
                situation.inTheme = localAndGlobalUrns[situation.inTheme];
            else
                return false;
            return true;
        }
    }
}
