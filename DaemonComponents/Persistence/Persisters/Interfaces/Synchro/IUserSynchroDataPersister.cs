/*
 * Groups the sendbox and synchronisation-state persisters with a backend and a few combined
 * operations.
 */
using Common.Persistence.Interfaces;
using System;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Synchro
{
    public interface IUserSynchroDataPersister
    {
        ISendboxPersister SendboxPersister { get; }
        ISynchroStatePersister SynchroStatePersister { get; }

        IPersistenceBackend PersistenceBackend { get; }

        void ResetDatabase(Guid urn);

        /// <summary>
        /// Combines deleting a sendbox message with storing an inbox message id in one call.
        /// </summary>
        bool DeleteSendboxMessageAndSetLastMessageId(long sendboxMessageId, long inboxMessageId, Guid activeUserUrn);

        /// <summary>
        /// DeleteSendboxMessage and SetLastMessageId each cover one half of that combined call.
        /// </summary>
        bool DeleteSendboxMessage(long sendboxMessageId, Guid activeUserUrn);

        bool SetLastMessageId(long inboxMessageId, Guid activeUserUrn);
    }
}
