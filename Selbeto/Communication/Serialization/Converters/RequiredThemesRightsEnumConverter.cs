/*
 * Reads and writes RightsEnum as a required field. Uninitialized throws on write. On read, null,
 * empty or non-integer text throws UninitializedThemesRightsEnumException with the reader's path.
 */
using Newtonsoft.Json;
using Selbeto.Data.Enums;
using System;

namespace Selbeto.Communication.Serialization.Converters
{
    public class UninitializedThemesRightsEnumException : Exception
    {
        public UninitializedThemesRightsEnumException(string message) : base(message)
        {
        }
    }

    public class RequiredThemesRightsEnumConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if ((RightsEnum)value == RightsEnum.Uninitialized)
                throw new UninitializedThemesRightsEnumException("Uninitialized: " + writer.Path);

            serializer.Serialize(writer, value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            object value = serializer.Deserialize(reader);

            value = value == null ? string.Empty : value.ToString();
            if (value.ToString() == string.Empty)
                throw new UninitializedThemesRightsEnumException(reader.Path);

            int intValue;
            if (!int.TryParse(value.ToString(), out intValue))
                throw new UninitializedThemesRightsEnumException(reader.Path + "= (" + value + ")");

            // RightsEnumValue.ToEnum accepts 1 to 4, giving Icon, Follow, User and Owner. Any
            // other integer, such as 0, throws InvalidThemesRightsEnumValueException from there
            // rather than the exception above.
            return RightsEnumValue.ToEnum(intValue);
        }

        public override bool CanConvert(Type objectType)
        {
            // Only the simple type name is compared, so a nullable RightsEnum does not match.
            return objectType.Name == typeof(RightsEnum).Name;
        }
    }
}
