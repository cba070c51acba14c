/*
 * Matches DeleteEntity_BRCAST_SD field for field, except that the situation is a
 * Situation_SYNRES_DA; both classes extend DeleteEntity_LOCREQ_AD.
 */
using System;

using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class DeleteEntity_SYNRES_DA : DeleteEntity_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNRES_DA situation;
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid previousOwner;
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid newOwner;
        /// <summary>
        /// Required.Always rejects a missing or null value, so this null initializer remains only
        /// in objects built in code.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public Nullable<Boolean> completeRemove = null;
    }
}
