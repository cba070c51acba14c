/*
 * Describes a theme as received over the API: its URN, creator, timestamps, public and optional
 * private space, and display icon and colour. Required Guid and DateTime fields fail
 * deserialization when missing or null. Optional ones keep Guid.Empty or DateTime.MinValue when
 * absent.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class ThemeDeserialization
    {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid urn;
        /// <summary>
        /// AllowNull: the name key must appear, but unlike the fields marked Always its value may
        /// be null.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public string name;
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
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid createdByUser;
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid updatedByUser;
        /// <summary>
        /// A theme without a private space deserializes with Guid.Empty here, while publicSpace
        /// below is required.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid privateSpace;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid publicSpace;
        /// <summary>
        /// Never read from or written to JSON; it holds only what code assigns.
        /// </summary>
        [JsonIgnore]
        public string iconSha1;
        [JsonProperty(Required = Required.Default)]
        public string icon;
        /// <summary>
        /// Defaults to 16777215, that is 0xFFFFFF, only under serializer settings that apply
        /// DefaultValue; otherwise an absent key leaves zero.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(ColourConverter))]
        [DefaultValue(16777215)]
        public uint colour;
        [OnSerialized]
        public void OnSerialized(StreamingContext context)
        {

        }

        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {

        }
    }
}
