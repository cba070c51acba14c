/*
 * Declares a two-way mapping between local and global URNs. Entries can be read and deleted by
 * either key.
 */
using System;

using Selbeto.Data.Enums;

using Common.Persistence.Interfaces;
using Common.Persistence;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface IGluPersister
    {
        void Create(Guid localUrn, Guid globalUrn, ITransaction transaction);
        /// <summary>
        /// Attaches a global URN to an existing local URN, whereas Create stores both at once.
        /// </summary>
        void AddGlobalUrn(Guid localUrn, Guid globalUrn, ITransaction transaction);

        Guid GetGlobalUrn(Guid localUrn, IQueryExecutor queryExecutor);

        Guid GetLocalUrn(Guid globalUrn, IQueryExecutor queryExecutor);

        /// <summary>
        /// Takes a local URN and returns a Guid.
        /// </summary>
        Guid CheckLocalUrn(Guid localUrn, IQueryExecutor queryExecutor);

        /// <summary>
        /// DeleteByGlobal and DeleteByLocal remove an entry by one side of the pair.
        /// </summary>
        void DeleteByGlobal(Guid globalUrn, ITransaction transaction);

        void DeleteByLocal(Guid localUrn, ITransaction transaction);
    }
}
