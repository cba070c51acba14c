/*
 * Extends the DeleteEntity_LOCREQ_AD body with a required Situation_BRCAST_SD, two optional owner
 * ids and a required removal flag, all read and written by Json.NET.
 */
using System;

using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class DeleteEntity_BRCAST_SD : DeleteEntity_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_BRCAST_SD situation;
        /// <summary>
        /// If an owner id is absent, Json.NET assigns nothing, so the field keeps its default
        /// value.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid previousOwner;
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid newOwner;
        [JsonProperty(Required = Required.Always)]
        public Nullable<Boolean> completeRemove = null;
    }
}
