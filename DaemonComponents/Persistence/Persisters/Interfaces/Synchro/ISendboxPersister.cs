/*
 * Declares a store of outgoing messages identified by a long id.
 */
using Common.Persistence.Interfaces;
using System;
using System.Collections.Generic;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Synchro
{
    public interface ISendboxPersister
    {
        /// <summary>
        /// messageUrn is nullable and the body is an untyped object. Three flags record whether
        /// entities, themes or resources still lack global URNs.
        /// </summary>
        void CreateMessage(Guid? messageUrn, object messageBody, string messageType, bool entitiesMissingGlobalUrns, bool themesMissingGlobalUrns, bool resourcesMissingGlobalUrns, IQueryExecutor queryExecutor);

        /// <summary>
        /// Deletes one message by its numeric id, not its URN.
        /// </summary>
        void DeleteMessage(long sendboxMessageId, ITransaction transaction);

        void DeleteAll(IQueryExecutor queryExecutor);

        List<SendboxMessage> GetAllMessages(IQueryExecutor queryExecutor);

        /// <summary>
        /// GetNextMessage and GetLastMessage each return a single SendboxMessage.
        /// </summary>
        SendboxMessage GetNextMessage(IQueryExecutor queryExecutor);

        SendboxMessage GetLastMessage(IQueryExecutor queryExecutor);

        int GetCount(IQueryExecutor queryExecutor);
    }
}
