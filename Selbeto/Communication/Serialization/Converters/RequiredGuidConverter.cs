/*
 * Makes a GUID field mandatory in JSON. Writing Guid.Empty throws, as does reading a null, empty
 * or empty-GUID value; each throws UninitializedGuidFieldException with the JSON path.
 */
using System;
using Newtonsoft.Json;

namespace Selbeto.Communication.Serialization.Converters
{
    public class RequiredGuidConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (Guid.Empty != (Guid)value)
                serializer.Serialize(writer, value.ToString());
            else
            {
                throw new UninitializedGuidFieldException(writer.Path);
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var guid = serializer.Deserialize<object>(reader);
            // A null or empty-string value fails here, before any GUID parse.
            if (guid == null || String.IsNullOrEmpty(guid.ToString()))
                throw new UninitializedGuidFieldException(reader.Path);
            // A value that parses to Guid.Empty fails with its raw text appended to the path.
            if (serializer.Deserialize<Guid>(reader) == Guid.Empty)
                throw new UninitializedGuidFieldException(reader.Path + "= (" + guid + ")");

            return serializer.Deserialize<Guid>(reader);
        }

        public override bool CanConvert(Type objectType)
        {
            // Matches on the simple type name only.
            return (objectType.Name == typeof(Guid).Name);
        }
    }
}
