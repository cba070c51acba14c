/*
 * CreateSelbeto_SYNRES_SD derives from no other body shown here and needs situation, structure and
 * selbeto to be present in the JSON.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;

			
namespace Selbeto.Communication.Api.MessageBodies
{
	public class CreateSelbeto_SYNRES_SD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNRES_SD situation;
        [JsonProperty(Required = Required.Always)]
        public Structure structure;
        [JsonProperty(Required = Required.Always)]
        public Selbeto selbeto;

        /// <summary>
        /// urn and localUrn must both be present and are read through RequiredGuidConverter; origin
        /// may be absent and then stays Guid.Empty.
        /// </summary>
        public class Selbeto
        {
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid urn;
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid localUrn;
		    [JsonProperty( Required = Required.Default )]
		    [JsonConverter( typeof( OptionalGuidConverter ) )]
		    public Guid origin;
		}

		/// <summary>
		/// Carries only hostContainer, without the layout fields of the local request's Structure.
		/// </summary>
		public class Structure
        {
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid hostContainer;
		}
	}
}
