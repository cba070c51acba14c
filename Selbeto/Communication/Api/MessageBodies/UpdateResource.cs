/*
 * Holds the JSON message bodies for a resource update: title, type, global urn and situation. Only
 * _SYNREQ_DS rewrites ids. Each Get method lists the ids that its matching Fix method later looks
 * up in a local-to-global dictionary and overwrites in place, so the dictionary must contain every
 * id the Get call returned. The other classes carry the update onward with a situation type for
 * each stage.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
	using Interfaces;

    [Serializable]
    public class UpdateResource_SYNREQ_DS : IEntitiesMissingGlobalUrns, IThemesMissingGlobalUrns, IResourceMissingGlobalUrns
    {
        /// <summary>
        /// Required.AllowNull means the JSON must contain this key, though its value may be null.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_SYNREQ_DS situation;

        [JsonProperty(Required = Required.AllowNull)]
        public string title;

        [JsonProperty(Required = Required.AllowNull)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid globalUrn;

        [JsonProperty(Required = Required.AllowNull)]
        [JsonConverter(typeof(RequiredResourceTypeEnumConverter))]
        public ResourceTypeEnum type;

        /// <summary>
        /// Resource updates name no entities, so nothing is listed and the fix reports success
        /// without reading the dictionary.
        /// </summary>
        public IEnumerable<Guid> GetEntitiesMissingGlobalUrns() { return new List<Guid>(); }
        public bool FixEntitiesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns) { return true; }

        public IEnumerable<Guid> GetThemesMissingGlobalUrns()
        {
            // Throws if situation is null, since inTheme is read straight from it.
            return new List<Guid> { situation.inTheme };
        }

        public bool FixThemesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            // Example: with {L: G}, an inTheme of L becomes G and the result is true. With {L:
            // Guid.Empty} or no L key, it returns false and inTheme stays L.
            if (!localAndGlobalUrns.ContainsKey(situation.inTheme)) { return false; }

            if (localAndGlobalUrns[situation.inTheme] != Guid.Empty) { situation.inTheme = localAndGlobalUrns[situation.inTheme]; } else { return false; }

            return true;
        }

        /// <summary>
        /// An unpublished resource is sent under its local urn, swapped for its global urn once
        /// the server has given one.
        /// </summary>
        public IEnumerable<Guid> GetResourcesMissingGlobalUrns()
        {
            return new List<Guid> { globalUrn };
        }

        public bool FixResourcesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            if (!localAndGlobalUrns.ContainsKey(globalUrn)) { return false; }

            // Unlike the theme fix, a key mapped to Guid.Empty leaves globalUrn unchanged and
            // still returns true.
            if (localAndGlobalUrns[globalUrn] != Guid.Empty) { globalUrn = localAndGlobalUrns[globalUrn]; }

            return true;
        }
    }

    public class UpdateResource_SYNRES_SD
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_SYNRES_SD situation;

        [JsonProperty(Required = Required.AllowNull)]
        public string title;

        [JsonProperty(Required = Required.AllowNull)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid globalUrn;

        [JsonProperty(Required = Required.AllowNull)]
        [JsonConverter(typeof(RequiredResourceTypeEnumConverter))]
        public ResourceTypeEnum type;

        /// <summary>
        /// Json.NET calls this after filling the fields; its body is empty, so it changes nothing.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(StreamingContext Context) { }
    }

    public class UpdateResource_SYNRES_DA : UpdateResource_LOCRES_DA
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_SYNRES_DA situation;
    }

    public class UpdateResource_BRCAST_SD : UpdateResource_SYNRES_SD
    {
        /// <summary>
        /// Hides the inherited situation field, so the broadcast carries a Situation_BRCAST_SD
        /// instead of a Situation_SYNRES_SD.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_BRCAST_SD situation;
    }

    public class UpdateResource_BRCAST_DA : UpdateResource_LOCRES_DA
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_BRCAST_DA situation;
    }
}
