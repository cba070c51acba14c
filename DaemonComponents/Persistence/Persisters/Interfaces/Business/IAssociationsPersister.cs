/*
 * Declares storage operations for associations between a resource and a selbeto, each keyed by
 * resource, selbeto URN, creating user and theme. Every write here takes an ITransaction and every
 * read takes an IQueryExecutor. Find also uses the controllers' ActorTypeEnum, which is why the
 * controllers namespace is imported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbeto.Data.Enums;
using Common.Persistence.Interfaces;
using DaemonComponents.Controllers;
using DaemonControllers = DaemonComponents.Controllers;

using DaemonComponents.Persistence.Persisters.Interfaces;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface IAssociationsPersister
    {
        void Create(Guid resource, Guid selbetoUrn, Guid createdByUser, Guid inTheme, DateTime localDateTime, DateTime globalDateTime, ITransaction transaction);
        /// <summary>
        /// createdByUser and inTheme are optional here and come after the transaction, whereas
        /// Create requires both.
        /// </summary>
        void Delete(Guid resource, Guid selbetoLocalUrn, ITransaction transaction, Guid createdByUser = default(Guid), Guid inTheme = default(Guid));
        void DeleteAll(Guid selbetoLocalUrn, ITransaction transaction);
        /// <summary>
        /// Associations carry two timestamps, local and global, and each has its own setter with
        /// the same key shape.
        /// </summary>
        void SetLocalCreatedAt(Guid resource, Guid selbetoLocalUrn, Guid createdByUser, DateTime localCreatedAt, ITransaction transaction, Guid inTheme = default(Guid));
        void SetGlobalCreatedAt(Guid resource, Guid selbetoLocalUrn, Guid createdByUser, DateTime globalCreatedAt, ITransaction transaction, Guid inTheme = default(Guid));
        AssociationStruct Get(Guid resource, Guid selbetoLocalUrn, Guid createdByUser, IQueryExecutor queryExecutor, Guid inTheme = default(Guid));
        /// <summary>
        /// Takes a list of selbeto URNs joined by logicalOperator plus author filters. It returns
        /// resources together with their associations. resourcesList is optional and defaults to
        /// null.
        /// </summary>
        List<ResourceStructAndAssociations> Find(IQueryExecutor queryExecutor, List<Guid> selbetoUrnList, LogicalOperatorEnum logicalOperator, Guid authorFilterMe, List<Guid> authorFilterMyThemes, Guid andFetchAssociationCreatedByUser, ResourcesController.ActorTypeEnum actorType, List<Guid> resourcesList = null);
        IEnumerable<AssociationStruct> GetAllAssociationsFromResource(Guid resource, IQueryExecutor queryExecutor, Guid createdByUser = default(Guid), List<Guid> inThemes = null);
        /// <summary>
        /// The batch form of GetAllAssociationsFromResource takes any IEnumerable of resources and
        /// returns a materialised List.
        /// </summary>
        List<AssociationStruct> GetAllAssociationsFromResources(IEnumerable<Guid> resources, IQueryExecutor queryExecutor, Guid createdByUser = default(Guid), List<Guid> inThemes = null);
        void ChangeAllAssociationsInThemeMadeWithSelbeto(Guid selbeto, Guid newOwner, ITransaction transaction);
        /// <summary>
        /// Returns GUID-to-count pairs that are already ordered, so a caller can chain ThenBy
        /// instead of sorting again.
        /// </summary>
        IOrderedEnumerable<KeyValuePair<Guid, int>> GetUsageByThemeWithSelbeto(Guid selbeto, IQueryExecutor queryExecutor);
    }
}
