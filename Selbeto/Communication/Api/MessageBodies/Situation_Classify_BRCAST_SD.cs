/*
 * Requires both a local and a global timestamp, each read and written through
 * RequiredDateTimeConverter, alongside the inherited required byUser GUID.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class Situation_Classify_BRCAST_SD : ClassifyAbstractSituation
    {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredDateTimeConverter))]
        public DateTime localDateTime;

        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredDateTimeConverter))]
        public DateTime globalDateTime;
    }
}
