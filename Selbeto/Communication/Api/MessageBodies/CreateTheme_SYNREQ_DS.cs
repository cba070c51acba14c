/*
 * Theme creation sync request body from CreateTheme_LOCREQ_AD that carries the local theme urn and
 * required public and private containers, and declares IEntitiesMissingGlobalUrns and
 * IThemesMissingGlobalUrns. DeleteEntity_SYNREQ_DS and DeleteTheme_SYNREQ_DS show how those
 * interfaces are used: a list of urns is read, then a map from local to global urns rewrites them,
 * and Guid.Empty in the map means no global urn has been issued yet.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Newtonsoft.Json;

using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Api.Interfaces;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public partial class CreateTheme_SYNREQ_DS : CreateTheme_LOCREQ_AD, IEntitiesMissingGlobalUrns, IThemesMissingGlobalUrns
    {
        /// <summary>
        /// Hides the base situation field, so a reference typed as CreateTheme_LOCREQ_AD reads the
        /// other field.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public new Situation_SYNREQ_DS situation;
        
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid localUrn;

        [JsonProperty(Required = Required.Always)]
        public Container publicSpace;

        [JsonProperty(Required = Required.Always)]
        public Container privateSpace;


        /// <summary>
        /// Has the same fields as CreateTheme_LOCRES_DA.Container but is a distinct type, so
        /// instances do not convert between the two.
        /// </summary>
        [Serializable]
        public class Container
        {
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid localUrn;

            [JsonProperty(Required = Required.Always)]
            [DefaultValue(ContainerLayoutTypeEnum.Uninitialized)]
            [JsonConverter(typeof(RequiredContainerLayoutTypeEnumConverter))]
            public ContainerLayoutTypeEnum themeSpaceLayoutType;

            [JsonProperty(Required = Required.Default)]
            [JsonConverter(typeof(LangEnumConverter))]
            public LangEnum creatorLangAtCreation;

            [JsonProperty(Required = Required.Default)]
            [JsonConverter(typeof(LangEnumConverter))]
            public LangEnum firstNameLang;

            [JsonProperty(Required = Required.Default)]
            public Dictionary<LangEnum, string> names;

            [JsonProperty(Required = Required.Default)]
            public Dictionary<string, object> visualProperties;
        }
    }
}
