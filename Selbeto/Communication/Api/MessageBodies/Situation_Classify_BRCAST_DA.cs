/*
 * Requires a global timestamp alongside the inherited byUser GUID.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class Situation_Classify_BRCAST_DA : ClassifyAbstractSituation
    {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredDateTimeConverter))]
        public DateTime globalDateTime;

        /// <summary>
        /// Always null; Required.AllowNull makes the property appear in the JSON with a null value.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)] private object localDateTime = null;
    }
}
