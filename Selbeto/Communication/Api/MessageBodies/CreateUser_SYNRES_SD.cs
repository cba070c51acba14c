/*
 * User sync response body: the request fields, including password, plus a required urn and a
 * creation time.
 */
using System;
using Newtonsoft.Json;

using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class CreateUser_SYNRES_SD : CreateUser_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid urn;

        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredDateTimeConverter))]
        public DateTime createdAt;
    }
}
