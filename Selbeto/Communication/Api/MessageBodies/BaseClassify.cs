/*
 * Describes the shared shape of a classify message body: lists of resources to add and to remove,
 * each naming an accessor, a resource type and the associations to link or unlink. Json.NET
 * enforces the Required.Always fields during deserialization, and the converters reject an empty
 * GUID or an uninitialized type. Subclasses reuse or extend the nested resource and association
 * types.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public abstract class BaseClassify
    {
        /// <summary>
        /// Either list may be null when the JSON omits it.
        /// </summary>
        public List<AddResource> add;
        public List<RemoveResource> remove;

        [Serializable]
        public class AddResource
        {
            [JsonProperty(Required = Required.Always)]
            public string accessor;

            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredResourceTypeEnumConverter))]
            public ResourceTypeEnum type;

            [JsonProperty(Required = Required.Always)]
            public List<Association> associations;

            [Serializable]
            public class Association
            {
                [JsonProperty(Required = Required.Always)]
                [JsonConverter(typeof(RequiredGuidConverter))]
                public Guid selbeto;

                /// <summary>
                /// inTheme may be absent; an absent property leaves the field at Guid.Empty.
                /// </summary>
                [JsonProperty(Required = Required.Default)]
                [JsonConverter(typeof(OptionalGuidConverter))]
                public Guid inTheme;
            }
        }

        [Serializable]
        public class RemoveResource
        {
            [JsonProperty(Required = Required.Always)]
            public string accessor;

            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredResourceTypeEnumConverter))]
            public ResourceTypeEnum type;

            [JsonProperty(Required = Required.Always)]
            public List<RemoveAssociation> associations;

            [Serializable]
            public class RemoveAssociation
            {
                [JsonProperty(Required = Required.Always)]
                [JsonConverter(typeof(RequiredGuidConverter))]
                public Guid selbeto;

                /// <summary>
                /// Removing an association, unlike adding one, also requires the GUID of the user
                /// who removed it.
                /// </summary>
                [JsonProperty(Required = Required.Always)]
                [JsonConverter(typeof(RequiredGuidConverter))]
                public Guid byUser;

                [JsonProperty(Required = Required.Default)]
                [JsonConverter(typeof(OptionalGuidConverter))]
                public Guid inTheme;
            }
        }
    }
}
