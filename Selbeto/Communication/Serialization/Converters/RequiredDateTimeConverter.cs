/*
 * Reads and writes required DateTime fields, treating DateTime.MinValue as unset, so writing it
 * throws UninitializedDateTimeFieldException with the writer's path. On read, null or empty
 * throws, and a value the reader already parsed as DateTime is returned as is. Other text is
 * parsed, and a failure throws with the path and the raw text.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Serialization.Converters
{
    public class UninitializedDateTimeFieldException : Exception
    {
        public UninitializedDateTimeFieldException(string message)
            : base(message)
        { }
    }

    public class RequiredDateTimeConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A DateTime that was never assigned holds default(DateTime), which equals
            // DateTime.MinValue, so this check catches it.
            if (DateTime.MinValue != (DateTime)value)
                serializer.Serialize(writer, value);
            else
                throw new UninitializedDateTimeFieldException("Min DateTime : " + writer.Path);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            object value = serializer.Deserialize(reader);

            if (value == null || string.IsNullOrEmpty(value.ToString()))
                throw new UninitializedDateTimeFieldException(reader.Path);

            // Date strings usually arrive already parsed by the reader, with their fraction and
            // kind.
            if (value is DateTime)
                return value;

            DateTime objectValue;

            // DateTime.TryParse without a culture argument uses the current culture's formats.
            if (!DateTime.TryParse(value.ToString(), out objectValue))
                throw new UninitializedDateTimeFieldException(reader.Path + "= (" + value + ")");

            return objectValue;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType.Name == typeof(DateTime).Name;
        }
    }
}
