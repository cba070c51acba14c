/*
 * Holds the JSON message bodies for editing a Selbeto: names per language, visual properties,
 * icon, confidential flag and situation. The bodies form an inheritance chain, _LOCREQ_AD to
 * _LOCRES_DA to _SYNREQ_DS, and each level hides situation with its own type. _SYNREQ_DS adds urn
 * and implements the missing-global-urn interfaces, swapping urn and situation.inTheme for the
 * global ids found in a local-to-global dictionary. The response bodies carry only situation and
 * localUrn, while _BRCAST_SD repeats the edited fields under urn.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    using Interfaces;

    [Serializable]
    public class UpdateSelbeto_LOCREQ_AD
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_LOCREQ_AD situation;

        [JsonProperty(Required = Required.AllowNull)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid localUrn;

        /// <summary>
        /// Required.Always makes deserialization fail if names is missing or null.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public Dictionary<LangEnum, string> names;

        /// <summary>
        /// Required.Default lets the key be omitted, which leaves firstNameLang at its enum
        /// default.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(LangEnumConverter))]
        public LangEnum firstNameLang;

        /// <summary>
        /// The values are typed dynamic, so members read from them are resolved only at run time.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public Dictionary<string, dynamic> visualProperties;

        [JsonProperty(Required = Required.AllowNull)]
        public bool confidential;

        [JsonProperty(Required = Required.Always)]
        public string icon;
    }

    /// <summary>
    /// From Laptop to Web: Laptop has edited a Selbeto.  
    /// Send the new properties.  At the mointe this is just a request version of request with an LocRES history request and 
    /// the url or the edited Selbeto.  Will leter have attributes like name, theme, confidential flag, etc
    /// 
    /// No DA Laptop yet.
    /// </summary>
    [Serializable]
    public class UpdateSelbeto_LOCRES_DA : UpdateSelbeto_LOCREQ_AD
    {
        /// <summary>
        /// This field hides the inherited situation; code that holds the object as
        /// UpdateSelbeto_LOCREQ_AD still reaches the base field.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_LOCRES_DA situation;
    }

    [Serializable]
    public class UpdateSelbeto_SYNREQ_DS : UpdateSelbeto_LOCRES_DA, IEntitiesMissingGlobalUrns, IThemesMissingGlobalUrns
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_SYNREQ_DS situation;

        /// <summary>
        /// This is the entity id that the fix below replaces; the inherited localUrn is neither
        /// listed nor rewritten.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid urn;

        public IEnumerable<Guid> GetEntitiesMissingGlobalUrns()
        {
            return new List<Guid> { urn };
        }

        public bool FixEntitiesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            if (!localAndGlobalUrns.ContainsKey(urn)) { return false; }

            // Example: with {U: G}, urn U becomes G and true is returned. A key mapped to
            // Guid.Empty returns false and keeps U.
            if (localAndGlobalUrns[urn] != Guid.Empty) { urn = localAndGlobalUrns[urn]; } else { return false; }

            return true;
        }

        public IEnumerable<Guid> GetThemesMissingGlobalUrns()
        {
            // Reads the situation declared on this class, so it throws if that field is null.
            return new List<Guid> { situation.inTheme };
        }

        public bool FixThemesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            // Follows the same rule as the entity fix: a missing key or an empty mapping returns
            // false and leaves inTheme unchanged.
            if (!localAndGlobalUrns.ContainsKey(situation.inTheme)) { return false; }

            if (localAndGlobalUrns[situation.inTheme] != Guid.Empty) { situation.inTheme = localAndGlobalUrns[situation.inTheme]; } else { return false; }

            return true;
        }
    }

    /// <summary>
    /// Filled in and forwarded msg that is replied to Lap with a response (hopefully positive) request to 
    /// update local database 
    /// </summary>
    public class UpdateSelbeto_SYNRES_SD
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_SYNRES_SD situation;

        [JsonProperty(Required = Required.AllowNull)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid localUrn;
    }

    public class UpdateSelbeto_SYNRES_DA : UpdateSelbeto_SYNRES_SD
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_SYNRES_DA situation;
    }

    /// <summary>
    /// Does not derive from the request bodies: it repeats their fields but names the id urn
    /// instead of localUrn.
    /// </summary>
    public class UpdateSelbeto_BRCAST_SD
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_BRCAST_SD situation;

        [JsonProperty(Required = Required.AllowNull)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid urn;

        [JsonProperty(Required = Required.Always)]
        public Dictionary<LangEnum, string> names;

        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(LangEnumConverter))]
        public LangEnum firstNameLang;

        [JsonProperty(Required = Required.Always)]
        public Dictionary<string, dynamic> visualProperties;

        [JsonProperty(Required = Required.AllowNull)]
        public bool confidential;

        [JsonProperty(Required = Required.Always)]
        public string icon;
    }

    /// <summary>
    /// Inherits localUrn and the edited fields from _LOCRES_DA, not the urn that _BRCAST_SD uses.
    /// </summary>
    public class UpdateSelbeto_BRCAST_DA : UpdateSelbeto_LOCRES_DA
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_BRCAST_DA situation;
    }
}
