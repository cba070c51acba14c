/*
 * Theme deletion response body with a situation and an optional map of entities to new owners.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

using Selbeto.Communication.Api.Common;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class DeleteTheme_LOCRES_DA
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_LOCRES_DA situation;

        /// <summary>
        /// DeleteTheme_SYNREQ_DS rewrites the keys through the entity urn map and the values
        /// through the theme urn map; null means there are no entries.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public Dictionary<Guid, Guid> entitiesNewOwners;
    }
}
