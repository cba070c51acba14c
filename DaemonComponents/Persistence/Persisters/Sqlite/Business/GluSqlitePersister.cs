/*
 * Stores and looks up pairs of a local URN and a global URN in the glu table, keyed by either
 * side. Inserts, updates and deletes are added to a caller-supplied ITransaction, so they run
 * together with whatever else the caller adds to it. Reads go through an IQueryExecutor and return
 * at once. Each lookup uses only the first returned row and maps an absent row or a blank column
 * to Guid.Empty, so callers test for Guid.Empty rather than catching an error.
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
    public class GluSqlitePersister : BaseSqlitePersister, IGluPersister
    {
        public GluSqlitePersister(ILogger logger) : base(logger)
        {
        }

        /// <summary>
        /// Adds an insert of the pair to the transaction; nothing here checks whether local_urn
        /// already has a row.
        /// </summary>
        public void Create(Guid localUrn, Guid globalUrn, ITransaction transaction)
        {
            transaction.Add(BuildInsertQuery("glu",
                                             new Dictionary<string, object>
                                             {
                                                { "local_urn", FormatGuid(localUrn) },
                                                { "global_urn", FormatGuid(globalUrn) }
                                             }));
        }

        /// <summary>
        /// Sets global_urn on the row whose local_urn matches; if no such row exists the update
        /// matches nothing, so unlike Create it never adds a pair.
        /// </summary>
        public void AddGlobalUrn(Guid localUrn, Guid globalUrn, ITransaction transaction)
        {
            transaction.Add(BuildUpdateQuery("glu",
                                             new Dictionary<string, object>
                                             {
                                                { "global_urn", FormatGuid(globalUrn) }
                                             },
                                             new Dictionary<string, object>
                                             {
                                                { "local_urn", FormatGuid(localUrn) }
                                             }));
        }

        /// <summary>
        /// Guid.Empty comes back when no row matches, when the row lacks the column, or when its
        /// value is null or an empty string; otherwise the first row's value is turned into a Guid
        /// by MakeGuid. If several rows share localUrn, only the first returned is used.
        /// </summary>
        public Guid GetGlobalUrn(Guid localUrn, IQueryExecutor queryExecutor)
        {
            var result = queryExecutor.AddWithResult(BuildSelectQuery("glu",
                                                                      new List<string>
                                                                          {
                                                                              "global_urn"
                                                                          },
                                                                      new Dictionary<string, object>
                                                                      {
                                                                         { "local_urn", FormatGuid(localUrn) }
                                                                      }));

            return result != null && (result.Count == 0 || !result.First().ContainsKey("global_urn") || result.First()["global_urn"] == null || string.IsNullOrEmpty(result.First()["global_urn"].ToString()))
                           ? Guid.Empty
                           : MakeGuid(result.First()["global_urn"], "glu::global_urn", false);
        }

        /// <summary>
        /// Mirror of GetGlobalUrn: filters on global_urn and returns the paired local_urn, with the
        /// same Guid.Empty rules for no row or a blank value.
        /// </summary>
        public Guid GetLocalUrn(Guid globalUrn, IQueryExecutor queryExecutor)
        {
            var result = queryExecutor.AddWithResult(BuildSelectQuery("glu",
                                                                      new List<string>
                                                                          {
                                                                              "local_urn"
                                                                          },
                                                                      new Dictionary<string, object>
                                                                      {
                                                                         { "global_urn", FormatGuid(globalUrn) }
                                                                      }));

            return result != null && (result.Count == 0 || !result.First().ContainsKey("local_urn") || result.First()["local_urn"] == null || string.IsNullOrEmpty(result.First()["local_urn"].ToString()))
                ? Guid.Empty
                : MakeGuid(result.First()["local_urn"], "glu::local_urn", false);
        }

        /// <summary>
        /// Existence test for a local URN: it selects local_urn filtered by that same value, so the
        /// result is either localUrn itself, parsed back by MakeGuid, or Guid.Empty. For example, a
        /// URN never passed to Create gives Guid.Empty.
        /// </summary>
        public Guid CheckLocalUrn(Guid localUrn, IQueryExecutor queryExecutor)
        {
            var result = queryExecutor.AddWithResult(BuildSelectQuery("glu",
                                                          new List<string>
                                                                          {
                                                                              "local_urn"
                                                                          },
                                                          new Dictionary<string, object>
                                                                      {
                                                                         { "local_urn", FormatGuid(localUrn) }
                                                                      }));

            return result != null && (result.Count == 0 || !result.First().ContainsKey("local_urn") || result.First()["local_urn"] == null || string.IsNullOrEmpty(result.First()["local_urn"].ToString()))
                ? Guid.Empty
                : MakeGuid(result.First()["local_urn"], "glu::local_urn", false);
        }

        /// <summary>
        /// Deletes by global_urn, added to the transaction like the other writes.
        /// </summary>
        public void DeleteByGlobal(Guid globalUrn, ITransaction transaction)
        {
            transaction.Add(BuildDeleteQuery("glu",
                                             new Dictionary<string, object>
                                             {
                                               { "global_urn", FormatGuid(globalUrn) }
                                             }));
        }

        /// <summary>
        /// Same as DeleteByGlobal but matches on local_urn, for callers that hold only the local
        /// side.
        /// </summary>
        public void DeleteByLocal(Guid localUrn, ITransaction transaction)
        {
            transaction.Add(BuildDeleteQuery("glu",
                                             new Dictionary<string, object>
                                             {
                                               { "local_urn", FormatGuid(localUrn) }
                                             }));
        }
    }
}
