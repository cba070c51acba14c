using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Common.Persistence.Interfaces;

namespace Common.Persistence.Sqlite
{
    public class SqlitePersistenceBackend : IPersistenceBackend
    {
        private string _baseDataFolder;
        private string _databaseExtension;
        private string _sqliteConnectionPattern;
        private string _databaseName;
        /// <summary>
        /// The cache is static and shared across all backends. It is keyed by the database file's
        /// path, so backends with different folders keep apart; access is locked on the cache.
        /// </summary>
        private static readonly Dictionary<string, SQLiteConnection> Connections = new Dictionary<string, SQLiteConnection>();

        public SQLiteConnection GetSqliteConnection(string databaseName)
        {
            // The connection is created and opened once per file and then kept open for reuse. It
            // is never closed or removed here; one that fails to open is not kept.
            string path = Path.Combine(_baseDataFolder, databaseName + _databaseExtension);
            lock (Connections)
            {
                if (!Connections.ContainsKey(path))
                {
                    SQLiteConnection connection = new SQLiteConnection(string.Format(_sqliteConnectionPattern, path));
                    connection.Open();
                    Connections[path] = connection;
                }
                return Connections[path];
            }
        }

        public SqlitePersistenceBackend(string sqliteConnectionPattern, string baseDataFolder, string databaseExtension, string databaseName = null)
        {
            Initialize(sqliteConnectionPattern, baseDataFolder, databaseExtension, databaseName);
        }

        public void Initialize(string sqliteConnectionPattern, string baseDataFolder, string databaseExtension, string databaseName = null)
        {
            _sqliteConnectionPattern = sqliteConnectionPattern;
            _baseDataFolder = baseDataFolder;
            _databaseExtension = databaseExtension;
            _databaseName = databaseName;
        }

        public string DatabaseExtension
        {
            get { return _databaseExtension; }
        }

        public ITransaction MakeTransaction(object connectionInfo)
        {
            return new SqliteTransaction(GetSqliteConnection(connectionInfo.ToString()));
        }

        public IQueryExecutor MakeQueryExecutor(object connectionInfo)
        {
            return new SqliteQueryExecutor(GetSqliteConnection(connectionInfo.ToString()));
        }

        public ITransaction MakeTransaction()
        {
            // Without a configured database name, the first cached connection is used. If none has
            // been opened yet, First throws InvalidOperationException.
            return !string.IsNullOrEmpty(_databaseName) ? new SqliteTransaction(GetSqliteConnection(_databaseName)) : new SqliteTransaction(Connections.First().Value);
        }

        public IQueryExecutor MakeQueryExecutor()
        {
            return !string.IsNullOrEmpty(_databaseName) ? new SqliteQueryExecutor(GetSqliteConnection(_databaseName)) : new SqliteQueryExecutor(Connections.First().Value);
        }
    }
}
