/*
 * CreateSelbeto_BRCAST_SD extends the local create request: situation becomes Situation_BRCAST_SD
 * and selbeto gains a required urn on top of the inherited optional fields, while structure is
 * inherited unchanged.
 */
using System;
using Selbeto.Communication.Serialization.Converters;
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;

namespace Selbeto.Communication.Api.MessageBodies
{
	public class CreateSelbeto_BRCAST_SD : CreateSelbeto_LOCREQ_AD
	{
		[JsonProperty( Required = Required.Always )]
		public Situation_BRCAST_SD situation;
		[JsonProperty( Required = Required.Always )]
		public new Selbeto selbeto;

		public new class Selbeto : CreateSelbeto_LOCREQ_AD.Selbeto
		{
			[JsonProperty( Required = Required.Always )]
			[JsonConverter( typeof( RequiredGuidConverter ) )]
			public Guid urn;
		}
	}
}
