/*
 * Defines a classify body whose resources may be identified either by a local URN or by an
 * accessor. Its nested resource types replace the base ones and make both identifiers optional.
 * The OnDeserialized hook then rejects any entry missing both, so this check runs only after
 * Json.NET has filled the object. Associations reuse the base association types and keep their
 * required GUID rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class Classify_LOCREQ_AD : BaseClassifyDeserialization
    {
        new public List<AddResource> add;
        new public List<RemoveResource> remove;

        [Serializable]
        public class AddResource
        {
            [JsonProperty(Required = Required.Default)]
            [JsonConverter(typeof(OptionalGuidConverter))]
            public Guid localUrn;

            /// <summary>
            /// Optional here, unlike in the base resource types.
            /// </summary>
            [JsonProperty(Required = Required.Default)]
            public string accessor;

            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredResourceTypeEnumConverter))]
            public ResourceTypeEnum type;

            [JsonProperty(Required = Required.Always)]
            public List<BaseClassify.AddResource.Association> associations;
        }

        [Serializable]
        public class RemoveResource
        {
            [JsonProperty(Required = Required.Default)]
            [JsonConverter(typeof(OptionalGuidConverter))]
            public Guid localUrn;

            [JsonProperty(Required = Required.Default)]
            public string accessor;

            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredResourceTypeEnumConverter))]
            public ResourceTypeEnum type;

            [JsonProperty(Required = Required.Always)]
            public List<BaseClassify.RemoveResource.RemoveAssociation> associations;
        }
        
        [OnDeserialized]
        new public void OnDeserialized(StreamingContext context)
        {
            // An entry fails when localUrn is Guid.Empty and accessor is null or empty; an entry
            // with only accessor "a" passes. A null list is not checked.
            if (add != null && add.Any(r => r.localUrn == Guid.Empty && String.IsNullOrEmpty(r.accessor)))
                throw new Exception("Classify-Add with neither localUrn nor accessor");
            if (remove != null && remove.Any(r => r.localUrn == Guid.Empty && String.IsNullOrEmpty(r.accessor)))
                throw new Exception("Classify-Remove with neither localUrn nor accessor");
        }
        
        /// <summary>
        /// Returns a new instance whose add and remove lists are both null.
        /// </summary>
        public static Classify_LOCREQ_AD MakeTestData_AddFile(string path, Guid selbetoUrn, Guid themeUrn = default(Guid), 
            string storageUnit = "", string mountPoint = "")
        {
            return new Classify_LOCREQ_AD();
        }

        public static Classify_LOCREQ_AD MakeTestData_AddUrl(string url, Guid selbetoUrn, Guid themeUrn = default(Guid))
        {
            // The add list is created empty and remove stays null.
            return new Classify_LOCREQ_AD()
            {
                add = new List<AddResource>()
            };
        }
    }
}
