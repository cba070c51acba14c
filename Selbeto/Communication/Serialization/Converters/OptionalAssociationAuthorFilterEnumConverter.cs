/*
 * Reads and writes AssociationAuthorFilterEnum as an optional field. Uninitialized is written as
 * JSON null, and on read null, empty or non-integer text all become Uninitialized instead of
 * failing.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Serialization.Converters
{
    public class OptionalAssociationAuthorFilterEnumConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Any other member is handed to the serializer unchanged, so the serializer's own enum
            // handling decides its JSON form.
            serializer.Serialize(writer, (AssociationAuthorFilterEnum) value == AssociationAuthorFilterEnum.Uninitialized ? null : value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            object value = serializer.Deserialize(reader);

            value = value == null ? string.Empty : value.ToString();
            if (value.ToString() == string.Empty)
                return AssociationAuthorFilterEnum.Uninitialized;

            int intValue;
            if (!int.TryParse(value.ToString(), out intValue))
                return AssociationAuthorFilterEnum.Uninitialized;

            // ToEnum also returns Uninitialized for integers other than 1 to 3, so 7 reads as
            // Uninitialized.
            return AssociationAuthorFilterEnumValue.ToEnum(intValue);
        }

        public override bool CanConvert(Type objectType)
        {
            return true;
        }
    }
}
