/*
 * Collects statements in memory and runs them all in one SQLite transaction when Execute is
 * called. Execute holds the same connection lock that SqliteQueryExecutor uses. Nothing touches
 * the database before Execute, and queries that return rows are refused with
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Common.Persistence.Interfaces;

namespace Common.Persistence.Sqlite
{
    public class SqliteTransaction : ITransaction, IQueryExecutor
    {
        private readonly SQLiteConnection _connection;
        private readonly List<Tuple<string, Dictionary<string, object>>> _queries;

        public SqliteTransaction(SQLiteConnection connection)
        {
            _connection = connection;
            _queries =
                new List<Tuple<string, Dictionary<string, object>>>();
        }

        public void Add(string query, Dictionary<string, object> parameters = null)
        {
            _queries.Add(new Tuple<string, Dictionary<string, object>>(query, parameters));
        }

        public void Add(Tuple<string, Dictionary<string, object>> queryAndParameters)
        {
            _queries.Add(queryAndParameters);
        }

        public List<Dictionary<string, object>> AddWithResult(string query, Dictionary<string, object> parameters)
        {
            throw new NotSupportedException("Queries with results are not supported in a transaction.");
        }

        public List<Dictionary<string, object>> AddWithResult(
            Tuple<string, Dictionary<string, object>> queryAndParameters)
        {
            throw new NotSupportedException("Queries with results are not supported in a transaction.");
        }

        public void DisableForeignKeyCheck()
        {
            // Foreign-key checks for statements queued after this one are deferred to the commit;
            // statements queued before it are still checked as they run.
            _queries.Add(new Tuple<string, Dictionary<string, object>>("PRAGMA defer_foreign_keys = ON;", null));
        }

        public void Execute()
        {
            lock (_connection)
            {
                using (SQLiteTransaction transaction = _connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand("", _connection, transaction))
                    {
                        for (int i = 0; i < _queries.Count; i++)
                        {
                            if (_queries[i].Item2 != null)
                                foreach (var queryParameter in _queries[i].Item2)
                                {
                                    // Each parameter name loses its first character and gets $
                                    // plus the statement index: for statement 2, $id becomes $2id.
                                    command.Parameters.AddWithValue($"${i}{queryParameter.Key.Substring(1)}",
                                        queryParameter.Value);
                                }

                            // Every $ in the text gets the same index, so $id in statement 2
                            // becomes $2id and matches the renamed parameter.
                            command.CommandText = _queries[i].Item1.Replace("$", $"${i}");
                            command.ExecuteNonQuery();
                            command.Parameters.Clear();
                        }

                        // If any statement throws, Commit is never reached, and disposing the
                        // transaction rolls all of them back.
                        transaction.Commit();
                    }

                    // The queue is cleared only after a successful commit; after a failure the
                    // same statements stay queued.
                    _queries.Clear();
                }
            }
        }
    }
}
