using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;
using static Selbeto.Communication.Api.MessageBodies.SD_FullServerSnapshotDeserialization;

namespace Selbeto.Communication.Api.MessageBodies
{
    using Interfaces;

    /// <summary>
    /// Share-rights change. entity and hostContainer are reported as entity ids, and shareeTheme
    /// and the situation's theme as theme ids.
    /// </summary>
    [Serializable]
    public class UpdateShareRights_LOCREQ_AD
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_LOCREQ_AD situation;

        [JsonProperty(Required = Required.AllowNull)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid entity;

        [JsonProperty(Required = Required.AllowNull)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid shareeTheme;

        [JsonProperty(Required = Required.AllowNull)]
        [JsonConverter(typeof(RequiredThemesRightsEnumConverter))]
        public RightsEnum rights;

        [JsonProperty(Required = Required.AllowNull)]
        public Structure structure;

        /// <summary>
        /// Distinct from UpdateShareRights_SYNRES_SD.Structure despite the same shape, so values of
        /// one cannot be assigned to the other.
        /// </summary>
        [Serializable]
        public class Structure
        {
            [JsonProperty(Required = Required.AllowNull)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid hostContainer;
        }
    }

    /// <summary>
    /// From Lap to Web: Laptop has edited a Link. 
    /// Send the new properties.  At the mointe this is just a request version of request with an LocRES history request and 
    /// the url or the edited Link.  Will leter have attributes like name, theme, confidential flag, etc
    /// 
    /// No DA Laptop yet.
    /// </summary>
    [Serializable]
    public class UpdateShareRights_LOCRES_DA : UpdateShareRights_LOCREQ_AD
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_LOCRES_DA situation;
    }

    [Serializable]
    public class UpdateShareRights_SYNREQ_DS : UpdateShareRights_LOCRES_DA, IEntitiesMissingGlobalUrns, IThemesMissingGlobalUrns
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_SYNREQ_DS situation;

        public IEnumerable<Guid> GetEntitiesMissingGlobalUrns()
        {
            // Assumes structure is non-null. A null structure throws here and in the fix below.
            return new List<Guid> {entity, structure.hostContainer};
        }

        public bool FixEntitiesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            // Both keys are checked before any swap, so a missing key returns false with nothing
            // changed.
            if (!localAndGlobalUrns.ContainsKey(entity) || !localAndGlobalUrns.ContainsKey(structure.hostContainer)) { return false; }

            // A key mapped to Guid.Empty counts as not yet known and makes the fix return false,
            // before anything is swapped.
            if (localAndGlobalUrns[entity] == Guid.Empty || localAndGlobalUrns[structure.hostContainer] == Guid.Empty) { return false; }
            entity = localAndGlobalUrns[entity];
            structure.hostContainer = localAndGlobalUrns[structure.hostContainer];

            return true;
        }

        public IEnumerable<Guid> GetThemesMissingGlobalUrns()
        {
            // shareeTheme and inTheme may be the same id, and the list then holds it twice.
            return new List<Guid> {shareeTheme, situation.inTheme};
        }

        public bool FixThemesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            // Same order as for entities: both keys must be present first, then each must map to a
            // non-empty id before anything is swapped.
            if (!localAndGlobalUrns.ContainsKey(shareeTheme) || !localAndGlobalUrns.ContainsKey(situation.inTheme)) { return false; }
            if (localAndGlobalUrns[shareeTheme] == Guid.Empty || localAndGlobalUrns[situation.inTheme] == Guid.Empty) { return false; }

            shareeTheme = localAndGlobalUrns[shareeTheme];
            situation.inTheme = localAndGlobalUrns[situation.inTheme];
            return true;
        }
    }

    /// <summary>
    /// Filled in and forwarded msg that is replied to Lap with a response (hopefully positive) request to 
    /// update local database 
    /// </summary>
    public class UpdateShareRights_SYNRES_SD
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_SYNRES_SD situation;

        [JsonProperty(Required = Required.AllowNull)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid entity;

        [JsonProperty(Required = Required.AllowNull)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid shareeTheme;

        [JsonProperty(Required = Required.AllowNull)]
        public Structure structure;

        /// <summary>
        /// Builds a broadcast message although it sits on the reply type. It uses the LOCREQ_AD
        /// Structure because the broadcast type inherits from LOCRES_DA. The clock is read twice,
        /// so globalDateTime lands about five seconds after localDateTime, e.g. t and t+5s.
        /// </summary>
        public static UpdateShareRights_BRCAST_SD MakeTestData(Guid selbetoGlobalUrn, Guid themeUrn, RightsEnum right, Guid broadcastUser, Guid themePublicSpaceUrn)
        {
            return new UpdateShareRights_BRCAST_SD
                {
                    entity = selbetoGlobalUrn,
                    rights = right,
                    shareeTheme = themeUrn,
                    structure = new UpdateShareRights_LOCREQ_AD.Structure
                        {
                            hostContainer = themePublicSpaceUrn
                        },
                    situation = new Situation_BRCAST_SD
                        {
                            byUser = broadcastUser,
                            inTheme = themeUrn,
                            localDateTime = DateTime.Now,
                            globalDateTime = DateTime.Now.AddSeconds(5)
                        }
                };
        }

        public class Structure
        {
            [JsonProperty(Required = Required.AllowNull)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid hostContainer;
        }
    }

    public class UpdateShareRights_SYNRES_DA : UpdateShareRights_SYNRES_SD
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_SYNRES_DA situation;
    }

    /// <summary>
    /// discoveredResources may be absent from the JSON and then stays null.
    /// </summary>
    public class UpdateShareRights_BRCAST_SD : UpdateShareRights_LOCRES_DA
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_BRCAST_SD situation;

        [JsonProperty(Required = Required.Default)]
        public List<ResourceWithAssociations> discoveredResources;
    }

    /// <summary>
    /// Derives from the SD broadcast, so it also carries rights and discoveredResources.
    /// </summary>
    public class UpdateShareRights_BRCAST_DA : UpdateShareRights_BRCAST_SD
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_BRCAST_DA situation;
    }
}
