/*
 * Declares writing and reading of the "me" profile. Get takes no URN and returns one MeStruct from
 * the store.
 */
using System;

using Common.Persistence.Interfaces;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface IMePersister
    {
        /// <summary>
        /// The icon is passed as a sha1 and base64 pair, and colour is a uint.
        /// </summary>
        void Create(Guid meUrn, string email, string name, string sha1, string base64, uint colour, DateTime createdAt, DateTime updatedAt, ITransaction transaction);
        MeStruct Get(IQueryExecutor queryExecutor);
    }
}
