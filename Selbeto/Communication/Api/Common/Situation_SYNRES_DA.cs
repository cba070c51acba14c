/*
 * AbstractSituation fields plus a required globalDateTime; same shape as Situation_SYNRES_SD.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.Common {
    [System.Serializable]
    public class Situation_SYNRES_DA : AbstractSituation {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredDateTimeConverter))]
        public DateTime globalDateTime;
    }
}
