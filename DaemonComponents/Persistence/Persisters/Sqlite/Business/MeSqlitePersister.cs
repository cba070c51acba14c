/*
 * Stores and reads the local user's record in the "me" table, with its icon image kept in "icons"
 * under the image's sha1. Create adds the me row and, when both hash and image text are present,
 * an icons row, all to one transaction. Get reads the first me row and builds a MeStruct whose
 * user part comes from the inherited users conversion, adding its own timestamps and email.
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
    public class MeSqlitePersister: UsersSqlitePersister, IMePersister
    {
        #region Constructors
        public MeSqlitePersister(
            ILogger logger
            ): base(logger)
        {

        }
        #endregion

        #region Public Methods
        public void Create(
            Guid meUrn, 
            string email,
            string name, 
            string sha1, 
            string base64, 
            uint colour, 
            DateTime createdAt, 
            DateTime updatedAt, 
            ITransaction transaction)
        {
            // The icon column holds only the sha1; the image itself goes to the icons table.
            transaction.Add(BuildInsertQuery("me",
                new Dictionary<string, dynamic>
                    {
                        {"urn", FormatGuid(meUrn)},
                        {"email", email},
                        {"name", name},
                        {"icon", sha1},
                        {"colour", colour},
                        {"created_at", FormatDateTime(createdAt)},
                        {"updated_at", FormatDateTime(updatedAt)}
                    }));

            // The icons row is written only when both the hash and the image text are non-empty;
            // otherwise the me row keeps whatever sha1 was given, possibly empty.
            if (!string.IsNullOrEmpty(sha1) && !string.IsNullOrEmpty(base64))
            {
                transaction.Add(BuildInsertQuery("icons",
                    new Dictionary<string, dynamic>
                        {
                            {"sha1", sha1},
                            {"base64", base64},
                        },
                    true));
            }

        }

        public MeStruct Get(IQueryExecutor queryExecutor)
        {
            // Selects every row of "me" with no filter and uses only the first.
            var data = queryExecutor.AddWithResult(BuildSelectQuery("me"));
            return data.Count == 0
                ? DbDicToStruct(null, queryExecutor)
                : DbDicToStruct(data.First(), queryExecutor);
        }
        #endregion

        #region Private Methods
        MeStruct DbDicToStruct(IReadOnlyDictionary<string, dynamic> dic, IQueryExecutor queryExecutor)
        {
            var me = dic == null || dic.Count == 0
                ? MeStruct.MakeMe()
                : new MeStruct
                    {
                        UserStruct = base.DbDicToStruct(dic, queryExecutor),
                        CreatedAt = MakeDateTimeFromDb(dic["created_at"]),
                        UpdatedAt = MakeDateTimeFromDb(dic["updated_at"]),
                        Email = dic["email"].ToString(),
                    }; 
                
            return me;
        }
        #endregion
    }
}
