/*
 * Describes the JSON fields shared by synchronised entity payloads, read and written under
 * Newtonsoft.Json attribute rules. Fields marked Required.Always must be present and non-null, or
 * deserialization fails. Required.Default fields may be absent and then keep their type's default,
 * such as Guid.Empty or DateTime.MinValue. Each Guid, DateTime and enum field goes through a named
 * converter, and two publishing-strategy timestamps are kept out of JSON entirely.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    /// <summary>
    /// Abstract, so only derived payload types are created; each of them inherits every field
    /// below.
    /// </summary>
    public abstract class AbstractSynchroSelbetoDeserialization
    {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid owner;
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalDateTimeConverter))]
        public DateTime localCreatedAt;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredDateTimeConverter))]
        public DateTime globalCreatedAt;
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalDateTimeConverter))]
        public DateTime localUpdatedAt;
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalDateTimeConverter))]
        public DateTime globalUpdatedAt;
        /// <summary>
        /// DefaultValue only takes effect under serializer settings that consult it; because the
        /// key is required, an incoming payload must still carry it.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredPublishingStrategyEnumConverter))]
        [DefaultValue(PublishingStrategyEnum.Uninitialized)]
        public PublishingStrategyEnum publishingStrategy;
		/// <summary>
		/// JsonIgnore keeps this field and the next out of both reading and writing, so they hold
		/// only values that code assigns.
		/// </summary>
		[JsonIgnore]
		public DateTime publishingStrategyLocalUpdatedAt;
		[JsonIgnore]
		public DateTime publishingStrategyGlobalUpdatedAt;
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
        [JsonProperty(Required = Required.Always)]
        public bool confidential;
        [JsonProperty(Required = Required.Default)]
        public string icon;
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid origin;
    }
}
