/*
 * Reads and writes ThemeSpaceVisibilityEnum as a required field. Uninitialized throws on write. On
 * read, null, empty or non-integer text throws UninitializedThemeSpaceVisibilityEnumException, and
 * integers go to ThemeSpaceVisibilityEnumValues.ToEnum.
 */
using Newtonsoft.Json;
using Selbeto.Data.Enums;
using System;

namespace Selbeto.Communication.Serialization.Converters
{
    public class UninitializedThemeSpaceVisibilityEnumException : Exception
    {
        public UninitializedThemeSpaceVisibilityEnumException(string message) : base(message)
        {
        }
    }

    public class RequiredThemeSpaceVisibilityEnumConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if ((ThemeSpaceVisibilityEnum)value == ThemeSpaceVisibilityEnum.Uninitialized)
                throw new UninitializedThemeSpaceVisibilityEnumException("Uninitialized: " + writer.Path);

            serializer.Serialize(writer, value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            object value = serializer.Deserialize(reader);

            // Null is turned into an empty string first, so the single check below covers both a
            // missing value and "".
            value = value == null ? string.Empty : value.ToString();
            if (string.IsNullOrEmpty(value.ToString()))
                throw new UninitializedThemeSpaceVisibilityEnumException(reader.Path);

            int intValue;
            if (!int.TryParse(value.ToString(), out intValue))
                throw new UninitializedThemeSpaceVisibilityEnumException(reader.Path + "= (" + value + ")");

            // For example, JSON 2 becomes the text "2" and gives ThemeTree. JSON 0 passes the
            // parse but makes ToEnum throw InvalidThemeSpaceVisibilityEnumValuesException.
            return ThemeSpaceVisibilityEnumValues.ToEnum(intValue);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType.Name == typeof(ThemeSpaceVisibilityEnum).Name;
        }
    }
}
