/*
 * Maps integer codes to ResourceTypeEnum: 1 gives Url, 2 Note and 3 File. Any other integer, such
 * as 0, throws InvalidResourceTypeEnumValueException. This is the numeric counterpart to the
 * key-based guess in ResourcesHelpers, which never yields Note.
 */
using System;

namespace Selbeto.Data.Enums
{
    public class InvalidResourceTypeEnumValueException : Exception
    {
        public InvalidResourceTypeEnumValueException()
        {
        }
    }

    public static class ResourceTypeEnumValue
    {
        public static ResourceTypeEnum ToEnum(int value)
        {
            switch (value)
            {
                case 1:
                    return ResourceTypeEnum.Url;
                case 2:
                    return ResourceTypeEnum.Note;
                case 3:
                    return ResourceTypeEnum.File;
                default:
                    throw new InvalidResourceTypeEnumValueException();
            }
        }
    }
}
