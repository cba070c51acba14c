using Selbeto.Communication.Api.Common;
using Newtonsoft.Json;
using System;
using Selbeto.Communication.Serialization.Converters;
using System.Collections.Generic;
using Selbeto.Communication.Api.Interfaces;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    /// <summary>
    /// Response body for a local publish: it redeclares situation and structure with the LOCRES
    /// types, hiding the inherited fields of the same name, so each level of the hierarchy carries
    /// its own situation object.
    /// </summary>
    [Serializable]
    public class PublishEntity_LOCRES_DA : PublishEntity_LOCREQ_AD
    {
        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.situation = ...
        /// </remarks>      
        [JsonProperty(Required = Required.Always)]
        public Situation_LOCRES_DA situation;

        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.structure = ...
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        public CreateSelbeto_LOCRES_DA.Structure structure;
    }

    /// <summary>
    /// Sync request sent to the server; while local urns are still in it, the sync layer can
    /// collect and later replace them through the two Missing-GlobalUrns interfaces.
    /// </summary>
    [Serializable]
    public class Publish_SYNREQ_DS : PublishEntity_LOCRES_DA, IEntitiesMissingGlobalUrns, IThemesMissingGlobalUrns
    {
        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.situation = ...
        /// </remarks>      
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNREQ_DS situation;

        #region IEntitiesMissingGlobalUrns
        /// <summary>
        /// Lists the local urns of the entity and its host container, in that order, so the caller
        /// can ask the server for their global counterparts.
        /// </summary>
        public IEnumerable<Guid> GetEntitiesMissingGlobalUrns()
        {
            // structure here is the LOCRES structure declared on the parent class; a null
            // structure throws before any urn is collected.
            return new List<Guid> { entity, structure.hostContainer };
        }

        /// <summary>
        /// call this function when the server answer arrives
        /// </summary>
        /// <param name="localAndGlobalUrns"></param>
        /// <returns>true if the urns were all found in the container provided, false if not </returns>
        public bool FixEntitiesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            // Both keys are checked before anything is written, so a missing key leaves the
            // message untouched and the call can be retried when the map is complete.
            if (!localAndGlobalUrns.ContainsKey(entity) || !localAndGlobalUrns.ContainsKey(structure.hostContainer))
                return false;

            // An empty global urn counts as not yet issued; both must have been issued before
            // either is replaced.
            if (localAndGlobalUrns[entity] == Guid.Empty || localAndGlobalUrns[structure.hostContainer] == Guid.Empty)
                return false;
            entity = localAndGlobalUrns[entity];
            // Looked up with the original hostContainer, which is still local because entity was
            // replaced first and the two are separate fields.
            structure.hostContainer = localAndGlobalUrns[structure.hostContainer];
            // True only when both urns were replaced by non-empty global urns.
            return true;
        }
        #endregion IEntitiesMissingGlobalUrns

        #region IThemesMissingGlobalUrns
        /// <summary>
        /// Only the theme the action happened in is reported; situation is the SYNREQ field
        /// declared on this class, not the one hidden on the parent.
        /// </summary>
        public IEnumerable<Guid> GetThemesMissingGlobalUrns()
        {
            return new List<Guid> { situation.inTheme };
        }

        /// <summary>
        /// call this function when the server answer arrives
        /// </summary>
        /// <param name="localAndGlobalUrns"></param>
        /// <returns>true if the urns were all found in the container provided, false if not </returns>
        public bool FixThemesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            // A missing key returns false without changing inTheme.
            if (!localAndGlobalUrns.ContainsKey(situation.inTheme))
                return false;

            // A mapping to Guid.Empty is treated like a missing key, so the local urn is kept.
            if (localAndGlobalUrns[situation.inTheme] != Guid.Empty)
                situation.inTheme = localAndGlobalUrns[situation.inTheme];
            else
                return false;

            return true;
        }
        #endregion IThemeMissingGlobalUrns

    }

    /// <summary>
    /// Server answer to a publish sync; it stands alone and only echoes the urns plus the
    /// situation, so it does not inherit the request fields.
    /// </summary>
    public class PublishEntity_SYNRES_SD
    {
        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.situation = ...
        /// </remarks>      
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNRES_SD situation;

        /// <summary>
        /// local urn is required
        /// </summary>
        /// <remarks>
        /// req. body.entity = Guid
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid entity;

        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.structure = ...
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        public Structure structure;

        /// <summary>
        /// Nested on purpose: the answer only needs hostContainer, not the layout fields of the
        /// create structure.
        /// </summary>
        public class Structure
        {
            /// <summary>
            /// local urn is required
            /// </summary>
            /// <remarks>
            /// req. body.structure.hostContainer = Guid
            /// </remarks>
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid hostContainer;
        }
    }

    /// <summary>
    /// Same answer as the SD form, with the situation hidden by the DA situation type.
    /// </summary>
    public class PublishEntity_SYNRES_DA : PublishEntity_SYNRES_SD
    {
        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.situation = ...
        /// </remarks>      
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNRES_DA situation;
    }

    // this is sent from the server
    public class PublishEntity_BRCAST_SD : PublishEntity_LOCRES_DA
    {
        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.situation = ...
        /// </remarks>      
        [JsonProperty(Required = Required.Always)]
        public Situation_BRCAST_SD situation;

        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.entityType = EntityTypeEnum
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredEntityTypeEnumConverter))]
        public EntityTypeEnum entityType;

        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.entity = ...
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        public FullBroadcastedSelbetoDeserialization entity;

        /// <summary>
        /// not a required parameter
        /// </summary>
        /// <remarks>
        /// body.discoveredResources will be defined for all owners BUT NOT for the interested users
        /// </remarks>
        [JsonProperty(Required = Required.Default)]
        public List<SD_FullServerSnapshotDeserialization.ResourceWithAssociations> discoveredResources;

        /// <summary>
        /// Builds a broadcast for tests. The top-level publishingStrategy is always Follow, while
        /// the argument only sets the strategy on the nested entity, so the two can differ.
        /// globalDateTime is five seconds after localDateTime to model server delay, and the layout
        /// is a freespace point at x 32, y 31.
        /// </summary>
        public static PublishEntity_BRCAST_SD MakeTestData(
            PublishingStrategyEnum publishingStrategyEnum,
            Guid broadcastUser,
            Guid hostContainerGlobalUrn,
            Guid inThemeUrn)
        {
            return new PublishEntity_BRCAST_SD()
            {
                publishingStrategy = PublishingStrategyEnum.Follow,
                entityType = EntityTypeEnum.Selbeto,
                entity = new FullBroadcastedSelbetoDeserialization()
                {
                    urn = Guid.NewGuid(),
                    confidential = false,
                    creatorLangAtCreation = LangEnum.fr_FR,
                    firstNameLang = LangEnum.fr_FR,
                    icon = "",
                    owner = broadcastUser,
                    iconSha1 = "",
                    globalCreatedAt = DateTime.Now,
                    globalUpdatedAt = new DateTime(),
                    names = new Dictionary<LangEnum, string>
                            {
                                {LangEnum.fr_FR, "fr"}
                            },
                    publishingStrategy = publishingStrategyEnum,
                    origin = Guid.Empty,
                    publishingStrategyGlobalUpdatedAt = new DateTime(),
                    visualProperties = null
                },
                situation = new Situation_BRCAST_SD()
                {
                    byUser = broadcastUser,
                    inTheme = inThemeUrn,
                    localDateTime = DateTime.Now,
                    globalDateTime = DateTime.Now.AddSeconds(5)
                },
                structure = new CreateSelbeto_LOCRES_DA.Structure()
                {
                    hostContainer = hostContainerGlobalUrn,
                    hostContainerLayoutType = ContainerLayoutTypeEnum.freespace,
                    hostedEntityLayoutData = new Dictionary<string, int> {
                                {"x", 32 },
                                {"y", 31 }
                            }
                }
            };
        }
    }

    /// <summary>
    /// Broadcast for an entity the receiver already holds, so only the situation changes and no
    /// entity body is sent.
    /// </summary>
    public class PublishEntity_Known_BRCAST_DA : PublishEntity_LOCRES_DA
    {
        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.situation = ...
        /// </remarks>      
        [JsonProperty(Required = Required.Always)]
        public Situation_BRCAST_DA situation;

    }

    /// <summary>
    /// Broadcast for an entity the receiver does not hold yet, so the full entity and its type are
    /// carried along.
    /// </summary>
    public class PublishEntity_Unknown_BRCAST_DA : PublishEntity_LOCRES_DA
    {
        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.situation = ...
        /// </remarks>      
        [JsonProperty(Required = Required.Always)]
        public Situation_BRCAST_DA situation;

        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.entityType = EntityTypeEnum
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredEntityTypeEnumConverter))]
        public EntityTypeEnum entityType;

        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.entity = ...
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        public FullBroadcastedSelbetoSerialization entity;
    }
}
