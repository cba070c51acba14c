/*
 * Does not derive from AbstractSituation, so it has no byUser; it carries only an optional theme
 * GUID.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.Common
{
    [System.Serializable]
    public class Situation_LOCREQ_AD {
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid inTheme;
    }
}
