/*
 * Adds a required situation of type Situation_BRCAST_DA to the fields of UpdateTheme_LOCREQ_AD.
 */
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Communication.Api.Common;

namespace Selbeto.Communication.Api.MessageBodies {
    public class UpdateTheme_BRCAST_DA : UpdateTheme_LOCREQ_AD {
        [JsonProperty(Required = Required.Always)]
        public Situation_BRCAST_DA situation;
    }
}
