/*
 * Classify_BRCAST_SD body, derived from BaseClassifyDeserialization: a situation plus add and
 * remove lists whose entries identify resources by globalUrn only.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Communication.Api.Common;
namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class Classify_BRCAST_SD : BaseClassifyDeserialization
    {

        /// <summary>
        /// Add and remove entries here share one shape: a required globalUrn read through
        /// RequiredGuidConverter, and a storageUnits map that may be absent from the JSON and then
        /// stays null.
        /// </summary>
        [Serializable]
        new public class AddResource : BaseClassify.AddResource
        {
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid globalUrn;
            [JsonProperty(Required = Required.Default)]
            public Dictionary<string, string> storageUnits;
        }
        [Serializable]
        new public class RemoveResource : BaseClassify.RemoveResource
        {
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid globalUrn;
            [JsonProperty(Required = Required.Default)]
            public Dictionary<string, string> storageUnits;
        }
        public Situation_Classify_BRCAST_SD situation;
        public List<AddResource> add;
        public List<RemoveResource> remove;
    }
}
