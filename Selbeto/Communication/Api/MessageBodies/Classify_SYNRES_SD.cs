/*
 * Classify_SYNRES_SD body on BaseClassifyDeserialization: a situation plus add and remove lists
 * whose entries must carry globalUrn.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class Classify_SYNRES_SD : BaseClassifyDeserialization
    {
        /// <summary>
        /// Add entries require globalUrn but accept a missing localUrn, which is read through
        /// OptionalGuidConverter; storageUnits may be absent and then stays null.
        /// </summary>
        [Serializable]
        new public class AddResource : BaseClassify.AddResource
        {
            [JsonProperty(Required = Required.Default)]
            [JsonConverter(typeof(OptionalGuidConverter))]
            public Guid localUrn;
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid globalUrn;
            [JsonProperty(Required = Required.Default)]
            public Dictionary<string, string> storageUnits;
        }

        /// <summary>
        /// Remove entries carry only a required globalUrn and an optional storageUnits map.
        /// </summary>
        [Serializable]
        new public class RemoveResource : BaseClassify.RemoveResource
        {
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid globalUrn;
            [JsonProperty(Required = Required.Default)]
            public Dictionary<string, string> storageUnits;
        }
        public Situation_Classify_SYNRES_SD situation;
        public List<AddResource> add;
        public List<RemoveResource> remove;
    }
}
