/*
 * Stores containers across two tables: the shared entity table, handled by the inherited entity
 * persister with the type fixed to Container, and a "containers" table holding the layout type and
 * theme-space visibility keyed by local URN. Writes add the entity-level statements to the
 * caller's transaction first and then the matching containers statement. Reads fetch both halves,
 * check that their URNs agree, and attach the entity data to each container struct. DbDicToStruct
 * turns a containers row into a struct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using Common.Persistence.Sqlite.Exceptions;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using Selbeto.Data.Enums;


namespace DaemonComponents.Persistence.Persisters.Sqlite.Business
{
    public class ContainersSqlitePersister : EntitiesSqlitePersister, IContainersPersister
    {
        public ContainersSqlitePersister(ILogger logger, IGluPersister gluPersister) : base(logger, gluPersister) { }


        /// <summary>
        /// Both rows share the same local and global URN, which later reads use to pair them again.
        /// </summary>
        public void Create(Guid localUrn, Guid globalUrn, DateTime localCreatedAt, DateTime globalCreatedAt, DateTime localUpdatedAt, DateTime globalUpdatedAt, Dictionary<LangEnum, string> names, Guid owner, PublishingStrategyEnum publishingStrategy, DateTime publishingStrategyLocalUpdatedAt, DateTime publishingStrategyGlobalUpdatedAt, Dictionary<string, dynamic> visualProperties, ContainerLayoutTypeEnum layoutType, ThemeSpaceVisibilityEnum spaceVisibility, ITransaction transaction, LangEnum firstNameLang = LangEnum.Uninitialized, LangEnum creatorLangAtCreation = LangEnum.Uninitialized)
        {
            base.Create(localUrn, globalUrn, localCreatedAt, globalCreatedAt, localUpdatedAt, globalUpdatedAt, names, owner, publishingStrategy, publishingStrategyLocalUpdatedAt, publishingStrategyGlobalUpdatedAt, visualProperties, EntityTypeEnum.Container, transaction, firstNameLang, creatorLangAtCreation);

            // Layout type is stored as its enum name text, while visibility is passed as the enum
            // value itself.
            var dic = new Dictionary<string, dynamic>()
            {
                {"local_urn", BaseSqlitePersister.FormatGuid(localUrn)},
                {"global_urn", BaseSqlitePersister.FormatGuid(globalUrn)},
                {"theme_space_layout_type", layoutType.ToString()},
                {"theme_space_visibility", spaceVisibility}
            };
            // Added after the base entity statements, so within the transaction the entity row is
            // written before its containers row.
            transaction.Add(BuildInsertQuery("containers", dic));
        }

        public void Delete(Guid localUrn, ITransaction transaction)
        {
            base.Delete(localUrn, transaction);
            // The base entity delete is added first, then the containers row with the same local
            // URN.
            transaction.Add(BuildDeleteQuery("containers", new Dictionary<string, dynamic>() { { "local_urn", FormatGuid(localUrn) } }));
        }

        public void Update(Guid localUrn, Guid globalUrn, DateTime localCreatedAt, DateTime globalCreatedAt, DateTime localUpdatedAt, DateTime globalUpdatedAt, Dictionary<LangEnum, string> names, 
            Guid owner, PublishingStrategyEnum publishingStrategy, DateTime publishingStrategyLocalUpdatedAt, DateTime publishingStrategyGlobalUpdatedAt, Dictionary<string, dynamic> visualProperties, EntityTypeEnum type, ContainerLayoutTypeEnum layoutType, ThemeSpaceVisibilityEnum spaceVisibility, ITransaction transaction, LangEnum firstNameLang = 
                LangEnum.Uninitialized, LangEnum creatorLangAtCreation = LangEnum.Uninitialized)
        {            
            // Goes to the inherited Update overload, passing only the local URN, update
            // timestamps, first-name language, visual properties and names to the entity-level
            // update.
            Update(localUrn, localUpdatedAt, globalUpdatedAt, firstNameLang, visualProperties, names, transaction);

            var dic = new Dictionary<string, dynamic>()
            {
                {"local_urn", BaseSqlitePersister.FormatGuid(localUrn)},
                {"global_urn", BaseSqlitePersister.FormatGuid(globalUrn)},
                {"theme_space_layout_type", layoutType.ToString()},
                {"theme_space_visibility", spaceVisibility}
            };
            // Rewrites every containers column, including local_urn to its same value, for the row
            // matched by local URN.
            transaction.Add(BuildUpdateQuery("containers", dic, new Dictionary<string, dynamic> { { "local_urn", BaseSqlitePersister.FormatGuid(localUrn) } }));
        }

        public void SetGlobalUrn(Guid localUrn, Guid globalUrn, ITransaction transaction)
        {
            base.SetGlobalUrn(localUrn, globalUrn, transaction);
            // The global URN is kept in both tables, so the containers copy is updated right after
            // the entity copy.
            transaction.Add(BuildUpdateQuery("containers", new Dictionary<string, dynamic> { { "global_urn", BaseSqlitePersister.FormatGuid(globalUrn) } }, new Dictionary<string, dynamic> { { "local_urn", BaseSqlitePersister.FormatGuid(localUrn) } }));
        }

        public IEnumerable<ContainerStruct> GetAll(IQueryExecutor queryExecutor)
        {
            // Both lists are sorted by local URN so that Zip below pairs each container with its
            // entity by position; with three containers, the n-th smallest URN in one list meets
            // the n-th smallest in the other.
            var entitiesStructs = GetAll(EntityTypeEnum.Container, queryExecutor).OrderBy(e => e.LocalUrn);
            var containersStructs = queryExecutor.AddWithResult(BuildSelectQuery("containers")).Select(DbDicToStruct).ToList().OrderBy(s => s.EntityStruct.LocalUrn);

            // Differing counts would make positional pairing mismatch rows, so the read fails
            // before zipping.
            if (entitiesStructs.Count() != containersStructs.Count())
                throw new SqlInheritanceConsistencyException("entities", "selbetos", entitiesStructs.Count(), containersStructs.Count());

            return containersStructs.Zip(entitiesStructs, (c, e) =>
            {
                // Even with equal counts the sorted lists could hold different URNs, so each pair
                // is checked before the entity data replaces the partial struct.
                CheckInheritanceConsistency(e.LocalUrn, c.LocalUrn, e.GlobalUrn, c.GlobalUrn);
                c.EntityStruct = e;
                return c;
            }).ToList();
        }

        public List<ContainerStruct> GetAllContainersWhereEntityIsHosted(Guid entityLocalUrn, IQueryExecutor queryExecutor)
        {
            // Joins structures to containers on the host container's local URN and keeps only rows
            // whose hosted entity is the given one; the returned structs carry only URNs in
            // EntityStruct, with no entity-level data attached.
            return queryExecutor.AddWithResult(BuildSelectJoinQuery("structures", "containers", "structures.host_container", "containers.local_urn", true, whereClause: new Dictionary<string, dynamic>() { { "hosted_entity", entityLocalUrn } })).Select(DbDicToStruct).ToList();
        }

        public ContainerStruct Get(Guid localUrn, IQueryExecutor queryExecutor)
        {
            var entityStruct = base.Get(localUrn, queryExecutor);
            // First() throws InvalidOperationException when no containers row has this local URN.
            var containerStruct = DbDicToStruct(queryExecutor.AddWithResult(BuildSelectQuery("containers", whereClause: new Dictionary<string, dynamic>() { { "local_urn", FormatGuid(localUrn) } })).First());
            CheckInheritanceConsistency(entityStruct.LocalUrn, containerStruct.LocalUrn, entityStruct.GlobalUrn, containerStruct.GlobalUrn);
            containerStruct.EntityStruct = entityStruct;
            return containerStruct;
        }

        public void Delete(Guid localUrn, IQueryExecutor queryExecutor)
        {
            // This overload deletes only the containers row, runs through a query executor, and
            // leaves the entity row alone.
            queryExecutor.Add(BuildDeleteQuery("containers", new Dictionary<string, dynamic>() { { "local_urn", FormatGuid(localUrn) } }));
        }


        private static ContainerStruct DbDicToStruct(Dictionary<string, object> dic)
        {
            // A null or empty row gives ContainerStruct.MakeContainer(); otherwise EntityStruct
            // holds only the two URNs until a caller replaces it with the full entity.
            ContainerStruct containerStruct = (dic != null && dic.Count != 0) ? new ContainerStruct
            {
                EntityStruct = new EntityStruct()
                {
                    LocalUrn = MakeGuid(dic["local_urn"], "containers::local_urn", true),
                    GlobalUrn = MakeGuid(dic["global_urn"], "containers::global_urn", false)
                },
                LayoutType = ContainerLayoutTypeEnumValues.ToEnum(dic["theme_space_layout_type"].ToString()),
                ThemeSpaceVisibility = ThemeSpaceVisibilityEnumValues.ToEnum((int)dic["theme_space_visibility"]),                
            } : ContainerStruct.MakeContainer();
            return containerStruct;
        }

        private static Dictionary<string, dynamic> StructToDbDic(ContainerStruct containerStruct)
        {
            // Produces the same column names and value forms as the maps built in Create and
            // Update.
            var dbDic = new Dictionary<string, dynamic>
            {
                {"local_urn", FormatGuid(containerStruct.EntityStruct.LocalUrn)},
                {"global_urn", FormatGuid(containerStruct.EntityStruct.GlobalUrn)},
                {"theme_space_layout_type", containerStruct.LayoutType.ToString()},
                {"theme_space_visibility", containerStruct.ThemeSpaceVisibility}
            };
            return dbDic;
        }
    }
}
