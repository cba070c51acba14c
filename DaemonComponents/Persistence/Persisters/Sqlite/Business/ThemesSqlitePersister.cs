/*
 * Stores and reads theme records in SQLite. Write methods build insert, update or delete queries
 * through the base class helpers and add them to a caller-supplied transaction or query executor,
 * so the caller decides when they run together. Icon images live in a separate icons table keyed
 * by sha1, and the themes row keeps only that sha1 in its icon column. Local/global urn pairs are
 * also written to and read back from _gluPersister, which serves as the fallback when the themes
 * table cannot answer an urn lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using Selbeto.Data.Enums;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Business
{
    public class ThemesSqlitePersister : BaseSqlitePersister, IThemesPersister
    {
        /// <summary>
        /// Receives the local/global urn pair on Create and SetGlobalUrn, and is queried by
        /// GetGlobalUrn and GetLocalUrn whenever the themes row yields Guid.Empty.
        /// </summary>
        private readonly IGluPersister _gluPersister;

        public ThemesSqlitePersister(ILogger logger, IGluPersister gluPersister) : base(logger)
        {
            _gluPersister = gluPersister;
        }

        #region Write

        /// <summary>
        /// Adds up to three writes to the same transaction: the themes row, an optional icons row,
        /// and the urn pair in _gluPersister. Guids and dates go through FormatGuid and
        /// FormatDateTime so that reads can parse them back with MakeGuid and MakeDateTimeFromDb.
        /// </summary>
        public void Create(Guid localUrn, Guid globalUrn, Guid createdBy, Guid updatedBy, DateTime localCreatedAt, DateTime globalCreatedAt, DateTime localUpdatedAt, DateTime globalUpdatedAt, Guid publicSpace, Guid privateSpace, string sha1, string base64, uint colour, string name, ITransaction transaction)
        {
            var tableName = "themes";
            var values = new Dictionary<string, object>
            {
                { "name", name },
                { "icon", sha1 },
                { "colour", colour },
                { "local_urn", FormatGuid(localUrn) },
                { "global_urn", FormatGuid(globalUrn) },
                { "public_space", FormatGuid(publicSpace) },
                { "private_space", FormatGuid(privateSpace) },
                { "created_by_user", FormatGuid(createdBy) },
                { "updated_by_user", FormatGuid(updatedBy) },
                { "local_created_at", FormatDateTime(localCreatedAt) },
                { "global_created_at", FormatDateTime(globalCreatedAt) },
                { "local_updated_at", FormatDateTime(localUpdatedAt) },
                { "global_updated_at", FormatDateTime(globalUpdatedAt) },
            };
            transaction.Add(BuildInsertQuery(tableName, values));

            // The icon column is written with sha1 even when base64 is empty, but the icons row is
            // added only when both are non-empty. A theme saved with a sha1 and no base64
            // therefore points to an icon that may not exist, and reading it later fails in
            // GetBase64.
            if (!string.IsNullOrEmpty(sha1) && !string.IsNullOrEmpty(base64))
            {
                // save base64 inside icons table
                const string iTableName = "icons";
                values = new Dictionary<string, object>
                {
                    { "sha1", sha1 },
                    { "base64", base64 }
                };
                transaction.Add(BuildInsertQuery(iTableName, values, true));
            }

            _gluPersister.Create(localUrn, globalUrn, transaction);
        }

        /// <summary>
        /// Overwrites name, icon and colour unconditionally, so passing a null sha1 also clears the
        /// stored icon reference. Creation fields, spaces and global urn are left untouched. The
        /// match is on local_urn only.
        /// </summary>
        public void Update(Guid localUrn, Guid updatedByUser, DateTime localUpdatedAt, string name, uint colour, string sha1, string base64, ITransaction transaction)
        {
            const string tableName = "themes";
            var values = new Dictionary<string, object>
            {
                { "name", name },
                { "icon", sha1 },
                { "colour", colour },
                { "updated_by_user", FormatGuid(updatedByUser) },
                { "local_updated_at", FormatDateTime(localUpdatedAt) }
            };
            var conditions = new Dictionary<string, object>
            {
                { "local_urn", FormatGuid(localUrn) }
            };

            transaction.Add(BuildUpdateQuery(tableName, values, conditions));

            // The icons row is added under the same both-non-empty rule as in Create.
            if (!string.IsNullOrEmpty(sha1) && !string.IsNullOrEmpty(base64))
            {
                // save base64 inside icons table
                const string iTableName = "icons";
                values = new Dictionary<string, object>
                {
                    { "sha1", sha1 },
                    { "base64", base64 }
                };
                transaction.Add(BuildInsertQuery(iTableName, values, true));
            }
        }

        /// <summary>
        /// Removes only the themes row. The icons row and the _gluPersister urn pair are not
        /// deleted here.
        /// </summary>
        public void Delete(Guid localUrn, ITransaction transaction)
        {
            const string tableName = "themes";
            var conditions = new Dictionary<string, object>
            {
                { "local_urn", FormatGuid(localUrn) }
            };

            transaction.Add(BuildDeleteQuery(tableName, conditions));
        }

        /// <summary>
        /// Writes the global urn into the themes row and also records the pair in _gluPersister, so
        /// both lookup paths stay in step.
        /// </summary>
        public void SetGlobalUrn(Guid localUrn, Guid globalUrn, ITransaction transaction)
        {
            var tableName = "themes";
            var values = new Dictionary<string, object>
            {
                { "global_urn", FormatGuid(globalUrn) }
            };
            var conditions = new Dictionary<string, object>
            {
                { "local_urn", FormatGuid(localUrn) }
            };

            transaction.Add(BuildUpdateQuery(tableName, values, conditions));

            _gluPersister.AddGlobalUrn(localUrn, globalUrn, transaction);
        }

        /// <summary>
        /// Unlike the write methods above, this takes an IQueryExecutor rather than an
        /// ITransaction. The update is added to whatever executor the caller passes in.
        /// </summary>
        public void SetGlobalCreatedAt(Guid localUrn, DateTime globalCreatedAt, IQueryExecutor queryExecutor)
        {
            var tableName = "themes";
            var values = new Dictionary<string, object>
            {
                { "global_created_at", FormatDateTime(globalCreatedAt) }
            };
            var conditions = new Dictionary<string, object>
            {
                { "local_urn", FormatGuid(localUrn) }
            };

            queryExecutor.Add(BuildUpdateQuery(tableName, values, conditions));
        }

        public void SetGlobalUpdatedAt(Guid localUrn, DateTime globalUpdatedAt, IQueryExecutor queryExecutor)
        {
            var tableName = "themes";
            var values = new Dictionary<string, object>
            {
                { "global_updated_at", FormatDateTime(globalUpdatedAt) }
            };
            var conditions = new Dictionary<string, object>
            {
                { "local_urn", FormatGuid(localUrn) }
            };

            queryExecutor.Add(BuildUpdateQuery(tableName, values, conditions));
        }

        /// <summary>
        /// Clears both the private and the public space reference by writing a formatted
        /// Guid.Empty. The themes row itself stays in place.
        /// </summary>
        public void RemoveSpaceReferences(Guid localUrn, IQueryExecutor queryExecutor)
        {
            var tableName = "themes";
            var values = new Dictionary<string, object>
            {
                { "private_space", FormatGuid(Guid.Empty) },
                { "public_space", FormatGuid(Guid.Empty) }
            };
            var conditions = new Dictionary<string, object>
            {
                { "local_urn", FormatGuid(localUrn) }
            };

            queryExecutor.Add(BuildUpdateQuery(tableName, values, conditions));
        }

        #endregion

        #region Read

        /// <summary>
        /// Reads global_urn for the given local urn. If the first row holds a non-empty value, it
        /// is parsed with MakeGuid; if no row is found, the result is Guid.Empty. Either way, an
        /// Empty result triggers the lookup in _gluPersister.
        /// </summary>
        public Guid GetGlobalUrn(Guid localUrn, IQueryExecutor queryExecutor)
        {
            var tableName = "themes";
            var selectFields = new List<string>
            {
                "global_urn"
            };
            var conditions = new Dictionary<string, object>
            {
                { "local_urn", FormatGuid(localUrn) }
            };

            var results = queryExecutor.AddWithResult(BuildSelectQuery(tableName, selectFields, conditions));
            // Because && binds tighter than ||, the negated expression is false when the first row
            // has a non-empty global_urn. That case goes to MakeGuid, while an empty result list
            // picks Guid.Empty.
            var globalUrn = !(results == null ||
                           results.Count != 0 &&
                           results.First().ContainsKey("global_urn") &&
                           results.First()["global_urn"] != null &&
                           !string.IsNullOrEmpty(results.First()["global_urn"].ToString()))
                    ? Guid.Empty
                    : MakeGuid(results.First()["global_urn"], "themes::global_urn", false);

            return globalUrn == Guid.Empty ? _gluPersister.GetGlobalUrn(localUrn, queryExecutor) : globalUrn;
        }

        /// <summary>
        /// Mirror of GetGlobalUrn: it matches on global_urn, returns local_urn and falls back to
        /// _gluPersister when the value is Guid.Empty.
        /// </summary>
        public Guid GetLocalUrn(Guid globalUrn, IQueryExecutor queryExecutor)
        {
            var tableName = "themes";
            var selectFields = new List<string>
            {
                "local_urn"
            };
            var conditions = new Dictionary<string, object>
            {
                { "global_urn", FormatGuid(globalUrn) }
            };

            var results = queryExecutor.AddWithResult(BuildSelectQuery(tableName, selectFields, conditions));
            var localUrn = !(results == null ||
                           results.Count != 0 &&
                           results.First().ContainsKey("local_urn") &&
                           results.First()["local_urn"] != null &&
                           !string.IsNullOrEmpty(results.First()["local_urn"].ToString()))
                    ? Guid.Empty
                    : MakeGuid(results.First()["local_urn"], "themes::local_urn", false);

            return localUrn == Guid.Empty ? _gluPersister.GetLocalUrn(globalUrn, queryExecutor) : localUrn;
        }

        /// <summary>
        /// Reads the first row matching the local urn. When no row matches, FirstOrDefault gives
        /// null and DbDicToStruct returns the default from ThemeStruct.MakeTheme().
        /// </summary>
        public ThemeStruct Get(Guid themeLocalUrn, IQueryExecutor queryExecutor)
        {
            const string tableName = "themes";
            var conditions = new Dictionary<string, object>
            {
                { "local_urn", FormatGuid(themeLocalUrn) }
            };
            var results = queryExecutor.AddWithResult(BuildSelectQuery(tableName, whereClause: conditions));
            return DbDicToStruct(results.FirstOrDefault(), queryExecutor);
        }

        /// <summary>
        /// Matches on the raw name string. If several themes share a name, only the first returned
        /// row is used.
        /// </summary>
        public ThemeStruct GetByName(string name, IQueryExecutor queryExecutor)
        {
            const string tableName = "themes";
            var conditions = new Dictionary<string, object>
            {
                { "name", name }
            };

            var result = queryExecutor.AddWithResult(BuildSelectQuery(tableName, whereClause: conditions));
            return DbDicToStruct(result.FirstOrDefault(), queryExecutor);
        }

        /// <summary>
        /// Each row goes through DbDicToStruct, which runs one extra icons query for every theme
        /// that has an icon. The list is materialised before sorting by GlobalUrn.
        /// </summary>
        public IEnumerable<ThemeStruct> GetAll(IQueryExecutor queryExecutor)
        {
            const string tableName = "themes";
            var results = queryExecutor
                .AddWithResult(BuildSelectQuery(tableName))
                .Select(t => DbDicToStruct(t, queryExecutor))
                .ToList();

            return results.OrderBy(c => c.GlobalUrn);
        }

        /// <summary>
        /// Combines a select of theme from intendants and a select of theme from participants into
        /// one query for the user, then runs it. Any exception during building or execution is
        /// logged, and the list stays empty, so the caller gets an empty list instead of an error.
        /// </summary>
        public List<Guid> GetRelatedThemesUrn(Guid userLocalUrn, IQueryExecutor queryExecutor)
        {
            var results = new List<Dictionary<string, object>>();
            try
            {
                var intendantQuery = BuildSelectQuery("intendants", new List<string> {"theme"},
                    new Dictionary<string, object>
                    {
                        { "intendant", FormatGuid(userLocalUrn) }
                    });

                var participantsQuery = CombineSelectQuery(intendantQuery, BuildSelectQuery("participants",
                    new List<string> { "theme" },
                    new Dictionary<string, object>
                    {
                        { "user", FormatGuid(userLocalUrn) }
                    }), true);

                results = queryExecutor.AddWithResult(participantsQuery.Item1, participantsQuery.Item2);
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, "Error while getting all related themes for a user", null, null, e);
            }
            // The conversion runs outside the try block, so a malformed theme value would still
            // throw here.
            return results.Select(i => MakeGuid(i["theme"], "relatedThemesUrn")).ToList();
        }

        /// <summary>
        /// Loads the full theme, including its icon base64, only to read one space field. Any
        /// visibility other than Private returns the public space. A missing theme yields the space
        /// from ThemeStruct.MakeTheme().
        /// </summary>
        public Guid GetSpaceLocalUrn(Guid themeLocalUrn, ThemeSpaceVisibilityEnum visibility, IQueryExecutor queryExecutor)
        {
            var tableName = "themes";
            var conditions = new Dictionary<string, object>
            {
                { "local_urn", FormatGuid(themeLocalUrn) }
            };

            var results = queryExecutor.AddWithResult(BuildSelectQuery(tableName, whereClause: conditions));
            var dic = results.FirstOrDefault();
            var theme = DbDicToStruct(dic, queryExecutor);

            return visibility == ThemeSpaceVisibilityEnum.Private ? theme.PrivateSpace : theme.PublicSpace;
        }

        /// <summary>
        /// Returns local urns of themes whose private_space or public_space matches any of the
        /// given spaces. One list of formatted guid strings serves both conditions, joined with OR.
        /// </summary>
        public IEnumerable<Guid> GetThemeUrnsFromSpaces(IEnumerable<Guid> spaces, IQueryExecutor queryExecutor)
        {
            var spaceStrings = spaces.Select(i => FormatGuid(i)).ToList().ToList<object>();

            var queryParams = queryExecutor.AddWithResult(BuildSelectQuery("themes", new List<string>{"local_urn" }, null, null, new Tuple<string, List<object>>("private_space", spaceStrings), new Tuple<string, string, List<object>>("OR", "public_space", spaceStrings), true));
            // No matching rows gives an empty list instead of going through the projection.
            if (queryParams.Count == 0)
                return new List<Guid>();

            return queryParams.Select(r => MakeGuid(r["local_urn"], "themes::local_urn")).ToList();
        }

        #endregion

        #region Private

        /// <summary>
        /// Uses First(), which throws InvalidOperationException when the icons table has no row for
        /// the sha1. Callers must therefore only pass a sha1 whose icons row was written.
        /// </summary>
        private string GetBase64(string sha1, IQueryExecutor queryExecutor)
        {
            const string tableName = "icons";
            var fields = new List<string>
            {
                "base64"
            };
            var conditions = new Dictionary<string, object>
            {
                { "sha1", sha1 }
            };
            var result = queryExecutor.AddWithResult(BuildSelectQuery(tableName, fields, conditions));
            return result.First()["base64"].ToString();
        }

        /// <summary>
        /// Turns one database row into a ThemeStruct. A null or empty dictionary gives the default
        /// from ThemeStruct.MakeTheme(), which is how the Get methods handle a missing theme.
        /// </summary>
        private ThemeStruct DbDicToStruct(IReadOnlyDictionary<string, object> dic, IQueryExecutor queryExecutor)
        {
            var localUrn = dic == null || dic.Count == 0 ? Guid.Empty : MakeGuid(dic["local_urn"], "themes::local_urn");

            // Icon is always set to an empty string; the image data goes into Base64, fetched via
            // GetBase64 when the icon column holds a sha1. Colour uses uint.Parse and throws if
            // the column is missing or not numeric. Name falls back to an empty string.
            var theme = dic == null || dic.Count == 0
                ? ThemeStruct.MakeTheme()
                : new ThemeStruct
                {
                    LocalUrn = localUrn,
                    GlobalUrn = MakeGuid(dic["global_urn"], "themes::global_urn", false),
                    Sha1 = dic.ContainsKey("icon") && dic["icon"] != null && !string.IsNullOrEmpty(dic["icon"].ToString()) ? dic["icon"].ToString() : "",
                    Base64 = dic.ContainsKey("icon") && dic["icon"] != null && !string.IsNullOrEmpty(dic["icon"].ToString()) ? GetBase64(dic["icon"].ToString(), queryExecutor) : "",
                    Icon = "",
                    Colour = uint.Parse(dic["colour"].ToString()),
                    Name = dic.ContainsKey("name") && dic["name"] != null ? dic["name"].ToString() : "",
                    PublicSpace = MakeGuid(dic["public_space"], "themes::public_space"),
                    PrivateSpace = MakeGuid(dic["private_space"], "themes::private_space", false),
                    CreatedBy = MakeGuid(dic["created_by_user"], "themes::created_by_user"),
                    UpdatedBy = MakeGuid(dic["updated_by_user"], "themes::updated_by_user", false),
                    LocalCreatedAt = MakeDateTimeFromDb(dic["local_created_at"]),
                    GlobalCreatedAt = MakeDateTimeFromDb(dic["global_created_at"]),
                    LocalUpdatedAt = MakeDateTimeFromDb(dic["local_updated_at"]),
                    GlobalUpdatedAt = MakeDateTimeFromDb(dic["global_updated_at"])
                };
            return theme;
        }

        #endregion
    }
}
