/*
 * Builds and runs the background daemon. The constructor prepares the per-user data folder and the
 * crash reporter. Start reads settings through Initialize, opens two SQLite backends, builds
 * controllers that share one user-data persister, then wires a remote hub and a local hub and
 * starts the local one. Initialize and ReStart both depend on ReadXmlParameters filling the server
 * and port fields. ReStart re-initializes in place the objects Start created instead of building
 * new ones, so Start must have run first; Dispose releases the crash reporter and both socket
 * endpoints.
 */
namespace SelbetoDaemon
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Windows.Forms;
    using System.Xml.Linq;
    using Common.Files;
    using Common.Logger;
    using Common.Network;
    using Common.Persistence.Sqlite;
    using Common.Serialization;
    using DaemonComponents;
    using DaemonComponents.Communication.Local;
    using DaemonComponents.Communication.Local.Interfaces;
    using DaemonComponents.Communication.Reporting;
    using DaemonComponents.Communication.Remote;
    using DaemonComponents.Communication.Remote.Interfaces;
    using DaemonComponents.Controllers;
    using DaemonComponents.Controllers.Interfaces;
    using DaemonComponents.LocalState;
    using DaemonComponents.LocalState.Persisters;
    using DaemonComponents.LocalState.Persisters.Interfaces;
    using DaemonComponents.Persistence.Persisters.Sqlite.Business;
    using DaemonComponents.Persistence.Persisters.Sqlite.Synchro;

    public class DaemonProgram
    {
        /// <summary>
        /// Crash reporter built in the constructor so it exists before Start; it inspects past
        /// crashes in Start, creates reports in HandleUnexpectedException and is released in
        /// Dispose.
        /// </summary>
        private readonly ICrashReportingManager _crm;
        private readonly string _roamingFolder;
        /// <summary>
        /// Per-user folder: the roaming ApplicationData folder joined with the program name; it is
        /// handed to the crash reporter, the persistence backends and the daemon parameters.
        /// </summary>
        public readonly string _lanroroFolder;
        /// <summary>
        /// Log folder inside the per-user folder; the FileLogger in Start writes here and the crash
        /// reporting strategy also receives this path.
        /// </summary>
        public readonly string _logFolderPath;
        /// <summary>
        /// These four fields hold either the built-in defaults or the config.xml values, as set by
        /// ReadXmlParameters, and are read by Initialize, ReStart and Start.
        /// </summary>
        private bool _fullLog;
        private string _serverHostName;
        private int _serverPort;
        private int _daemonPort;
        private FileManagement _fm;
        /// <summary>
        /// Built by Initialize and re-initialized in place by ReStart; every controller, persister
        /// and hub reads its host, ports and folder from this one object.
        /// </summary>
        private IDaemonParameters _daemonParameters;
        /// <summary>
        /// Two separate backends: one for the local setup database named by LocalDataDatabaseName,
        /// one for user data using the user database extension.
        /// </summary>
        private SqlitePersistenceBackend _localSetupPersistenceBackend;
        private SqlitePersistenceBackend _userDataPersistenceBackend;
        private LocalSetupSqlitePersister _localSetupSqlitePersister;
        private WebSocketRemoteServerManager _remoteServerManager;
        private LocalWebSocketCommunication _localWebSocketCommunication;
        /// <summary>
        /// Assigned only in Start; HandleUnexpectedException tolerates it being unset by catching
        /// the failure.
        /// </summary>
        private ILocalSetupController _localSetupController;

        private const string LocalDataDatabaseName = "local.data";
        /// <summary>
        /// Passed into the daemon parameters in milliseconds, so 3000 is three seconds.
        /// </summary>
        private const int RemoteServerConnectionInterval = 3000; // ms

        public DaemonProgram()
        {
            this._roamingFolder = Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData);
            this._lanroroFolder = Path.Combine(
                this._roamingFolder, ConfigParameters.PROGRAM_NAME);
            this._logFolderPath = Path.Combine(
                this._lanroroFolder, ConfigParameters.LOG_FOLDER_NAME);

            // The folder is created before the crash reporter receives it, so the path it gets
            // exists even on a first run.
            if (!Directory.Exists(this._lanroroFolder))
            {
                Directory.CreateDirectory(this._lanroroFolder);
            }

            this._crm = new CrashReportingManager(
                new OnlineReportingStrategy(
                    this._lanroroFolder,
                    this._logFolderPath,
                    ConfigParameters.USER_DATABASE_EXTENSION),
                this._lanroroFolder);
        }

        /// <summary>
        /// Creates a crash report tagged with the active user's Urn and Email. Its (object,
        /// EventArgs) signature lets it serve both as the AppDomain UnhandledException handler and
        /// as the tray menu's bug report item.
        /// </summary>
        public void HandleUnexpectedException(object sender, EventArgs e)
        {
            // The local user made here is the fallback when no active user can be read, including
            // when Start has not yet assigned the setup controller.
            LocalUserStruct activeUser = LocalUserStruct.MakeLocalUser();
            try
            {
                activeUser = this._localSetupController.GetActiveUser();
            }
            catch (Exception)
            {
                // fine if no active user, we'll just make a local one.
            }

            this._crm.CreateReport(activeUser.Urn, activeUser.Email);
        }

        /// <summary>
        /// Reads four settings from config.xml in the working directory, starting from the built-in
        /// defaults. All reads share one try, so the first missing, duplicated or unparsable
        /// element stops the rest. For example, with fulllog and hostname present but the server
        /// port missing, SingleOrDefault yields null and .Value throws: fulllog and hostname come
        /// from the file, and both ports keep their defaults. A missing or malformed file leaves
        /// all four defaults.
        /// </summary>
        public void ReadXmlParameters()
        {
            var activeFullLog = ConfigParameters.DAEMON_FULLLOG;
            var activeServerHostName = ConfigParameters.SERVER_HOSTNAME;
            var activeServerPort = ConfigParameters.SERVER_PORT;
            var activeDaemonPort = ConfigParameters.DAEMON_PORT;

            try
            {
                // Get option nodes from the config.xml file
                var xml = XDocument.Load("config.xml");

                activeFullLog = bool.Parse(
                    xml.Root.Elements("daemon").Elements("fulllog").SingleOrDefault().Value);
                activeServerHostName =
                    xml.Root.Elements("server").Elements("hostname").SingleOrDefault().Value;
                activeServerPort =
                    int.Parse(xml.Root.Elements("server").Elements("port").SingleOrDefault().Value);
                activeDaemonPort =
                    int.Parse(xml.Root.Elements("daemon").Elements("port").SingleOrDefault().Value);
            }
            catch
            {
            }

            // Fields are assigned only after the try, so each always gets a value, either parsed
            // or default.
            this._fullLog = activeFullLog;
            this._serverHostName = activeServerHostName;
            this._serverPort = activeServerPort;
            this._daemonPort = activeDaemonPort;
        }

        /// <summary>
        /// Prepares file management and the daemon parameters before Start builds anything else.
        /// Any failure is shown in a message box and not rethrown, so the caller carries on.
        /// </summary>
        public void Initialize()
        {
            try
            {
                this._fm = new FileManagement(null, null, null);
                WebRequest.DefaultWebProxy = null; // Don't try to use any Web Proxy

                // Settings must be read before DaemonParameters is built, since it takes the host
                // and both ports from these fields.
                this.ReadXmlParameters();

                // The last argument is a span of 5 milliseconds (days, hours, minutes, seconds,
                // milliseconds).
                this._daemonParameters = new DaemonParameters(
                    ConfigParameters.PROGRAM_NAME,
                    this._lanroroFolder,
                    this._serverHostName,
                    this._serverPort,
                    this._daemonPort,
                    RemoteServerConnectionInterval,
                    new TimeSpan(0, 0, 0, 0, 5));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "Initialize");
            }
        }

        /// <summary>
        /// Releases the crash reporter, the local socket communication and the remote server
        /// manager in that order, then clears the references; it expects Start to have created the
        /// socket objects.
        /// </summary>
        public void Dispose()
        {
            this._crm.Dispose();
            this._localWebSocketCommunication.Dispose();
            this._localWebSocketCommunication = null;
            this._remoteServerManager.Dispose();
            this._remoteServerManager = null;
            this._localSetupSqlitePersister = null;
        }

        /// <summary>
        /// Reloads the settings and re-initializes each object built by Start in place, so the
        /// controllers and hubs keep holding the same instances. Parameters are refreshed first
        /// because the persister, remote manager and local socket all take their folder, host and
        /// port from them.
        /// </summary>
        public void ReStart()
        {
            WebRequest.DefaultWebProxy = null; // Don't try to use any Web Proxy

            this._fm.Initialize(null, null, null);

            this.ReadXmlParameters();

            this._daemonParameters.Initialize(
                ConfigParameters.PROGRAM_NAME,
                this._lanroroFolder,
                this._serverHostName,
                this._serverPort,
                this._daemonPort,
                RemoteServerConnectionInterval,
                new TimeSpan(0, 0, 0, 0, 5));

            this._localSetupSqlitePersister.Initialize(
                this._lanroroFolder,
                LocalDataDatabaseName);

            this._remoteServerManager.Initialize(
                this._daemonParameters.ServerHostname,
                this._daemonParameters.ServerPort);

            this._localWebSocketCommunication.Initialize(
                this._daemonParameters.LocalTcpSocketPort);
            // Listening restarts on the port from the freshly read parameters, only after
            // Initialize has applied that port.
            this._localWebSocketCommunication.Listen(this._daemonParameters.LocalTcpSocketPort);
        }

        /// <summary>
        /// Builds the whole daemon in dependency order: settings, logging, persistence, controllers
        /// and then the two hubs, ending with the local hub's Start once everything is wired.
        /// </summary>
        public void Start()
        {
            // Called outside the try below; Initialize shows its own errors and returns normally.
            this.Initialize();

            try
            {
                /* LOGGING */
                MultiLogger logger = new
                    MultiLogger(new List<ILogger> 
                    { 
                        new FileLogger(this._logFolderPath) 
                    });
                // The first log line records the machine, the OS identifier and version details,
                // and the daemon port read from settings.
                logger.Log(
                    LoggerMessageTypes.Info,
                    "Lanroro Daemon running on "
                    + Environment.MachineName
                    + " ID = " + FileManagement.OsIdentifier
                    + " OS = " + JCS.OSVersionInfo.Name
                    + " " + JCS.OSVersionInfo.Edition
                    + (string.IsNullOrEmpty(JCS.OSVersionInfo.ServicePack)
                        ? "" : JCS.OSVersionInfo.ServicePack)
                    + " (" + JCS.OSVersionInfo.VersionString + ") "
                    + JCS.OSVersionInfo.ProcessorArchitecture
                    + " PORT = " + this._daemonPort
                    );

                // One NamesManager is shared by the synchro data controller and the remote hub.
                NamesManager namesManager =
                    new NamesManager();

                // Persistence layer for local information
                this._localSetupPersistenceBackend = new SqlitePersistenceBackend(
                    "Data Source={0}; Version=3; PRAGMA foreign_keys = ON; PRAGMA synchronous = FULL;",
                    this._lanroroFolder,
                    "",
                    LocalDataDatabaseName);

                // Sqlite wrapper for local information
                this._localSetupSqlitePersister = new LocalSetupSqlitePersister(
                    this._localSetupPersistenceBackend,
                    this._lanroroFolder,
                    LocalDataDatabaseName,
                    logger);

                // Unlike the local setup backend, this one gets the user database extension and no
                // fixed database name; both the business and synchro persisters below share it.
                this._userDataPersistenceBackend = new SqlitePersistenceBackend(
                    "Data Source={0};Version=3; PRAGMA foreign_keys = ON; PRAGMA synchronous = FULL;",
                    this._lanroroFolder,
                    ConfigParameters.USER_DATABASE_EXTENSION,
                    null);

                // Sqlite wrapper for user business information
                var userDataSqlitePersister = new UserDataSqlitePersister(
                    this._userDataPersistenceBackend,
                    this._daemonParameters,
                    logger);

                // Sqlite wrapper for Synchro
                var userSynchroSqlitePersister = new UserSynchroDataSqlitePersister(
                    this._userDataPersistenceBackend,
                    this._daemonParameters,
                    logger);

                /**************************************
                 * INITIALIZE SYNCHRO
                 * ***************************************/
                this._localSetupController = new LocalSetupController(
                    this._daemonParameters,
                    this._localSetupSqlitePersister,
                    logger,
                    userDataSqlitePersister,
                    userSynchroSqlitePersister);

                // The active user is read only after the setup controller exists, so a crash left
                // by an earlier run is inspected under that user's Urn and Email.
                var activeUser = this._localSetupController.GetActiveUser();
                this._crm.InspectPastCrash(activeUser.Urn, activeUser.Email);

                // Each controller below shares the same daemon parameters, user-data persister and
                // logger; those that also take file management get the instance built in
                // Initialize.
                var rightsController = new RightsController(
                    this._daemonParameters,
                    userDataSqlitePersister,
                    logger);

                var themesController = new ThemesController(
                    this._daemonParameters,
                    userDataSqlitePersister,
                    logger);

                var containersController = new ContainersController(
                     this._daemonParameters,
                     userDataSqlitePersister,
                     logger,
                     this._fm);

                var entitiesController = new EntitiesController(
                    this._daemonParameters,
                    userDataSqlitePersister,
                    logger,
                    this._fm);

                var fullServerSnapshotController = new FullServerSnapshotController(
                    this._daemonParameters,
                    userDataSqlitePersister,
                    userSynchroSqlitePersister,
                    logger);
                var selbetosController = new SelbetosController(
                    this._daemonParameters,
                    userDataSqlitePersister,
                    logger,
                    this._fm);

                var structuresController = new StructuresController(
                    this._daemonParameters,
                    userDataSqlitePersister,
                    logger);

                var resourcesController = new ResourcesController(
                    this._daemonParameters,
                    userDataSqlitePersister,
                    logger,
                    this._fm);

                var usersController = new UsersController(
                    this._daemonParameters,
                    userDataSqlitePersister,
                    logger);

                var userSynchroDataController = new UserSynchroDataController(
                    this._daemonParameters,
                    userDataSqlitePersister,
                    userSynchroSqlitePersister,
                    namesManager,
                    logger);

                /*************************************
                 * NETWORKING
                 *************************************/
                this._remoteServerManager = new WebSocketRemoteServerManager(
                    this._daemonParameters.ServerHostname,
                    this._daemonParameters.ServerPort,
                    logger);

                // The remote hub receives the remote server manager plus every controller, so
                // remote traffic reaches the same objects the local hub uses.
                IRemoteHub remoteHub = new RemoteHub(
                    this._localSetupController,
                    userDataSqlitePersister,
                    userSynchroSqlitePersister,
                    namesManager,
                    this._remoteServerManager,
                    this._daemonParameters,
                    rightsController,
                    themesController,
                    containersController,
                    entitiesController,
                    selbetosController,
                    structuresController,
                    resourcesController,
                    usersController,
                    userSynchroDataController,
                    fullServerSnapshotController);

                ((ILoggerConsumer)remoteHub).Logger = logger;
                ((ILoggerConsumer)remoteHub).FullLog = this._fullLog;

                // Built with the local TCP port from the daemon parameters; ReStart later
                // re-initializes this same object.
                this._localWebSocketCommunication = new LocalWebSocketCommunication(
                        this._daemonParameters.LocalTcpSocketPort,
                        logger);

                // The local socket object fills two separate parameters. RemoteHub is set in the
                // object initializer, so the two hubs are linked before Start is called.
                ILocalHub localHub = new LocalHub(
                    this._fm,
                    this._localSetupController,
                    userDataSqlitePersister,
                    userSynchroSqlitePersister,
                    this._daemonParameters,
                    this._localWebSocketCommunication,
                    this._localWebSocketCommunication,
                    /* Controllers */
                    rightsController,
                    themesController,
                    containersController,
                    entitiesController,
                    selbetosController,
                    structuresController,
                    resourcesController,
                    usersController,
                    userSynchroDataController,
                    fullServerSnapshotController)
                {
                    RemoteHub = remoteHub
                };

                ((ILoggerConsumer)localHub).Logger = logger;
                ((ILoggerConsumer)localHub).FullLog = this._fullLog;

                // Started last, after the logger and full-log flag have been set on both hubs.
                localHub.Start();
            }
            catch (Exception ex)
            {
                // Errors are shown and swallowed, so Main still goes on to create the tray
                // context.
                MessageBox.Show(
                    "Error caught during the Launch of the Daemon: "
                    + ex.Message + "\n" + ex.StackTrace);
            }
        }
    }
}
