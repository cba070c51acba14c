/*
 * Invitation kinds; Uninitialized is 0, the default of an unset field.
 */
namespace Selbeto.Communication.Api.MessageBodies {
    public enum InviteTypeEnum {
        Uninitialized,
        Participant,
        Intendant
    }
}
