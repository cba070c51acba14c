/*
 * Entity deletion request body that names the entity, its type and its host container, all
 * required.
 */
using System;

using Newtonsoft.Json;

using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class DeleteEntity_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_LOCREQ_AD situation;

        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredEntityTypeEnumConverter))]
        public EntityTypeEnum entityType;

        /// <summary>
        /// DeleteEntity_SYNREQ_DS rewrites entity and hostContainer in place from local to global
        /// urns, and does so only when neither mapped value is Guid.Empty.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid entity;

        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid hostContainer;
    }
}
