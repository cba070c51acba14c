/*
 * Classify_BRCAST_DA body: a situation plus add and remove lists whose entries hide the base entry
 * types and declare their own Guid fields and an optional storageUnits map; it derives from
 * BaseClassifySerialization.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Communication.Api.Common;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class Classify_BRCAST_DA : BaseClassifySerialization
    {
        /// <summary>
        /// Add entries need both globalUrn and localUrn: Required.Always makes Json.NET reject
        /// input missing either of them, and RequiredGuidConverter reads each value.
        /// </summary>
        [Serializable]
        new public class AddResource : BaseClassify.AddResource
        {
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid globalUrn;
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid localUrn;
            [JsonProperty(Required = Required.Default)]
            public Dictionary<string, string> storageUnits;

        }
        /// <summary>
        /// Remove entries carry only localUrn, while the entries of Classify_BRCAST_SD carry
        /// globalUrn instead.
        /// </summary>
        [Serializable]
        new public class RemoveResource : BaseClassify.RemoveResource
        {
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid localUrn;
            [JsonProperty(Required = Required.Default)]
            public Dictionary<string, string> storageUnits;
        }
        public Situation_Classify_BRCAST_DA situation;
        public List<AddResource> add;
        public List<RemoveResource> remove;
    }
}
