/*
 * Defines the invitation message bodies for each request, response and broadcast step, all derived
 * from the local request type. Each subclass declares its own situation field with the same name,
 * which hides the inherited one. Code holding a subclass reference reads the subclass field, and
 * code holding a base reference reads the base field. The invitee and invitation type are
 * inherited unchanged, and the two broadcast variants add a required private space container.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class Invite_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_LOCREQ_AD situation;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid invitee;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredInviteTypeConverter))]
        public InviteTypeEnum invitationType;
    }

    [Serializable]
    public class Invite_LOCRES_DA : Invite_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_LOCRES_DA situation;
    }

    [Serializable]
    public class Invite_SYNREQ_DS : Invite_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNREQ_DS situation;
    }

    [Serializable]
    public class Invite_SYNRES_SD : Invite_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNRES_SD situation;
    }

    [Serializable]
    public class Invite_SYNRES_DA : Invite_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNRES_DA situation;
    }

    [Serializable]
    public class Invite_BRCAST_SD : Invite_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_BRCAST_SD situation;
        /// <summary>
        /// Only the broadcast variants carry a private space, and here it must be present.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public CreateTheme_BRCAST_SD.Container privateSpace;
    }

    [Serializable]
    public class Invite_BRCAST_DA : Invite_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_BRCAST_DA situation;
        [JsonProperty(Required = Required.Always)]
        public CreateTheme_BRCAST_DA.Container privateSpace;
    }
}
