/*
 * Broadcast situation that requires both a local and a global timestamp, on top of the byUser and
 * inTheme fields from AbstractSituation.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.Common {
    [System.Serializable]
    public class Situation_BRCAST_SD : AbstractSituation {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredDateTimeConverter))]
        public DateTime localDateTime;

        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredDateTimeConverter))]
        public DateTime globalDateTime;
    }
}
