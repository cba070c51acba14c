/*
 * Records one right of a given type granted on an entity within a theme, with required theme,
 * entity, type and global creation time.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class RightsDeserialization
    {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid theme;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid entity;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredThemesRightsEnumConverter))]
        public RightsEnum type;
        /// <summary>
        /// Optional: when the key is absent, the field stays DateTime.MinValue, the default for its
        /// type.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalDateTimeConverter))]
        public DateTime localCreatedAt;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredDateTimeConverter))]
        public DateTime globalCreatedAt;
    }
}
