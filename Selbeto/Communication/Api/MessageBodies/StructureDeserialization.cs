/*
 * Describes where a hosted entity sits inside a host container, with who created it, when, in
 * which theme and by which gesture. The layout block is optional. When it is present, it must
 * contain a freespace block whose four keys must each appear but may be null.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class StructureDeserialization
    {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid hostContainer;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid hostedEntity;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid createdByUser;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredDateTimeConverter))]
        public DateTime globalCreatedAt;
        /// <summary>
        /// Optional; when the key is absent the reference stays null, so readers must check it
        /// before reaching freespace.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public LayoutData layoutData;
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid actingInTheNameOf;
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalDateTimeConverter))]
        public DateTime localCreatedAt;
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid inTheme;
        /// <summary>
        /// Required string; a missing or null gesture fails deserialization.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string gesture;

        public class LayoutData
        {
            [JsonProperty(Required = Required.Always)]
            public Freespace freespace;

            public class Freespace
            {
                /// <summary>
                /// AllowNull means the key must be present; what a null becomes here is left to
                /// OptionalDateTimeConverter.
                /// </summary>
                [JsonProperty(Required = Required.AllowNull)]
                [JsonConverter(typeof(OptionalDateTimeConverter))]
                public DateTime localUpdatedAt;
                [JsonProperty(Required = Required.AllowNull)]
                [JsonConverter(typeof(OptionalDateTimeConverter))]
                public DateTime globalUpdatedAt;
                /// <summary>
                /// Nullable, so an explicit null stays null instead of becoming zero.
                /// </summary>
                [JsonProperty(Required = Required.AllowNull)]
                public int? x;
                [JsonProperty(Required = Required.AllowNull)]
                public int? y;
            }
        }
    }
}
