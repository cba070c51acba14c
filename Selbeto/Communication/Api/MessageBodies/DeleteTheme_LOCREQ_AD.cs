/*
 * Theme deletion request body that carries only the required situation.
 */
using Newtonsoft.Json;

using Selbeto.Communication.Api.Common;

namespace Selbeto.Communication.Api.MessageBodies
{
    [System.Serializable]
    public class DeleteTheme_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_LOCREQ_AD situation;
    }
}
