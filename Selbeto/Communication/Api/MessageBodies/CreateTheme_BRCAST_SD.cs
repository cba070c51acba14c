/*
 * Theme broadcast body built on CreateTheme_LOCREQ_AD that adds the theme urn, a public Container
 * and an optional private Container. Under Json.NET, Required.Always members must be present and
 * non-null or deserialization throws, while Required.Default members may be missing or null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Newtonsoft.Json;

using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class CreateTheme_BRCAST_SD : CreateTheme_LOCREQ_AD
    {
        /// <summary>
        /// Hides the inherited situation field, so code that holds this object as
        /// CreateTheme_LOCREQ_AD reads the base field, not this one.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public new Situation_BRCAST_SD situation;

        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid urn;

        [JsonProperty(Required = Required.Always)]
        public Container publicSpace;

        /// <summary>
        /// Unlike publicSpace, this may be absent or null in JSON, so readers must check for null.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public Container privateSpace;

        [Serializable]
        public class Container
        {
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof (RequiredGuidConverter))]
            public Guid urn;

            /// <summary>
            /// DefaultValue does not initialize the field: a container built in code keeps the
            /// enum's zero value until something sets it.
            /// </summary>
            [JsonProperty(Required = Required.Always)]
            [DefaultValue(ContainerLayoutTypeEnum.Uninitialized)]
            [JsonConverter(typeof(RequiredContainerLayoutTypeEnumConverter))]
            public ContainerLayoutTypeEnum themeSpaceLayoutType;

            [JsonProperty(Required = Required.Default)]
            [JsonConverter(typeof (LangEnumConverter))]
            public LangEnum creatorLangAtCreation;

            [JsonProperty(Required = Required.Default)]
            [JsonConverter(typeof (LangEnumConverter))]
            public LangEnum firstNameLang;

            [JsonProperty(Required = Required.Default)]
            public Dictionary<LangEnum, string> names;

            [JsonProperty(Required = Required.Default)]
            public Dictionary<string, object> visualProperties;
        }
    }
}
