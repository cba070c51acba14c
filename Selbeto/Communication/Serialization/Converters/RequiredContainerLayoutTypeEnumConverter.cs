/*
 * Reads and writes ContainerLayoutTypeEnum as a required field in name form. Uninitialized throws
 * on write, and null or empty text throws on read. Any other text must exactly equal a name known
 * to ContainerLayoutTypeEnumValues.ToEnum, or that method throws its own exception.
 */
using Newtonsoft.Json;
using Selbeto.Data.Enums;
using System;

namespace Selbeto.Communication.Serialization.Converters
{
    public class UninitializedContainerLayoutTypeEnumException : Exception
    {
        public UninitializedContainerLayoutTypeEnumException(string message) : base(message)
        {
        }
    }

    public class RequiredContainerLayoutTypeEnumConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if ((ContainerLayoutTypeEnum)value == ContainerLayoutTypeEnum.Uninitialized)
                throw new UninitializedContainerLayoutTypeEnumException("Uninitialized: " + writer.Path);

            // The member name is written, not the number, because ReadJson accepts only names.
            // "freespace", "list" and "tabs" read back, while "Tabs" would make ToEnum throw.
            serializer.Serialize(writer, value.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            object value = serializer.Deserialize(reader);

            if (value == null || string.IsNullOrEmpty(value.ToString()))
                throw new UninitializedContainerLayoutTypeEnumException(reader.Path);

            return ContainerLayoutTypeEnumValues.ToEnum(value.ToString());
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType.Name == typeof(ContainerLayoutTypeEnum).Name;
        }
    }
}
