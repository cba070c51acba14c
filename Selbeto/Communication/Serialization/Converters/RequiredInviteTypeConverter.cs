/*
 * Reads and writes InviteTypeEnum as a required field, with the same checks as the other required
 * enum converters. Writing Uninitialized throws with the writer's path. Reading null, empty or
 * non-integer text throws UninitializedInviteTypeEnumException, and in the last case the raw text
 * is appended.
 */
using Newtonsoft.Json;
using Selbeto.Communication.Api.MessageBodies;
using System;

namespace Selbeto.Communication.Serialization.Converters
{

public class UninitializedInviteTypeEnumException : Exception
{
public UninitializedInviteTypeEnumException(string message) : base(message)
{
}
}

public class RequiredInviteTypeConverter : JsonConverter
{
public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
{
if ((InviteTypeEnum)value == InviteTypeEnum.Uninitialized)
throw new UninitializedInviteTypeEnumException("Uninitialized: " + writer.Path);

serializer.Serialize(writer, value);
}

public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
{
object value = serializer.Deserialize(reader);

value = value == null ? string.Empty : value.ToString();
if (value.ToString() == string.Empty)
throw new UninitializedInviteTypeEnumException(reader.Path);

int intValue;
if (!int.TryParse(value.ToString(), out intValue))
throw new UninitializedInviteTypeEnumException(reader.Path + "= (" + value + ")");

// Integers are mapped by InviteTypeEnumValue.ToEnum, which decides which numbers are valid.
return InviteTypeEnumValue.ToEnum(intValue);
}

public override bool CanConvert(Type objectType)
{
// The simple type name is compared, so a nullable InviteTypeEnum does not match.
return objectType.Name == typeof(InviteTypeEnum).Name;
}
}
}
