/*
 * Makes a ResourceTypeEnum field mandatory in JSON and accepts it only as an integer. Writing
 * Uninitialized throws. Reading null, empty or non-integer text throws
 * UninitializedResourceTypeEnumException carrying the JSON path. A valid integer is handed to
 * ResourceTypeEnumValue.ToEnum.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Serialization.Converters
{
    public class UninitializedResourceTypeEnumException : Exception
    {
        public UninitializedResourceTypeEnumException(string message = null)
            : base(message)
        {
        }
    }

    public class RequiredResourceTypeEnumConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if ((ResourceTypeEnum)value == ResourceTypeEnum.Uninitialized)
                throw new UninitializedResourceTypeEnumException(writer.Path);
            serializer.Serialize(writer, value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var resourceTypeEnum = serializer.Deserialize<object>(reader);
            // Normalises the raw value to text, with null becoming an empty string.
            resourceTypeEnum = resourceTypeEnum == null ? string.Empty : resourceTypeEnum.ToString();
            if (resourceTypeEnum.ToString() == string.Empty)
                throw new UninitializedResourceTypeEnumException(reader.Path);
            int parsed;
            // Both 3 and "3" parse to 3, while "abc" or 2.5 fail and are echoed in the message.
            if (!int.TryParse(resourceTypeEnum.ToString(), out parsed))
                throw new UninitializedResourceTypeEnumException(reader.Path + "= (" + resourceTypeEnum + ")");

            return ResourceTypeEnumValue.ToEnum(parsed);
        }

        public override bool CanConvert(Type objectType)
        {
            // Matches on the simple type name only.
            return (objectType.Name == typeof (ResourceTypeEnum).Name);
        }
    }
}
