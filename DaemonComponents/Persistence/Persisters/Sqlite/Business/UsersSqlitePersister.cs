/*
 * Persists users to SQLite by adding queries to a transaction or query executor that the caller
 * supplies and runs. A user row keeps its icon only as a SHA1 in the icon column, and the base64
 * content lives in a separate icons table keyed by that SHA1. Reads rebuild a UserStruct from a
 * row and then fetch the base64 with a second query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using Newtonsoft.Json;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Business
{
    public class UsersSqlitePersister : BaseSqlitePersister, IUsersPersister
    {
        public UsersSqlitePersister(ILogger logger)
            : base(logger)
        { }

        /// <summary>
        /// Adds the users insert before the icons insert. The icon row is added only when both sha1
        /// and base64 are non-empty, so a user can point to a sha1 that has no icons row, and that
        /// user reads back with an empty Base64.
        /// </summary>
        public void Create(Guid userUrn, string name, string sha1, string base64, uint colour, ITransaction transaction)
        {
            transaction.Add(BuildInsertQuery("users", new Dictionary<string, object>()
			{
                { "urn", FormatGuid(userUrn) },
                { "name", name },
                { "icon", sha1 },
                { "colour", colour }
			}, false));

            if(!string.IsNullOrEmpty(sha1) && !string.IsNullOrEmpty(base64))
			{
                transaction.Add(BuildInsertQuery("icons", new Dictionary<string, object>()
                {
                    { "sha1",   sha1 },
                    { "base64", base64 }
                }, true));
			}
        }

        public void Delete(Guid urn, IQueryExecutor queryExecutor)
        {
            queryExecutor.Add(BuildDeleteQuery("users", new Dictionary<string, object>()
            {
                { "urn", FormatGuid(urn) }
            }));
        }

        /// <summary>
        /// For an unknown urn, FirstOrDefault gives null, and DbDicToStruct turns that into the
        /// MakeUser defaults. Callers therefore detect a missing user by Urn == Guid.Empty, not by
        /// null.
        /// </summary>
        public UserStruct Get(Guid urn, IQueryExecutor queryExecutor)
        {
            return DbDicToStruct(queryExecutor.AddWithResult(BuildSelectQuery("users", null, new Dictionary<string, object>()
            {
                { "urn", FormatGuid(urn) }
            })).FirstOrDefault(), queryExecutor);
        }

        /// <summary>
        /// Each row that has an icon causes one more icons query. The results are ordered by Guid
        /// comparison on Urn.
        /// </summary>
        public IEnumerable<UserStruct> GetAll(IQueryExecutor queryExecutor)
        {
            return
                queryExecutor.AddWithResult(BuildSelectQuery("users"))
                    .Select(r => DbDicToStruct(r, queryExecutor))
                        .ToList()
                        .OrderBy(u => u.Urn);
        }

        /// <summary>
        /// A user whose icon row was never stored gets an empty base64.
        /// </summary>
        private string GetBase64(string sha1, IQueryExecutor queryExecutor)
		{
            var res = queryExecutor.AddWithResult(BuildSelectQuery("icons", new List<string>() { "base64" }, new Dictionary<string, object>() { { "sha1", sha1 } }));

            return res.Count == 0 ? "" : res.First()["base64"].ToString();
		}

        /// <summary>
        /// The icon column holds the SHA1, which fills Sha1 and is also the key for GetBase64; Icon
        /// itself is always "". The urn, colour and name columns must be present and non-null, and
        /// colour must parse as a uint, or building the struct throws.
        /// </summary>
        protected UserStruct DbDicToStruct(IReadOnlyDictionary<string, object> dic, IQueryExecutor queryExecutor)
        {
            return (dic == null || dic.Count == 0)
                ? UserStruct.MakeUser()
                : new UserStruct
                    {
                        Urn = MakeGuid(dic["urn"], "users::urn"),
                        Sha1 = (dic.ContainsKey("icon") && dic["icon"] != null && !string.IsNullOrEmpty(dic["icon"].ToString())) ? dic["icon"].ToString() : "",
                        Base64 =  (dic.ContainsKey("icon") && dic["icon"] != null && !string.IsNullOrEmpty(dic["icon"].ToString())) ? GetBase64(dic["icon"].ToString(), queryExecutor) : "",
                        Icon = "",
                        Colour = uint.Parse(dic["colour"].ToString()),
                        Name = dic["name"].ToString()
                    };
        }
    }
}
