/*
 * Theme creation request body with situation, name, colour and icon, plus a helper that builds a
 * minimal instance.
 */
using Newtonsoft.Json;

using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    using System.ComponentModel;


    [System.Serializable]
    public  class CreateTheme_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_LOCREQ_AD situation;

        /// <summary>
        /// AllowNull means the key must appear in JSON, but its value may be null.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public string name;

        [JsonProperty(Required = Required.Default)]
        [DefaultValue(16777215)]
        [JsonConverter(typeof(ColourConverter))]
        public uint colour;

        [JsonProperty(Required = Required.Default)]
        public string icon;

        /// <summary>
        /// Example: MakeTestData() gives a default Situation_LOCREQ_AD with name null and colour 0,
        /// because an empty name and a zero colour are skipped and the field defaults remain.
        /// </summary>
        public static CreateTheme_LOCREQ_AD MakeTestData(string name=null, uint colour=0)
        {
            var res = new CreateTheme_LOCREQ_AD
            {
                situation = new Situation_LOCREQ_AD(),
            };

            if (!string.IsNullOrEmpty(name))
                res.name = name;

            if(colour != 0)
                res.colour = colour;

            return res;
        }
    }
}
