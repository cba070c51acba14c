/*
 * Describes another user as the API exposes them: only the URN and name are required, and icon and
 * colour are optional. The timestamps and icon hash are ignored by JSON, so they keep whatever
 * code assigns.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class UserDeserialization
    {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid urn;
        [JsonProperty(Required = Required.Always)]
        public string name;
        [JsonIgnore]
        public DateTime createdAt;
        [JsonIgnore]
        public DateTime updatedAt;
        [JsonIgnore]
        public string iconSha1;
        [JsonProperty(Required = Required.Default)]
        public string icon;
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(ColourConverter))]
        [DefaultValue(16777215)]
        public uint colour;
    }
}
