/*
 * Builds SQL for the "entities" and "entities_names" tables and adds it to a caller-supplied query
 * executor or transaction; reads return their rows at once through AddWithResult. Names live in
 * their own table, keyed by the entity's local urn, so every write of names first deletes that
 * entity's existing name rows. A glue persister keeps a second local-to-global urn mapping: Create
 * and SetGlobalUrn also write to it, and both urn lookups fall back to it when the entities row
 * gives no urn. The protected Create, Update, Delete and GetAll carry the full field set or an
 * entity type and are left to derived classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using DaemonComponents.Persistence.Persisters.Sqlite.Exceptions;
using Newtonsoft.Json;
using Selbeto.Data.Enums;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Business
{
    public class EntitiesSqlitePersister: BaseSqlitePersister, IEntitiesPersister
    {
        /// <summary>
        /// Second store of local/global urn pairs, written by Create and SetGlobalUrn and read as
        /// the fallback in GetGlobalUrn and GetLocalUrn.
        /// </summary>
        private readonly IGluPersister _gluPersister;

        #region Constructor

        public EntitiesSqlitePersister(
            ILogger logger, 
            IGluPersister gluPersister
            ): base(logger)
        {
            _gluPersister = gluPersister;
        }
        #endregion

        #region Public Methods

        #region Propagation
        /// <summary>
        /// Adds a one-column update keyed by local_urn; no existence check is made, so an unknown
        /// urn matches no row and changes nothing.
        /// </summary>
        public void SetGlobalCreatedAt(Guid localUrn, DateTime globalCreatedAt, IQueryExecutor queryExecutor)
        {
            queryExecutor.Add(BuildUpdateQuery("entities",
                new Dictionary<string, dynamic> {{"global_created_at", FormatDateTime(globalCreatedAt)}},
                new Dictionary<string, dynamic> {{"local_urn", FormatGuid(localUrn)}}));
        }
        public void SetGlobalUpdatedAt(Guid localUrn, DateTime globalUpdatedAt, IQueryExecutor queryExecutor)
        {
            queryExecutor.Add(BuildUpdateQuery("entities",
                new Dictionary<string, dynamic> { { "global_updated_at", FormatDateTime(globalUpdatedAt) } },
                new Dictionary<string, dynamic> { { "local_urn", FormatGuid(localUrn) } }));
        }
        public void SetOwner(Guid localUrn, Guid ownerUrn, IQueryExecutor queryExecutor)
        {
            queryExecutor.Add(BuildUpdateQuery("entities",
                new Dictionary<string, dynamic> { { "owner", FormatGuid(ownerUrn) } },
                new Dictionary<string, dynamic> { { "local_urn", FormatGuid(localUrn) } }));
        }
        /// <summary>
        /// The strategy and its local timestamp go in one update so they always change together;
        /// the global timestamp is set separately by SetGlobalPublishedAt.
        /// </summary>
        public void SetPublishingStrategy(Guid localUrn, PublishingStrategyEnum publishingStrategy, DateTime localPublishedAt, IQueryExecutor queryExecutor)
        {
            queryExecutor.Add(BuildUpdateQuery("entities",
                new Dictionary<string, dynamic> { { "publishing_strategy", publishingStrategy }, { "publishing_strategy_local_updated_at", FormatDateTime(localPublishedAt) } },
                new Dictionary<string, dynamic> { { "local_urn", FormatGuid(localUrn) } }));
        }
        public void SetGlobalPublishedAt(Guid localUrn, DateTime globalPublishedAt, IQueryExecutor queryExecutor)
        {
            queryExecutor.Add(BuildUpdateQuery("entities",
                new Dictionary<string, dynamic> { { "publishing_strategy_global_updated_at", FormatDateTime(globalPublishedAt) } },
                new Dictionary<string, dynamic> { { "local_urn", FormatGuid(localUrn) } }));
        }
        #endregion

        #region General queries
        /// <summary>
        /// Sets the global urn for a local urn, and also link them in glue
        /// </summary>
        public void SetGlobalUrn(Guid localUrn, Guid globalUrn, ITransaction transaction)
        {
            // The entities row and the glue link are added to the same transaction, so the glue
            // mapping is written alongside the row.
            transaction.Add(BuildUpdateQuery("entities",
                new Dictionary<string, dynamic> {{"global_urn", FormatGuid(globalUrn)}},
                new Dictionary<string, dynamic> {{"local_urn", FormatGuid(localUrn)}}));

            _gluPersister.AddGlobalUrn(localUrn, globalUrn, transaction);
        }

        public Guid GetGlobalUrn(Guid localUrn, IQueryExecutor queryExecutor)
        {
            var urnRow = queryExecutor.AddWithResult(BuildSelectQuery("entities", new List<string>() { "global_urn" },
                    new Dictionary<string, dynamic> { { "local_urn", FormatGuid(localUrn) } }));

            // A missing row, a missing column, a null value or an empty string all count as "no
            // global urn" and give Guid.Empty; only the first row is read.
            var urn = urnRow == null
                || urnRow.Count == 0
                || !urnRow.First().ContainsKey("global_urn")
                || urnRow.First()["global_urn"] == null
                || string.IsNullOrEmpty(urnRow.First()["global_urn"].ToString())
                    ? Guid.Empty
                    : MakeGuid(urnRow.First()["global_urn"], "entities::global_urn");

            // Guid.Empty sends the lookup to the glue persister, so a pair recorded only there is
            // still found; whatever glue returns, Empty included, is passed back unchanged.
            return urn == Guid.Empty ? _gluPersister.GetGlobalUrn(localUrn, queryExecutor) : urn;
        }

        public Guid GetLocalUrn(Guid globalUrn, IQueryExecutor queryExecutor)
        {
            var urnRow = queryExecutor.AddWithResult(BuildSelectQuery("entities", new List<string>() { "local_urn" },
                    new Dictionary<string, dynamic> { { "global_urn", globalUrn.ToString() } }));

            var urn = urnRow == null
                || urnRow.Count == 0
                || !urnRow.First().ContainsKey("local_urn")
                || urnRow.First()["local_urn"] == null
                || string.IsNullOrEmpty(urnRow.First()["local_urn"].ToString())
                    ? Guid.Empty
                    : MakeGuid(urnRow.First()["local_urn"], "entities::local_urn");

            // Same fallback as GetGlobalUrn, in the other direction.
            return urn == Guid.Empty ? _gluPersister.GetLocalUrn(globalUrn, queryExecutor) : urn;
        }

        public EntityStruct Get(Guid localUrn, IQueryExecutor queryExecutor)
        {
            var data = queryExecutor.AddWithResult(BuildSelectQuery("entities", null,
                new Dictionary<string, dynamic> { { "local_urn", FormatGuid(localUrn) } }));

            // With no matching row an empty struct from MakeEntityStruct is returned instead of
            // null; otherwise the first row is converted, which runs one more query for its names.
            return data.Count == 0
                ? EntityStruct.MakeEntityStruct()
                : DbDicToStruct(data.First(), queryExecutor);
        }
 
        #endregion 

        #region Protected Methods
        /// <summary>
        /// Names are written before the entity row, and CreateNames first removes any names already
        /// stored under this local urn, so they are replaced rather than added to.
        /// </summary>
        protected void Create(Guid localUrn, Guid globalUrn, DateTime localCreatedAt, DateTime globalCreatedAt, DateTime localUpdatedAt, DateTime globalUpdatedAt, Dictionary<LangEnum, string> names, Guid owner, PublishingStrategyEnum publishingStrategy, DateTime publishingStrategyLocalUpdatedAt, DateTime publishingStrategyGlobalUpdatedAt, Dictionary<string, dynamic> visualProperties, EntityTypeEnum type, ITransaction transaction, LangEnum firstNameLang = LangEnum.en_US, LangEnum creatorLangAtCreation = LangEnum.en_US)
        {
            CreateNames(localUrn, names, transaction);
            transaction.Add(BuildInsertQuery("entities",
                new Dictionary<string, dynamic>
                {
                    {"global_urn", FormatGuid(globalUrn)},
                    {"local_urn", FormatGuid(localUrn)},
                    {"first_name_lang", firstNameLang == 0 ? "" : firstNameLang.ToString()},
                    {"creator_lang_at_creation", creatorLangAtCreation == 0 ? "" : creatorLangAtCreation.ToString()},
                    {"local_created_at", FormatDateTime(localCreatedAt)},
                    {"global_created_at", FormatDateTime(globalCreatedAt)},
                    {"local_updated_at", FormatDateTime(localUpdatedAt)},
                    {"global_updated_at", FormatDateTime(globalUpdatedAt)},
                    {"owner", FormatGuid(owner)},
                    {"publishing_strategy", publishingStrategy},
                    {"publishing_strategy_local_updated_at", FormatDateTime(publishingStrategyLocalUpdatedAt)},
                    {"publishing_strategy_global_updated_at", FormatDateTime(publishingStrategyGlobalUpdatedAt)},
                    {"visual_properties", visualProperties == null ? "" : JsonConvert.SerializeObject(visualProperties)},
                    {"type", type }
                })
            );

            // The local/global pair is also recorded in glue, inside the same transaction.
            _gluPersister.Create(localUrn, globalUrn, transaction);

            
        }
        /// <summary>
        /// Only names, first_name_lang, both updated-at times and visual_properties change; owner,
        /// global urn, type, created-at times and publishing fields stay as they are. Names are
        /// replaced wholesale, so the caller must pass the full set, and null names clears them
        /// all.
        /// </summary>
        protected void Update(Guid localUrn, DateTime localUpdatedAt, DateTime globalUpdatedAt, LangEnum firstNameLang, Dictionary<string, dynamic> visualProperties, Dictionary<LangEnum, string> names, ITransaction transaction)
        {
            CreateNames(localUrn, names, transaction);
            transaction.Add(BuildUpdateQuery("entities",
                new Dictionary<string, dynamic>
                {
                    {"first_name_lang", firstNameLang == 0 ? "" : firstNameLang.ToString()},
                    {"global_updated_at", FormatDateTime(globalUpdatedAt)},
                    {"local_updated_at", FormatDateTime(localUpdatedAt)},
                    {"visual_properties", visualProperties == null ? "" : JsonConvert.SerializeObject(visualProperties)}
                },
                new Dictionary<string, dynamic>
                {
                    {"local_urn", FormatGuid(localUrn)}
                })
            );
        }
        /// <summary>
        /// Names are removed before the entity row; the glue link is not touched here.
        /// </summary>
        protected void Delete(Guid localUrn, ITransaction transaction)
        {
            DeleteNames(localUrn, transaction);
            transaction.Add(BuildDeleteQuery("entities", new Dictionary<string, dynamic> {{"local_urn", FormatGuid(localUrn)}}));
        }
        /// <summary>
        /// Each row costs one extra names query, so ten entities of a type make eleven queries;
        /// ToList runs all of them now, while the executor is still in hand.
        /// </summary>
        protected IEnumerable<EntityStruct> GetAll(EntityTypeEnum type, IQueryExecutor queryExecutor)
        {
            return queryExecutor.AddWithResult(BuildSelectQuery("entities", null, new Dictionary<string, dynamic>
                {
                    {"type", type},
                }))
                .Select(d=>DbDicToStruct(d, queryExecutor))
                .ToList();
        }
        #endregion

        #region Private Methods
        private void DeleteNames(Guid localUrn, IQueryExecutor queryExecutor)
        {
            // Takes an IQueryExecutor, and CreateNames passes its transaction straight in, so a
            // transaction can be used wherever a query executor is expected.
            queryExecutor.Add(BuildDeleteQuery("entities_names", new Dictionary<string, dynamic> { { "entity", FormatGuid(localUrn) } }));
        }
        private void CreateNames(Guid localUrn, Dictionary<LangEnum, string> names, ITransaction transaction)
        {
            DeleteNames(localUrn, transaction);

            // The null check comes after the delete, so null names leaves the entity with no names
            // instead of keeping the old ones.
            if (names == null) return;
            foreach (var pair in names)
            {
                transaction.Add(BuildInsertQuery("entities_names",
                    new Dictionary<string, dynamic>
                        {
                            {"entity", FormatGuid(localUrn)},
                            {"lang", pair.Key == 0 ? "" : pair.Key.ToString()},
                            {"name", pair.Value}
                        })
                    );
            }
        }
        private Dictionary<LangEnum, string> GetNames(Guid localUrn, IQueryExecutor queryExecutor)
        {
            // Rows are keyed by their parsed language; ToDictionary throws ArgumentException if
            // two rows parse to the same LangEnum value.
            return queryExecutor
                .AddWithResult(BuildSelectQuery(
                    "entities_names",
                    new List<string>() { "lang", "name" },
                    new Dictionary<string, dynamic>
                    {
                        { "entity", FormatGuid(localUrn) }
                    }
                ))
                .ToDictionary(nameRow => LangEnumValues.ToEnum(nameRow["lang"].ToString()), nameRow => nameRow["name"].ToString());
        }

        /// <summary>
        /// Both local urns must be non-empty and equal, or LocalUrnException is thrown; the global
        /// urns need only be equal, so both may be Empty. For example, parent and child both local
        /// A but with globals G and Empty gives GlobalUrnException.
        /// </summary>
        protected void CheckInheritanceConsistency(Guid parentLocalUrn, Guid childLocalUrn, Guid parentGlobalUrn, Guid childGlobalUrn)
        {
            if (parentLocalUrn == Guid.Empty || childLocalUrn == Guid.Empty || parentLocalUrn != childLocalUrn)
            {
                throw new LocalUrnException("entities", "selbetos", parentLocalUrn, childLocalUrn);
            }
            if(parentGlobalUrn != childGlobalUrn)
            {
                throw new GlobalUrnException("entities", "selbetos", parentLocalUrn, childLocalUrn);
            }
        }

        protected EntityStruct DbDicToStruct(Dictionary<string, dynamic> dic, IQueryExecutor queryExecutor)
        {
            // The local urn is read first because it is needed twice: as the struct's field and as
            // the key for loading the names.
            var localUrn = MakeGuid(dic["local_urn"], "entities::local_urn",true);
            var entity = dic == null || dic.Count == 0
                ? EntityStruct.MakeEntityStruct()
                : new EntityStruct 
                {
                        CreatorLangAtCreation = LangEnumValues.ToEnum(dic["creator_lang_at_creation"].ToString()),
                        FirstNameLang = LangEnumValues.ToEnum(dic["first_name_lang"].ToString()),
                        GlobalCreatedAt = MakeDateTimeFromDb(dic["global_created_at"]),
                        GlobalUpdatedAt = MakeDateTimeFromDb(dic["global_updated_at"]),
                        GlobalUrn = MakeGuid(dic["global_urn"], "entities::global_urn"),
                        LocalCreatedAt = MakeDateTimeFromDb(dic["local_created_at"]),
                        LocalUpdatedAt = MakeDateTimeFromDb(dic["local_updated_at"]),
                        LocalUrn = localUrn,
                        Owner = MakeGuid(dic["owner"], "entities::owner",true),
                        PublishingStrategy = PublishingStrategyEnumValues.ToEnum((int)dic["publishing_strategy"]),
                        Names = GetNames(localUrn, queryExecutor),
                        PublishingStrategyLocalUpdatedAt = MakeDateTimeFromDb(dic["publishing_strategy_local_updated_at"]),
                        PublishingStrategyGlobalUpdatedAt = MakeDateTimeFromDb(dic["publishing_strategy_global_updated_at"]),
                        VisualProperties = string.IsNullOrEmpty(dic["visual_properties"])
                            ? new Dictionary<string, dynamic>()
                            : JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(dic["visual_properties"]),
                    }; 
                
            return entity;
        }
#endregion

        #endregion
    }
}
