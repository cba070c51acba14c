/*
 * Reads and writes EntityTypeEnum as a required field. Uninitialized throws on write. On read,
 * null, empty or non-integer text throws UninitializedEntityTypeEnumException, and integers go to
 * EntityTypeEnumValue.ToEnum.
 */
using Newtonsoft.Json;
using Selbeto.Data.Enums;
using System;

namespace Selbeto.Communication.Serialization.Converters
{
    public class UninitializedEntityTypeEnumException : Exception
    {
        public UninitializedEntityTypeEnumException(string message) : base(message)
        {
        }
    }

    public class RequiredEntityTypeEnumConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if ((EntityTypeEnum)value == EntityTypeEnum.Uninitialized)
                throw new UninitializedEntityTypeEnumException("Uninitialized: " + writer.Path);

            serializer.Serialize(writer, value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            object value = serializer.Deserialize(reader);

            value = value == null ? string.Empty : value.ToString();
            if (value.ToString() == string.Empty)
                throw new UninitializedEntityTypeEnumException(reader.Path);

            int intValue;
            // The JSON string "Container" fails here and throws, since only integer text is
            // accepted.
            if (!int.TryParse(value.ToString(), out intValue))
                throw new UninitializedEntityTypeEnumException(reader.Path + "= (" + value + ")");

            // Only 1 and 2 map. An integer such as 5 passes the parse, but then ToEnum throws
            // InvalidEntityTypeEnumValueException instead.
            return EntityTypeEnumValue.ToEnum(intValue);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType.Name == typeof(EntityTypeEnum).Name;
        }
    }
}
