/*
 * CreateSelbeto_LOCRES_DA hides all three fields of the local request: situation becomes
 * Situation_LOCRES_DA, selbeto adds a required localUrn and owner, and structure uses a Structure
 * subclass with no new members, so its JSON shape matches the base one; CreateSelbeto_SYNREQ_DS
 * reuses that Structure type.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
	[Serializable]
	public class CreateSelbeto_LOCRES_DA : CreateSelbeto_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_LOCRES_DA situation;
        [JsonProperty(Required = Required.Always)]
        public new Selbeto selbeto;
        [JsonProperty(Required = Required.Always)]
        public new Structure structure;

        [Serializable]
        public new class Selbeto : CreateSelbeto_LOCREQ_AD.Selbeto
        {
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid localUrn;
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid owner;
		}

		[Serializable]
		public new class Structure : CreateSelbeto_LOCREQ_AD.Structure
        {
		}
	}
}
