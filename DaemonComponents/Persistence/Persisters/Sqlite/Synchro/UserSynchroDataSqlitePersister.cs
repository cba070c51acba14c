/*
 * Coordinates a user's synchronization data: it owns a sendbox persister and a synchro-state
 * persister and runs their writes against the per-user database that IPersistenceBackend opens by
 * URN. ResetDatabase rebuilds the sendbox and synchro_state tables only when the database file is
 * missing or a probe query over them fails. The Set and Delete methods read the current state
 * through a query executor, then add their changes to one transaction and execute it, so a
 * deletion and a last-message-id advance are applied together.
 */
using System;
using System.IO;
using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using DaemonComponents.Persistence.Persisters.Interfaces.Synchro;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Synchro
{
    public class UserSynchroDataSqlitePersister : BaseSqlitePersister, IUserSynchroDataPersister
    {
        private readonly IDaemonParameters _daemonParameters;
        private readonly IPersistenceBackend _persistenceBackend;
        private readonly ISendboxPersister _sendboxPersister;
        private readonly ISynchroStatePersister _synchroStatePersister;

        /// <summary>
        /// Builds its own sendbox and state persisters rather than receiving them, so both share
        /// this instance's logger.
        /// </summary>
        public UserSynchroDataSqlitePersister(IPersistenceBackend persistenceBackend, IDaemonParameters daemonParameters, ILogger logger)
            :base(logger)
        {
            _daemonParameters = daemonParameters;
            _persistenceBackend = persistenceBackend;
            _sendboxPersister = new SendboxSqlitePersister(logger);
            _synchroStatePersister = new UserSynchroStateSqlitePersister(logger);
        }

        public ISendboxPersister SendboxPersister
        {
            get { return _sendboxPersister; }
        }

        public IPersistenceBackend PersistenceBackend
        {
            get { return _persistenceBackend; }
        }

        public ISynchroStatePersister SynchroStatePersister
        {
            get { return _synchroStatePersister; }
        }

        public void ResetDatabase(Guid urn)
        {
            // Usable data is left untouched; only a missing file or failed probe leads to the DROP
            // and CREATE below, which discard any queued sendbox messages.
            if (!AreSynchroDataUsable(urn))
            {
                try
                {
                    var transaction = _persistenceBackend.MakeTransaction(urn);
                    // synchro_state is meant to hold one row; the insert seeds it with
                    // last_message_id 0 while the other columns take their defaults of 0.
                    transaction.Add(@"
            DROP TABLE IF EXISTS sendbox;
            DROP TABLE IF EXISTS synchro_state;

            CREATE TABLE IF NOT EXISTS sendbox
            (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                urn CHAR(36),
                message_type VARCHAR NOT NULL,
                json TEXT NOT NULL,
                message BLOB NOT NULL,
                entities_missing_global_urns INTEGER DEFAULT 0,
                themes_missing_global_urns INTEGER DEFAULT 0,
                resources_missing_global_urns INTEGER DEFAULT 0
            );

            CREATE TABLE IF NOT EXISTS synchro_state
            (
                last_message_id INTEGER,
                server_snapshot_done INTEGER DEFAULT 0,
                offline INTEGER DEFAULT 0,
                PRIMARY KEY (last_message_id,server_snapshot_done)
            );

            INSERT INTO synchro_state (last_message_id) VALUES (0);
            ");
                    transaction.Execute();
                    Logger.Log(LoggerMessageTypes.Info, "Synchro tables created for user: " + urn);
                }
                catch (Exception exception)
                {
                    // The failure is logged and not rethrown, so callers see no error when the
                    // tables could not be created.
                    Logger.Log(LoggerMessageTypes.Error, "A problem occured when trying to create the synchro tables.", null, null, exception);
                }
            }
        }

        /// <summary>
        /// Advances last_message_id only forward: with a stored 10, an inbox id of 12 sets 12 while
        /// 8 leaves 10. A sendboxMessageId of 0 or below skips the deletion, so 0 can be passed
        /// when there is no outgoing message to remove. The method returns true whenever it does
        /// not throw.
        /// </summary>
        public bool DeleteSendboxMessageAndSetLastMessageId(long sendboxMessageId, long inboxMessageId, Guid activeUserUrn)
        {
            var synchroState = SynchroStatePersister.Get(PersistenceBackend.MakeQueryExecutor(activeUserUrn));
            var transaction = PersistenceBackend.MakeTransaction(activeUserUrn);

            if (inboxMessageId > synchroState.LastMessageId)
            {
                SynchroStatePersister.SetLastMessageId(inboxMessageId, transaction);
            }

            if (sendboxMessageId > 0)
            {
                SendboxPersister.DeleteMessage(sendboxMessageId, transaction);
            }

            transaction.Execute();
            return true;
        }

        /// <summary>
        /// Returns true whenever it does not throw; ids of 0 or below delete nothing.
        /// </summary>
        public bool DeleteSendboxMessage(long sendboxMessageId, Guid activeUserUrn)
        {
            var synchroState = SynchroStatePersister.Get(PersistenceBackend.MakeQueryExecutor(activeUserUrn));
            var transaction = PersistenceBackend.MakeTransaction(activeUserUrn);


            if (sendboxMessageId > 0)
            {
                SendboxPersister.DeleteMessage(sendboxMessageId, transaction);
            }

            transaction.Execute();
            return true;
        }

        /// <summary>
        /// Same forward-only rule as DeleteSendboxMessageAndSetLastMessageId, without touching the
        /// sendbox.
        /// </summary>
        public bool SetLastMessageId(long inboxMessageId, Guid activeUserUrn)
        {
            var synchroState = SynchroStatePersister.Get(PersistenceBackend.MakeQueryExecutor(activeUserUrn));
            var transaction = PersistenceBackend.MakeTransaction(activeUserUrn);

            if (inboxMessageId > synchroState.LastMessageId)
            {
                SynchroStatePersister.SetLastMessageId(inboxMessageId, transaction);
            }

            transaction.Execute();
            return true;
        }

        /// <summary>
        /// Looks for the database file named after the URN plus the backend's extension in the user
        /// data folder. If it exists, runs selects naming the expected synchro_state and sendbox
        /// columns, so a missing table or column raises an error and yields false; a missing file
        /// also yields false.
        /// </summary>
        private bool AreSynchroDataUsable(Guid urn)
        {
            if (File.Exists(Path.Combine(_daemonParameters.UserDataFolder, urn + _persistenceBackend.DatabaseExtension)))
            {
                try
                {
                    _persistenceBackend.MakeQueryExecutor(urn).Add("SELECT last_message_id, server_snapshot_done FROM synchro_state; SELECT id, message_type, message, entities_missing_global_urns, themes_missing_global_urns, resources_missing_global_urns FROM sendbox;");
                }
                catch 
                {
                    return false;
                }

                Logger.Log(LoggerMessageTypes.Info, "Synchro data usable for user: " + urn);
                return true;
            }

            return false;
        }
    }
}
