/*
 * Reads and writes the synchro_state table: the last message id, whether a full server snapshot is
 * done, and offline mode. The id and snapshot setters add to a transaction, while SetOffline runs
 * at once through a query executor.
 */
using System.Collections.Generic;
using System.Linq;
using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using DaemonComponents.Persistence.Persisters.Interfaces.Synchro;
using SynchroState = DaemonComponents.Persistence.Persisters.Interfaces.Synchro.SynchroState;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Synchro
{
    public class UserSynchroStateSqlitePersister : BaseSqlitePersister, ISynchroStatePersister
    {
        public UserSynchroStateSqlitePersister(ILogger logger) : base(logger)
        {
        }

        public void SetLastMessageId(long lastMessageId, ITransaction transaction)
        {
            // No filter is passed, so the write relies on the table holding the single row that
            // Get insists on.
            transaction.Add(BuildUpdateQuery("synchro_state", new Dictionary<string, object> { { "last_message_id", lastMessageId } }));
        }

        public void SetFullServerSnapshotDone(bool value, ITransaction transaction)
        {
            // Booleans are stored as 1 or 0, matching the comparison with 1 in Get.
            transaction.Add(BuildUpdateQuery("synchro_state", new Dictionary<string, object> { { "server_snapshot_done", (value ? 1 : 0) } }));
        }

        public void SetOffline(bool value, IQueryExecutor queryExecutor)
        {
            queryExecutor.Add(BuildUpdateQuery("synchro_state", new Dictionary<string, object> { { "offline", (value ? 1 : 0) } }));
        }

        /// <summary>
        /// No row gives the MakeSynchroState() defaults and more than one throws
        /// SynchroStateException; otherwise the single row's 0/1 columns become booleans and
        /// last_message_id is parsed as an int.
        /// </summary>
        public SynchroState Get(IQueryExecutor queryExecutor)
        {
            var result = queryExecutor.AddWithResult(BuildSelectQuery("synchro_state"));
            if (result.Count == 0)
            {
                return SynchroState.MakeSynchroState();
            }

            if (result.Count > 1)
            {
                throw new SynchroStateException();
            }

            var dic = result.First();
            return new SynchroState
            {
                ServerSnapshotDone = uint.Parse(dic["server_snapshot_done"].ToString()) == 1,
                LastMessageId = int.Parse(dic["last_message_id"].ToString()),
                OfflineMode = uint.Parse(dic["offline"].ToString()) == 1
            };
        }
    }
}
