/*
 * Declares storage for URL resources keyed by local URN, with a lookup by URL text.
 */
using Common.Persistence.Interfaces;
using System;
using System.Collections.Generic;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface IUrlPersister
    {
        /// <summary>
        /// title is optional.
        /// </summary>
        void Create(Guid localUrn, Guid globalUrn, string url, ITransaction transaction, string title = "");

        void Delete(Guid localUrn, ITransaction transaction);

        IEnumerable<UrlStruct> GetAll(IQueryExecutor queryExecutor);

        UrlStruct Get(Guid localUrn, IQueryExecutor queryExecutor);

        /// <summary>
        /// Looks a record up by its URL string rather than by URN.
        /// </summary>
        UrlStruct GetByUrl(string urlString, IQueryExecutor queryExecutor);
    }
}
