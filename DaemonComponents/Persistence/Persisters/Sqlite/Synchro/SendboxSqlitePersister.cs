/*
 * Persists outgoing messages in the sendbox table of a user's database and reads them back as
 * SendboxMessage values. CreateMessage stores each body twice, as BinaryFormatter bytes in the
 * message column and as JSON text in the json column, together with three flags for missing global
 * URNs. Reads convert rows with DbDicToStruct, and GetNextMessage and GetLastMessage pick the
 * lowest and highest id, so the autoincrement id orders the queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using DaemonComponents.Persistence.Persisters.Interfaces.Synchro;
using Newtonsoft.Json;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Synchro
{
    public class SendboxSqlitePersister : BaseSqlitePersister, ISendboxPersister
    {
        public SendboxSqlitePersister(ILogger logger)
            : base(logger)
        {
        }

        /// <summary>
        /// Both serializations run before anything is queued, so a body that fails either one is
        /// logged and rethrown and no insert is added. messageUrn may be null and goes to
        /// FormatGuid as is.
        /// </summary>
        public void CreateMessage(Guid? messageUrn, object messageBody, string messageType, bool entitiesMissingGlobalUrns, bool themesMissingGlobalUrns, bool resourcesMissingGlobalUrns, IQueryExecutor queryExecutor)
		{
            byte[] jsonData;
            var jsonMessage = "";
            try
			{
                // The binary form needs a body whose type is marked serializable; BinaryFormatter
                // throws SerializationException otherwise.
                var memStream = new MemoryStream();
                var binaryFormatter = new BinaryFormatter();
                binaryFormatter.Serialize(memStream, messageBody);
                jsonData = memStream.ToArray();
                jsonMessage = JsonConvert.SerializeObject(messageBody);
            }
			catch(Exception ex)
			{
                Logger.Log(LoggerMessageTypes.Error, "Format SendboxMessage in binary", null, null, ex);
                throw ex;
			}

            // The flags are stored as the bool values given; DbDicToStruct reads a stored 1 back
            // as true and 0 as false.
            queryExecutor.Add(BuildInsertQuery("sendbox",
                                               new Dictionary<string, object>
                                               {
                                                    { "urn", FormatGuid(messageUrn) },
                                                    { "message_type" , messageType},
                                                    { "json" , jsonMessage},
                                                    { "message" , jsonData},
                                                    { "entities_missing_global_urns" , entitiesMissingGlobalUrns},
                                                    { "themes_missing_global_urns" , themesMissingGlobalUrns},
                                                    { "resources_missing_global_urns" , resourcesMissingGlobalUrns}
                                               }));
        }

        /// <summary>
        /// Deletes by row id, not by URN; the id is the one carried in
        /// SendboxMessage.SendboxMessageId.
        /// </summary>
        public void DeleteMessage(long messageId, ITransaction transaction)
        {
            transaction.Add(BuildDeleteQuery("sendbox",
                                             new Dictionary<string, object>
                                             {
                                                { "id", messageId }
                                             }));
        }

        public void DeleteAll(IQueryExecutor queryExecutor)
        {
            queryExecutor.Add(BuildDeleteQuery("sendbox"));
        }

        /// <summary>
        /// Passes no column list, unlike GetNextMessage, and converts each returned row with
        /// DbDicToStruct; no rows give an empty list.
        /// </summary>
        public List<SendboxMessage> GetAllMessages(IQueryExecutor queryExecutor)
        {
            return queryExecutor.AddWithResult(BuildSelectQuery("sendbox")).Select(DbDicToStruct).ToList();
        }

        /// <summary>
        /// Relies on SQLite's rule that bare columns beside MIN take their values from the row
        /// holding the minimum, so one query yields the whole oldest row. On an empty table the
        /// aggregate still returns one row with a null id, which DbDicToStruct turns into
        /// MakeSendboxMessage(). The json column is not selected, so the result carries only the
        /// binary body.
        /// </summary>
        public SendboxMessage GetNextMessage(IQueryExecutor queryExecutor)
        {
            return DbDicToStruct(queryExecutor.AddWithResult(BuildSelectQuery("sendbox", new List<string>
                                                                                            {
                                                                                                "MIN(id) AS id",
                                                                                                "urn",
                                                                                                "message_type",
                                                                                                "message",
                                                                                                "entities_missing_global_urns",
                                                                                                "themes_missing_global_urns",
                                                                                                "resources_missing_global_urns"
                                                                                            })).First());
        }

        public int GetCount(IQueryExecutor queryExecutor)
        {
            // Parses the value named total from the first row returned by the count query into an
            // int.
            return int.Parse(queryExecutor.AddWithResult(BuildCountQuery("sendbox"), new Dictionary<string, object>()).First()["total"].ToString());
        }

        /// <summary>
        /// Same shape as GetNextMessage but with MAX, giving the newest row: with ids 3, 7 and 9
        /// queued it returns 9 where GetNextMessage returns 3.
        /// </summary>
        public SendboxMessage GetLastMessage(IQueryExecutor queryExecutor)
        {
            return DbDicToStruct(queryExecutor.AddWithResult(BuildSelectQuery("sendbox", new List<string>
                                                                                            {
                                                                                                "MAX (id) AS id",
                                                                                                "urn",
                                                                                                "message_type",
                                                                                                "message",
                                                                                                "entities_missing_global_urns",
                                                                                                "themes_missing_global_urns",
                                                                                                "resources_missing_global_urns"
                                                                                            })).First());
        }

        /// <summary>
        /// The id is read through its string form into an int, and each flag column is parsed as an
        /// unsigned number and compared with 1, so a stored 0 gives false and 1 gives true.
        /// MessageBody is the raw column value, still binary. A null or empty dictionary or a null
        /// id falls back to MakeSendboxMessage(); the other columns are read with the indexer, so a
        /// row lacking one of them throws.
        /// </summary>
        protected static SendboxMessage DbDicToStruct(IReadOnlyDictionary<string, object> dic)
        {
            var messageSendbox = dic != null && dic.Count != 0 && dic["id"] != null
                               ? new SendboxMessage
                               {
                                   SendboxMessageId = Convert.ToInt32(dic["id"].ToString()),
                                   MessageUrn = MakeGuid(dic["urn"], "sendbox::urn", false),
                                   MessageType = dic["message_type"].ToString(),
                                   MessageBody = dic["message"],
                                   EntitiesMissingGlobalUrns = uint.Parse(dic["entities_missing_global_urns"].ToString()) == 1,
                                   ThemesMissingGlobalUrns = uint.Parse(dic["themes_missing_global_urns"].ToString()) == 1,
                                   ResourcesMissingGlobalUrns = uint.Parse(dic["resources_missing_global_urns"].ToString()) == 1
                               }
                               : SendboxMessage.MakeSendboxMessage();
            return messageSendbox;
        }
    }
}
