using System;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.Common {
    /// <summary>
    /// Of the two timestamps, only globalDateTime is a public required field.
    /// </summary>
    [System.Serializable]
    public class Situation_BRCAST_DA : AbstractSituation {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredDateTimeConverter))]
        public DateTime globalDateTime;

        #pragma warning disable 0414
        // We need this warning to hide the fact that it seems private field localDateTime is deserialized but
        // not used anywhere in the code.
        [JsonProperty(Required = Required.AllowNull)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        private object localDateTime = null;
        #pragma warning restore 0414
    }
}
