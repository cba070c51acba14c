/*
 * Same shape as CreateSelbeto_SYNRES_SD, with a required Situation_SYNRES_DA situation hiding the
 * inherited one.
 */
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
namespace Selbeto.Communication.Api.MessageBodies
{
	public class CreateSelbeto_SYNRES_DA : CreateSelbeto_SYNRES_SD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNRES_DA situation;
	}
}
