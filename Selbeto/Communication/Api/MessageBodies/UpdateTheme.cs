using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    using Interfaces;

    /// <summary>
    /// Theme edit. name, colour and icon are all optional in the JSON.
    /// </summary>
    [Serializable]
    public class UpdateTheme_LOCREQ_AD
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_LOCREQ_AD situation;

        [JsonProperty(Required = Required.Default)]
        public string name;

        /// <summary>
        /// Json.NET reads this default only under DefaultValueHandling Ignore or Populate. A new
        /// object still starts with colour 0.
        /// </summary>
        [DefaultValue(16777215)]
        [JsonProperty(Required = Required.Default)]
        [JsonConverter(typeof(ColourConverter))]
        public UInt32 colour;

        [JsonProperty(Required = Required.Default)]
        public string icon;

        /// <summary>
        /// Null or empty strings and a colour of 0 count as not given and leave the field at its
        /// default, so colour 0 cannot be set through this helper.
        /// </summary>
        public static UpdateTheme_LOCREQ_AD MakeTestData(string name = null, UInt32 colour = 0u, string icon = null)
        {
            // situation is created so the required situation key holds an object, with inTheme
            // left at its default.
            var rc = new UpdateTheme_LOCREQ_AD() {situation = new Situation_LOCREQ_AD() {inTheme = default(Guid)}};
            if (!string.IsNullOrEmpty(name)) { rc.name = name; }
            if (colour != 0u) { rc.colour = colour; }
            if (!string.IsNullOrEmpty(icon)) { rc.icon = icon; }
            return rc;
        }
    }

    /// <summary>
    /// From Laptop to Web: Laptop has edited a Theme.  
    /// Send the new properties.  At the moment this is just a request version of request with an LocRES history request and 
    /// the url or the edited Theme
    /// No DA Laptop yet.
    /// </summary>
    [Serializable]
    public class UpdateTheme_LOCRES_DA : UpdateTheme_LOCREQ_AD
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_LOCRES_DA situation;
    }

    /// <summary>
    /// Derives straight from LOCREQ_AD, not from LOCRES_DA. Only the situation's theme can be a
    /// local id.
    /// </summary>
    [Serializable]
    public class UpdateTheme_SYNREQ_DS : UpdateTheme_LOCREQ_AD, IEntitiesMissingGlobalUrns, IThemesMissingGlobalUrns
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_SYNREQ_DS situation;

        public IEnumerable<Guid> GetEntitiesMissingGlobalUrns()
        {
            // No entity ids to swap, so fixing always succeeds.
            return new List<Guid>();
        }

        public bool FixEntitiesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            return true;
        }

        public IEnumerable<Guid> GetThemesMissingGlobalUrns()
        {
            return new List<Guid> { situation.inTheme };
        }

        public bool FixThemesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            // Returns false with no change when the map lacks inTheme or maps it to Guid.Empty.
            if (!localAndGlobalUrns.ContainsKey(situation.inTheme)) { return false; }

            if (localAndGlobalUrns[situation.inTheme] != Guid.Empty) { situation.inTheme = localAndGlobalUrns[situation.inTheme]; } else { return false; }

            return true;
        }
    }

    /// <summary>
    /// Filled in and forwarded msg that is replied to Lap with a response (hopefully positive) request to 
    /// update local database 
    /// </summary>
    public class UpdateTheme_SYNRES_SD : UpdateTheme_LOCREQ_AD
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_SYNRES_SD situation;
    }

    /// <summary>
    /// Like the SD reply, inherits name, colour and icon from the local request, with its own
    /// situation type.
    /// </summary>
    public class UpdateTheme_SYNRES_DA : UpdateTheme_LOCREQ_AD
    {
        [JsonProperty(Required = Required.AllowNull)]
        public Situation_SYNRES_DA situation;
    }
}
