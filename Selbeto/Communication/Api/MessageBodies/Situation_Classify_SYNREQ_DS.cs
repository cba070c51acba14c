/*
 * Classify situation that requires a local timestamp in addition to the inherited byUser GUID.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class Situation_Classify_SYNREQ_DS : ClassifyAbstractSituation
    {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredDateTimeConverter))]
        public DateTime localDateTime;
    }
}
