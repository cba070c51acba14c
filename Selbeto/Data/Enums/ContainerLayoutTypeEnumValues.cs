/*
 * Maps layout names to ContainerLayoutTypeEnum by an exact, case-sensitive match of "freespace",
 * "list" or "tabs". Any other string, including null, reaches the default case and throws
 * InvalidContainerLayoutTypeEnumValueException.
 */
using System;

namespace Selbeto.Data.Enums
{
    public class InvalidContainerLayoutTypeEnumValueException : Exception
    {
        public InvalidContainerLayoutTypeEnumValueException()
        {
        }
    }

    public static class ContainerLayoutTypeEnumValues
    {
        public static ContainerLayoutTypeEnum ToEnum(string value)
        {
            switch (value)
            {
                case "freespace":
                    return ContainerLayoutTypeEnum.freespace;
                case "list":
                    return ContainerLayoutTypeEnum.list;
                case "tabs":
                    return ContainerLayoutTypeEnum.tabs;
                default:
                    throw new InvalidContainerLayoutTypeEnumValueException();
            }
        }
    }
}
