/*
 * Base of the situation payloads that derive from it: byUser must be present as a GUID, while
 * inTheme may be left out and then stays Guid.Empty.
 */
using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.Common {
    [System.Serializable]
    public abstract class AbstractSituation {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid byUser;

        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid inTheme;
    }
}
