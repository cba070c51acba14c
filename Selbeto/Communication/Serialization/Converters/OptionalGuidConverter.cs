using System;
using Newtonsoft.Json;

namespace Selbeto.Communication.Serialization.Converters
{
    /// <summary>
    /// Optional Guid: Guid.Empty is written as JSON null, and a null, empty or non-Guid value is
    /// read back as Guid.Empty.
    /// </summary>
    public class OptionalGuidConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value == null || Guid.Empty.Equals(value) ? null : value.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            object value = serializer.Deserialize(reader);

            Guid guid;
            return value != null && Guid.TryParse(value.ToString(), out guid) ? guid : Guid.Empty;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType.Name == typeof(Guid).Name;
        }
    }
}
