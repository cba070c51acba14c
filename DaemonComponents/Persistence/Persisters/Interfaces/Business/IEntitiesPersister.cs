/*
 * Declares single-field setters and URN lookups for entity records. SetGlobalUrn takes an
 * ITransaction, while the other setters take an IQueryExecutor.
 */
using System;
using Selbeto.Data.Enums;
using Common.Persistence.Interfaces;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface IEntitiesPersister
    {
        void SetGlobalCreatedAt(Guid localUrn, DateTime globalCreatedAt, IQueryExecutor queryExecutor);

        void SetGlobalUpdatedAt(Guid localUrn, DateTime globalUpdatedAt, IQueryExecutor queryExecutor);

        void SetOwner(Guid localUrn, Guid ownerUrn, IQueryExecutor queryExecutor);

        /// <summary>
        /// Stores the strategy with a local timestamp only; the global publish time is set
        /// separately through SetGlobalPublishedAt.
        /// </summary>
        void SetPublishingStrategy(Guid localUrn, PublishingStrategyEnum publishingStrategy, DateTime localPublishedAt, IQueryExecutor queryExecutor);

        void SetGlobalUrn(Guid localUrn, Guid globalUrn, ITransaction transaction);

        Guid GetGlobalUrn(Guid localUrn, IQueryExecutor queryExecutor);

        Guid GetLocalUrn(Guid globalUrn, IQueryExecutor queryExecutor);

        void SetGlobalPublishedAt(Guid localUrn, DateTime globalPublishedAt, IQueryExecutor queryExecutor);

        /// <summary>
        /// Returns the whole EntityStruct for one local URN.
        /// </summary>
        EntityStruct Get(Guid localUrn, IQueryExecutor queryExecutor);
    }
}
