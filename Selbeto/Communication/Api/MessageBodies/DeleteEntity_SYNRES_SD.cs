/*
 * Entity deletion sync response body that adds the entity's local urn, optional previous and new
 * owners, and a nullable completeRemove flag.
 */
using System;

using Newtonsoft.Json;

using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class DeleteEntity_SYNRES_SD : DeleteEntity_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public new Situation_SYNRES_SD situation;

        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid entityLocalUrn;

        /// <summary>
        /// May be missing in JSON; it is read through OptionalGuidConverter.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid previousOwner;

        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid newOwner;

        /// <summary>
        /// Json.NET calls ShouldSerialize plus the member name before writing, so returning false
        /// for null leaves completeRemove out of the output.
        /// </summary>
        public bool ShouldSerializecompleteRemove()
        {
            return completeRemove != null;
        }

        [JsonProperty(Required = Required.Always)]
        public bool? completeRemove = null;
    }
}
