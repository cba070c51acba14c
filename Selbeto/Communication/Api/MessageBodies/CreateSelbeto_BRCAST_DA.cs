/*
 * CreateSelbeto_BRCAST_DA extends the SD body with a Situation_BRCAST_DA situation and a selbeto
 * whose type derives from the SD Selbeto, so the JSON selbeto needs urn, localUrn and owner, all
 * read through RequiredGuidConverter.
 */
using System;
using Selbeto.Communication.Serialization.Converters;
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;

namespace Selbeto.Communication.Api.MessageBodies
{
	public class CreateSelbeto_BRCAST_DA : CreateSelbeto_BRCAST_SD
	{
		[JsonProperty( Required = Required.Always )]
		public Situation_BRCAST_DA situation;
		[JsonProperty( Required = Required.Always )]
		public new Selbeto selbeto;

		public new class Selbeto : CreateSelbeto_BRCAST_SD.Selbeto
		{
			[JsonProperty( Required = Required.Always )]
			[JsonConverter( typeof( RequiredGuidConverter ) )]
			public Guid localUrn;
			[JsonProperty( Required = Required.Always )]
			[JsonConverter( typeof( RequiredGuidConverter ) )]
			public Guid owner;
		}
	}
}
