/*
 * Declares reads and writes of the synchronisation state. SetOffline takes an IQueryExecutor,
 * while the other setters take an ITransaction.
 */
using Common.Persistence.Interfaces;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Synchro
{
    public interface ISynchroStatePersister
    {
        void SetLastMessageId(long lastMessageId, ITransaction transaction);

        /// <summary>
        /// The parameter is named initDataDone even though the method name refers to a full server
        /// snapshot.
        /// </summary>
        void SetFullServerSnapshotDone(bool initDataDone, ITransaction transaction);

        void SetOffline(bool value, IQueryExecutor queryExecutor);

        SynchroState Get(IQueryExecutor queryExecutor);
    }
}
