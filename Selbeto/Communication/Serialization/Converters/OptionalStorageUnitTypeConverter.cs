/*
 * Reads and writes StorageUnitTypeEnum as an optional field, writing member names as strings and
 * Uninitialized as an empty string. On read, empty or null gives Uninitialized, integer text goes
 * through StorageUnitTypeEnumValue.ToEnum, and any other text is matched by name.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Serialization.Converters
{
    public class OptionalStorageUnitTypeConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // An empty string rather than null is written so that ReadJson's empty check turns it
            // back into Uninitialized.
            serializer.Serialize(writer, ((StorageUnitTypeEnum)value == StorageUnitTypeEnum.Uninitialized ? string.Empty : ((StorageUnitTypeEnum)value).ToString()));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            object value = serializer.Deserialize(reader);

            value = value == null ? string.Empty : value.ToString();
            if (value.ToString() == string.Empty)
                return StorageUnitTypeEnum.Uninitialized;

            int intValue;
            // A member name, as WriteJson writes it, is read back by name; other text yields
            // Uninitialized, and numbers outside 1 to 4 throw in ToEnum.
            if (!int.TryParse(value.ToString(), out intValue))
            {
                StorageUnitTypeEnum named;
                return Enum.TryParse(value.ToString(), out named) ? named : StorageUnitTypeEnum.Uninitialized;
            }

            return StorageUnitTypeEnumValue.ToEnum(intValue);
        }

        public override bool CanConvert(Type objectType)
        {
            // Only the simple type name is compared, so a nullable StorageUnitTypeEnum, whose type
            // is named Nullable`1, does not match.
            return objectType.Name == typeof(StorageUnitTypeEnum).Name;
        }
    }
}
