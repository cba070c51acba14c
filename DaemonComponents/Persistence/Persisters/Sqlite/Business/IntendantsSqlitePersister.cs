/*
 * Stores and reads theme–intendant links in the "intendants" table, one row per pair with a
 * creation time. Writes build insert or delete statements and hand them to the supplied query
 * executor or transaction. Reads build selects filtered by column equality and map each returned
 * row through DbDicToStruct. Guids and dates are formatted by base-class helpers on the way in and
 * parsed back on the way out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Business
{
    public class IntendantsSqlitePersister : BaseSqlitePersister, IIntendantsPersister
    {
        public IntendantsSqlitePersister(ILogger logger) : base(logger)
        {
        }



        /// <summary>
        /// Adds one row for the pair with its creation time. Nothing here checks whether the pair
        /// already exists.
        /// </summary>
        public void Create(Guid themeUrn, Guid intendantUrn, DateTime createdAt, IQueryExecutor queryExecutor)
        {
            queryExecutor.Add(
                BuildInsertQuery(
                    "intendants",
                    new Dictionary<string, object>
                    {
                        {"theme", FormatGuid(themeUrn)},
                        {"intendant", FormatGuid(intendantUrn)},
                        {"created_at", FormatDateTime(createdAt)},
                    })
            );
        }


        /// <summary>
        /// Filters on both theme and intendant, so only that pair's rows are removed and the
        /// theme's other intendants stay.
        /// </summary>
        public void Delete(Guid themeUrn, Guid intendantUrn, IQueryExecutor queryExecutor)
        {
            queryExecutor.Add(
                BuildDeleteQuery(
                    "intendants",
                    new Dictionary<string, object>
                    {
                        {"theme", FormatGuid(themeUrn)},
                        {"intendant", FormatGuid(intendantUrn)},
                    })
            );
        }

        /// <summary>
        /// Takes an ITransaction rather than a query executor. It filters on theme alone, so every
        /// intendant row of that theme is deleted.
        /// </summary>
        public void DeleteAllForTheme(Guid themeUrn, ITransaction transaction)
        {
            transaction.Add(
                BuildDeleteQuery(
                    "intendants",
                    new Dictionary<string, object>
                    {
                        {"theme", FormatGuid(themeUrn)},
                    })
            );
        }






        /// <summary>
        /// Returns a full struct for each row whose intendant column matches, and an empty list
        /// when none do.
        /// </summary>
        public List<IntendantStruct> GetThemesByIntendant(Guid intendantUrn, IQueryExecutor queryExecutor)
        {
            return queryExecutor
                .AddWithResult(BuildSelectQuery("intendants", null,
                        new Dictionary<string, object>
                        {
                            {"intendant", FormatGuid(intendantUrn)},
                        }
                    )
                )
                .Select(DbDicToStruct)
                .ToList();
        }






        public IntendantStruct GetIntendant(Guid themeUrn, Guid userUrn, IQueryExecutor queryExecutor)
        {
            var db = queryExecutor.AddWithResult(
                BuildSelectQuery("intendants", null,
                    new Dictionary<string, object>
                        {
                            { "theme", FormatGuid(themeUrn) },
                            { "intendant", FormatGuid(userUrn) },
                        }
                    )
            );


            // When no row matches, this returns the MakeIntendant default rather than null. When
            // several rows match, only the first is used.
            return (db.Count == 0) ? IntendantStruct.MakeIntendant() : DbDicToStruct(db.First());
        }






        public IEnumerable<IntendantStruct> GetAll(IQueryExecutor queryExecutor)
        {
            // Both the column argument and the filter are null, so the select is not restricted by
            // any column value.
            var all = queryExecutor.AddWithResult(
                BuildSelectQuery("intendants", null, null)
            );

            return all.Select(DbDicToStruct).ToList();
        }

        public List<IntendantStruct> GetAllByTheme(Guid themeUrn, IQueryExecutor queryExecutor)
        {
            var all = queryExecutor.AddWithResult(
                BuildSelectQuery("intendants", null,
                    new Dictionary<string, object>
                        {
                            { "theme", FormatGuid(themeUrn) },
                        }
                    )
            );

            return all.Select(DbDicToStruct).ToList();
        }







        private static IntendantStruct DbDicToStruct(IReadOnlyDictionary<string, object> dic)
        {
            // A null or empty row maps to the same MakeIntendant default that GetIntendant
            // returns. Otherwise the theme, intendant and created_at columns are each parsed back
            // into typed fields.
            return (dic == null || dic.Count == 0)
                ? IntendantStruct.MakeIntendant()
                : new IntendantStruct
                {
                    ThemeLocalUrn = MakeGuid(dic["theme"], "intendants::theme"),
                    IntendantUrn = MakeGuid(dic["intendant"], "intendants::intendant"),
                    CreateAt = MakeDateTimeFromDb(dic["created_at"])
                };
        }
    }
}
