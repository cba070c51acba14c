namespace Selbeto.Communication.Api.MessageBodies
{
    /// <summary>
    /// Only the numeric code is carried. Its meaning is set by the receivers.
    /// </summary>
    public class DA_Status
    {
        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public int code;
    }
}
