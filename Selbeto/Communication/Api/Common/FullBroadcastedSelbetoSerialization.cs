/*
 * Adds a required localUrn GUID to the full broadcast selbeto fields it inherits.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.Common {
    public class FullBroadcastedSelbetoSerialization : FullBroadcastedSelbetoDeserialization {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid localUrn;
    }
}
