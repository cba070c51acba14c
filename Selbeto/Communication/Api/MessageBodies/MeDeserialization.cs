/*
 * Carries the current user's own profile, including email and an optional password, and checks the
 * email after every JSON read and write.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class MeDeserialization
    {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid urn;
        /// <summary>
        /// Required.Always already rejects a missing or null email; the callbacks below also reject
        /// an empty string.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string email;
        [JsonProperty(Required = Required.Default)]
        public string password;
        [JsonProperty(Required = Required.Always)]
        public string name;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredDateTimeConverter))]
        public DateTime createdAt;
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalDateTimeConverter))]
        public DateTime updatedAt;
        [JsonIgnore]
        public string iconSha1;
        [JsonProperty(Required = Required.Default)]
        public string icon;
        /// <summary>
        /// 16777215 is 0xFFFFFF, with all 24 low bits set; the attribute only applies under
        /// serializer settings that consult defaults.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(ColourConverter))]
        [DefaultValue(16777215)]
        public uint colour;

        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            if (string.IsNullOrEmpty(email)) throw new UninitializedEmailException();
        }
        /// <summary>
        /// Runs after the object has been written, so an empty email makes the serialize call throw
        /// instead of returning.
        /// </summary>
        [OnSerialized]
        public void OnSerialized(StreamingContext context)
        {
            if (string.IsNullOrEmpty(email)) throw new UninitializedEmailException();
        }
    }
}
