/*
 * Declares creation, deletion and lookup of file records. Each record ties a local and global URN
 * to a relative path, a storage unit and a user.
 */
using Common.Persistence.Interfaces;
using System;
using System.Collections.Generic;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface IFilePersister
    {
        /// <summary>
        /// title is optional.
        /// </summary>
        void Create(Guid localUrn, Guid globalUrn, string relativePath, string storageUnit, Guid userUrn, ITransaction transaction, string title = "");

        void Delete(Guid localUrn, ITransaction transaction);

        IEnumerable<FileStruct> GetAll(IQueryExecutor queryExecutor);

        FileStruct Get(Guid localUrn, IQueryExecutor queryExecutor);

        /// <summary>
        /// This overload looks a file up by relative path, storage unit and user instead of by
        /// local URN.
        /// </summary>
        FileStruct Get(string relativePath, string storageUnit, Guid userUrn, IQueryExecutor queryExecutor);

        List<string> GetStorageUnitsByUser(Guid activeUserUrn, IQueryExecutor queryExecutor);
    }
}
