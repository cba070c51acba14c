/*
 * Maps integer codes to RightsEnum: 1 Icon, 2 Follow, 3 User, 4 Owner. Any other integer throws
 * InvalidThemesRightsEnumValueException, which passes straight out of
 * RequiredThemesRightsEnumConverter.ReadJson.
 */
using System;

namespace Selbeto.Data.Enums
{
    public class InvalidThemesRightsEnumValueException : Exception
    {
        public InvalidThemesRightsEnumValueException()
        {
        }
    }

    public static class RightsEnumValue
    {
        public static RightsEnum ToEnum(int value)
        {
            switch (value)
            {
                case 1:
                    return RightsEnum.Icon;
                case 2:
                    return RightsEnum.Follow;
                case 3:
                    return RightsEnum.User;
                case 4:
                    return RightsEnum.Owner;
                default:
                    throw new InvalidThemesRightsEnumValueException();
            }
        }
    }
}
