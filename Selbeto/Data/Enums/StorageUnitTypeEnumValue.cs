/*
 * Maps integer codes to StorageUnitTypeEnum: 1 Local, 2 AnotherLocal, 3 Dropbox, 4 GoogleDrive.
 * Other integers throw InvalidStorageUnitTypeEnumValueException, which
 * OptionalStorageUnitTypeConverter does not catch. So numeric text such as "7" fails there, even
 * though that converter otherwise falls back to Uninitialized.
 */
using System;

namespace Selbeto.Data.Enums
{
    public class InvalidStorageUnitTypeEnumValueException : Exception
    {
        public InvalidStorageUnitTypeEnumValueException()
        {
        }
    }

    public static class StorageUnitTypeEnumValue
    {
        public static StorageUnitTypeEnum ToEnum(int value)
        {
            switch (value)
            {
                case 1:
                    return StorageUnitTypeEnum.Local;
                case 2:
                    return StorageUnitTypeEnum.AnotherLocal;
                case 3:
                    return StorageUnitTypeEnum.Dropbox;
                case 4:
                    return StorageUnitTypeEnum.GoogleDrive;
                default:
                    throw new InvalidStorageUnitTypeEnumValueException();
            }
        }
    }
}
