/*
 * Reads and writes AssociationAuthorFilterEnum as a required field. Writing Uninitialized throws
 * with the writer's path. Reading null, empty or non-integer text throws with the reader's path,
 * and in the last case the message also quotes the raw text. Integers go through
 * AssociationAuthorFilterEnumValue.ToEnum.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Serialization.Converters
{
    public class UninitializedAssociationAuthorFilterEnum : Exception
    {
        public UninitializedAssociationAuthorFilterEnum(string message) : base(message)
        {
        }
    }

    public class RequiredAssociationAuthorFilterEnumConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if ((AssociationAuthorFilterEnum)value == AssociationAuthorFilterEnum.Uninitialized)
                throw new UninitializedAssociationAuthorFilterEnum("Uninitialized: " + writer.Path);

            serializer.Serialize(writer, value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            object value = serializer.Deserialize(reader);

            value = value == null ? string.Empty : value.ToString();
            if (value.ToString() == string.Empty)
                throw new UninitializedAssociationAuthorFilterEnum(reader.Path);

            int intValue;
            if (!int.TryParse(value.ToString(), out intValue))
                throw new UninitializedAssociationAuthorFilterEnum(reader.Path + "= (" + value + ")");

            // ToEnum returns Uninitialized rather than throwing for integers outside 1 to 3, so 9
            // is accepted here and read as Uninitialized.
            return AssociationAuthorFilterEnumValue.ToEnum(intValue);
        }

        public override bool CanConvert(Type objectType)
        {
            return true;
        }
    }
}
