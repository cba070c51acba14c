/*
 * Extracts routing fields from a raw JSON message by streaming its tokens with a JsonTextReader
 * instead of binding to a class. ReadApplicationMessage yields the type name and the body object
 * re-serialized as indented JSON text. ReadServerMessage yields the sendbox and inbox ids,
 * synchronization code, body, id, addressee and token as a seven-item tuple. Both methods match
 * property names at any nesting depth outside the body, so a later match overwrites an earlier
 * one. Fields that never appear keep their starting values: empty strings, -1 or Guid.Empty.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selbeto.Communication.Api.FullMessage
{
    public static class MessageDeserializer
    {
        public static Tuple<string, string> ReadApplicationMessage(string message)
        {
            string messageType = "";
            string messageBody = "";
            using (var stringReader = new StringReader(message))
            using (var jsonReader = new JsonTextReader(stringReader))
                while(jsonReader.Read())
                {
                    // Only property-name tokens are matched; values, brackets and comments are
                    // stepped over here.
                    if (jsonReader.Value == null || jsonReader.TokenType != JsonToken.PropertyName)
                        continue;

                    switch (jsonReader.Value.ToString())
                    {
                        case "type":
                            // Advances from the property name onto its value token.
                            jsonReader.Read();
                            // Value is null for a JSON null or for an object or array start, which
                            // leaves messageType empty; a number such as 7 becomes the text 7.
                            if (jsonReader.Value != null)
                                messageType = jsonReader.Value.ToString();
                            break;
                        case "body":
                            jsonReader.Read();
                            // JObject.Load consumes the whole body object, so a type property
                            // nested inside the body is never seen by the outer loop. A body that
                            // is present but not an object makes JObject.Load throw.
                            if (jsonReader.TokenType != JsonToken.Null && jsonReader.TokenType != JsonToken.None)
                                messageBody = JObject.Load(jsonReader).ToString();
                            break;
                    }
                }

            return new Tuple<string, string>(messageType, messageBody);
        }
        
        public static Tuple<long, long, int, string, Guid, Guid, string> ReadServerMessage(string message)
        {
            // -1 marks a numeric field that was absent from the message.
            long sendId = -1;
            long inboxId = -1;
            int synchronizationCode = -1;
            Guid id = Guid.Empty;
            Guid addressee = Guid.Empty;
            string messageBody = "";
            string authorizationToken = "";
            using (var stringReader = new StringReader(message))
            using (var jsonReader = new JsonTextReader(stringReader))
                while (jsonReader.Read())
                {
                    if (jsonReader.Value == null || jsonReader.TokenType != JsonToken.PropertyName)
                        continue;

                    switch (jsonReader.Value.ToString())
                    {
                        case "sendboxMessageId":
                            jsonReader.Read();
                            if (jsonReader.Value != null)
                            {
                                // A failed parse still writes the out value, so a sendboxMessageId
                                // of "abc" yields 0 rather than -1.
                                long.TryParse(jsonReader.Value.ToString(), out sendId);
                            }
                            break;
                        case "inboxMessageId":
                            jsonReader.Read();
                            if (jsonReader.Value != null)
                            {
                                long.TryParse(jsonReader.Value.ToString(), out inboxId);
                            }
                            break;
                        case "synchronizationCode":
                            jsonReader.Read();
                            if (jsonReader.Value != null)
                            {
                                // Values outside the int range fail to parse, so 3000000000 yields
                                // 0.
                                int.TryParse(jsonReader.Value.ToString(), out synchronizationCode);
                            }
                            break;
                        case "body":
                            jsonReader.Read();
                            if (jsonReader.TokenType != JsonToken.Null && jsonReader.TokenType != JsonToken.None)
                                messageBody = JObject.Load(jsonReader).ToString();
                            break;
                        case "id":
                            jsonReader.Read();
                            if (jsonReader.Value != null)
                            {
                                // A string that is not a GUID leaves id as Guid.Empty.
                                Guid.TryParse(jsonReader.Value.ToString(), out id);
                            }
                            break;
                        case "addressee":
                            jsonReader.Read();
                            if (jsonReader.Value != null)
                            {
                                Guid.TryParse(jsonReader.Value.ToString(), out addressee);
                            }
                            break;
                        case "token":
                            jsonReader.Read();
                            if (jsonReader.Value != null)
                            {
                                authorizationToken = jsonReader.Value.ToString();
                            }
                            break;
                    }
                }

            // Tuple order: sendId, inboxId, synchronizationCode, messageBody, id, addressee,
            // authorizationToken.
            return new Tuple<long, long, int, string, Guid, Guid, string>(sendId, inboxId, synchronizationCode, messageBody, id, addressee, authorizationToken);
        }
    }
}
