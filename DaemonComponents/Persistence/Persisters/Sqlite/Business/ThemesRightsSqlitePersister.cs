/*
 * Keeps theme rights, with one row in themes_rights for each pair of theme id and entity id,
 * holding a rights value and local and global creation times. Writes are queued on the passed
 * executor or transaction, and reads turn each row into an ActorRightStruct through DbDicToStruct.
 * Deletes can target one pair, every row of an entity or every row of a theme. The rights value is
 * never changed in place: Update replaces the pair's row, and only the global creation time has
 * its own update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using DaemonComponents.Controllers.Interfaces;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using Selbeto.Data.Enums;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Business
{
    public class ThemesRightsSqlitePersister : BaseSqlitePersister, IThemesRightsPersister
    {
        public ThemesRightsSqlitePersister(ILogger logger) : base(logger)
        {
        }

        #region Create /Delete / Update / Exists

        /// <summary>
        /// Creation times are written through FormatDateTime and read back through
        /// MakeDateTimeFromDb; the rights value goes into the type column and is read back as an
        /// integer.
        /// </summary>
        public void Create(Guid themeUrn, Guid entityLocalUrn, DateTime localDateTime, DateTime globalDateTime, RightsEnum rights,
            IQueryExecutor queryExecutor)
        {
            queryExecutor.Add(BuildInsertQuery("themes_rights",
                new Dictionary<string, object>
                {
                    {"theme", FormatGuid(themeUrn)},
                    {"entity", FormatGuid(entityLocalUrn)},
                    {"local_created_at", FormatDateTime(localDateTime)},
                    {"global_created_at", FormatDateTime(globalDateTime)},
                    {"type", rights}
                }));
        }

        /// <summary>
        /// Matches on both theme and entity, so only that pair's row is removed and other rights of
        /// the same entity or theme stay.
        /// </summary>
        public void Delete(Guid themeUrn, Guid entityLocalUrn, IQueryExecutor queryExecutor)
        {
            queryExecutor.Add(BuildDeleteQuery("themes_rights",
                new Dictionary<string, object>
                {
                    {"theme", FormatGuid(themeUrn)},
                    {"entity", FormatGuid(entityLocalUrn)}
                }));
        }

        public void DeleteAllOnEntity(Guid entityLocalUrn, IQueryExecutor queryExecutor)
        {
            queryExecutor.Add(BuildDeleteQuery("themes_rights",
                new Dictionary<string, object>
                {
                    {"entity", FormatGuid(entityLocalUrn)}
                }));
        }

        public void DeleteAllForTheme(Guid themeUrn, IQueryExecutor queryExecutor)
        {
            queryExecutor.Add(BuildDeleteQuery("themes_rights",
                new Dictionary<string, object>
                {
                    {"theme", FormatGuid(themeUrn)}
                }));
        }

        /// <summary>
        /// Delete must be queued first: if the insert came before it, the delete would match the
        /// new row too, since both use the same theme and entity values. Both steps go onto the
        /// same transaction.
        /// </summary>
        public void Update(Guid themeUrn, Guid entityLocalUrn, DateTime localDateTime, DateTime globalDateTime, RightsEnum rights,
            ITransaction transaction)
        {
            Delete(themeUrn, entityLocalUrn, transaction);
            Create(themeUrn, entityLocalUrn, localDateTime, globalDateTime, rights, transaction);
        }

        /// <summary>
        /// Changes only global_created_at for the pair; local_created_at and the rights value are
        /// left as they were.
        /// </summary>
        public void SetGlobalCreatedAt(Guid themeUrn, Guid entityLocalUrn, DateTime globalCreatedAt, IQueryExecutor queryExecutor)
        {
            queryExecutor.Add(BuildUpdateQuery("themes_rights", new Dictionary<string, object>
            {
                {"global_created_at", FormatDateTime(globalCreatedAt)}
            }, new Dictionary<string, object>
            {
                {"theme", FormatGuid(themeUrn)},
                {"entity", FormatGuid(entityLocalUrn)}
            }));
        }

        #endregion Create /Delete / Update / Exists

        #region Gets

        /// <summary>
        /// Reads the whole table with no filter and converts each row once through ToList.
        /// </summary>
        public IEnumerable<ActorRightStruct> GetAll(IQueryExecutor queryExecutor)
        {
            return queryExecutor.AddWithResult(BuildSelectQuery("themes_rights")).Select(DbDicToStruct).ToList();
        }

        public ActorRightStruct Get(Guid themeUrn, Guid entityLocalUrn, IQueryExecutor queryExecutor)
        {
            var r = queryExecutor.AddWithResult(BuildSelectQuery("themes_rights", null, new Dictionary<string, object>
            {
                {"theme", FormatGuid(themeUrn)},
                {"entity", FormatGuid(entityLocalUrn)}
            }));
            // When no row matches, the empty struct from MakeRight is returned, so callers must
            // test for that struct rather than for null.
            return r.Count == 0 ? ActorRightStruct.MakeRight() : DbDicToStruct(r.First());
        }

        public List<ActorRightStruct> GetAllFromThemeList(IEnumerable<Guid> themeUrns, Guid entityLocalUrn, IQueryExecutor queryExecutor)
        {
            // Rows of one entity are limited to the given theme ids through the theme column and
            // its value list. The ids are formatted with FormatGuid, as when they are stored, so
            // that they compare equal.
            var r = queryExecutor.AddWithResult(BuildSelectQuery("themes_rights", null, new Dictionary<string, object>
            {
                {"entity", FormatGuid(entityLocalUrn)}
            }, new List<string> {"theme"}, new Tuple<string, List<object>>("theme", themeUrns.Select(i => (object)FormatGuid(i)).ToList())));
            return r.Count == 0 ? new List<ActorRightStruct>() : r.Select(DbDicToStruct).ToList();
        }

        public List<ActorRightStruct> GetAllFromThemeList(IEnumerable<Guid> themeUrns, IQueryExecutor queryExecutor)
        {
            // Uses the same theme filter with no entity condition, so rights of every entity on
            // those themes are returned.
            var r = queryExecutor.AddWithResult(BuildSelectQuery("themes_rights", null, null, new List<string> { "global_created_at" }, new Tuple<string, List<object>>("theme", themeUrns.Select(i => (object)FormatGuid(i)).ToList()), null, true));
            return r.Count == 0 ? new List<ActorRightStruct>() : r.Select(DbDicToStruct).ToList();
        }

        #endregion Gets

        #region Utils

        private static ActorRightStruct DbDicToStruct(IReadOnlyDictionary<string, object> dic)
        {
            // Null or empty input gives the empty struct. Otherwise type is read through its
            // string form, so a value that is not an integer makes int.Parse throw a
            // FormatException before RightsEnumValue.ToEnum is reached.
            return dic == null || dic.Count == 0
                ? ActorRightStruct.MakeRight()
                : new ActorRightStruct
                {
                    ThemeUrn = MakeGuid(dic["theme"], "themes_rights::theme"),
                    EntityLocalUrn = MakeGuid(dic["entity"], "themes_rights::entity"),
                    GlobalCreatedAt = MakeDateTimeFromDb(dic["global_created_at"]),
                    LocalCreatedAt = MakeDateTimeFromDb(dic["local_created_at"]),
                    Rights = RightsEnumValue.ToEnum(int.Parse(dic["type"].ToString()))
                };
        }

        #endregion
    }
}
