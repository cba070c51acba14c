/*
 * Entity deletion response body, and the base that DeleteEntity_SYNREQ_DS extends with urn
 * rewriting.
 */
using System;

using Newtonsoft.Json;

using Selbeto.Communication.Api.Common;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class DeleteEntity_LOCRES_DA : DeleteEntity_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public new Situation_LOCRES_DA situation;
    }
}
