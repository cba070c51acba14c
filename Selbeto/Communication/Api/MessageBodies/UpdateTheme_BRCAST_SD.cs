/*
 * Adds a required Situation_BRCAST_SD situation, carrying both timestamps, to
 * UpdateTheme_LOCREQ_AD's fields.
 */
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Communication.Api.Common;

namespace Selbeto.Communication.Api.MessageBodies {
    public class UpdateTheme_BRCAST_SD : UpdateTheme_LOCREQ_AD {
        [JsonProperty(Required = Required.Always)]
        public Situation_BRCAST_SD situation;
    }
}
