/*
 * Persists a RightsEnum with local and global dates for each pair of theme urn and local entity
 * urn. Create, Delete, the two DeleteAll methods, the reads and SetGlobalCreatedAt run on an
 * IQueryExecutor, while Update needs an ITransaction. Reads return every row, the rows for a set
 * of themes, optionally narrowed to one entity, or a single pair.
 */
using System;
using System.Collections.Generic;
using Selbeto.Data.Enums;
using Common.Persistence.Interfaces;

namespace DaemonComponents.Controllers.Interfaces
{
    public interface IThemesRightsPersister
    {
        void Create(Guid themeUrn, Guid entityLocalUrn,
                    DateTime localDateTime, DateTime globalDateTime, RightsEnum rights,
                    IQueryExecutor queryExecutor);

        void Delete(Guid themeUrn, Guid entityLocalUrn, IQueryExecutor queryExecutor);
        void DeleteAllOnEntity(Guid entityLocalUrn, IQueryExecutor queryExecutor);
        void DeleteAllForTheme(Guid themeUrn, IQueryExecutor queryExecutor);

        void Update(Guid themeUrn, Guid entityLocalUrn,
                    DateTime localDateTime, DateTime globalDateTime, RightsEnum rights,
                    ITransaction transaction);

        IEnumerable<ActorRightStruct> GetAll(IQueryExecutor queryExecutor);
        /// <summary>
        /// This overload adds the entity's local urn to the theme set, so it returns rights for
        /// that entity alone, while the overload without it covers every entity in those themes.
        /// </summary>
        List<ActorRightStruct> GetAllFromThemeList(IEnumerable<Guid> themeUrns, Guid entityLocalUrn,
                                                   IQueryExecutor queryExecutor);
        List<ActorRightStruct> GetAllFromThemeList(IEnumerable<Guid> themeUrns, IQueryExecutor queryExecutor);
        ActorRightStruct Get(Guid themeUrn, Guid entityLocalUrn, IQueryExecutor queryExecutor);

        void SetGlobalCreatedAt(Guid themeUrn, Guid entityLocalUrn, DateTime globalCreatedAt,
                                IQueryExecutor queryExecutor);
    }
}
