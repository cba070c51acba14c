using System;
using Newtonsoft.Json;

namespace Selbeto.Communication.Serialization.Converters
{
    /// <summary>
    /// Optional date: DateTime.MinValue stands for unset and is written as JSON null; null, empty
    /// or unparsable text is read back as DateTime.MinValue.
    /// </summary>
    public class OptionalDateTimeConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (DateTime.MinValue != (DateTime)value)
                serializer.Serialize(writer, value);
            else
                writer.WriteNull();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            object value = serializer.Deserialize(reader);

            // Date strings usually arrive already parsed by the reader.
            if (value is DateTime)
                return value;

            DateTime objectValue;
            return value != null && DateTime.TryParse(value.ToString(), out objectValue) ? objectValue : DateTime.MinValue;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType.Name == typeof(DateTime).Name;
        }
    }
}
