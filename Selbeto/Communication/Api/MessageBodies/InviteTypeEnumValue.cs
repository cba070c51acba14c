/*
 * Turns a raw integer into an InviteTypeEnum and rejects unknown codes with a dedicated exception.
 */
using System;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class InvalidInviteTypeEnumValueException : Exception
    {
        public InvalidInviteTypeEnumValueException() { }
    }

    public static class InviteTypeEnumValue
    {
        /// <summary>
        /// Only 1 and 2 are accepted: ToEnum(2) returns Intendant, while ToEnum(0) or ToEnum(3)
        /// throws.
        /// </summary>
        public static InviteTypeEnum ToEnum(int value)
        {
            switch (value)
            {
                case 1:
                    return InviteTypeEnum.Participant;
                case 2:
                    return InviteTypeEnum.Intendant;
                default:
                    throw new InvalidInviteTypeEnumValueException();
            }
        }
    }
}
