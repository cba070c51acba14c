/*
 * Defines the link-entity message bodies for the local, sync, response and broadcast steps. Most
 * variants inherit the local request and hide its situation, structure or entity with same-named
 * fields of a stage-specific type, so the field seen depends on the static type of the reference.
 * For the sync request, a caller collects local Guids from the Get methods and maps them to global
 * ones. It then passes that map to the matching Fix method, which rewrites the fields in place and
 * reports success.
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
    public class LinkEntity_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_LOCREQ_AD situation;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid entity;
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid actingInTheNameOf;
        [JsonProperty(Required = Required.Always)]
        public CreateSelbeto_LOCREQ_AD.Structure structure;
    }

    [Serializable]
    public class LinkEntity_LOCRES_DA : LinkEntity_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_LOCRES_DA situation;
        [JsonProperty(Required = Required.Always)]
        public CreateSelbeto_LOCRES_DA.Structure structure;
    }

    [Serializable]
    public class Link_SYNREQ_DS : LinkEntity_LOCRES_DA, IEntitiesMissingGlobalUrns, IThemesMissingGlobalUrns
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNREQ_DS situation;

        /// <summary>
        /// Returns entity first, then the host container; if both are the same Guid, the list holds
        /// it twice.
        /// </summary>
        public IEnumerable<Guid> GetEntitiesMissingGlobalUrns()
        {
            return new List<Guid> { entity, structure.hostContainer };
        }
        /// <summary>
        /// Returns true only when both urns were replaced. A missing or empty global urn in the map
        /// returns false with nothing replaced.
        /// </summary>
        public bool FixEntitiesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            // Both keys and both values are checked before either assignment, so a failure leaves
            // entity and hostContainer untouched. The map must not be null.
            if (!localAndGlobalUrns.ContainsKey(entity)
                || !localAndGlobalUrns.ContainsKey(structure.hostContainer)) return false;
            if (localAndGlobalUrns[entity] == Guid.Empty || localAndGlobalUrns[structure.hostContainer] == Guid.Empty) return false;
            entity = localAndGlobalUrns[entity];
            // The lookup uses the original hostContainer as its key, which the assignment above
            // does not change.
            structure.hostContainer = localAndGlobalUrns[structure.hostContainer];
            return true;
        }
        public IEnumerable<Guid> GetThemesMissingGlobalUrns()
        {
            return new List<Guid> { situation.inTheme };
        }
        /// <summary>
        /// Example: with inTheme A and the map {A: G}, inTheme becomes G and true is returned; if A
        /// is absent or mapped to Guid.Empty, inTheme stays A and false is returned.
        /// </summary>
        public bool FixThemesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            if (!localAndGlobalUrns.ContainsKey(situation.inTheme)) return false;
            if (localAndGlobalUrns[situation.inTheme] != Guid.Empty) situation.inTheme = localAndGlobalUrns[situation.inTheme]; else return false;
            return true;
        }
    }

    /// <summary>
    /// Not derived from the local request, so its structure carries only a required hostContainer.
    /// </summary>
    public class LinkEntity_SYNRES_SD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNRES_SD situation;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid entity;
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid actingInTheNameOf;
        [JsonProperty(Required = Required.Always)]
        public Structure structure;

        public class Structure
        {
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid hostContainer;
        }
    }

    public class LinkEntity_SYNRES_DA : LinkEntity_SYNRES_SD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNRES_DA situation;
    }

    public class LinkEntity_BRCAST_SD : LinkEntity_LOCRES_DA
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_BRCAST_SD situation;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredEntityTypeEnumConverter))]
        public EntityTypeEnum entityType;
        /// <summary>
        /// Hides the inherited Guid entity with the full broadcast object, so a reference of this
        /// type sees the object and a base reference sees the Guid.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public FullBroadcastedSelbetoDeserialization entity;
    }

    public class LinkEntity_Known_BRCAST_DA : LinkEntity_LOCRES_DA
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_BRCAST_DA situation;
    }

    /// <summary>
    /// The Known variant adds only a situation, while this one also requires the entity type and
    /// the full entity, typed here as the Serialization class.
    /// </summary>
    public class LinkEntity_Unknown_BRCAST_DA : LinkEntity_LOCRES_DA
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_BRCAST_DA situation;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredEntityTypeEnumConverter))]
        public EntityTypeEnum entityType;
        [JsonProperty(Required = Required.Always)]
        public FullBroadcastedSelbetoSerialization entity;
    }
}
