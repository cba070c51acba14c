/*
 * Maps integer codes to ThemeSpaceVisibilityEnum: 1 Private, 2 ThemeTree, 3 Public. Any other
 * integer throws InvalidThemeSpaceVisibilityEnumValuesException, which
 * RequiredThemeSpaceVisibilityEnumConverter.ReadJson lets pass out unchanged.
 */
using System;

namespace Selbeto.Data.Enums
{
    public class InvalidThemeSpaceVisibilityEnumValuesException : Exception
    {
        public InvalidThemeSpaceVisibilityEnumValuesException()
        {
        }
    }

    public static class ThemeSpaceVisibilityEnumValues
    {
       public static ThemeSpaceVisibilityEnum ToEnum(int value)
        {
            switch (value)
            {
                case 1:
                    return ThemeSpaceVisibilityEnum.Private;
                case 2:
                    return ThemeSpaceVisibilityEnum.ThemeTree;
                case 3:
                    return ThemeSpaceVisibilityEnum.Public;
                default:
                    throw new InvalidThemeSpaceVisibilityEnumValuesException();
            }
        }
    }
}
