using System;
using Newtonsoft.Json;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Serialization.Converters
{
    /// <summary>
    /// Logical operator written as "and" or "or"; any other value is read back as Uninitialized.
    /// </summary>
    public class LogicalOperatorEnumConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, LogicalOperatorEnumValue.ToString((LogicalOperatorEnum)value));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return LogicalOperatorEnumValue.ToEnum(serializer.Deserialize(reader));
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType.Name == typeof(LogicalOperatorEnum).Name;
        }
    }
}
