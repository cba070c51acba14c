/*
 * Entity deletion broadcast body that only replaces situation with a Situation_BRCAST_DA field.
 */
using Newtonsoft.Json;

using Selbeto.Communication.Api.Common;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class DeleteEntity_BRCAST_DA : DeleteEntity_BRCAST_SD
    {
        [JsonProperty(Required = Required.Always)]
        public new Situation_BRCAST_DA situation;
    }
}
