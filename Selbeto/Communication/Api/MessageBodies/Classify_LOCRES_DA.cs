/*
 * Defines a classify body that adds a situation and extends each base resource with an optional
 * title, an optional string map of storage units and a required local URN.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class Classify_LOCRES_DA : BaseClassifySerialization
    {
        /// <summary>
        /// Carries the byUser GUID and the required local timestamp.
        /// </summary>
        public Situation_Classify_LOCRES_DA situation;

        new public List<AddResource> add;
        new public List<RemoveResource> remove;

        [Serializable]
        public class AddResource : BaseClassify.AddResource
        {
            [JsonProperty(Required = Required.Default)]
            public string title;

            [JsonProperty(Required = Required.Default)]
            public Dictionary<string, string> storageUnits;

            /// <summary>
            /// RequiredGuidConverter throws while writing if this is still Guid.Empty.
            /// </summary>
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof (RequiredGuidConverter))]
            public Guid localUrn;
        }

        [Serializable]
        public class RemoveResource : BaseClassify.RemoveResource
        {
            [JsonProperty(Required = Required.Default)]
            public string title;

            [JsonProperty(Required = Required.Default)]
            public Dictionary<string, string> storageUnits;

            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid localUrn;
        }
    }
}
