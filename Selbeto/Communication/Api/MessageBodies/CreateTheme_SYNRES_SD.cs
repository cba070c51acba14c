/*
 * Theme sync response body with no base class that pairs each local urn with its urn for the theme
 * and for both spaces.
 */
using System;
using Newtonsoft.Json;

using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class CreateTheme_SYNRES_SD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNRES_SD situation;

        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid localUrn;

        /// <summary>
        /// All six Guids are required; each local urn sits beside its matching urn for the theme,
        /// the public space and the private space.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid urn;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid publicSpaceLocalUrn;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid publicSpaceUrn;
        /// <summary>
        /// The private space pair is required here, even though CreateTheme_BRCAST_SD lets
        /// privateSpace be absent.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid privateSpaceLocalUrn;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid privateSpaceUrn;
    }
}
