using System;
using Newtonsoft.Json;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Serialization.Converters
{
    /// <summary>
    /// Language written as its member name ("fr_FR"); Uninitialized is written as JSON null, and
    /// null or unknown text is read back as Uninitialized.
    /// </summary>
    public class LangEnumConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, (LangEnum)value == LangEnum.Uninitialized ? null : value.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            object value = serializer.Deserialize(reader);
            return LangEnumValues.ToEnum(value?.ToString());
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType.Name == typeof(LangEnum).Name;
        }
    }
}
