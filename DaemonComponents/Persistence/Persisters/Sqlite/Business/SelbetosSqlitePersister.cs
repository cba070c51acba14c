using System;
using System.Linq;
using System.Collections.Generic;
using Common.Persistence.Sqlite;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using Common.Logger;
using Selbeto.Data.Enums;
using DaemonComponents.Persistence.Persisters.Sqlite.Business;
using Common.Persistence.Sqlite.Exceptions;
using Common.Persistence.Interfaces;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Business
{
    /// <summary>
    /// Persister for selbetos in an Sqlite database
    /// </summary>
    public class SelbetosSqlitePersister : EntitiesSqlitePersister, ISelbetosPersister
    {
        #region Constructor

		/// <summary>
		/// Default constructor
		/// </summary>
		/// <param name="logger">Logger</param>
		/// <param name="gluPersister">gluPersister</param>
		public SelbetosSqlitePersister(ILogger logger, IGluPersister gluPersister)
			: base(logger, gluPersister)
		{
		}

        #endregion Constructor

        #region ISelbetosPersister Members

        /// <summary>
        /// Creates a selbeto in the database
        /// </summary>
        /// <param name="localUrn">localUrn of the selbeto</param>
        /// <param name="globalUrn">globalUrn of the selbeto</param>
        /// <param name="localCreatedAt">localCreatedAt of the selbeto</param>
        /// <param name="globalCreatedAt">globalCreatedAt of the selbeto</param>
        /// <param name="localUpdatedAt">localUpdatedAt of the selbeto</param>
        /// <param name="globalUpdatedAt">globalUpdatedAt of the selbeto</param>
        /// <param name="names">names of the selbeto</param>
        /// <param name="owner">owner localUrn</param>
        /// <param name="publishingStrategy">publishingStrategy localUrn</param>
        /// <param name="publishingStrategyLocalUpdatedAt">publishingStrategyLocalUpdatedAt of the selbeto</param>
        /// <param name="publishingStrategyGlobalUpdatedAt">publishingStrategyGlobalUpdatedAt of the selbeto</param>
        /// <param name="visualProperties">visualProperties of the selbeto</param>
        /// <param name="sha1">icon sha1</param>
        /// <param name="base64">the image of the icon in base64</param>
        /// <param name="confidential">confidential</param>
        /// <param name="firstNameLang">firstNameLang</param>
        /// <param name="creatorLangAtCreation">creatorLangAtCreation</param>
        /// <param name="originLocalUrn">OriginLocalUrn of the selbeto (localUrn of its worldtag)</param>
        /// <param name="transaction">transaction</param>
        public void Create(Guid localUrn, Guid globalUrn, DateTime localCreatedAt, DateTime globalCreatedAt,
            DateTime localUpdatedAt, DateTime globalUpdatedAt, Dictionary<LangEnum, string> names, Guid owner,
            PublishingStrategyEnum publishingStrategy, DateTime publishingStrategyLocalUpdatedAt, DateTime publishingStrategyGlobalUpdatedAt, Dictionary<string, object> visualProperties,
            string sha1, string base64, bool confidential, Guid originLocalUrn,
            EntityTypeEnum type, ITransaction transaction, LangEnum firstNameLang = LangEnum.en_US, LangEnum creatorLangAtCreation = LangEnum.en_US)
        {
            // The entities row is queued first through the base overload, always with type
            // Selbeto. The type parameter is ignored.
            Create(localUrn, globalUrn, localCreatedAt, globalCreatedAt, localUpdatedAt, globalUpdatedAt, names, owner, publishingStrategy, publishingStrategyLocalUpdatedAt, publishingStrategyGlobalUpdatedAt, 
                visualProperties, EntityTypeEnum.Selbeto, transaction, firstNameLang, creatorLangAtCreation);

            // "selbetos" table
            transaction.Add(BuildInsertQuery("selbetos", new Dictionary<string, object>
            {
                { "local_urn", FormatGuid(localUrn) },
                { "global_urn", FormatGuid(globalUrn) },
                { "confidential", (confidential ? 1 : 0) },
                { "icon", sha1 },
                { "origin_local_urn", FormatGuid(originLocalUrn) },
            }, false));

            // "icons" table
            if (!string.IsNullOrEmpty(sha1) && !string.IsNullOrEmpty(base64))
            {
                // We do not throw an exception if the icon already exists, only an exception if the sha is different than the sha corresponding to the base64
                transaction.Add(BuildInsertQuery("icons", new Dictionary<string, object>
				{
					{ "sha1", sha1 },
					{ "base64", base64 }
				}, true));
            }
        }

        /// <summary>
        /// Deletes a selbeto. Keep in mind that a helper DAO should be used to ensure a
        /// complete deletion, because other entities are linked to selbetos
        /// (through presentations, glus, etc.) which will not be deleted.
        /// </summary>
        /// <param name="localUrn">localUrn of the selbeto</param>
        /// <param name="transaction">transaction</param>
        public new void Delete(Guid localUrn, ITransaction transaction)
        {
            // (entities table)
            base.Delete(localUrn, transaction);

            // selbetos table
            transaction.Add(BuildDeleteQuery("selbetos", new Dictionary<string, object> { { "local_urn", FormatGuid(localUrn) } }));
        }

        /// <summary>
        /// Updates a selbeto with all the given information
        /// </summary>
        /// <param name="localUrn">localUrn of the selbeto</param>
        /// <param name="localUpdatedAt">the value of entity local updated at</param>
        /// <param name="globalUpdatedAt">the value of entity global updated at</param>
        /// <param name="firstNameLang">The value of firstNameLang</param>
        /// <param name="visualProperties">visualProperties</param>
        /// <param name="names">names</param>
        /// <param name="confidential">confidential</param>
        /// <param name="sha1">the icon sha</param>
        /// <param name="base64">the image of the icon in base64</param>
        /// <param name="transaction">transaction</param>
        public void Update(Guid localUrn, DateTime localUpdatedAt, DateTime globalUpdatedAt, LangEnum firstNameLang, Dictionary<string, object> visualProperties,
            Dictionary<LangEnum, string> names, bool confidential, string sha1, string base64, ITransaction transaction)
        {
            // The entities update is queued before the selbetos one, so both land in the same
            // transaction and are committed together.
            Update(localUrn, localUpdatedAt, globalUpdatedAt, firstNameLang, visualProperties, names, transaction);

            // icon is overwritten even when sha1 is null or empty, which clears the reference. The
            // old icons row is left in the table.
            transaction.Add(BuildUpdateQuery("selbetos", new Dictionary<string, object>
            {
                { "confidential", confidential ? 1 : 0 },
                { "icon", sha1 }
            }, new Dictionary<string, object>
            {
                { "local_urn", FormatGuid(localUrn) }
            }));

            // A new icons row is only written when both sha1 and base64 are given. If only sha1 is
            // given, that sha1 must already exist in icons, or a later read fails.
            if (!string.IsNullOrEmpty(sha1) && !string.IsNullOrEmpty(base64))
            {
                // We do not throw an exception if the icon already exists, only an exception if the sha is different than the sha corresponding to the base64
                transaction.Add(BuildInsertQuery("icons", new Dictionary<string, object>
				{
					{ "sha1", sha1 },
					{ "base64", base64 },
				}, true));
            }
        }

        /// <summary>
        /// Sets the globalUrn of the selbeto
        /// </summary>
        /// <param name="localUrn">localUrn of the selbeto</param>
        /// <param name="globalUrn">globalUrn of the selbeto</param>
        /// <param name="transaction">transaction</param>
        public new void SetGlobalUrn(Guid localUrn, Guid globalUrn, ITransaction transaction)
        {
            // entities table
            base.SetGlobalUrn(localUrn, globalUrn, transaction);

            // selbetos table
            transaction.Add(BuildUpdateQuery("selbetos",
                new Dictionary<string, object>
                {
                    { "global_urn", FormatGuid(globalUrn) }
                },
                new Dictionary<string, object>
                {
                    { "local_urn", FormatGuid(localUrn) }
                }
            ));
        }

        /// <summary>
        /// Gets a list of all selbetos
        /// </summary>
        /// <param name="queryExecutor">queryExecutor</param>
        /// <returns>all selbetos</returns>
        public List<SelbetoStruct> GetAll(IQueryExecutor queryExecutor)
        {
            // Both lists are sorted by LocalUrn so that Zip pairs each entity with the selbeto
            // row that has the same localUrn.
            List<EntityStruct> es = GetAll(EntityTypeEnum.Selbeto, queryExecutor).OrderBy(e => e.LocalUrn).ToList();

            // The selbeto rows are read without a filter. Each row also runs one icons query for
            // its BASE64, so the query count grows with the number of selbetos that have an icon.
            var ss = queryExecutor.AddWithResult(BuildSelectQuery("selbetos")).Select(d => DbDicToStruct(d, queryExecutor)).ToList().OrderBy(s => s.EntityStruct.LocalUrn).ToList();

            // Any difference in row counts between entities of type Selbeto and selbetos throws
            // before pairing. Zip would otherwise silently drop the unmatched tail.
            if (es.Count() != ss.Count()) throw new SqlInheritanceConsistencyException("entities", "selbetos", es.Count(), ss.Count());

            // Zip pairs by position only. For example, entity A and selbeto B in the same slot
            // fail the consistency check rather than being realigned.
            return ss.Zip(es, (s, e) =>
            {
                // The local and global Urns of the entity and the selbeto rows must agree. Any
                // mismatch means the two tables have drifted apart.
                CheckInheritanceConsistency(e.LocalUrn, s.LocalUrn, e.GlobalUrn, s.GlobalUrn);
                // The partial EntityStruct built from the selbetos row is replaced by the full
                // one from the entities table.
                s.EntityStruct = e;
                return s;
            })
            .ToList();
        }

        /// <summary>
        /// Gets a selbeto
        /// </summary>
        /// <param name="localUrn">localUrn of the selbeto to get</param>
        /// <returns>a selbeto</returns>
        /// <param name="queryExecutor">queryExecutor</param>
        public new SelbetoStruct Get(Guid localUrn, IQueryExecutor queryExecutor)
        {
            // entities table
            EntityStruct e = base.Get(localUrn, queryExecutor);

            // selbetos table
            var dics = queryExecutor.AddWithResult(BuildSelectQuery("selbetos", null,
                new Dictionary<string, object> {
                    { "local_urn", FormatGuid(localUrn) }
                }));

            // A missing selbetos row gives the default selbeto, even when the entities row
            // exists.
            if (dics.Count == 0) return SelbetoStruct.MakeSelbeto();

            // When an icon sha1 is stored, this runs an extra icons query.
            var s = DbDicToStruct(dics.First(), queryExecutor);

            // If the entities row is missing, base.Get is expected to return an empty LocalUrn,
            // which makes this check throw instead of returning a selbeto with no parent.
            CheckInheritanceConsistency(e.LocalUrn, s.LocalUrn, e.GlobalUrn, s.GlobalUrn);
            // Setting the field here overwrites the two-field EntityStruct that DbDicToStruct
            // filled in.
            s.EntityStruct = e;

            return s;
        }

        /// <summary>
        /// Gets a base64 of an icon depending on the asked sha1
        /// </summary>
        /// <param name="sha1">the sha of an icon</param> 
        /// <param name="queryExecutor">queryExecutor</param>
        /// <returns>the corresponding base64</returns>
        private string GetBase64(string sha1, IQueryExecutor queryExecutor)
        {
            // The icon is looked up by sha1, which is the key that the Create and Update inserts
            // used.
            var dics = queryExecutor.AddWithResult(BuildSelectQuery("icons", new List<string> { "base64" }, new Dictionary<string, object> { { "sha1", sha1 } }));

            // A sha1 with no icons row makes First() throw, so every stored icon reference must
            // have a matching icons row.
            return dics.First()["base64"].ToString();
        }

        #endregion ISelbetosPersister Members

        #region Protected methods

        /// <summary>
        /// Converts a db dictionary representing a selbeto into a SelbetoStruct
        /// </summary>
        /// <param name="dic">dic</param>
        /// <param name="queryExecutor">queryExecutor</param>
        /// <returns>the corresponding SelbetoStruct</returns>
        protected SelbetoStruct DbDicToStruct(Dictionary<string, object> dic, IQueryExecutor queryExecutor)
        {
            // For a non-empty row, local_urn, global_urn, confidential and origin_local_urn must
            // all be present, because indexing a missing key throws. confidential is true only for
            // the value 1.
            SelbetoStruct s = ((dic == null || dic.Count == 0) ? SelbetoStruct.MakeSelbeto() : new SelbetoStruct
            {
                EntityStruct = new EntityStruct
                {
                    LocalUrn = MakeGuid(dic["local_urn"], "selbetos::local_urn", true),
                    GlobalUrn = MakeGuid(dic["global_urn"], "selbetos::global_urn"),
                },
                Confidential = (uint.Parse(dic["confidential"].ToString()) == 1),
                SHA1 = (dic.ContainsKey("icon") && dic["icon"] != null && !string.IsNullOrEmpty(dic["icon"].ToString()) ? dic["icon"].ToString() : ""),
                BASE64 = (dic.ContainsKey("icon") && dic["icon"] != null && !string.IsNullOrEmpty(dic["icon"].ToString()) ? GetBase64(dic["icon"].ToString(), queryExecutor) : ""),
                Icon = "",
                OriginLocalUrn = MakeGuid(dic["origin_local_urn"], "selbetos::origin_local_urn"),
            });

            // Icon is always left as "". The image itself is carried in BASE64.
            return s;
        }

        #endregion Protected methods
    }
}
