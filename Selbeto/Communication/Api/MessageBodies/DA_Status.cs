/*
 * Status body holding one integer code that must be present in JSON.
 */
using Newtonsoft.Json;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class DA_Status
    {
        [JsonProperty(Required = Required.Always)]
        public int code;
    }
}
