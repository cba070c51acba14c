/*
 * Body of an active-user message: a required email and a required map of untyped parameters.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Communication.Api.Common;

namespace Selbeto.Communication.Api.Common {
    public class AbstractActiveUserMessageBody {
        [JsonProperty(Required = Required.Always)]
        public string email;

        [JsonProperty(Required = Required.Always)]
        public Dictionary<string, object> parameters;

        /// <summary>
        /// Throws InvalidJsonException when email is null or empty; otherwise returns true.
        /// </summary>
        public bool ShouldSerializeEmail() {
            if(string.IsNullOrEmpty(this.email)) throw new InvalidJsonException();
            return true;
        }
    }
}
