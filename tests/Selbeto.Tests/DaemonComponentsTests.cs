/*
 * Tests the daemon parts constructed directly, without a running daemon: persister schemas, user
 * sign-in through LocalSetupController, FileManagement path splitting and Icon loading. The nested
 * Setup wires one local setup database and one per-user backend inside a TempFolder. It passes the
 * user persisters into the controller, so the controller works on the same stores whose tables the
 * schema test inspects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Files;
using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using DaemonComponents;
using DaemonComponents.Controllers;
using DaemonComponents.LocalState.Persisters;
using DaemonComponents.LocalState.Persisters.Interfaces;
using DaemonComponents.Persistence.Persisters.Sqlite.Business;
using DaemonComponents.Persistence.Persisters.Sqlite.Synchro;
using Selbeto.Communication.Api.MessageBodies;
using Xunit;

namespace Selbeto.Tests
{
    public class DaemonComponentsTests
    {
        /// <summary>
        /// Lists the table names in sqlite_master of whichever database the executor is bound to.
        /// </summary>
        private static List<string> Tables(IQueryExecutor executor) =>
            executor.AddWithResult("SELECT name FROM sqlite_master WHERE type = 'table';", null).Select(r => r["name"].ToString()).ToList();

        private sealed class Setup : IDisposable
        {
            public readonly TempFolder Folder = new TempFolder();
            public readonly ILogger Logger;
            public readonly DaemonParameters Parameters;
            public readonly SqlitePersistenceBackend UserBackend;
            public readonly LocalSetupSqlitePersister LocalSetupPersister;
            public readonly UserDataSqlitePersister UserData;
            public readonly UserSynchroDataSqlitePersister UserSynchro;
            public readonly LocalSetupController LocalSetup;

            public Setup()
            {
                Logger = new FileLogger(Path.Combine(Folder.Path, "logs"));
                Parameters = new DaemonParameters("test", Folder.Path, "127.0.0.1", 1, 1, 3000, TimeSpan.FromMilliseconds(5));
                // A fresh Guid in the local database name keeps each Setup's local store apart.
                string localDatabase = "local-" + Guid.NewGuid() + ".data";
                LocalSetupPersister = new LocalSetupSqlitePersister(
                    new SqlitePersistenceBackend("Data Source={0}; Version=3;", Folder.Path, "", localDatabase), Folder.Path, localDatabase, Logger);
                // Built with a null name. User databases are then reached per urn through
                // MakeQueryExecutor(urn), not through a fixed name.
                UserBackend = new SqlitePersistenceBackend("Data Source={0};Version=3;", Folder.Path, ".udb", null);
                UserData = new UserDataSqlitePersister(UserBackend, Parameters, Logger);
                // UserData and UserSynchro share UserBackend, so their tables land in the same
                // user database, and the schema test checks them together.
                UserSynchro = new UserSynchroDataSqlitePersister(UserBackend, Parameters, Logger);
                LocalSetup = new LocalSetupController(Parameters, LocalSetupPersister, Logger, UserData, UserSynchro);
            }

            public void Dispose() => Folder.Dispose();
        }

        [Fact]
        public void Persisters_CreateTheirSchemas()
        {
            using (var setup = new Setup())
            {
                // Subset takes the expected superset first. The local database may therefore hold
                // no table other than users and parameters.
                Assert.Subset(new HashSet<string> { "users", "parameters" }, new HashSet<string>(Tables(setup.LocalSetupPersister.PersistenceBackend.MakeQueryExecutor())));

                var urn = Guid.NewGuid();
                setup.UserData.CreateDatabase(urn);
                // Both schemas are built in the same user database before its tables are listed.
                setup.UserSynchro.ResetDatabase(urn);
                var tables = new HashSet<string>(Tables(setup.UserBackend.MakeQueryExecutor(urn)));
                // Here the listed names are the subset: all 18 tables must exist in the user
                // database.
                Assert.Subset(tables, new HashSet<string> { "me", "users", "themes", "intendants", "participants", "entities", "themes_rights",
                    "selbetos", "containers", "structures", "layout_data", "associations", "resources", "files", "urls", "glu", "sendbox", "synchro_state" });
            }
        }

        [Fact]
        public void LocalSetupController_StoresUserAndFindsItByEmailAndPassword()
        {
            using (var setup = new Setup())
            {
                var urn = Guid.NewGuid();
                setup.LocalSetup.CreateAndActivateUser(new SD_Authentication
                {
                    urn = urn, email = "alice@example.org", password = "secret",
                    parameters = new Dictionary<string, object> { { "lang", "en_US" } }
                });
                setup.LocalSetup.UnsetActiveUser();
                Assert.Equal(Guid.Empty, setup.LocalSetup.GetActiveUserUrn());

                var login = LocalUserStruct.MakeLocalUser();
                login.Email = "alice@example.org";
                login.Password = "secret";
                // Sign-in by email and password must return the urn stored at creation and make it
                // the active one again.
                Assert.Equal(urn, setup.LocalSetup.SetActiveUser(login).Urn);
                Assert.Equal(urn, setup.LocalSetup.GetActiveUserUrn());

                // The same login object is reused. With a known email and a wrong password the
                // controller throws one exception, and with an unknown email it throws another.
                login.Password = "wrong";
                Assert.Throws<WrongPasswordForSuppliedEmailException>(() => setup.LocalSetup.SetActiveUser(login));
                login.Email = "bob@example.org";
                Assert.Throws<UserUrnNotFoundException>(() => setup.LocalSetup.SetActiveUser(login));
            }
        }

        [Fact]
        public void FileManagement_SplitsPathIntoStorageUnitAndJoinsItBack()
        {
            using (var folder = new TempFolder())
            {
                string root = Path.Combine(folder.Path, "root");
                string dropbox = Path.Combine(root, "Dropbox");
                var fileManagement = new FileManagement(root, dropbox, null);

                string file = Path.Combine(root, "docs", "a.txt");
                var split = fileManagement.GetRelativePath(file);
                Assert.Equal(Tuple.Create(FileManagement.OsIdentifier, Path.Combine("docs", "a.txt")), split);
                Assert.Equal(file, Path.Combine(fileManagement.GetStorageUnitPathByName(split.Item1), split.Item2));

                // Although this path is also under root, it is expected to resolve to the more
                // specific DROPBOX unit.
                Assert.Equal(Tuple.Create("DROPBOX", "b.txt"), fileManagement.GetRelativePath(Path.Combine(dropbox, "b.txt")));
                Assert.Null(fileManagement.GetRelativePath(Path.Combine(folder.Path, "elsewhere.txt")));
                Assert.Null(fileManagement.GetStorageUnitPathByName("GDRIVE"));
            }
        }

        [Fact]
        public void Icon_RefusesAFileThatIsNotAnImage()
        {
            using (var folder = new TempFolder())
            {
                string text = Path.Combine(folder.Path, "not-an-image.png");
                File.WriteAllText(text, "hello");
                Assert.Throws<IconInvalidFormatException>(() => Icon.FromFile(text, Path.Combine(folder.Path, "icons"), true));
            }
        }
    }
}
