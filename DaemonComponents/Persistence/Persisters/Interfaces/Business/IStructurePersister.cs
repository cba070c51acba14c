/*
 * Declares storage for the placement of hosted entities inside host containers, along with
 * per-layout data for each placement. A placement is keyed by host container and hosted entity.
 * Layout data adds the host container's layout type as a third key. Delete methods work at several
 * scopes: one placement, every placement of an entity, or everything in one container. Reads,
 * Create and Delete take an IQueryExecutor, and most other writes take an ITransaction.
 */
using System;
using System.Collections.Generic;

using Selbeto.Data.Enums;
using Common.Persistence.Interfaces;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface IStructurePersister
    {
        /// <summary>
        /// Records both local and global times for the placement. It also records the acting user,
        /// the theme, a gesture string and the user being acted for.
        /// </summary>
        void Create(Guid hostContainerUrn, Guid hostedEntityUrn, ContainerLayoutTypeEnum hostedEntityLayoutType, DateTime localDateTime, DateTime globalDateTime, Guid byUser, Guid inTheme, string gesture, Guid actingInTheNameOf, IQueryExecutor queryExecutor);
        /// <summary>
        /// Removes one placement, identified by both container and entity.
        /// </summary>
        void Delete(Guid hostContainerUrn, Guid hostedEntityUrn, IQueryExecutor queryExecutor);

        /// <summary>
        /// This overload takes only the entity, so it is not limited to one container.
        /// </summary>
        void Delete(Guid hostedEntityUrn, IQueryExecutor queryExecutor);

        /// <summary>
        /// Clears every placement inside one host container.
        /// </summary>
        void DeleteAllInSpace(Guid hostContainer, ITransaction transaction);

        IEnumerable<StructureStruct> GetAll(IQueryExecutor queryExecutor);

        /// <summary>
        /// Filters placements by hosted entity and returns a List, unlike the unfiltered
        /// IEnumerable overload.
        /// </summary>
        List<StructureStruct> GetAll(Guid hostedEntityUrn, IQueryExecutor queryExecutor);

        /// <summary>
        /// Returns only the local URNs of the entities hosted in one container.
        /// </summary>
        List<Guid> GetAllEntityLocalUrn(Guid hostContainer, IQueryExecutor queryExecutor);

        bool ContainsEntity(Guid hostContainerUrn, Guid hostedEntityUrn, IQueryExecutor queryExecutor);

        ContainerLayoutTypeEnum GetLayoutType(Guid hostContainerUrn, Guid hostedEntityUrn, IQueryExecutor queryExecutor);

        /// <summary>
        /// Layout data is a set of named integer properties, one Dictionary entry per property.
        /// Both local and global update times are stored with it.
        /// </summary>
        void UpdateLayoutData(Guid hostContainerUrn, Guid hostedEntityUrn, ContainerLayoutTypeEnum layoutType, Dictionary<string, int> layoutDataProperties,
            DateTime localUpdatedAt, DateTime globalUpdatedAt, ITransaction transaction);

        /// <summary>
        /// Layout data is read per layout type, so one placement can hold different values for
        /// different container layouts.
        /// </summary>
        LayoutDataStruct GetLayoutData(Guid hostContainerUrn, Guid hostedEntityUrn, ContainerLayoutTypeEnum hostContainerLayoutType, IQueryExecutor queryExecutor);

        List<LayoutDataStruct> GetAllLayoutData(Guid hostedEntity, IQueryExecutor queryExecutor);

        void DeleteEntityFromAllPublicSpaces(Guid entityLocalUrn, ITransaction transaction);

        void SetStructureGlobalCreatedAt(Guid hostContainerUrn, Guid hostedEntityUrn, DateTime globalCreatedAt, ITransaction transaction);

        void SetLayoutDataGlobalUpdatedAt(Guid hostContainerUrn, Guid hostedEntityUrn, ContainerLayoutTypeEnum hostContainerLayoutType, DateTime globalUpdatedAt, ITransaction transaction);

        /// <summary>
        /// Takes the updating user, the local update time and the theme in one call.
        /// </summary>
        void SetCreatedBy(Guid hostContainerUrn, Guid hostedEntityUrn, Guid updatedByUser, DateTime localUpdatedAt, Guid updatedInTheme, ITransaction transaction);

        void SetActingInTheNameOf(Guid hostContainerUrn, Guid hostedEntityUrn, Guid actingInTheNameOf, ITransaction transaction);

        void SetGesture(Guid hostContainerUrn, Guid hostedEntityUrn, string gesture, ITransaction transaction);

        StructureStruct GetStructure(Guid hostContainerUrn, Guid hostedEntityUrn, IQueryExecutor queryExecutor);

        /// <summary>
        /// Returns the placement and its layout data for one layout type in a single call.
        /// </summary>
        StructureStruct GetStructureAndLayoutData(Guid hostContainerUrn, Guid hostedEntityUrn, ContainerLayoutTypeEnum hostContainerLayoutType, IQueryExecutor queryExecutor);

        /// <summary>
        /// The layout-data deletes narrow by key: this one takes container, entity and layout type.
        /// </summary>
        void DeleteLayoutDataSpace(Guid hostContainerUrn, Guid hostedEntityUrn, ContainerLayoutTypeEnum hostContainerLayoutType, ITransaction transaction);

        /// <summary>
        /// Takes container and entity, so it does not filter by layout type.
        /// </summary>
        void DeleteLayoutData(Guid hostContainerUrn, Guid hostedEntityUrn, ITransaction transaction);

        /// <summary>
        /// Removes the layout data of one entity across all containers.
        /// </summary>
        void DeleteAllLayoutData(Guid hostedEntityUrn, ITransaction transaction);

        /// <summary>
        /// Removes the layout data of every entity in one container.
        /// </summary>
        void DeleteAllLayoutDataInSpace(Guid hostContainer, ITransaction transaction);
    }
}
