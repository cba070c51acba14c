/*
 * Theme sync response body that differs from CreateTheme_SYNRES_SD only in replacing situation
 * with a Situation_SYNRES_DA field.
 */
using Newtonsoft.Json;

using Selbeto.Communication.Api.Common;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class CreateTheme_SYNRES_DA : CreateTheme_SYNRES_SD
    {
        [JsonProperty(Required = Required.Always)]
        public new Situation_SYNRES_DA situation;
    }
}
