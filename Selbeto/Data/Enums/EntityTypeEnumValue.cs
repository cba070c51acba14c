/*
 * Maps integer codes to EntityTypeEnum: 1 gives Selbeto and 2 gives Container. Any other value,
 * including 0, throws InvalidEntityTypeEnumValueException.
 */
using System;

namespace Selbeto.Data.Enums
{
    public class InvalidEntityTypeEnumValueException : Exception
    {
        public InvalidEntityTypeEnumValueException()
        {
        }
    }

    public static class EntityTypeEnumValue
    {
        public static EntityTypeEnum ToEnum(int value)
        {
            switch (value)
            {
                case 1:
                    return EntityTypeEnum.Selbeto;
                case 2:
                    return EntityTypeEnum.Container;
                default:
                    throw new InvalidEntityTypeEnumValueException();
            }
        }
    }
}
