/*
 * JSON shape of a full broadcast selbeto, where each field's Required level decides when
 * Newtonsoft deserialization fails. Always fields must be present and non-null, AllowNull fields
 * must be present but may be null, and Default fields may be left out, keeping their C# default.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.Common {
    public class FullBroadcastedSelbetoDeserialization {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid urn;

        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredDateTimeConverter))]
        public DateTime globalCreatedAt;

        /// <summary>
        /// Both update timestamps use AllowNull, so the key must appear even when its value is
        /// null.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        [JsonConverter(typeof(OptionalDateTimeConverter))]
        public DateTime globalUpdatedAt;

        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid owner;

        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredPublishingStrategyEnumConverter))]
        public PublishingStrategyEnum publishingStrategy;

        [JsonProperty(Required = Required.AllowNull)]
        [JsonConverter(typeof(OptionalDateTimeConverter))]
        public DateTime publishingStrategyGlobalUpdatedAt;

        /// <summary>
        /// If absent, this field and firstNameLang stay LangEnum.Uninitialized, the enum's 0 value.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(LangEnumConverter))]
        public LangEnum creatorLangAtCreation;

        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(LangEnumConverter))]
        public LangEnum firstNameLang;

        [JsonProperty(Required = Required.Default)]
        public Dictionary<LangEnum, string> names;

        [JsonProperty(Required = Required.Default)]
        public Dictionary<string, object> visualProperties;

        /// <summary>
        /// Required because a missing bool would otherwise read as false.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public bool confidential;

        [JsonProperty(Required = Required.Default)]
        public string icon;

        [JsonProperty(Required = Required.Default)]
        public string iconSha1;

        /// <summary>
        /// If absent, origin stays Guid.Empty.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid origin;
    }
}
