/*
 * Declares creation, deletion and lookup of user records. Create takes an ITransaction, and Delete
 * takes an IQueryExecutor.
 */
using System;
using System.Collections.Generic;

using Common.Persistence.Interfaces;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface IUsersPersister
    {
        /// <summary>
        /// The icon is passed as a sha1 and base64 pair, and colour is a uint.
        /// </summary>
        void Create(Guid userUrn,
                    string name,
                    string sha1,
                    string base64,
                    uint colour,
                    ITransaction transaction);

        void Delete(Guid urn, IQueryExecutor queryExecutor);

        /// <summary>
        /// Get and Delete take a plain urn, with no local or global split.
        /// </summary>
        UserStruct Get(Guid urn, IQueryExecutor queryExecutor);

        IEnumerable<UserStruct> GetAll(IQueryExecutor queryExecutor);
    }
}
