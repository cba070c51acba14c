/*
 * Declares the abstract base of the classify situation types, which requires a non-empty byUser
 * GUID, and a situation that adds a required local timestamp.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public abstract class ClassifyAbstractSituation
    {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid byUser;
    }

    [Serializable]
    public class Situation_Classify_LOCRES_DA : ClassifyAbstractSituation
    {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredDateTimeConverter))]
        public DateTime localDateTime;
    }
}
