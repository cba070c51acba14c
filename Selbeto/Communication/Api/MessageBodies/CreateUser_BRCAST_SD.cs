/*
 * Broadcast user body with a required urn, name and email, and an optional icon and colour.
 */
using System;
using System.ComponentModel;

using Newtonsoft.Json;

using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class CreateUser_BRCAST_SD
    {
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid urn;

        [JsonProperty(Required = Required.Always)]
        public string name;

        [JsonProperty(Required = Required.Always)]
        public string email;

        [JsonProperty(Required = Required.Default)]
        public string icon;

        /// <summary>
        /// DefaultValue does not set the field: colour is 0 unless JSON supplies it or the
        /// serializer's default handling applies.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        [DefaultValue(16777215)]
        [JsonConverter(typeof(ColourConverter))]
        public uint colour;
    }
}
