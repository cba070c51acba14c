using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Selbeto.Communication.Api.MessageBodies
{
    /// <summary>
    /// Local request for a resource: accessor is a url or a file path, as type says.
    /// </summary>
    public class RequestResource_LOCREQ_AD
    {
        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.accessor = string
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        public string accessor;

        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.type = ResourceTypeEnum
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredResourceTypeEnumConverter))]
        public ResourceTypeEnum type;

        /// <summary>
        /// Empty hook; Json.NET calls it after deserializing, so it is a place for checks on
        /// accessor and type.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(StreamingContext Context)
        {
        }

        /// <summary>
        /// Static helper building a Url request from the given string, unchanged.
        /// </summary>
        public static RequestResource_LOCREQ_AD MakeTestData_Url(string url)
        {
            return new RequestResource_LOCREQ_AD()
            {
                accessor = url,
                type = ResourceTypeEnum.Url
            };
        }

        /// <summary>
        /// Instance method, unlike the Url helper: it needs an existing object although it ignores
        /// it and returns a new one.
        /// </summary>
        public RequestResource_LOCREQ_AD MakeTestData_File(string path)
        {
            return new RequestResource_LOCREQ_AD()
            {
                accessor = path,
                type = ResourceTypeEnum.File
            };
        }
    }

    /// <summary>
    /// Local response adding title and urns to the request. localUrn must be present, while
    /// globalUrn, storageUnits and associationsByTheme may be absent.
    /// </summary>
    public class RequestResource_LOCRES_DA : RequestResource_LOCREQ_AD
    {
        /// <summary>
        /// please do not set the title when you request a new resource, so that the android apps
        /// keep the title its default generate from the url.            
        /// </summary> 
        /// <remarks>
        /// Android has already the capability of requesting the titles of urls. so why sending it ?
        /// nonetheless the feature is allowed
        /// </remarks>
        /// <remarks>
        /// body.title is required
        /// </remarks>    
        [JsonProperty(Required = Required.AllowNull)]
        public string title;

        /// <summary>
        /// local urn is required
        /// </summary>
        /// <remarks>
        /// body.localUrn is required
        /// </remarks>    
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid localUrn;

        /// <summary>
        /// all members are grouped together and are Always or Never required
        /// </summary>
        /// <remarks>
        /// body.globalUrn is required
        /// </remarks>
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(OptionalGuidConverter))]
        public Guid globalUrn;

        /// <summary>
        /// all members are grouped together and are Always or Never required
        /// </summary>
        /// <remarks>
        /// body.storageUnits.file is required
        /// </remarks>
        /// <remarks>
        /// body.storageUnits._id is required
        /// </remarks>
        [JsonProperty(Required = Required.Default)]
        public Dictionary<string, string> storageUnits;

        /// <summary>
        /// all members are grouped together and are Default (you.optional), AllowNull (others.optional) or Always (you.required) or Never (you.forbidden) in each situation
        /// you.define && others.not.define -> associationsByTheme = {/set/ U /others/} when you share, associationsByTheme = {/you/} when the server publishes a broadcast
        /// you.not.define && others.define -> associationsByTheme = {/set/ U /you/} when you publish/share
        /// </summary>
        /// <remarks>
        /// body.associationsByTheme.themeUrn = Dictionary<Guid, BagOfAssociations>
        /// </remarks>
        [JsonProperty(Required = Required.Default)]
        public Dictionary<Guid, Dictionary<Guid, BagOfAssociations>> associationsByTheme;

        /// <summary>
        /// Empty hook run by Json.NET just before this object is written.
        /// </summary>
        [OnSerializing]
        public void OnSerializing(StreamingContext Context)
        {

        }

        /// <summary>
        /// Association data for one theme. Counts default to 0 and the flag to false when their
        /// keys are absent, so absent cannot be told apart from zero or false.
        /// </summary>
        public class BagOfAssociations
        {
            /// <summary>
            /// all members are grouped together and are Default (you.optional), AllowNull (others.optional) or Always (you.required) or Never (you.forbidden) in each situation
            /// you.define && others.not.define -> includesAnAssociationFromMe = {/you/} when you publish/share, includesAnAssociationFromMe = {/set/} when the server publishes a broadcast
            /// you.not.define && others.define -> includesAnAssociationFromMe = {/set/} when you publish/share
            /// </summary>
            /// <remarks>
            /// body.associationsByTheme.themeUrn.includesAnAssociationFromMe = bool
            /// </remarks>
            [JsonProperty(Required = Required.Default)]
            public bool includesAnAssociationFromMe;

            /// <summary>
            /// all members are grouped together and are Default (you.optional), AllowNull (others.optional) or Always (you.required) or Never (you.forbidden) in each situation
            /// you.define && others.not.define -> numberOfAssociationsInTheme = {/you/} when you publish/share, numberOfAssociationsInTheme = {/set/} when the server publishes a broadcast
            /// you.not.define && others.define -> numberOfAssociationsInTheme = {/set/} when you publish/share
            /// </summary>
            /// <remarks>
            /// body.associationsByTheme.themeUrn.numberOfAssociationsInTheme = number
            /// </remarks>
            [JsonProperty(Required = Required.Default)]
            public int numberOfAssociationsInTheme;

            /// <summary>
            /// all members are grouped together and are Default (you.optional), AllowNull (others.optional) or Always (you.required) or Never (you.forbidden) in each situation
            /// you.define && others.not.define -> numberOfAssociationsInTotal = {/you/} when you publish/share, numberOfAssociationsInTotal = {/set/} when the server publishes a broadcast
            /// you.not.define && others.define -> numberOfAssociationsInTotal = {/set/} when you publish/share
            /// </summary>
            /// <remarks>
            /// body.associationsByTheme.themeUrn.numberOfAssociationsInTotal = number   
            /// </remarks>
            [JsonProperty(Required = Required.Default)]
            public int numberOfAssociationsInTotal;

            /// <summary>
            /// member is Always required
            /// </summary>
            /// <remarks>
            /// body.associationsByTheme.themeUrn.associations = non null array
            /// </remarks>
            [JsonProperty(Required = Required.Always)]
            public List<Association> associations;

            /// <summary>
            /// A single association: who made it and when, as integer timestamps.
            /// </summary>
            public class Association
            {
                /// <summary>
                /// all members are grouped together and are Default (you.optional), AllowNull (others.optional) or Always (you.required) or Never (you.forbidden) in each situation
                /// you.define && others.not.define -> by = {/you/} when you publish/share, by = {/set/} when the server publishes a broadcast
                /// you.not.define && others.define -> by = {/set/} when you publish/share
                /// </summary>
                /// <remarks>
                /// body.associationsByTheme.themeUrn.associations.by = Guid
                /// </remarks>
                [JsonProperty(Required = Required.Always)]
                [JsonConverter(typeof(RequiredGuidConverter))]
                public Guid by;

                /// <summary>
                /// all members are grouped together and are Default (you.optional), AllowNull (others.optional) or Always (you.required) or Never (you.forbidden) in each situation
                /// you.define && others.not.define -> localTimestamp = {/you/} when you publish/share, localTimestamp = {/set/} when the server publishes a broadcast
                /// you.not.define && others.define -> localTimestamp = {/set/} when you publish/share
                /// </summary>
                /// <remarks>
                /// body.associationsByTheme.themeUrn.associations.localTimestamp = number
                /// </remarks>
                [JsonProperty(Required = Required.Default)]
                public int localTimestamp;

                /// <summary>
                /// all members are grouped together and are Default (you.optional), AllowNull (others.optional) or Always (you.required) or Never (you.forbidden) in each situation
                /// you.define && others.not.define -> globalTimestamp = {/you/} when you publish/share, globalTimestamp = {/set/} when the server publishes a broadcast
                /// you.not.define && others.define -> globalTimestamp = {/set/} when you publish/share
                /// </summary>
                /// <remarks>
                /// body.associationsByTheme.themeUrn.associations.globalTimestamp = number
                /// </remarks>
                [JsonProperty(Required = Required.Default)]
                public int globalTimestamp;
            }
        }
    }
}
