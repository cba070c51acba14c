/*
 * Converts colour values between JSON and uint, treating 0 on write and null or empty on read as
 * 2^24 - 1, that is 16777215. Text that is not a whole number from 0 to 4294967295 throws
 * InvalidColourException carrying the reader's JSON path.
 */
using System;
using Newtonsoft.Json;

namespace Selbeto.Communication.Serialization.Converters
{
    public class InvalidColourException : Exception
    {
        public InvalidColourException(string message) : base(message)
        {
        }
    }

    public class ColourConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The cast to uint means only a boxed uint can be written. 0 becomes 16777215, and any
            // other value, such as 255, is written unchanged.
            serializer.Serialize(writer, ((uint) value == 0 ? (uint) (Math.Pow(2.0, 24.0) - 1) : value));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            object value = serializer.Deserialize(reader);

            value = value == null ? string.Empty : value.ToString();
            if (value.ToString() == string.Empty)
                return (uint) (Math.Pow(2.0, 24.0) - 1);

            uint intValue;
            if (!uint.TryParse(value.ToString(), out intValue))
                throw new InvalidColourException(reader.Path);

            return intValue;
        }

        public override bool CanConvert(Type objectType)
        {
            return true;
        }
    }
}
