/*
 * Links the daemon to the remote server and keeps local data in step with it. Every server message
 * type is routed into HandleServerMessage, which unwraps and logs each message. Login replies, the
 * inbox and the full server snapshot are handled at once. Every other message becomes an unstarted
 * Task in ServerMessageQueue, and these tasks run one at a time. The inbox task, the snapshot task
 * and the queued tasks start each other through ContinueWith continuations, and those
 * continuations also start LocalHub's InitDataTask. Outgoing messages get a common envelope with
 * the access token. A timer retries the connection until OnServerConnected stops it and logs the
 * stored user in. Connection and web status are pushed to local applications as "service"
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Common.Files;
using Common.Logger;
using Common.Network;
using Common.Network.Interfaces;
using Common.Serialization;
using DaemonComponents.Communication.Exceptions;
using DaemonComponents.Communication.Local.Interfaces;
using DaemonComponents.Communication.Remote.Interfaces;
using DaemonComponents.Controllers.Interfaces;
using DaemonComponents.LocalState.Persisters.Interfaces;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using DaemonComponents.Persistence.Persisters.Interfaces.Synchro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selbeto.Communication.Api;
using Selbeto.Communication.Api.FullMessage;
using Selbeto.Communication.Api.MessageBodies;
using Selbeto.Communication.Serialization;
using Selbeto.Data.Enums;
using Microsoft.Win32;
using DaemonComponents.Communication.Local;

namespace DaemonComponents.Communication.Remote
{
    /// <summary>
    /// Its state is touched from several threads: the server manager's callbacks,
    /// System.Timers.Timer Elapsed handlers (which run on thread-pool threads), and task
    /// continuations. Only the queue check and dequeue are serialized, by _serverMessageQueueLock.
    /// The task properties and Completed flags are plain auto-properties.
    /// </summary>
    public class RemoteHub : IRemoteHub, ILoggerConsumer
    {
        /// <summary>
        /// Holds created but unstarted tasks, each wrapping one server message plus its
        /// continuation. Enqueue and dequeue happen under _serverMessageQueueLock.
        /// ResetTasksAfterLogin swaps in a new empty queue, so any messages still waiting at that
        /// moment are dropped.
        /// </summary>
        public Queue<Task> ServerMessageQueue { get; set; }
        /// <summary>
        /// The controllers are handed in by the constructor. ProcessMessage uses them to apply each
        /// server message to local data, and several of their URN lookup methods are passed on as
        /// callbacks to the synchro controller.
        /// </summary>
        public IThemesController ThemesController { get; set; }
        public IRightsController RightsController { get; set; }
        public IEntitiesController EntitiesController { get; set; }
        public ISelbetosController SelbetosController { get; set; }
        public IContainersController ContainersController { get; set; }
        public IStructuresController StructureController { get; set; }
        public IResourcesController ResourcesController { get; set; }
        public IUsersController UsersController { get; set; }
        public IFullServerSnapshotController FullServerSnapshotController { get; set; }
        public IUserSynchroDataController UserSynchroDataController { get; set; }
        /// <summary>
        /// Not set by the constructor, so it must be assigned before messages or status changes
        /// arrive. NotifyServiceStatus, Login, ProcessInbox and the snapshot task all call it
        /// without a null check.
        /// </summary>
        public ILocalHub LocalHub { get; set; }

        /// <summary>
        /// Key of the connection flag in the "service" message that NotifyServiceStatus builds.
        /// </summary>
        public const string KeyStatus = "status";

        /// <summary>
        /// Reports the server manager's IsOn flag, or false without a manager. The constructor also
        /// hands this method to the synchro controller as MaySendToServer, so the controller asks
        /// it live each time.
        /// </summary>
        public bool IsConnected()
        {
            if (_serverManager == null) return false;
            return _serverManager.IsOn;
        }

        /// <summary>
        /// Returns the cached flag, which starts false. CheckAndNotifyWebAvailability (an explicit
        /// probe) and OnWebAvailabilityChange (a pushed change) update it; this call does no
        /// probing itself.
        /// </summary>
        public bool IsWebAvailable()
        {
            return _isWebAvailable;
        }
        /// <summary>
        /// Subscribed to SystemEvents.PowerModeChanged in the constructor. Suspend maps to
        /// DestroyServerManager and Resume to ConstructServerManager. PowerModes.StatusChange
        /// matches neither test and is ignored.
        /// </summary>
        private void HandleHibernation(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend)
            {
                DestroyServerManager();
            }
            if (e.Mode == PowerModes.Resume)
            {
                ConstructServerManager();
            }
        }
        private void DestroyServerManager() {
        }
        private void ConstructServerManager()
        {
        }
        /// <summary>
        /// Optional keys of the outgoing envelope: SendMessageToServer adds id only for a non-empty
        /// Guid and sendboxMessageId only when it is not -1.
        /// </summary>
        public const string KeyID = "id";
        public const string KeySendboxMessageId = "sendboxMessageId";
        public const string KeyInboxMessageId = "inboxMessageId";

        /// <summary>
        /// type and body are always present in the outgoing envelope. args is the wrapper that
        /// HandleServerMessage strips from incoming data.
        /// </summary>
        private const string KeyBody = "body";
        private const string KeyType = "type";
        /// <summary>
        /// SendMessageToServer adds the token to every message except "authentication:get".
        /// </summary>
        public const string KeyToken = "token";
        /// <summary>
        /// Doubles as the "inbox" message type name. It is one of the types that bypass the queue.
        /// </summary>
        public const string KeyInbox = "inbox";
        private const string KeyArgs = "args";
        /// <summary>
        /// Sent as an extra parameter on application messages produced while replaying an inbox.
        /// Its value is how many inbox messages remain after the current one.
        /// </summary>
        public const string KeyInboxCount = "inboxCount";
        /// <summary>
        /// The keys from here down to KeyAuthentified make up the "service" status message: web
        /// reachability, server connection, and whether an active user exists.
        /// </summary>
        public const string KeyWebStatus = "webStatus";
        public const string KeyAuthentified = "authentified";
        /// <summary>
        /// Added to the application message after a live reply removes an entry from the sendbox.
        /// Its value is the sendbox count that remains.
        /// </summary>
        public const string KeySynchronizationCount = "synchronizationCount";
        public const string KeySynchronizationCode = "synchronizationCode";
        /// <summary>
        /// Progress keys of the "inboxProcessing" message: the 1-based position of the current
        /// message and the inbox total.
        /// </summary>
        public const string KeyInboxMessagesCount = "inboxMessagesCount";
        public const string KeyProcessingInboxMessage = "processingInboxMessage";
        public const string KeyFromLocalDb = "fromLocalDb";
        /// <summary>
        /// Carries the character length of the raw fullServerSnapshot body string in the
        /// "fssReceived" message.
        /// </summary>
        public const string KeyLength = "length";
        /// <summary>
        /// The keys from here to KeyRelease are added to both Login payloads. The release value has
        /// the form "v" + VERSION + "r" + RELEASE.
        /// </summary>
        public const string KeyOsId = "osId";
        public const string KeyRelease = "release";
        /// <summary>
        /// Types processed directly on the receiving thread instead of being queued. Inbox and
        /// snapshot only create their own tasks there, while the two authentication types run fully
        /// inline.
        /// </summary>
        private readonly List<string> _nonQueuableMessageTypes;
        private readonly IDaemonParameters _daemonParameters;
        private readonly NamesManager _namesManager;
        /// <summary>
        /// Calls AttemptToConnect every RemoteServerConnectionInterval milliseconds. It is enabled
        /// at construction, disabled in OnServerConnected and enabled again in OnServerUnreachable.
        /// </summary>
        private readonly Timer _remoteConnectionTimer;
        /// <summary>
        /// Counts connection attempts since the last successful connect. It gates logging: the
        /// first two attempts log at Debug, the third logs the retry interval once, and later
        /// attempts log nothing. A value of 0 in OnServerUnreachable also starts web probing.
        /// </summary>
        private int _remoteConnectionCount;
        private readonly IRemoteServerManager _serverManager;
        private readonly IUserDataPersister _userDataPersister;
        private readonly IUserSynchroDataPersister _userSynchroDataPersister;
        /// <summary>
        /// Set to the inbox size in ProcessInbox and decremented before each message is handled.
        /// While a message is processed it therefore equals the number of messages after it.
        /// </summary>
        private int _inboxCount;
        /// <summary>
        /// When true, HandleServerMessage drops every incoming type except "authentication" and
        /// SendMessageToServer drops every outgoing type except "authentication:get".
        /// SetOfflineMode sets it, and so does the authentication handler from the stored state.
        /// </summary>
        private bool _offlineMode = false;
        private bool _isWebAvailable = false;
        private readonly ILocalSetupController _localSetupController;
        /// <summary>
        /// Refreshed from any incoming envelope that carries a token and from the authentication
        /// body. It is attached to outgoing messages.
        /// </summary>
        private string _accessToken;
        private ILogger _logger;
        /// <summary>
        /// When true, received messages are logged in full after property replacement. Otherwise
        /// inbox and snapshot messages are logged by type only, and other messages in stripped
        /// form.
        /// </summary>
        public bool FullLog { get; set; }
        // 7 : synponsive ; 8 : synponsive:nogo
        public const int SynchronizationCodeAcceptedByServer = 7;
        /// <summary>
        /// Passed to SynchroAndSendToApplications in place of the controller's own code for a reply
        /// (past-tense type) whose envelope carried no inbox message id, that is, inboxMessageId
        /// still -1.
        /// </summary>
        private const int SynchronizationCodeRejectedByServer = 8;

        /// <summary>
        /// Order matters here. _serverManager must be set before InitServerManager registers the
        /// handlers and connection callbacks on it. _daemonParameters must be set before the timer
        /// reads its interval. The timer is enabled near the end, so the first AttemptToConnect
        /// comes one full interval after construction.
        /// </summary>
        public RemoteHub(ILocalSetupController localSetupController, IUserDataPersister userDataPersister, IUserSynchroDataPersister userSynchroDataPersister, NamesManager namesManager, IRemoteServerManager serverManager, IDaemonParameters daemonParameters, IRightsController rightsController, IThemesController themesController, IContainersController containersController, IEntitiesController entitiesController, ISelbetosController selbetosController, IStructuresController structureController, IResourcesController resourcesController, IUsersController usersController, IUserSynchroDataController userSynchroDataController, IFullServerSnapshotController fullServerSnapshotController)
        {
            FullLog = false;
            _userDataPersister = userDataPersister;
            _userSynchroDataPersister = userSynchroDataPersister;
            _namesManager = namesManager;
            _serverManager = serverManager;
            InitServerManager();
            _daemonParameters = daemonParameters;
            // The interval is in milliseconds, as System.Timers.Timer expects. The same value is
            // logged as "ms" in AttemptToConnect.
            _remoteConnectionTimer = new Timer(_daemonParameters.RemoteServerConnectionInterval);
            _localSetupController = localSetupController;
            ServerMessageQueue = new Queue<Task>();

            _webAvailability = new WebAvailability();
            // Pushed availability changes arrive through OnWebAvailabilityChange. Probing itself
            // is started and stopped by the connection callbacks.
            _webAvailability.Changed += OnWebAvailabilityChange;

            RightsController = rightsController;
            ThemesController = themesController;
            ContainersController = containersController;
            EntitiesController = entitiesController;
            SelbetosController = selbetosController;
            StructureController = structureController;
            ResourcesController = resourcesController;
            UsersController = usersController;
            UserSynchroDataController = userSynchroDataController;
            // The synchro controller gets a delegate rather than a value, so each check sees the
            // current connection state.
            UserSynchroDataController.MaySendToServer = IsConnected;
            FullServerSnapshotController = fullServerSnapshotController;
            // The same set of types is compared against in HandleServerMessage. A type added here
            // runs synchronously on the receiving thread and never waits behind queued messages.
            _nonQueuableMessageTypes = new List<string>
            {
                "authentication",
                "authentication:failed",
                KeyInbox,
                "fullServerSnapshot"
            };
            _offlineMode = false;
            // Elapsed is subscribed on the next line, after the timer is enabled. This is fine
            // because the first tick cannot come before a whole interval has passed.
            _remoteConnectionTimer.Enabled = true;
            _remoteConnectionTimer.Elapsed += AttemptToConnect;
            _remoteConnectionCount = 0;
            _inboxCount = 0;

            // SystemEvents is static, so this subscription keeps the hub reachable for as long as
            // the handler stays attached.
            SystemEvents.PowerModeChanged += HandleHibernation;
        }

        public ILogger Logger
        {
            get { return _logger; }
            set { _logger = value; }
        }

        //Push an Inbox Task
        private void SetInboxTask(SD_Inbox inbox, Action<Task> continuationStrategy = null, DateTime? receptionDate = null)
        {
            // Builds the inbox task. First it replays every inbox message through ProcessInbox.
            // Then it asks the synchro controller to consider resending the next sendbox message,
            // passing the active user, the send function, the application notifier and the URN
            // lookups. InboxTask is assigned before the starting strategy runs, so it stays set
            // even if that strategy throws.
            InboxTask = new Task(
                () =>
                    {
                        _logger.Log(LoggerMessageTypes.Info, "Inbox Starting");
                        ProcessInbox(inbox, receptionDate);
                        UserSynchroDataController.ProcessNextSendboxMessageIfOld(null, _localSetupController.GetActiveUser().Urn, SendMessageToServer,
                                                                                 LocalHub.SendMessageToApplications,
                                                                                 EntitiesController.GetGlobalUrn,
                                                                                 ThemesController.GetGlobalUrn,
                                                                                 ResourcesController.GetGlobalUrn,
                                                                                 ResourcesController.GetLocalUrn);
                    });
            // The continuation is attached while the task is still unstarted, so it is in place
            // before the task can finish.
            if (continuationStrategy != null) continuationStrategy(InboxTask);
            // May throw. The caller is inside ProcessMessage's try block, whose general catch logs
            // the exception together with the message body.
            InboxStartingStrategy(InboxTask);
        }
        private void SetFullServerSnapshotTask(SD_FullServerSnapshotDeserialization messageBody, Action<Task> continuationStrategy = null, int length = 0)
        {
            // The snapshot task first tells applications how large the snapshot is and which user
            // it is for. Then it replaces local data only if the active user's sendbox could be
            // cleared; when ClearSendbox returns false, Execute is skipped.
            FullServerSnapshotTask = new Task(
                () =>
                    {
                        _logger.Log(LoggerMessageTypes.Info, "FullServerSnapshot Starting");
                        LocalHub.SendMessageToApplications("fssReceived", new Dictionary<string, object>
                            {
                                { KeyLength, length },
                                { "activeUser",_localSetupController.GetActiveUser().Email }
                            });
                        if (UserSynchroDataController.ClearSendbox(_localSetupController.GetActiveUser().Urn))
                            FullServerSnapshotController.Execute(messageBody, _localSetupController.GetActiveUser().Urn);
                    });
            if (continuationStrategy != null) continuationStrategy(FullServerSnapshotTask);
            FullServerSnapshotStartingStrategy(FullServerSnapshotTask);
        }
        /// <summary>
        /// Gate for starting queued server messages. Either the inbox or the snapshot must be
        /// flagged complete, LocalHub must be set, and LocalHub must have no InitDataTask or a
        /// completed one. For example, right after login both flags are false, so every live
        /// message waits in the queue until one of those continuations runs.
        /// </summary>
        private bool HandleNextQueuedServerMessageStartingStrategy()
        {
            return (InboxTaskCompleted || FullServerSnapshotTaskCompleted) && (LocalHub != null && (LocalHub.InitDataTask == null
                                                                                                    || LocalHub.InitDataTaskCompleted));
        }

        /// <summary>
        /// Refuses to start the inbox while a queued message is running. It also refuses while a
        /// snapshot task exists that is not both flagged complete and RanToCompletion; a faulted
        /// snapshot therefore blocks every later inbox until ResetTasksAfterLogin clears it.
        /// </summary>
        private void InboxStartingStrategy(Task t)
        {
            if (CurrentHandleServerMessageTask != null &&
                CurrentHandleServerMessageTask.Status == TaskStatus.Running) throw new Exception();
            if (FullServerSnapshotTask != null &&
                (!FullServerSnapshotTaskCompleted || !(FullServerSnapshotTask.Status == TaskStatus.RanToCompletion)))
                throw new Exception("FullServerSnapshotTask is not null: " + FullServerSnapshotTask.Status);
            t.Start();
        }

        /// <summary>
        /// Refuses if a queued message is running or if any InboxTask exists, including a finished
        /// one. It starts the task only when LocalHub is set and its InitDataTask is either absent
        /// and not completed, or present and not Running. Otherwise the task is left in the Created
        /// state.
        /// </summary>
        private void FullServerSnapshotStartingStrategy(Task t)
        {
            if (CurrentHandleServerMessageTask != null && CurrentHandleServerMessageTask.Status == TaskStatus.Running)
                throw new Exception();
            if (InboxTask != null) throw new Exception();
            if (LocalHub != null && (((LocalHub.InitDataTask == null && !LocalHub.InitDataTaskCompleted) ||
                                      (LocalHub.InitDataTask != null && LocalHub.InitDataTask.Status != TaskStatus.Running))))
            {
                t.Start();
            }
        }

        /// <summary>
        /// Runs once the inbox task ends, whether it succeeded or faulted, because ContinueWith is
        /// given no options. It marks the inbox complete. It then starts LocalHub's InitDataTask if
        /// one was requested and has not finished; otherwise it tries to start the next queued
        /// server message.
        /// </summary>
        private void InboxContinuationStrategy(Task t)
        {
            t.ContinueWith(antecedent =>
                           {
                               InboxTaskCompleted = true;
                               _logger.Log(LoggerMessageTypes.Info, "InboxContinuationStrategy initDataCompleted=" + LocalHub.InitDataTaskCompleted + " initDataRequested=" + LocalHub.InitDataTaskRequested);
                               if (LocalHub != null && (LocalHub.InitDataTask != null &&
                                                        LocalHub.InitDataTaskRequested &&
                                                        !LocalHub.InitDataTaskCompleted))
                                   LocalHub.InitDataTask
                                           .Start();
                               else
                                   TryProcessNextQueuedServerMessage();
                           });
        }

        /// <summary>
        /// Runs once the snapshot task ends, whatever its outcome, and marks it complete. It asks
        /// LocalHub to create its init task if none exists and none has finished, or starts an
        /// existing one that is neither in progress nor complete. It does not drain the message
        /// queue itself.
        /// </summary>
        private void FullServerSnapshotContinuationStrategy(Task t)
        {
            t.ContinueWith(antecedent =>
                           {
                               FullServerSnapshotTaskCompleted = true;
                               _logger.Log(LoggerMessageTypes.Info, "FullServerSnapshotContinuationStrategy");
                               if (LocalHub != null)
                               {
                                   if (LocalHub.InitDataTask == null && !LocalHub.InitDataTaskCompleted)
                                       LocalHub.SetInitDataTask();
                                   else if (LocalHub.InitDataTask != null &&
                                            !LocalHub.InitDataTaskInProgress && !LocalHub.InitDataTaskCompleted)
                                       LocalHub.InitDataTask.Start();
                               }
                           });
        }
        /// <summary>
        /// Chains the queue: after each queued message finishes, its continuation either starts a
        /// freshly created InitDataTask (Status Created) or calls
        /// TryProcessNextQueuedServerMessage. In the first case this continuation does not drain
        /// the queue any further.
        /// </summary>
        private void QueuedServerMessageContinuationStrategy(Task t)
        {
            t.ContinueWith(antecedent =>
                           {
                               CurrentHandleServerMessageTaskCompleted = true;
                               _logger.Log(LoggerMessageTypes.Info, "QueuedServerMessageContinuationStrategy initDataCompleted=" + LocalHub.InitDataTaskCompleted);
                               if (LocalHub != null && LocalHub.InitDataTask != null &&
                                   LocalHub.InitDataTask.Status == TaskStatus.Created)
                               {
                                   LocalHub.InitDataTask.Start();
                               }
                               else
                               {
                                   TryProcessNextQueuedServerMessage();
                               }
                           });
        }

        //Push a message inside the ServerMessageQueue
        private void EnqueueServerMessage(string messageType, string messageBodyString, Guid? id = null, DateTime? receptionDate = null, long sendboxMessageId = -1, long inboxMessageId = -1, int synchronizationCode = -1)
        {
            lock (_serverMessageQueueLock)
                ServerMessageQueue.Enqueue(MakeQueuedServerMessageTask(messageType, messageBodyString, id, receptionDate, sendboxMessageId, inboxMessageId, synchronizationCode, QueuedServerMessageContinuationStrategy));
        }
        /// <summary>
        /// The task replays the message through ProcessMessage with isInboxMessage false, so
        /// replies take the live sendbox path. The continuation is attached before the task is
        /// returned, so it exists before anyone calls Start.
        /// </summary>
        private Task MakeQueuedServerMessageTask(string messageType, string messageBodyString, Guid? id = null, DateTime? receptionDate = null, long sendboxMessageId = -1, long inboxMessageId = -1, int synchronizationCode = -1, Action<Task> continuationStrategy = null)
        {
            var queuedTask = new Task(
                () =>
                    {
                        _logger.Log(LoggerMessageTypes.Info, "ProcessQueuedServerMessageTask Starting");
                        ProcessMessage(messageType, messageBodyString, id, receptionDate, sendboxMessageId, inboxMessageId, synchronizationCode, false);
                    });
            if (continuationStrategy != null) continuationStrategy(queuedTask);
            return queuedTask;
        }
        public void TryProcessNextQueuedServerMessage()
        {
            _logger.Log(LoggerMessageTypes.Info, "TryProcessNextQueuedServerMessage Task=" + (CurrentHandleServerMessageTask == null ? "null" : CurrentHandleServerMessageTask.Status.ToString()));
            // Only one queued server message runs at a time. A new one is dequeued only when there
            // is no current task or the current one has ended, faulted or not. The receive thread
            // and the continuations call this, so the check and the dequeue are locked.
            lock (_serverMessageQueueLock)
                if (CurrentHandleServerMessageTask == null || CurrentHandleServerMessageTask.IsCompleted)
                {
                    // When the gate fails, the message stays queued until a later continuation
                    // calls this method again. For example, while the inbox is still running,
                    // InboxTaskCompleted is false, so nothing starts until
                    // InboxContinuationStrategy runs.
                    if (HandleNextQueuedServerMessageStartingStrategy() && ServerMessageQueue.Count > 0)
                    {
                        CurrentHandleServerMessageTask = ServerMessageQueue.Dequeue();
                        CurrentHandleServerMessageTaskCompleted = false;
                        CurrentHandleServerMessageTask.Start();
                        _logger.Log(LoggerMessageTypes.Info, "ProcessNextQueuedServerMessage Starting");
                    }
                }
        }

        /// <summary>
        /// The inbox and snapshot run at most once per reset. Their task references stay set after
        /// they finish, and the Completed flags are set only by the continuations, never by the
        /// task bodies.
        /// </summary>
        public Task InboxTask { get; set; }
        public bool InboxTaskCompleted { get; set; }
        public Task FullServerSnapshotTask { get; set; }
        public bool FullServerSnapshotTaskCompleted { get; set; }
        public Task CurrentHandleServerMessageTask { get; set; }
        public bool CurrentHandleServerMessageTaskCompleted { get; set; }
        /// <summary>
        /// Checked by the authentication handler, which resets the tasks only while this is false.
        /// ResetTasksAfterLogin sets it to true.
        /// </summary>
        public bool ResetTasksPerformed { get; set; }
        /// <summary>
        /// Clears all task references and flags and installs an empty queue, so the next inbox or
        /// snapshot can start again. A task that is already running is not stopped; only the
        /// references to it are forgotten.
        /// </summary>
        public void ResetTasksAfterLogin()
        {
            InboxTask = null;
            InboxTaskCompleted = false;
            FullServerSnapshotTask = null;
            FullServerSnapshotTaskCompleted = false;
            CurrentHandleServerMessageTask = null;
            CurrentHandleServerMessageTaskCompleted = false;
            ServerMessageQueue = new Queue<Task>();
            ResetTasksPerformed = true;
        }


        // SERVER MANAGEMENT

        public void HandleServerMessage(string messageType, string messageData)
        {
            // Taken once so that the log entries and the processing of this message share the same
            // reception time.
            DateTime? now = Local.LocalHub.GetCurrentDateTime();
            // In offline mode only "authentication" gets through. Every other message is dropped
            // before any parsing or logging.
            if (_offlineMode && messageType != "authentication") return;

            string messageBodyString;
            try
            {
                var serverMessage = JsonConvert.DeserializeObject<Dictionary<string, object>>(messageData);
                // Socket-style envelopes wrap the payload in an array. For example,
                // {"args":[{"body":...}]} becomes the string form of {"body":...}, and everything
                // after the first element is ignored.
                if (serverMessage.ContainsKey(KeyArgs))
                {
                    JArray args = (JArray)serverMessage[KeyArgs];
                    messageData = (args.First()).ToString();
                }
            }
            catch (Exception e)
            {
                _logger.Log(LoggerMessageTypes.Error, e.Message, null, null, e);
                throw new MessageUnreadableException(e);
            }
            // Data that is empty after unwrapping is ignored silently, without logging.
            if (string.IsNullOrEmpty(messageData)) return;
            // The tuple holds, in order: sendbox message id, inbox message id, synchronization
            // code, body string, message id, concerned user, and access token.
            var readMessage = MessageDeserializer.ReadServerMessage(messageData);
            long sendboxMessageId = readMessage.Item1;
            long inboxMessageId = readMessage.Item2;
            int synchronizationCode = readMessage.Item3;
            messageBodyString = readMessage.Item4;
            Guid id = readMessage.Item5;
            Guid concernedUserId = readMessage.Item6;
            string accessToken = readMessage.Item7;
            // An empty body is still processed below. ProcessMessage interprets it through the
            // synchronization code alone.
            if (string.IsNullOrEmpty(messageBodyString))
            {
                _logger.Log(LoggerMessageTypes.Received, "Message from server of type (" + messageType + ") is empty, synchronizationCode is " + synchronizationCode, id, now);
            }
            else
            {
                // A message addressed to another user only triggers a warning; it is still
                // processed below. The check applies only when both the concerned user and the
                // active user are non-empty.
                if (concernedUserId != Guid.Empty && (_localSetupController.GetActiveUserUrn() != Guid.Empty) && concernedUserId != _localSetupController.GetActiveUserUrn())
                {
                    _logger.Log(LoggerMessageTypes.Warning, "Message from server of type (" + messageType + ") is addressed to " + concernedUserId + " which is not the current user " + _localSetupController.GetActiveUserUrn(), id, now);
                }
                else if (FullLog) _logger.Log(LoggerMessageTypes.Received, Local.LocalHub.ReplaceMessageProperties(messageType, messageData), id, now);
                else
                {
                    // Inbox and snapshot bodies can be large, so outside full-log mode only their
                    // type is logged.
                    if (messageType == KeyInbox || messageType == "fullServerSnapshot")
                        _logger.Log(LoggerMessageTypes.Received, "(" + messageType + ")", id, now);
                    else
                    {
                        string stripped = Local.LocalHub.StripMessage(Local.LocalHub.ReplaceMessageProperties(messageType, messageData));
                        _logger.Log(LoggerMessageTypes.Received, stripped, id, now);
                    }    
                }
            }
            
            // An empty token in the envelope leaves the current token unchanged.
            if (!String.IsNullOrEmpty(accessToken)) _accessToken = accessToken;
            // Non-queuable types run synchronously on the calling thread. Every other type is
            // queued and then offered a chance to start, which succeeds only if nothing queued is
            // running and the gate allows it.
            if (_nonQueuableMessageTypes.Contains(messageType)) ProcessMessage(messageType, messageBodyString, id, now, sendboxMessageId, inboxMessageId, synchronizationCode);
            else
            {
                EnqueueServerMessage(messageType, messageBodyString, id, now, sendboxMessageId, inboxMessageId, synchronizationCode);
                TryProcessNextQueuedServerMessage();
            }
        }

        /// <summary>
        /// Applies one server message. With an empty body, only the five synchronization codes
        /// below have an effect: each removes the matching sendbox entry, and any other code is
        /// ignored. With a body, the type selects a controller call; unknown types do nothing. JSON
        /// errors are rethrown as MessageUnreadableException, and every other exception is only
        /// logged.
        /// </summary>
        public void ProcessMessage(string messageType, string messageBodyString, Guid? id = null, DateTime? receptionDate = null, long sendboxMessageId = -1, long inboxMessageId = -1, int synchronizationCode = -1, bool isInboxMessage = false)
        {
            if (String.IsNullOrEmpty(messageBodyString))
            {
                if (synchronizationCode == StatusFactory.SynchronizationMessageOutdated.Code
                    || synchronizationCode == StatusFactory.SynchronizationInsufficientRights.Code
                    || synchronizationCode == StatusFactory.SynchronizationEntityUnknown.Code
                    || synchronizationCode == StatusFactory.SynchronizationResourceUnknown.Code
                    || synchronizationCode == StatusFactory.SynchronizationThemeUnknown.Code)
                {
                    // During inbox replay the entry is deleted and the last message id is stored.
                    // In live handling the controller also sends the next sendbox message, using
                    // the callbacks passed in.
                    if (isInboxMessage) UserSynchroDataController.DeleteMessageInSendboxAndSetLastMessageId(sendboxMessageId, inboxMessageId, _localSetupController.GetActiveUser().Urn);
                    else UserSynchroDataController.DeleteInSendboxAndProcessNextMessage(id, sendboxMessageId, inboxMessageId, _localSetupController.GetActiveUser().Urn, SendMessageToServer,
                                                                                        LocalHub.SendMessageToApplications, EntitiesController.GetGlobalUrn, ThemesController.GetGlobalUrn, ResourcesController.GetGlobalUrn, ResourcesController.GetLocalUrn);
                }
            }
            else
            {

                try
                {
                    switch (messageType)
                    {
                        case "authentication:failed":
                            var authenticationFailedBody = JsonConvert.DeserializeObject<SD_AuthenticationFailed>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization());
                            // Forwards only the failure code to applications as a "login" status.
                            LocalHub.SendMessageToApplications("login", new DA_Status() {  code = authenticationFailedBody.code });
                            break;
                        case "authentication":
                            // Read before the user is switched, so the comparison at the end of
                            // this case can tell whether the active user changed.
                            var stillActiveUserUrn = _localSetupController.GetActiveUser().Urn;
                            _logger.Log(LoggerMessageTypes.Debug, "Authentication :: currentActiveUserUrn=" + stillActiveUserUrn, null, null, null);
                            var authenticationBody = JsonConvert.DeserializeObject<SD_Authentication>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization());
                            // With a usable database the user is created and activated in it.
                            // Otherwise an in-memory active user is built from the reply's
                            // parameters, email, password and URN. Both branches keep the reply's
                            // access token.
                            if (_localSetupController.IsDatabaseUsable()) 
                            {
                                _localSetupController.CreateAndActivateUser(authenticationBody);
                                _accessToken = authenticationBody.accessToken;
                            }
                            else
                            {
                                _localSetupController.SetActiveUser(LocalUserStruct.MakeFromMessageBody((Dictionary<string, object>)authenticationBody.parameters, authenticationBody.email, authenticationBody.password, authenticationBody.urn));
                                _accessToken = authenticationBody.accessToken;
                            }
                            // The first authentication since ResetTasksPerformed was last false
                            // clears this hub's tasks and queue, and LocalHub's as well, so the
                            // coming inbox or snapshot can start.
                            if (!ResetTasksPerformed)
                            {
                                _logger.Log(LoggerMessageTypes.Info, "Reset after Auth");
                                ResetTasksAfterLogin();
                                if (LocalHub != null) LocalHub.ResetTasksAfterLogin();
                            }
                            var activeUser = _localSetupController.GetActiveUser();
                            NotifyServiceStatus();
                            try
                            {
                                // Reads the stored sync state of the new active user.
                                // SetOfflineMode writes the stored flag back and applies it to
                                // this session. When online, the data request has a null body if
                                // no snapshot has been applied yet, and otherwise carries
                                // lastMessageId, so the server can send only newer messages.
                                SynchroState synchroState = _userSynchroDataPersister.SynchroStatePersister.Get(_userSynchroDataPersister.PersistenceBackend.MakeQueryExecutor(_localSetupController.GetActiveUser().Urn));
                                _logger.Log(LoggerMessageTypes.Debug, "lastMessageId:" + synchroState.LastMessageId + " OfflineMode " + synchroState.OfflineMode);
                                SetOfflineMode(synchroState.OfflineMode);
                                if (!synchroState.OfflineMode)
                                {
                                    _logger.Log(LoggerMessageTypes.Debug, "ServerSnapshotDone:" + synchroState.ServerSnapshotDone);
                                    if (!synchroState.ServerSnapshotDone)
                                        SendMessageToServer("synchronizedData:get", null);
                                    else
                                    {
                                        SendMessageToServer("synchronizedData:get",
                                                            new DS_Synchronization()
                                                            {
                                                                lastMessageId = synchroState.LastMessageId
                                                            });
                                    }
                                }
                            }
                            catch (Exception exce)
                            {
                                // A failure while reading the state or sending the request is only
                                // logged; authentication still completes.
                                _logger.Log(LoggerMessageTypes.Error, null, null, null, exce);
                            }
                            // Applications are told about the active user only when it differs
                            // from the one found before this authentication.
                            if (stillActiveUserUrn != activeUser.Urn)
                            {
                                if (LocalHub != null)
                                    LocalHub
                                        .SendMessageToApplications("activeUser",
                                            LocalHub.LocalUserToMessageDictionary(activeUser, false));
                            }
                            break;
                        case "inbox": //If Inbox From Server, we push it in the Inbox task
                            SetInboxTask(JsonConvert.DeserializeObject<SD_Inbox>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), InboxContinuationStrategy, receptionDate);
                            break;
                        case "fullServerSnapshot":
                            // The character length of the raw body is passed along for the
                            // "fssReceived" notification.
                            SetFullServerSnapshotTask(JsonConvert.DeserializeObject<SD_FullServerSnapshotDeserialization>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), FullServerSnapshotContinuationStrategy, messageBodyString.Length);
                            break;
                        case "selbeto:create":
                            // The cases from here to theme:delete handle broadcasts of changes
                            // made elsewhere. A non-zero code from the controller is only logged
                            // as a warning, with no synchro update and no notification. A zero
                            // code updates sync bookkeeping and notifies applications, always
                            // passing code 0.
                            var selbetoCreateResult = SelbetosController.CreateFromServer(JsonConvert.DeserializeObject<CreateSelbeto_BRCAST_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), _localSetupController.GetActiveUser());
                            if (selbetoCreateResult.Item2 != 0) _logger.Log(LoggerMessageTypes.Warning, "Synchronization code: " + selbetoCreateResult.Item2 + " in broadcast selbeto:create");
                            else SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, selbetoCreateResult.Item1, "selbetoCreated", id, 0);
                            break;
                        case "selbeto:update": //If Update From Server, we update locally and transmit the result
                            var selbetoUpdateResult = SelbetosController.UpdateFromServer(JsonConvert.DeserializeObject<UpdateSelbeto_BRCAST_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), _localSetupController.GetActiveUser());
                            if (selbetoUpdateResult.Item2 != 0) _logger.Log(LoggerMessageTypes.Warning, "Synchronization code: " + selbetoUpdateResult.Item2 + " in broadcast selbeto:update");
                            else SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, selbetoUpdateResult.Item1,"selbetoUpdated", id, 0);
                            break;
                        case "layoutData:update":
                            var layoutDataUpdateResult = EntitiesController.UpdateLayoutDataFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<UpdateLayoutData_BRCAST_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            if (layoutDataUpdateResult.Item2 != 0) _logger.Log(LoggerMessageTypes.Warning, "Synchronization code: " + layoutDataUpdateResult.Item2 + " in broadcast layoutData:update");
                            else SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, layoutDataUpdateResult.Item1,"layoutDataUpdated", id, 0);
                            break;
                        case "entity:publish":
                            var entityPublishResult = SelbetosController.PublishFromServer(JsonConvert.DeserializeObject<PublishEntity_BRCAST_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), _localSetupController.GetActiveUser());
                            // Because of the null-conditional, a null result compares as not equal
                            // to 0 and is logged as a warning instead of being dereferenced. On
                            // success, whichever of the first two items is non-null is forwarded.
                            if (entityPublishResult?.Item3 != 0) _logger.Log(LoggerMessageTypes.Warning, "Synchronization code: " + entityPublishResult?.Item3 + " in broadcast entity:publish");
                            else SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, (object)entityPublishResult.Item1 ?? entityPublishResult.Item2, "entityPublished", id, 0);
                            break;
                        case "entityPublishingStrategy:update":
                            var entityPublishingStrategyUpdateResult = EntitiesController.UpdatePublishingStrategyFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<UpdateEntityPublishingStrategy_BRCAST_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            if (entityPublishingStrategyUpdateResult.Item2 != 0) _logger.Log(LoggerMessageTypes.Warning, "Synchronization code: " + entityPublishingStrategyUpdateResult.Item2 + " in broadcast entityPublishingStrategy:update");
                            else SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, entityPublishingStrategyUpdateResult.Item1,"entityPublishingStrategyUpdated", id, 0);
                            break;
                        case "entity:share":
                            var entityShareResult = SelbetosController.ShareFromServer(JsonConvert.DeserializeObject<ShareEntity_BRCAST_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), _localSetupController.GetActiveUser());
                            if (entityShareResult.Item3 != 0) _logger.Log(LoggerMessageTypes.Warning, "Synchronization code: " + entityShareResult.Item3 + " in broadcast entity:share");
                            else SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, (object)entityShareResult.Item1 ?? entityShareResult.Item2, "entityShared", id, 0);
                            break;
                        case "entityShareRights:update":
                            var entityShareRightsUpdateResult = EntitiesController.UpdateShareRightsFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<UpdateShareRights_BRCAST_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            if (entityShareRightsUpdateResult.Item2 != 0) _logger.Log(LoggerMessageTypes.Warning, "Synchronization code: " + entityShareRightsUpdateResult.Item2 + " in broadcast entityShareRights:update");
                            else SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, entityShareRightsUpdateResult.Item1,"entityShareRightsUpdated", id, 0);
                            break;
                        case "entity:link":
                            var entityLinkResult = SelbetosController.LinkFromServer(JsonConvert.DeserializeObject<LinkEntity_BRCAST_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), _localSetupController.GetActiveUser());
                            if (entityLinkResult.Item3 != 0) _logger.Log(LoggerMessageTypes.Warning, "Synchronization code: " + entityLinkResult.Item3 + " in broadcast entity:link");
                            else SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, (object)entityLinkResult.Item1 ?? entityLinkResult.Item2, "entityLinked", id, 0);
                            break;
                        case "entity:delete":
                            var entityDeleteResult = SelbetosController.DeleteFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<DeleteEntity_BRCAST_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            if (entityDeleteResult.Item2 != 0) _logger.Log(LoggerMessageTypes.Warning, "Synchronization code: " + entityDeleteResult.Item2 + " in broadcast entity:delete");
                            else SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, entityDeleteResult.Item1,"entityDeleted", id, 0);
                            break;
                        case "resource:classify":
                            var resourceClassifyResult = ResourcesController.ClassifyFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<Classify_BRCAST_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            if (resourceClassifyResult.Item2 != 0) _logger.Log(LoggerMessageTypes.Warning, "Synchronization code: " + resourceClassifyResult.Item2 + " in broadcast resource:classify");
                            else SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, resourceClassifyResult.Item1, "classified", id, 0);
                            break;
                        case "resource:update":
                            var resourceUpdateResult = ResourcesController.UpdateFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<UpdateResource_BRCAST_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            // As with entity:publish, a null result takes the warning branch
                            // instead of throwing.
                            if (resourceUpdateResult?.Item2 != 0) _logger.Log(LoggerMessageTypes.Warning, "Synchronization code: " + resourceUpdateResult?.Item2 + " in broadcast resource:update");
                            else SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, resourceUpdateResult.Item1,"resourceUpdated", id, 0);
                            break;
                        case "theme:create":
                            var themeCreateResult = ThemesController.CreateFromServer(JsonConvert.DeserializeObject<CreateTheme_BRCAST_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), _localSetupController.GetActiveUser());
                            if (themeCreateResult.Item2 != 0) _logger.Log(LoggerMessageTypes.Warning, "Synchronization code: " + themeCreateResult.Item2 + " in broadcast theme:create");
                            else SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, themeCreateResult.Item1,"themeCreated", id, 0);
                            break;
                        case "theme:update": //If Update From Server, we update locally and transmit the result
                            var themeUpdateResult = ThemesController.UpdateFromServer(JsonConvert.DeserializeObject<UpdateTheme_BRCAST_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), _localSetupController.GetActiveUser());
                            if (themeUpdateResult.Item2 != 0) _logger.Log(LoggerMessageTypes.Warning, "Synchronization code: " + themeUpdateResult.Item2 + " in broadcast theme:update");
                            else SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, themeUpdateResult.Item1, "themeUpdated", id, 0);
                            break;
                        case "theme:delete":
                            var themeDeleteResult = ThemesController.DeleteFromServer(JsonConvert.DeserializeObject<DeleteTheme_BRCAST_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), _localSetupController.GetActiveUser());
                            if (themeDeleteResult.Item2 != 0) _logger.Log(LoggerMessageTypes.Warning, "Synchronization code: " + themeDeleteResult.Item2 + " in broadcast theme:delete");
                            else SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, themeDeleteResult.Item1,"themeDeleted", id, 0);
                            break;
                        case "selbeto:created":
                            // The past-tense cases from here on are the server's replies to
                            // messages this daemon sent. They always update sync bookkeeping and
                            // notify applications. The code passed is the controller's code, or
                            // SynchronizationCodeRejectedByServer when the envelope had no inbox
                            // message id (inboxMessageId is -1).
                            var selbetoCreatedResult = SelbetosController.CreatedFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<CreateSelbeto_SYNRES_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, selbetoCreatedResult.Item1, "selbetoCreated", id,
                                                                     (inboxMessageId == -1) ? SynchronizationCodeRejectedByServer : selbetoCreatedResult.Item2);
                            break;
                        case "selbeto:updated":
                            var selbetoUpdatedResult = SelbetosController.UpdatedFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<UpdateSelbeto_SYNRES_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, selbetoUpdatedResult.Item1,"selbetoUpdated", id,
                                                                     (inboxMessageId == -1) ? SynchronizationCodeRejectedByServer : selbetoUpdatedResult.Item2);
                            break;
                        case "layoutData:updated":
                            var layoutDataUpdatedResult = SelbetosController.UpdatedLayoutDataFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<UpdateLayoutData_SYNRES_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, layoutDataUpdatedResult.Item1, "layoutDataUpdated", id,
                                                                     (inboxMessageId == -1) ? SynchronizationCodeRejectedByServer : layoutDataUpdatedResult.Item2);
                            break;
                        case "entity:published":
                            var entityPublishedResult = SelbetosController.PublishedFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<PublishEntity_SYNRES_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, entityPublishedResult.Item1,"entityPublished", id, (inboxMessageId == -1)
                                                                          ? SynchronizationCodeRejectedByServer
                                                                          : entityPublishedResult.Item2);
                            break;
                        case "entityPublishingStrategy:updated":
                            var entityPublishingStrategyUpdatedResult = SelbetosController.UpdatedPublishingStrategyFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<UpdateEntityPublishingStrategy_SYNRES_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, entityPublishingStrategyUpdatedResult.Item1, "entityPublishingStrategyUpdated", id,
                                                                     (inboxMessageId == -1) ? SynchronizationCodeRejectedByServer : entityPublishingStrategyUpdatedResult.Item2);
                            break;
                        case "entity:shared":
                            var entitySharedResult = SelbetosController.SharedFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<ShareEntity_SYNRES_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, entitySharedResult.Item1, "entityShared", id,
                                                                     (inboxMessageId == -1) ? SynchronizationCodeRejectedByServer : entitySharedResult.Item2);
                            break;
                        case "entityShareRights:updated":
                            var entityShareRightsUpdatedResult = SelbetosController.UpdatedShareRightsFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<UpdateShareRights_SYNRES_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, entityShareRightsUpdatedResult.Item1, "entityShareRightsUpdated", id,
                                                                     (inboxMessageId == -1) ? SynchronizationCodeRejectedByServer : entityShareRightsUpdatedResult.Item2);
                            break;
                        case "entity:linked":
                            var entityLinkedResult = SelbetosController.LinkedFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<LinkEntity_SYNRES_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, entityLinkedResult.Item1, "entityLinked", id,
                                                                     (inboxMessageId == -1) ? SynchronizationCodeRejectedByServer : entityLinkedResult.Item2);
                            break;
                        case "entity:deleted":
                            var entityDeletedResult = SelbetosController.DeletedFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<DeleteEntity_SYNRES_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, entityDeletedResult.Item1, "entityDeleted", id,
                                                                     (inboxMessageId == -1) ? SynchronizationCodeRejectedByServer : entityDeletedResult.Item2);
                            break;
                        case "resource:classified":
                            var resourceClassifiedResult = ResourcesController.ClassifiedFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<Classify_SYNRES_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, resourceClassifiedResult.Item1, "classified", id,
                                                                     (inboxMessageId == -1) ? SynchronizationCodeRejectedByServer : resourceClassifiedResult.Item2);
                            break;
                        case "resource:updated":
                            var resourceUpdatedResult = ResourcesController.UpdatedFromServer(_localSetupController.GetActiveUserUrn(), JsonConvert.DeserializeObject<UpdateResource_SYNRES_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                            SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, resourceUpdatedResult.Item1, "resourceUpdated", id,
                                                                     (inboxMessageId == -1) ? SynchronizationCodeRejectedByServer : resourceUpdatedResult.Item2);
                            break;
                        case "theme:created":
                            var themeCreatedResult = ThemesController.CreatedFromServer(JsonConvert.DeserializeObject<CreateTheme_SYNRES_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), _localSetupController.GetActiveUserUrn());
                            SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, themeCreatedResult.Item1, "themeCreated", id,
                                                                     (inboxMessageId == -1) ? SynchronizationCodeRejectedByServer : themeCreatedResult.Item2);
                            break;
                        case "theme:updated":
                            var themeUpdatedResult = ThemesController.UpdatedFromServer(JsonConvert.DeserializeObject<UpdateTheme_SYNRES_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), _localSetupController.GetActiveUserUrn());
                            SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, themeUpdatedResult.Item1, "themeUpdated", id,
                                                                     (inboxMessageId == -1) ? SynchronizationCodeRejectedByServer : themeUpdatedResult.Item2);
                            break;
                        case "theme:deleted":
                            var themeDeletedResult = ThemesController.DeletedFromServer(JsonConvert.DeserializeObject<DeleteTheme_SYNRES_SD>(messageBodyString, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), _localSetupController.GetActiveUserUrn());
                            SynchroAndSendToApplications(isInboxMessage, sendboxMessageId, inboxMessageId, themeDeletedResult.Item1, "themeDeleted", id,
                                                                     (inboxMessageId == -1) ? SynchronizationCodeRejectedByServer : themeDeletedResult.Item2);
                            break;
                    }
                }
                catch (InconsistentMessageException ime)
                {
                    _logger.Log(LoggerMessageTypes.Error, null, null, null, ime);
                }
                catch (JsonSerializationException jsone)
                {
                    _logger.Log(LoggerMessageTypes.Error, jsone.Message + "\n" + messageBodyString, null, null, jsone);
                    // Rethrown so that HandleServerMessage's caller sees unreadable bodies. When
                    // this runs inside a queued or inbox task, the exception ends up in that task,
                    // and the task's continuation still runs.
                    throw new MessageUnreadableException(jsone);
                }
                catch (PersistenceException pex)
                {
                    _logger.Log(LoggerMessageTypes.Error, pex.Message, null, null, pex);
                }
                catch (Exception ex)
                {
                    _logger.Log(LoggerMessageTypes.Error, ex.Message + "\n" + messageBodyString, null, null, ex);
                }
            }
        }


        // PROCESS MESSAGE

        public void SendMessageToServer(string messageType, object messageBody, Guid? id = null, int sendboxMessageId = -1)
        {
            if (_offlineMode && messageType != "authentication:get") return;
            var messageDictionary = new Dictionary<string, object> { { KeyType, messageType }, { KeyBody, messageBody ?? "" } };
            if (id.HasValue && id != Guid.Empty) messageDictionary.Add(KeyID, id);
            if (sendboxMessageId != -1) messageDictionary.Add(KeySendboxMessageId, sendboxMessageId);
            if (messageType != "authentication:get") messageDictionary.Add(KeyToken, _accessToken);
            String messageBodyString = JsonConvert.SerializeObject(messageDictionary);
            _serverManager.SendMessage(messageType, messageBodyString);
            // Logged after sending, in stripped form, with the current time as its timestamp.
            _logger.Log(LoggerMessageTypes.Sent, Local.LocalHub.StripMessage(Local.LocalHub.ReplaceMessageProperties(messageType, messageBodyString)), id, Local.LocalHub.GetCurrentDateTime());
        }
        /// <summary>
        /// Sends credentials, the language, the OS identifier and the version string as
        /// "authentication:get". Because that type is exempt from offline mode and needs no token,
        /// it always goes out. Applications then get a login-in-progress status.
        /// </summary>
        public void Login(string email, string password, LangEnum lang)
        {
            Dictionary<string, object> login = new Dictionary<string, object>
            {
                {"email", email},
                {"password", password},
                {"parameters",new Dictionary<string,object>{{"lang",lang.ToString()}}},
                { KeyOsId, FileManagement.OsIdentifier },
                { KeyRelease, "v"+CurrentVersionAndRelease.VERSION+"r"+CurrentVersionAndRelease.RELEASE}
            };
            SendMessageToServer("authentication:get", login);
            LocalHub.SendMessageToApplications("login",StatusFactory.LoginInProgress.ToMessage());
        }
        /// <summary>
        /// Same payload as the other overload, built from a stored user. The language is read from
        /// its Parameters under "lang".
        /// </summary>
        public void Login(LocalUserStruct activeUser)
        {
            Dictionary<string, object> login = new Dictionary<string, object>
            {
                {"email", activeUser.Email},
                {"password", activeUser.Password},
                {"parameters",new Dictionary<string,object>{{"lang",activeUser.Parameters["lang"].ToString()}}},
                { KeyOsId, FileManagement.OsIdentifier },
                { KeyRelease, "v"+CurrentVersionAndRelease.VERSION+"r"+CurrentVersionAndRelease.RELEASE}
            };
            SendMessageToServer("authentication:get", login);
            LocalHub.SendMessageToApplications("login",StatusFactory.LoginInProgress.ToMessage());
        }
        /// <summary>
        /// A one-shot 100 ms timer calls Login(activeUser) on a thread-pool thread, so the caller
        /// returns at once. The timer stops itself before logging in and is disposed afterwards.
        /// </summary>
        private void LoginWithDelay(LocalUserStruct activeUser)
        {
            var loginTimer = new Timer(100);
            loginTimer.Elapsed += delegate { loginTimer.Stop(); Login(activeUser); loginTimer.Dispose(); };
            loginTimer.Start();
        }

        /// <summary>
        /// Sets the session flag first, then stores the choice in the active user's sync state, so
        /// it survives restarts and is read back on connect and on authentication.
        /// </summary>
        public void SetOfflineMode(bool offlineRequested)
        {
            _offlineMode = offlineRequested;
            _userSynchroDataPersister.SynchroStatePersister.SetOffline(
                offlineRequested,
                _userSynchroDataPersister.PersistenceBackend.MakeQueryExecutor(_localSetupController.GetActiveUser().Urn));
        }
        /// <summary>
        /// Reads the stored flag of the active user, not the in-memory _offlineMode field.
        /// </summary>
        public bool GetOfflineMode()
        {
            return
                _userSynchroDataPersister.SynchroStatePersister.Get(
                    _userSynchroDataPersister.PersistenceBackend.MakeQueryExecutor(_localSetupController.GetActiveUser().Urn)).OfflineMode;
        }

        /// <summary>
        /// Finishes a successfully handled message. With no sendbox id, the message did not answer
        /// one of ours, so only the last inbox message id is stored. Otherwise the matching sendbox
        /// entry is removed: inbox replay also stores the last id, while live handling also sends
        /// the next sendbox message and reports the remaining sendbox count. Errors are logged, not
        /// thrown.
        /// </summary>
        private void SynchroAndSendToApplications(bool isInboxMessage, long sendboxMessageId, long inboxMessageId, object messageBody, string messageType, Guid? id = null, int synchronizationCode = 0)
        {
            try
            {
                Dictionary<string, dynamic> applicationMessageBonusParams = new Dictionary<string, dynamic>();
                if (sendboxMessageId == -1)
                {
                    // Called even when inboxMessageId is -1.
                    UserSynchroDataController.SetLastMessageId(inboxMessageId, _localSetupController.GetActiveUserUrn());
                    if (isInboxMessage) applicationMessageBonusParams.Add(KeyInboxCount, _inboxCount);
                }
                else
                {
                    if (isInboxMessage)
                    {
                        UserSynchroDataController.DeleteMessageInSendboxAndSetLastMessageId(sendboxMessageId, inboxMessageId, _localSetupController.GetActiveUserUrn()); applicationMessageBonusParams.Add(KeyInboxCount, _inboxCount);
                    }
                    else
                    {
                        // For example, a live "theme:created" reply with sendboxMessageId 12
                        // deletes entry 12 and sends the next pending entry. Applications then
                        // receive themeCreated with synchronizationCount set to the sendbox size
                        // that remains.
                        UserSynchroDataController.DeleteInSendboxAndProcessNextMessage(id, sendboxMessageId, inboxMessageId, _localSetupController.GetActiveUserUrn(), SendMessageToServer,
                                                                                       LocalHub.SendMessageToApplications, EntitiesController.GetGlobalUrn, ThemesController.GetGlobalUrn, ResourcesController.GetGlobalUrn, ResourcesController.GetLocalUrn);
                        applicationMessageBonusParams.Add(KeySynchronizationCount, UserSynchroDataController.GetSendboxCount(_localSetupController.GetActiveUserUrn()));
                    }
                    
                }
                // A null result from the controller still updates the bookkeeping above, but
                // nothing is sent to applications.
                if (messageBody != null) LocalHub.SendMessageToApplications(messageType, messageBody, id, null, applicationMessageBonusParams);
            }
            catch (Exception exception)
            {
                _logger.Log(LoggerMessageTypes.Error, exception.Message, null, null, exception);
            }
        }
        /// <summary>
        /// Replays the inbox in order on the inbox task's thread, with isInboxMessage true. The
        /// progress index is the total minus the remaining count. For 3 messages, the first gets
        /// index 1 with _inboxCount 2, and the last gets index 3 with _inboxCount 0.
        /// </summary>
        private void ProcessInbox(SD_Inbox messageBody, DateTime? receptionDate = null)
        {
            _inboxCount = messageBody.inbox.Count;
            foreach (var inboxMessage in messageBody.inbox)
            {
                _inboxCount--;
                // Each inbox entry carries its own full envelope, which is read with the same
                // reader as live messages.
                var messageProperties = MessageDeserializer.ReadServerMessage((inboxMessage.message as object).ToString());
                long sendboxMessageId = messageProperties.Item1;
                long inboxMessageId = messageProperties.Item2;
                int synchronizationCode = messageProperties.Item3;
                string messageBodyString = messageProperties.Item4;
                Guid id = messageProperties.Item5;
                _logger.Log(LoggerMessageTypes.Inbox, Local.LocalHub.StripMessage(Local.LocalHub.ReplaceMessageProperties(inboxMessage.messageType, (inboxMessage.message as object).ToString())), id, receptionDate);
                LocalHub.SendMessageToApplications("inboxProcessing", new Dictionary<string, dynamic>
                                                                                            {
                                                                                                {KeyProcessingInboxMessage,messageBody.inbox.Count-_inboxCount},
                                                                                                {KeyInboxMessagesCount,messageBody.inbox.Count},
                                                                                                {"activeUser",_localSetupController.GetActiveUser().Email}
                                                                                            }, id);
                ProcessMessage(inboxMessage.messageType, messageBodyString, id, receptionDate, sendboxMessageId, inboxMessageId, synchronizationCode, true);
            }
        }
        /// <summary>
        /// Timer tick. The first two attempts are logged at Debug, the third logs the retry
        /// interval once at Info, and later attempts are not logged. The counter is incremented
        /// after Connect returns.
        /// </summary>
        private void AttemptToConnect(object source, ElapsedEventArgs e)
        {
            if (_remoteConnectionCount < 2) _logger.Log(LoggerMessageTypes.Debug, "Attempt to connect to Selbeto Server: " + _daemonParameters.ServerHostname + ":" + _daemonParameters.ServerPort + "...");
            else if (_remoteConnectionCount == 2) _logger.Log(LoggerMessageTypes.Info, "Will try to reconnect every: " + _daemonParameters.RemoteServerConnectionInterval + "ms");
            _serverManager.Connect();
            _remoteConnectionCount++;
        }
        /// <summary>
        /// Connection-lost callback. A counter of 0 means no attempt has failed since start or
        /// since the last successful connection; only then is periodic web probing started and an
        /// immediate probe reported. The retry timer is re-enabled if it was off.
        /// </summary>
        private void OnServerUnreachable(string message)
        {
            if (_remoteConnectionCount == 0)
            {
                _webAvailability.start();
                CheckAndNotifyWebAvailability();
            }
            if (!_remoteConnectionTimer.Enabled)
                _remoteConnectionTimer.Enabled = true;
            if (_remoteConnectionCount < 2) _logger.Log(LoggerMessageTypes.Debug, "Server unreachable: "+message);
        }
        /// <summary>
        /// Stops everything the unreachable path started: it reports one last web probe, stops
        /// probing, stops the retry timer and resets the attempt counter. If a user is active and
        /// their stored state is online, it logs in again after a 100 ms delay.
        /// </summary>
        private void OnServerConnected()
        {
            _logger.Log(LoggerMessageTypes.Info, "Connected to Selbeto Server: " + _daemonParameters.ServerHostname + ":" + _daemonParameters.ServerPort);
            CheckAndNotifyWebAvailability();
            _webAvailability.stop();
            _remoteConnectionTimer.Enabled = false;
            _remoteConnectionCount = 0;
            LocalUserStruct activeUser = _localSetupController.GetActiveUser();
            if (activeUser.Urn != Guid.Empty)
            {
                _logger.Log(LoggerMessageTypes.Info, "Active user : " + activeUser.Email + " [" + activeUser.Urn + "]");
                SynchroState synchroState = _userSynchroDataPersister.SynchroStatePersister.Get(_userSynchroDataPersister.PersistenceBackend.MakeQueryExecutor(activeUser.Urn));
                bool offlineMode = synchroState.OfflineMode;
                _logger.Log(LoggerMessageTypes.Info, "Daemon is configured for " + (offlineMode ? "OfflineMode" : "Online") + " state");
                if (!offlineMode && _serverManager.IsOn && _serverManager.OnServerOn != null)
                    LoginWithDelay(activeUser);
            }
        }


        // SERVER INITIALIZATION

        private void InitServerManager()
        {
            _serverManager.OnMessage("authentication", HandleServerMessage);
            _serverManager.OnMessage("authentication:failed", HandleServerMessage);

            _serverManager.OnMessage("selbeto:create", HandleServerMessage);
            _serverManager.OnMessage("selbeto:created", HandleServerMessage);
            _serverManager.OnMessage("selbeto:update", HandleServerMessage);
            _serverManager.OnMessage("selbeto:updated", HandleServerMessage);
            _serverManager.OnMessage("layoutData:update", HandleServerMessage);
            _serverManager.OnMessage("layoutData:updated", HandleServerMessage);
            _serverManager.OnMessage("entity:share", HandleServerMessage);
            _serverManager.OnMessage("entity:shared", HandleServerMessage);
            _serverManager.OnMessage("entityShareRights:update", HandleServerMessage);
            _serverManager.OnMessage("entityShareRights:updated", HandleServerMessage);
            _serverManager.OnMessage("entity:publish", HandleServerMessage);
            _serverManager.OnMessage("entity:published", HandleServerMessage);
            _serverManager.OnMessage("entityPublishingStrategy:update", HandleServerMessage);
            _serverManager.OnMessage("entityPublishingStrategy:updated", HandleServerMessage);
            _serverManager.OnMessage("entity:link", HandleServerMessage);
            _serverManager.OnMessage("entity:linked", HandleServerMessage);
            _serverManager.OnMessage("entity:delete", HandleServerMessage);
            _serverManager.OnMessage("entity:deleted", HandleServerMessage);

            _serverManager.OnMessage("resource:classify", HandleServerMessage);
            _serverManager.OnMessage("resource:classified", HandleServerMessage);
            _serverManager.OnMessage("resource:updated", HandleServerMessage);
            _serverManager.OnMessage("resource:update", HandleServerMessage);

            _serverManager.OnMessage("theme:created", HandleServerMessage);
            _serverManager.OnMessage("theme:create", HandleServerMessage);
            _serverManager.OnMessage("theme:updated", HandleServerMessage);
            _serverManager.OnMessage("theme:update", HandleServerMessage);
            _serverManager.OnMessage("theme:deleted", HandleServerMessage);
            _serverManager.OnMessage("theme:delete", HandleServerMessage);

            _serverManager.OnMessage("fullServerSnapshot", HandleServerMessage);
            _serverManager.OnMessage(KeyInbox, HandleServerMessage);

            _serverManager.OnServerOn = OnServerConnected;
            _serverManager.OnServerOff = OnServerUnreachable;
        }

        /// <summary>
        /// Web reachability helper. It is started on the first failure to reach the server and
        /// stopped on connect, and its Changed event feeds OnWebAvailabilityChange.
        /// </summary>
        readonly WebAvailability _webAvailability;
        /// <summary>
        /// Guards ServerMessageQueue during enqueue and dequeue, and the check of
        /// CurrentHandleServerMessageTask.
        /// </summary>
        readonly object _serverMessageQueueLock = new object();
        /// <summary>
        /// Stores the pushed reachability and republishes the full service status.
        /// </summary>
        private void OnWebAvailabilityChange(bool reachable)
        {
            _isWebAvailable = reachable;
            NotifyServiceStatus();
        }
        /// <summary>
        /// Probes synchronously through WebAreYouHere, then publishes the result.
        /// </summary>
        public void CheckAndNotifyWebAvailability()
        {
            _isWebAvailable = _webAvailability.WebAreYouHere();
            NotifyServiceStatus();
        }
        /// <summary>
        /// Broadcasts the three service flags to applications. "authentified" is true whenever an
        /// active user URN is set, even one restored locally without a server reply.
        /// </summary>
        private void NotifyServiceStatus()
        {
            LocalHub.SendMessageToApplications("service", new Dictionary<string,object>{
                        { KeyWebStatus, _isWebAvailable },
                        { KeyStatus, IsConnected() },
                        { KeyAuthentified, _localSetupController.GetActiveUserUrn() != Guid.Empty }
                    });
        }
    }
}
