/*
 * Reads and writes PublishingStrategyEnum as a required integer field; the class has no access
 * modifier, so it is visible only inside its assembly. Writing Uninitialized throws with just the
 * writer's path as the message. Reading null, empty or non-integer text throws with the reader's
 * path. Integers 1 to 4 map through PublishingStrategyEnumValues.ToEnum, and any other integer
 * makes that method throw.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Serialization.Converters
{
    public class UninitializedPublishingStrategyEnumException : Exception
    {
        public UninitializedPublishingStrategyEnumException(string message = null)
            : base(message)
        { }
    }

    class RequiredPublishingStrategyEnumConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if ((PublishingStrategyEnum)value == PublishingStrategyEnum.Uninitialized)
                throw new UninitializedPublishingStrategyEnumException(writer.Path);

            // Casting to int makes the serializer emit a JSON number even if it would otherwise
            // write enums by name.
            serializer.Serialize(writer, (int)(PublishingStrategyEnum)value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            object value = serializer.Deserialize(reader);

            value = value == null ? string.Empty : value.ToString();
            if (value.ToString() == string.Empty)
                throw new UninitializedPublishingStrategyEnumException(reader.Path);

            int intValue;
            if (!int.TryParse(value.ToString(), out intValue))
                throw new UninitializedPublishingStrategyEnumException(reader.Path + "= (" + value + ")");

            return PublishingStrategyEnumValues.ToEnum(intValue);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType.Name == typeof(PublishingStrategyEnum).Name;
        }
    }
}
