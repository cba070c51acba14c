/*
 * User creation request body: name, email and password must be present and non-null in JSON, while
 * icon and colour may be left out.
 */
using System;
using System.ComponentModel;

using Newtonsoft.Json;

using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class CreateUser_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public string name;

        [JsonProperty(Required = Required.Always)]
        public string email;

        [JsonProperty(Required = Required.Always)]
        public string password;

        [JsonProperty(Required = Required.Default)]
        public string icon;

        /// <summary>
        /// Colour is handled as in the broadcast body: the field itself starts at 0.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        [DefaultValue(16777215)]
        [JsonConverter(typeof(ColourConverter))]
        public uint colour;
    }
}
