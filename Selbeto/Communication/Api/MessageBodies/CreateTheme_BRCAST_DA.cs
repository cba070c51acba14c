/*
 * Theme broadcast body that extends CreateTheme_BRCAST_SD with local urns: the theme gets localUrn
 * beside its inherited urn, and both spaces use a Container that adds localUrn to the base
 * container's fields.
 */
using System;

using Newtonsoft.Json;

using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class CreateTheme_BRCAST_DA : CreateTheme_BRCAST_SD
    {
        [JsonProperty(Required = Required.Always)]
        public new Situation_BRCAST_DA situation;
        
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid localUrn;

        /// <summary>
        /// Hides the base publicSpace, so code holding this object as CreateTheme_BRCAST_SD reads a
        /// separate field.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public new Container publicSpace;

        [JsonProperty(Required = Required.Default)]
        public new Container privateSpace;

        [Serializable]
        public class Container : CreateTheme_BRCAST_SD.Container
        {
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid localUrn;
        }
    }
}
