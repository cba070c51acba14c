using Selbeto.Communication.Api.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Communication.Api.Interfaces;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{

    /// <summary>
    /// Local request to share an entity into another theme. shareeTheme is the target theme,
    /// separate from situation.inTheme, and rights sets what the sharee may do.
    /// </summary>
    [Serializable]
    public class ShareEntity_LOCREQ_AD
    {
        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.situation = ...
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        public Situation_LOCREQ_AD situation;

        /// <summary>
        /// local urn is required
        /// </summary>
        /// <remarks>
        /// body.entity = Guid
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid entity;

        /// <summary>
        /// local urn is required
        /// </summary>
        /// <remarks>
        /// body.shareeTheme = Guid
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid shareeTheme;

        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// body.rights = RightsEnum
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredThemesRightsEnumConverter))]
        public RightsEnum rights;

        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// body.structure = ...
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        public CreateSelbeto_LOCREQ_AD.Structure structure;
    }

    /// <summary>
    /// Local response for a share: it hides situation and structure with the LOCRES types, like the
    /// publish response.
    /// </summary>
    [Serializable]
    public class ShareEntity_LOCRES_DA : ShareEntity_LOCREQ_AD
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
    /// Sync request for a share. Unlike publish, it reports two themes that need global urns.
    /// </summary>
    [Serializable]
    public class Share_SYNREQ_DS : ShareEntity_LOCRES_DA, IEntitiesMissingGlobalUrns, IThemesMissingGlobalUrns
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
        /// Order is entity, then host container, the same as in publish.
        /// </summary>
        public IEnumerable<Guid> GetEntitiesMissingGlobalUrns()
        {
            return new List<Guid> { entity, structure.hostContainer };
        }

        /// <summary>
        /// call this function when the server answer arrives
        /// </summary>
        /// <param name="localAndGlobalUrns"></param>
        /// <returns>true if the urns were all found in the container provided, false if not </returns>
        public bool FixEntitiesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            // Both keys must be present before any field is changed.
            if (!localAndGlobalUrns.ContainsKey(entity) || !localAndGlobalUrns.ContainsKey(structure.hostContainer))
                return false;

            // Both must have been issued before either is replaced.
            if (localAndGlobalUrns[entity] == Guid.Empty || localAndGlobalUrns[structure.hostContainer] == Guid.Empty)
                return false;
            entity = localAndGlobalUrns[entity];
            structure.hostContainer = localAndGlobalUrns[structure.hostContainer];
            // True only when both entity urns are now global.
            return true;
        }
        #endregion IEntitiesMissingGlobalUrns

        #region IThemesMissingGlobalUrns
        /// <summary>
        /// Sharee theme first, then situation theme; the two may be the same urn, so the list can
        /// hold a duplicate.
        /// </summary>
        public IEnumerable<Guid> GetThemesMissingGlobalUrns()
        {
            return new List<Guid> { shareeTheme, situation.inTheme };
        }

        /// <summary>
        /// call this function when the server answer arrives
        /// </summary>
        /// <param name="localAndGlobalUrns"></param>
        /// <returns>true if the urns were all found in the container provided, false if not </returns>
        public bool FixThemesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            // If one urn is the key for both fields, a single entry replaces both.
            if (!localAndGlobalUrns.ContainsKey(shareeTheme) || !localAndGlobalUrns.ContainsKey(situation.inTheme))
                return false;

            // Both must have been issued before either is replaced.
            if (localAndGlobalUrns[shareeTheme] == Guid.Empty || localAndGlobalUrns[situation.inTheme] == Guid.Empty)
                return false;
            shareeTheme = localAndGlobalUrns[shareeTheme];
            situation.inTheme = localAndGlobalUrns[situation.inTheme];
            // True only when both theme urns are global.
            return true;
        }
        #endregion IThemeMissingGlobalUrns
    }


    /// <summary>
    /// Server answer to a share sync: it echoes the urns and the situation only.
    /// </summary>
    public class ShareEntity_SYNRES_SD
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
        /// local urn is required
        /// </summary>
        /// <remarks>
        /// req. body.shareeTheme = Guid
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid shareeTheme;

        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.structure = ...
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        public Structure structure;

        /// <summary>
        /// Only the container urn is needed in the answer.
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
    /// DA form; it hides the situation with the SYNRES_DA type.
    /// </summary>
    public class ShareEntity_SYNRES_DA : ShareEntity_SYNRES_SD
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

    /// <summary>
    /// Share broadcast from the server. discoveredResources is only filled for owners and is null
    /// for interested users.
    /// </summary>
    public class ShareEntity_BRCAST_SD : ShareEntity_LOCRES_DA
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
        /// Test broadcast: themeUrn is used for both the sharee theme and the situation theme, and
        /// the entity is Private. The MinValue-tick dates equal default(DateTime).
        /// </summary>
        public static ShareEntity_BRCAST_SD MakeTestData(
            Guid themeUrn,
            RightsEnum right,
            Guid broadcastUser,
            Guid themePublicSpaceUrn)
        {
            return new ShareEntity_BRCAST_SD()
            {
                shareeTheme = themeUrn,
                entityType = EntityTypeEnum.Selbeto,
                rights = right,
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
                    globalUpdatedAt = new DateTime(DateTime.MinValue.Ticks),
                    names = new Dictionary<LangEnum, string>
                            {
                                {LangEnum.fr_FR, "fr"}
                            },
                    publishingStrategy = PublishingStrategyEnum.Private,
                    origin = Guid.Empty,
                    publishingStrategyGlobalUpdatedAt = new DateTime(DateTime.MinValue.Ticks),
                    visualProperties = null
                },
                situation = new Situation_BRCAST_SD()
                {
                    byUser = broadcastUser,
                    inTheme = themeUrn,
                    localDateTime = DateTime.Now,
                    globalDateTime = DateTime.Now.AddSeconds(5)
                },
                structure = new CreateSelbeto_LOCRES_DA.Structure()
                {
                    hostContainer = themePublicSpaceUrn,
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
    /// Broadcast for a known entity: only the situation is sent.
    /// </summary>
    public class ShareEntity_Known_BRCAST_DA : ShareEntity_LOCRES_DA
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
    /// Broadcast for an unknown entity: the full entity and its type are sent.
    /// </summary>
    public class ShareEntity_Unknown_BRCAST_DA : ShareEntity_LOCRES_DA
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
