/*
 * Stores local users and their named parameters in a SQLite database with two tables, where each
 * parameter row refers to its user's urn. Construction calls Initialize, which creates the file
 * and schema only when the file is missing or the probe in IsDatabaseUsable fails. Write methods
 * only queue statements on a caller-supplied transaction, so nothing is saved until the caller
 * executes it. Read methods run at once through a fresh query executor. SetActiveUser clears the
 * active flag on every row before setting it on one urn, and GetActiveUser takes the first row
 * still flagged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using Common.Logger;
using DaemonComponents.LocalState.Persisters.Interfaces;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using System.IO;
using DaemonComponents.Persistence;

namespace DaemonComponents.LocalState.Persisters
{
    public class LocalSetupSqlitePersister : BaseSqlitePersister, ILocalSetupPersister
    {
        private readonly IPersistenceBackend _persistenceBackend;
        private string _localDatabasePath;

        public IPersistenceBackend PersistenceBackend
        {
            get { return _persistenceBackend; }
        }

        /// <summary>
        /// Drops both tables before creating them, so running this script wipes any existing users
        /// and parameters. Email is unique across users, and a parameter name is unique per user.
        /// </summary>
        const string createDatabaseSql = @"
                        DROP TABLE IF EXISTS users;
                        DROP TABLE IF EXISTS parameters;
                        
                        CREATE TABLE IF NOT EXISTS users (
                            urn VARCHAR(36),
                            email VARCHAR(255) NOT NULL UNIQUE,
                            password VARCHAR(255) NOT NULL,
                            active INTEGER DEFAULT 1,
                            PRIMARY KEY(urn)
                        );
                         CREATE TABLE IF NOT EXISTS parameters (
                            user_urn VARCHAR(36),
                            name VARCHAR(64) NOT NULL,
                            value TEXT NOT NULL,
                            PRIMARY KEY(user_urn, name),
                            FOREIGN KEY (user_urn) REFERENCES users(urn)
                        );";

        /// <summary>
        /// Failures are logged and swallowed, so the constructor returns even when the database
        /// could not be created.
        /// </summary>
        public void Initialize(string localDataFolder, string databaseName)
        {

            try
            {
                Logger.Log(LoggerMessageTypes.Debug, "Local Setup Directory: " + localDataFolder);
                // A repeated call with the same folder and name does nothing, because the combined
                // path then equals the stored one. A new path is stored, and the database is
                // rebuilt only when the probe fails.
                if (string.IsNullOrEmpty(_localDatabasePath) || _localDatabasePath != Path.Combine(localDataFolder, databaseName))
                {
                    _localDatabasePath = Path.Combine(localDataFolder, databaseName);
                    
                    if (!IsDatabaseUsable())
                    {

                        // File.Create makes an empty file, truncating any existing one, before the
                        // schema script runs in its own transaction.
                        File.Create(_localDatabasePath).Close();
                        ITransaction transaction = _persistenceBackend.MakeTransaction();
                        transaction.Add(createDatabaseSql, null);
                        transaction.Execute();
                        Logger.Log(LoggerMessageTypes.Info, "Local database created at " + _localDatabasePath);
                    }
                }

            }
            catch (System.Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, "An error occurred when attempting to create local database.", null, null, e);
            }
            

            
        }

        public LocalSetupSqlitePersister(IPersistenceBackend persistenceBackend, String localDataFolder, String databaseName, ILogger logger)
            : base(logger)
        {
            this._persistenceBackend = persistenceBackend;
            // Initialize runs after the backend is stored because both its probe and its schema
            // script go through _persistenceBackend.
            Initialize(localDataFolder, databaseName);
        }
           
        /// <summary>
        /// Queues these steps in order: delete any row with the same email so the unique constraint
        /// cannot reject the insert, insert the user, replace its parameters, then mark it as the
        /// only active user regardless of localUserStruct.Active. The caller executes the
        /// transaction.
        /// </summary>
        public void CreateAndActivateUser(LocalUserStruct localUserStruct, ITransaction transaction)
        {
            transaction.Add(BuildDeleteQuery("users", new Dictionary<string, object> { { "email", localUserStruct.Email } }));
            transaction.Add(BuildInsertQuery("users", LocalUserToDbDic(localUserStruct)));
            UpdateParameters(localUserStruct.Urn, localUserStruct.Parameters, transaction);
            SetActiveUser(localUserStruct.Urn, transaction);
        }
            
        /// <summary>
        /// Returns the default empty user from MakeLocalUser when no row has active = 1. Otherwise
        /// it returns the first such row with its parameters loaded.
        /// </summary>
        public LocalUserStruct GetActiveUser()
        {
            //retrieving settings from user
            LocalUserStruct localUserStruct = LocalUserStruct.MakeLocalUser();
            List<Dictionary<string, object>> queryResult = PersistenceBackend.MakeQueryExecutor().AddWithResult(
            BuildSelectQuery(
                "users",
                null,
                new Dictionary<string, object> { { "active", (int)1 } }
            )
            );
            if (queryResult.Count > 0)
            {
                localUserStruct = DbDicToLocalUser(queryResult.First());
                localUserStruct.Parameters = GetParameters(localUserStruct.Urn);
            }
            return localUserStruct;
        }

        /// <summary>
        /// With Guid.Empty only the clear-all update is queued, which leaves no active user.
        /// Otherwise a second update sets active = 1 on the matching urn, and it must come after
        /// the first so that the clear-all does not undo it.
        /// </summary>
        public void SetActiveUser(Guid urn, ITransaction transaction)
        {
            transaction.Add(BuildUpdateQuery("users",
                    new Dictionary<string, object> { { "active", (int)0 } },
                    null
                )
            );
            if (urn != Guid.Empty)
            {
                transaction.Add(
                    BuildUpdateQuery("users",
                        new Dictionary<string, object> { { "active", (int)1 } },
                        new Dictionary<string, object> { { "urn", FormatGuid(urn) } }
                    )
                );
            }
        }
        
        /// <summary>
        /// Looks a user up by email. A missing row yields the default empty user, and parameters
        /// are loaded only when the stored urn is not empty.
        /// </summary>
        public LocalUserStruct GetUser(string email)
        {
            //retrieving settings from user
            LocalUserStruct localUserStruct = LocalUserStruct.MakeLocalUser();
            List<Dictionary<string, object>> queryResult = PersistenceBackend.MakeQueryExecutor().AddWithResult(
            BuildSelectQuery(
                "users",
                null,
                new Dictionary<string, object> { { "email", email } }
            )
            );
            if (queryResult.Count > 0)
            {
                localUserStruct = DbDicToLocalUser(queryResult.First());
                if(localUserStruct.Urn != Guid.Empty)
                    localUserStruct.Parameters = this.GetParameters(localUserStruct.Urn);
            }
            return localUserStruct;
        }


        /// <summary>
        /// Replaces the whole parameter set. The delete is queued before the inserts, so names
        /// absent from the new dictionary are removed rather than kept.
        /// </summary>
        public void UpdateParameters(Guid userUrn, Dictionary<string, object> parameters, ITransaction transaction)
        {
            DeleteLocalParameters(userUrn, transaction);
            CreateParameters(userUrn, parameters, transaction);
        }

        public Dictionary<string, object> GetParameters(Guid urn)
        {
            // Runs immediately rather than in a transaction, so parameters queued but not yet
            // executed are not returned here.
            IQueryExecutor queryExecutor = PersistenceBackend.MakeQueryExecutor();
            var currentParameters = queryExecutor.AddWithResult(
                BuildSelectQuery(
                    "parameters",
                    null,
                        new Dictionary<string, object> { { "user_urn", FormatGuid(urn) } }
                )
            );
            return DbDicToParameters(currentParameters);
        }

        private void CreateParameters(Guid userUrn, Dictionary<string, object> parameters, IQueryExecutor transaction)
        {
            foreach (var item in parameters)
            {
                // Each value is written as its ToString text; for example, an int 5 is stored as
                // "5".
                transaction.Add(BuildInsertQuery
                    ("parameters", new Dictionary<string, object> {
                        { "user_urn", FormatGuid(userUrn)},
                        { "name", item.Key},
                        { "value", item.Value.ToString()}
                    })
                );
            }
        }

        private void DeleteLocalParameters(Guid urn, IQueryExecutor queryExecutor)
        {
            
            queryExecutor.Add(
                BuildDeleteQuery("parameters",
                        new Dictionary<string, object> { { "user_urn", FormatGuid(urn) } }
                )
            );
            
        }



        /// <summary>
        /// The database counts as usable only if the file exists and a select of every expected
        /// column in both tables succeeds. Any exception is logged and makes the result false,
        /// which leads Initialize to rebuild.
        /// </summary>
        public bool IsDatabaseUsable()
        {
            if (!File.Exists(_localDatabasePath))
                return false;
            try
            {
                _persistenceBackend.MakeQueryExecutor().Add(
                    "SELECT urn, email, password, active FROM users; SELECT user_urn, name, value FROM parameters;"
                );
            }
            catch (System.Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, null, null, null, e);
                return false;
            }
            Logger.Log(LoggerMessageTypes.Debug, "Found existing local database: " + _localDatabasePath);
            
            return true;
        }



        /// <summary>
        /// A null row maps to the default user. Password is optional in the row, and active must
        /// parse as an unsigned integer and is true only for 1. Parameters starts empty for callers
        /// to fill.
        /// </summary>
        protected LocalUserStruct DbDicToLocalUser(Dictionary<string, object> dic)
        {
            if (dic != null)
            {
                LocalUserStruct localUserStruct = new LocalUserStruct();
                localUserStruct.Urn = MakeGuid(dic["urn"], "users::urn");
                localUserStruct.Email = dic["email"].ToString();
                localUserStruct.Password = "";
                if (dic.ContainsKey("password"))
                    localUserStruct.Password = dic["password"].ToString();
                localUserStruct.Active = uint.Parse(dic["active"].ToString()) == 1;
                localUserStruct.Parameters = new Dictionary<string, object>();
                return localUserStruct;
            }
            else
            {
                return LocalUserStruct.MakeLocalUser();
            }
        }
        /// <summary>
        /// Builds the users row for an insert: Active becomes 1 for true and 0 for false, and the
        /// urn goes through FormatGuid.
        /// </summary>
        protected Dictionary<string, object> LocalUserToDbDic(LocalUserStruct localUserStruct)
        {
            return new Dictionary<string, object>
            {
                { "urn", FormatGuid(localUserStruct.Urn)},
                { "email", localUserStruct.Email },
                { "password", localUserStruct.Password },
                { "active", localUserStruct.Active ? 1 : 0 }
            };
        }


        /// <summary>
        /// Turns parameter rows into a name-to-value map. Add would throw on a repeated name, which
        /// the (user_urn, name) primary key rules out for the rows of one user.
        /// </summary>
        protected Dictionary<string, object> DbDicToParameters(List<Dictionary<string, object>> rows)
        {
            var dic = new Dictionary<string, object>();
            rows.ForEach(delegate(Dictionary<string, object> row)
                {
                    dic.Add(row["name"].ToString(), row["value"]);
                });
            return dic;
        }
    }
}
