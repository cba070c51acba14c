/*
 * Declares storage for resource records keyed by local URN, with translation to and from global
 * URNs. Update takes an IQueryExecutor, while Create, Delete and SetGlobalUrn take an
 * ITransaction.
 */
using Selbeto.Data.Enums;
using System;
using System.Collections.Generic;

using Common.Persistence.Interfaces;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface IResourcesPersister
    {
        /// <summary>
        /// title is optional.
        /// </summary>
        void Create(Guid localUrn, Guid globalUrn, ResourceTypeEnum resourceType, ITransaction transaction, string title = "");
        void Delete(Guid localUrn, ITransaction transaction);
        ResourceStruct Get(Guid localUrn, IQueryExecutor queryExecutor);
        List<ResourceStruct> GetAll(IQueryExecutor queryExecutor);
        /// <summary>
        /// Changes only the title and the local updated time. The type and URNs stay as they are.
        /// </summary>
        void Update(Guid localUrn, string title, DateTime localUpdatedAt, IQueryExecutor queryExecutor);
        void SetGlobalUrn(Guid localUrn, Guid globalUrn, ITransaction transaction);
        /// <summary>
        /// GetGlobalUrn and GetLocalUrn map in opposite directions between the two URN spaces.
        /// </summary>
        Guid GetGlobalUrn(Guid localUrn, IQueryExecutor queryExecutor);
        Guid GetLocalUrn(Guid globalUrn, IQueryExecutor queryExecutor);
    }
}
