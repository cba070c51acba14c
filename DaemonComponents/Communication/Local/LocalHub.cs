/*
 * Routes messages between local applications and the daemon's controllers, and sends the replies
 * back to them. The constructor hooks HandleIncomingMessage into the listener. That handler reads
 * each message into a type and a raw body, logs it with icons and passwords masked, and dispatches
 * on the type. Login, logout and active-user requests go through the local setup controller and
 * the remote hub. Data changes call a controller that returns a local response, a sync request and
 * flags; the sync request is queued in the sendbox before the response is sent.
 * SendMessageToApplications wraps every outgoing body in a JSON envelope for the endpoints
 * registry. Init data is built by a task whose start depends on the remote hub's snapshot, inbox
 * and server-message tasks; RemoteHub and Logger must be assigned before messages arrive, because
 * most branches use them without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Common.Network;
using Common.Network.Interfaces;
using Common.Persistence.Interfaces;
using DaemonComponents.Communication.Remote.Interfaces;
using DaemonComponents.Controllers;
using DaemonComponents.Controllers.Interfaces;
using DaemonComponents.LocalState.Persisters.Interfaces;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using DaemonComponents.Persistence.Persisters.Interfaces.Synchro;
using DaemonComponents.Communication.Local.Interfaces;
using Common.Files;
using Common.Logger;
using Selbeto.Communication.Api;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Api.FullMessage;
using Selbeto.Communication.Api.MessageBodies;
using Selbeto.Communication.Serialization;
using Selbeto.Data.Enums;
using Newtonsoft.Json;
using DaemonComponents.Communication.Exceptions;

namespace DaemonComponents.Communication.Local
{
    public class LocalHub : ILocalHub, ILoggerConsumer
    {
        /// <summary>
        /// Root key of the outgoing envelope that holds the body; KeyType, KeyID and
        /// KeySendboxCount are its sibling root keys in SendMessageToApplications.
        /// </summary>
        public const string KeyBody = "body";
        public const string KeyType = "type";
        public const string KeyID = "id";
        /// <summary>
        /// Root key for the number of sendbox entries of the active user, added to every outgoing
        /// message while a user with a non-empty urn is active.
        /// </summary>
        public const string KeySendboxCount = "sendboxCount";
        /// <summary>
        /// Key names in this group are public constants; within this class only KeyBody, KeyType,
        /// KeyID, KeySendboxCount and KeyFromLocalDb are used.
        /// </summary>
        public const string KeyEmitter = "emitter";
        public const string KeySelbetoDefaultIconPath = "selbeto_default_icon_path";
        public const string KeyApplicationData = "application_data";
        public const string KeyBroadCastContext = "broadcast_context";
        public const string KeyStructures = "structures";
        /// <summary>
        /// Key under which LocalUserToMessageDictionary places the user's parameter collection.
        /// </summary>
        private const string ParametersKey = "parameters";

        public const string ColourKey = "colour";

        /// <summary>
        /// Flag key in the user dictionary sent to applications; every call in this class sets it
        /// to true.
        /// </summary>
        public const string KeyFromLocalDb = "fromLocalDb";

        public const int CodeCannotLinkSharedEntity = 4;

        private readonly IDaemonParameters _daemonParameters;
        private readonly FileManagement _fileManagement;
        private readonly IUserSynchroDataPersister _userSynchroDataPersister;
        private readonly IUserDataPersister _userDataPersister;
        private readonly IRightsController _rightsController;
        private readonly IThemesController _themesController;
        private readonly IContainersController _containersController;
        private readonly IEntitiesController _entitiesController;
        /// <summary>
        /// Not readonly, unlike most collaborators; the constructor assigns it and nothing else
        /// here reads it.
        /// </summary>
        private IFullServerSnapshotController _fullServerSnapshotController;
        /// <summary>
        /// Assigned only through the RemoteHub setter, which also links the remote hub back to this
        /// instance.
        /// </summary>
        private IRemoteHub _remoteHub;
        private readonly ISelbetosController _selbetosController;
        private readonly IStructuresController _structureController;
        private readonly IResourcesController _resourcesController;
        private readonly IUsersController _usersController;
        private readonly IUserSynchroDataController _userSynchroDataController;
        private readonly ILocalSetupController _localSetupController;
        /// <summary>
        /// The constructor gives this listener its incoming-message handler, and Start makes it
        /// listen on the configured port.
        /// </summary>
        private readonly ILocalCommunicationListener _localCommunicationListener;
        /// <summary>
        /// Delivers serialized messages to application endpoints, keyed by message type and
        /// optional emitter.
        /// </summary>
        private readonly ILocalCommunicationEndpointsRegistry _usersLocalCommunicationEndpointsRegistry;

        /// <summary>
        /// Not set by the constructor; it is dereferenced without null checks everywhere, so it
        /// must be assigned before Start or any send.
        /// </summary>
        private ILogger _logger;
        
        public ILogger Logger
        {
            get { return _logger; }
            set { _logger = value; }
        }

        /// <summary>
        /// Timestamps log entries in UTC, so entries from this hub compare without time-zone
        /// conversion.
        /// </summary>
        public static DateTime GetCurrentDateTime()
        {
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Masks icon payloads in log text. The pattern matches "icon":" followed by the shortest
        /// run of characters up to the next double quote. For example {"icon":"iVBOR...","n":1}
        /// becomes {"icon":"base64","n":1}. It only matches when there is no whitespace around the
        /// colon.
        /// </summary>
        public static string ReplaceIconBase64InMessageBody(string messageBodyString)
        {
            // A new Regex is built on each call; the pattern is a constant, so the result depends
            // only on the input string.
            var regex = new Regex("\"icon\":\".*?\\\"");
            return regex.Replace(messageBodyString, "\"icon\":\"base64\"");
        }

        /// <summary>
        /// Masks password values in the same way as icons: {"password":"secret","email":"a"}
        /// becomes {"password":"...","email":"a"}. The same compact no-whitespace form is required.
        /// </summary>
        public static string ReplacePasswordInMessageBody(string messageBodyString)
        {
            var regex = new Regex("\"password\":\".*?\\\"");
            return regex.Replace(messageBodyString, "\"password\":\"...\"");
        }

        /// <summary>
        /// Chooses which mask to apply from the message type and returns the masked copy for
        /// logging; the message actually sent or handled is unaffected. The two type lists are
        /// disjoint, so at most one of the two replacements runs. Any other type is returned
        /// unchanged.
        /// </summary>
        public static string ReplaceMessageProperties(string messageType, string messageBody)
        {
            // Types whose bodies can carry a base64 icon for a selbeto, theme or published/shared
            // entity.
            if (messageType == MessageTypes.SelbetoCreate
                || messageType == MessageTypes.SelbetoCreated
                || messageType == MessageTypes.SelbetoCreateSyncRequest
                || messageType == MessageTypes.SelbetoUpdate
                || messageType == MessageTypes.SelbetoUpdated
                || messageType == MessageTypes.SelbetoUpdateSyncRequest
                || messageType == MessageTypes.ThemeCreate
                || messageType == MessageTypes.ThemeCreated
                || messageType == MessageTypes.ThemeCreateSyncRequest
                || messageType == MessageTypes.ThemeUpdate
                || messageType == MessageTypes.ThemeUpdated
                || messageType == MessageTypes.ThemeUpdateSyncRequest
                || messageType == MessageTypes.EntityPublish
                || messageType == MessageTypes.EntityShare)
                messageBody = ReplaceIconBase64InMessageBody(messageBody);
            // Types whose bodies can carry a password, covering both incoming login requests and
            // active-user answers.
            if (messageType == MessageTypes.Authentication
                || messageType == MessageTypes.AuthenticationGet
                || messageType == MessageTypes.ActiveUser
                || messageType == MessageTypes.RequestSetActiveUser)
                messageBody = ReplacePasswordInMessageBody(messageBody);
            return messageBody;
        }

        /// <summary>
        /// Keeps log entries short unless FullLog is on. Null, empty and short strings come back
        /// unchanged; a 1500-character body becomes its first 1000 characters plus "...", 1003 in
        /// all.
        /// </summary>
        public static string StripMessage(string messageBody)
        {
            if (!string.IsNullOrEmpty(messageBody) && messageBody.Length > 1000)
                return messageBody.Substring(0, 1000) + "...";
            return messageBody;
        }

        /// <summary>
        /// When true, logged messages are only masked; when false, the default set in the
        /// constructor, they are also cut to 1000 characters.
        /// </summary>
        public bool FullLog { get; set; }

        /// <summary>
        /// Stores the collaborators and registers HandleIncomingMessage with the listener. No
        /// listening starts here; Start does that, so the handler is already in place when messages
        /// can first arrive.
        /// </summary>
        public LocalHub(FileManagement fileManagement,
                        ILocalSetupController localSetupController,
                        IUserDataPersister userDataPersister,
                        IUserSynchroDataPersister userSynchroDataPersister,
                        IDaemonParameters daemonParameters,
                        ILocalCommunicationListener localCommunicationListener,
                        ILocalCommunicationEndpointsRegistry usersLocalCommunicationEndpointsRegistry,
                        IRightsController rightsController,
                        IThemesController themesController,
                        IContainersController containersController,
                        IEntitiesController entitiesController,
                        ISelbetosController selbetosController,
                        IStructuresController structureController,
                        IResourcesController resourcesController,
                        IUsersController usersController,
                        IUserSynchroDataController userSynchroDataController,
                        IFullServerSnapshotController fullServerSnapshotController)
        {
        FullLog = false;

            _fileManagement = fileManagement;
            _daemonParameters = daemonParameters;
            _localCommunicationListener = localCommunicationListener;
            // Wired before the remaining fields are assigned; this is harmless only as long as the
            // listener cannot deliver a message before Listen is called.
            localCommunicationListener.IncomingMessageHandler = HandleIncomingMessage;
             _usersLocalCommunicationEndpointsRegistry = usersLocalCommunicationEndpointsRegistry;
            _userDataPersister = userDataPersister;
            _userSynchroDataPersister = userSynchroDataPersister;
            _localSetupController = localSetupController;
            _rightsController = rightsController;
            _themesController = themesController;
            _containersController = containersController;
            _entitiesController = entitiesController;
            _selbetosController = selbetosController;
            _structureController = structureController;
            _resourcesController = resourcesController;
            _usersController = usersController;
            _userSynchroDataController = userSynchroDataController;
            _fullServerSnapshotController = fullServerSnapshotController;
        }

        /// <summary>
        /// Back-linking in the setter lets the remote hub call into this instance, for example to
        /// forward server results to applications; assigning null would throw in the setter.
        /// </summary>
        public IRemoteHub RemoteHub
        {
            get { return _remoteHub; }
            set
            {
                _remoteHub = value;
                _remoteHub.LocalHub = this;
            }
        }

        /// <summary>
        /// Entry point for every raw message from an application endpoint. All exceptions are
        /// caught at the end, so a bad message never stops the listener's processing. The
        /// requestGuid ties the read log entry, the sent log entry and the reply's id field
        /// together.
        /// </summary>
        public void HandleIncomingMessage(string msg, ILocalCommunicationEndpoint lastEndpoint)
        {
            Guid requestGuid = Guid.NewGuid();
            DateTime requestDate = GetCurrentDateTime();
            // Declared outside the try so the catch blocks can address the error reply; if the
            // failure happens before it is set, it is still null there.
            String emitter = null;
            try
            {
                // Item1 is the message type and Item2 the raw body string; each case deserializes
                // the body into its own request type.
                var tuple = MessageDeserializer.ReadApplicationMessage(msg);
                var messageType = tuple.Item1;
                var body = tuple.Item2;
                if (lastEndpoint == null)
                    _logger.Log(LoggerMessageTypes.Error, "lastEndPoint is null ? What the fuck !");
                // The emitter id is passed along with direct replies so the registry can route
                // them by emitter; the cast expects the endpoint to be a WebSocketAdapter.
                emitter = (lastEndpoint as WebSocketAdapter).GetEmitterId();
                // Logged before dispatch, so a message that later fails still appears in the log,
                // with masking applied in both modes.
                if (FullLog)
                    _logger.Log(LoggerMessageTypes.ApplicationMessageRead, ReplaceMessageProperties(messageType, msg), requestGuid, requestDate);
                else
                    _logger.Log(LoggerMessageTypes.ApplicationMessageRead, StripMessage(ReplaceMessageProperties(messageType, msg)), requestGuid, requestDate);
                // Types with no case below are only logged and otherwise ignored.
                switch (messageType)
                {
                    // The active user is cleared locally before the server is told, with a null
                    // body, so later local requests no longer see the old user.
                    case MessageTypes.Logout:
                        _localSetupController.UnsetActiveUser();
                        RemoteHub.SendMessageToServer(MessageTypes.Logout, null);
                        break;

                    // Answers an application asking who is logged in. If a user is active, it also
                    // makes sure the post-login resets have run and that the remote hub follows
                    // the user's stored offline mode.
                    case MessageTypes.RequestActiveUser:
                        try
                        {
                            // Refreshes and announces whether the web is reachable before the
                            // answer is built.
                            RemoteHub.CheckAndNotifyWebAvailability();
                            var localUser = _localSetupController.GetActiveUser();
                            // An empty urn means no active user; the reply is then an ActiveUser
                            // message with a null body.
                            if (localUser.Urn != Guid.Empty)
                            {
                                _logger.Log(LoggerMessageTypes.Info, "Reset after RAU");
                                // Resets run when the hub is disconnected, or when it is connected
                                // but has not performed them yet; a connected hub that already
                                // reset is left alone, so running tasks are not cleared twice.
                                if (RemoteHub != null)
                                {
                                    if (!RemoteHub.IsConnected())
                                    {
                                        RemoteHub.ResetTasksAfterLogin();
                                        ResetTasksAfterLogin();
                                    }
                                    else if (!RemoteHub.ResetTasksPerformed)
                                    {
                                        RemoteHub.ResetTasksAfterLogin();
                                        ResetTasksAfterLogin();

                                    }
                                }

                                // Offline mode is stored per user in the synchro state; it is read
                                // here with a query executor scoped to the user's urn.
                                SynchroState state = _userSynchroDataPersister.SynchroStatePersister.Get(_userSynchroDataPersister.PersistenceBackend.MakeQueryExecutor(localUser.Urn));
                                _remoteHub.SetOfflineMode(state.OfflineMode);
                            }

                            // The reply goes to the requesting emitter with the same id as the
                            // request; the dictionary omits the password.
                            SendMessageToApplications(MessageTypes.ActiveUser, localUser.Urn != Guid.Empty ? LocalUserToMessageDictionary(localUser, true) : null, requestGuid, emitter);
                        }
                        catch (Exception e)
                        {
                            // Failures here are logged only, and the application receives no
                            // ActiveUser reply.
                            _logger.Log(LoggerMessageTypes.Exception, null, null, null, e);
                        }

                        break;

                    // Login request. It validates the credentials, tries a local login through the
                    // setup controller, and then either logs in remotely, forwards the raw
                    // credentials to the server, or answers from local data only. The path depends
                    // on the connection state and on whether a local urn was found.
                    case MessageTypes.RequestSetActiveUser:
                        try
                        {
                            RemoteHub.CheckAndNotifyWebAvailability();

                            // A deserialization failure, or parameters that are not a
                            // Dictionary<string, object>, ends in the outer catch at the end of
                            // this case.
                            var dataReceived = JsonConvert.DeserializeObject<AD_RequestSetActiveUserDeserialization>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization());
                            LocalUserStruct newActiveUser = LocalUserStruct.MakeFromMessageBody((Dictionary<string, object>)dataReceived.parameters, dataReceived.email, dataReceived.password);
                            // Checks run in this order: missing struct, empty email, empty
                            // password. The first failure sends its Login status to every endpoint
                            // (no emitter) and leaves the method; return, not break, skips the
                            // rest of the handler.
                            if (newActiveUser == null)
                            {
                                SendMessageToApplications(MessageTypes.Login, StatusFactory.LoginEmpty.ToMessage(), null);
                                return;    
                            }
                            if (string.IsNullOrEmpty(newActiveUser.Email))
                            {
                                SendMessageToApplications(MessageTypes.Login, StatusFactory.LoginEmptyEmail.ToMessage(), null);
                                return;
                            }
                            if (string.IsNullOrEmpty(newActiveUser.Password))
                            {
                                SendMessageToApplications(MessageTypes.Login, StatusFactory.LoginEmptyPassword.ToMessage(), null);
                                return;
                            }

                            try
                            {
                                // Holds the MakeLocalUser value if SetActiveUser throws; the
                                // finally block branches on its Urn either way.
                                LocalUserStruct newUserStruct = LocalUserStruct.MakeLocalUser();
                                
                                try
                                {
                                    try
                                    {
                                        // SetActiveUser can fail because the email is unknown
                                        // locally or because the password does not match; each
                                        // case is handled below before the finally block runs.
                                        newUserStruct = _localSetupController.SetActiveUser(newActiveUser);
                                    }
                                    catch (UserUrnNotFoundException)
                                    {
                                        // The service WAS unreachable all along.
                                        if (!RemoteHub.IsConnected())
                                        {
                                            // With no server connection the application is told
                                            // why login failed: the service alone is unreachable
                                            // while the web is up, or neither is reachable.
                                            if (RemoteHub.IsWebAvailable())
                                                SendMessageToApplications(MessageTypes.Login, StatusFactory.LoginServiceUnreachable.ToMessage(), null);
                                            else
                                                SendMessageToApplications(MessageTypes.Login, StatusFactory.LoginWhenNeitherServiceNorWeb.ToMessage(), null);
                                        }
                                        else
                                        {
                                            // When connected, only a warning is logged; the
                                            // finally block forwards the credentials to the
                                            // server, and the server's answer reaches the
                                            // applications later.
                                            Logger.Log(LoggerMessageTypes.Warning, StatusFactory.LoginLocalFailed.ToLog());
                                        }
                                    }
                                    catch (WrongPasswordForSuppliedEmailException)
                                    {
                                        // A wrong local password is always logged; a status is
                                        // sent only when disconnected, since a connected server
                                        // may still accept the credentials.
                                        Logger.Log(LoggerMessageTypes.Warning, StatusFactory.LoginLocalFailed.ToLog());
                                        // Without the server, no later answer would tell the applications.
                                        if (!RemoteHub.IsConnected())
                                            SendMessageToApplications(MessageTypes.Login, StatusFactory.LoginLocalFailed.ToMessage(), null);
                                    }
                                }
                                finally
                                {
                                    // Runs after success, after either handled exception, and also
                                    // before any other exception from SetActiveUser reaches the
                                    // catch that follows.
                                    if (RemoteHub.IsConnected())
                                    {
                                        // Task state from the previous session is cleared on both
                                        // hubs before a new remote login starts.
                                        _logger.Log(LoggerMessageTypes.Info, "Reset after RSAU");
                                        if (RemoteHub != null)
                                            RemoteHub.ResetTasksAfterLogin();
                                        ResetTasksAfterLogin();
                                        // A non-empty urn means the user exists locally. The
                                        // remote login is made only in online mode; otherwise the
                                        // hub is switched to offline mode. In both cases the
                                        // applications get the local user at once.
                                        if (newUserStruct.Urn != Guid.Empty)
                                        {
                                            // Remote Hub initiate login process to remote server when on online mode
                                            bool hasOfflineMode = _userSynchroDataPersister.SynchroStatePersister.Get(_userSynchroDataPersister.PersistenceBackend.MakeQueryExecutor(newUserStruct.Urn)).OfflineMode;
                                            if(!hasOfflineMode)
                                                _remoteHub.Login(newUserStruct);
                                            else
                                                _remoteHub.SetOfflineMode(true);

                                            SendMessageToApplications(MessageTypes.ActiveUser, LocalUserToMessageDictionary(newUserStruct, true), requestGuid, emitter);
                                        }
                                        else
                                        {
                                            // Forwarding a login message directly to remote hub, going through DB will not work
                                            if (newActiveUser != null && RemoteHub.IsConnected())
                                            {
                                                // With no local urn the credentials go straight to
                                                // the server; a null or empty lang parameter falls
                                                // back to en_US.
                                                string lang = newActiveUser.Parameters["lang"] as string;
                                                if (string.IsNullOrEmpty(lang))
                                                    lang = LangEnum.en_US.ToString();
                                                _remoteHub.Login(newActiveUser.Email, newActiveUser.Password, LangEnumValues.ToEnum(lang));

                                            }
                                        }
                                    }
                                    else if (newUserStruct.Urn != Guid.Empty)
                                        SendMessageToApplications(MessageTypes.ActiveUser, LocalUserToMessageDictionary(newUserStruct, true), requestGuid, emitter);
                                }
                            }
                            catch (Exception e)
                            {
                                // Catches anything thrown by SetActiveUser or the finally block;
                                // it is logged, and no reply is sent.
                                _logger.Log(LoggerMessageTypes.Exception, null, null, null, e);
                            }
                        }
                        catch (Exception e)
                        {
                            // Covers deserialization, validation and web-check failures. It
                            // rethrows as JsonSerializationException, which the handler's catch
                            // then logs a second time, wrapped as MessageUnreadableException.
                            _logger.Log(LoggerMessageTypes.Exception, null, null, null,e);
                            throw new JsonSerializationException();
                        }
                        break;

                    // The init data task may not start immediately; see InitDataStartingStrategy.
                    case MessageTypes.RequestInitData:
                        SetInitDataTask();
                        break;

                    case MessageTypes.InitDataDone:
                        break; // MESSAGE OBSOLETE

                    // Pattern shared by the change requests below. The controller returns the
                    // local response (Item1), the sync request (Item2) and two flags. The sync
                    // request is queued in the active user's sendbox, together with the server and
                    // application send callbacks and the global/local urn resolvers. Then the
                    // local response goes back to the emitter.
                    case MessageTypes.CreateSelbeto:
                        Tuple<CreateSelbeto_LOCRES_DA, CreateSelbeto_SYNREQ_DS, bool, bool> createSelbetoResult =
                            _selbetosController.CreateFromApplication(JsonConvert.DeserializeObject<CreateSelbeto_LOCREQ_AD>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), _localSetupController.GetActiveUser());
                        // The sixth argument is false for every type except Classify and
                        // UpdateResource, whose controllers return a third flag for it.
                        _userSynchroDataController.CreateInSendboxAndProcessNextMessage(MessageTypes.SelbetoCreateSyncRequest, createSelbetoResult.Item2, requestGuid, createSelbetoResult.Item3, createSelbetoResult.Item4, false, _localSetupController.GetActiveUser().Urn, RemoteHub.SendMessageToServer, SendMessageToApplications, _entitiesController.GetGlobalUrn, _themesController.GetGlobalUrn, _resourcesController.GetGlobalUrn, _resourcesController.GetLocalUrn);
                        // Sent after queuing, and the reply envelope reads the sendbox count at
                        // send time.
                        SendMessageToApplications(MessageTypes.SelbetoCreated, createSelbetoResult.Item1, requestGuid, emitter);
                        break;

                    case MessageTypes.UpdateSelbeto:
                        Tuple<UpdateSelbeto_LOCRES_DA, UpdateSelbeto_SYNREQ_DS, bool, bool> updateSelbetoResult =
                            _selbetosController.UpdateFromApplication(JsonConvert.DeserializeObject<UpdateSelbeto_LOCREQ_AD>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), _localSetupController.GetActiveUser());
                        _userSynchroDataController.CreateInSendboxAndProcessNextMessage(MessageTypes.SelbetoUpdateSyncRequest, updateSelbetoResult.Item2, requestGuid, updateSelbetoResult.Item3, updateSelbetoResult.Item4, false, _localSetupController.GetActiveUser().Urn, RemoteHub.SendMessageToServer, SendMessageToApplications, _entitiesController.GetGlobalUrn, _themesController.GetGlobalUrn, _resourcesController.GetGlobalUrn, _resourcesController.GetLocalUrn);
                        SendMessageToApplications(MessageTypes.SelbetoUpdated, updateSelbetoResult.Item1, requestGuid, emitter);
                        break;

                    // Layout changes use the same queue-then-reply order, with the active user's
                    // urn passed to the entities controller.
                    case MessageTypes.UpdateLayoutData:
                        Tuple<UpdateLayoutData_LOCRES_DA, UpdateLayoutData_SYNREQ_DS, bool, bool> updateLayoutDataResult =
                            _entitiesController.UpdateLayoutDataFromApplication(_localSetupController.GetActiveUser().Urn, JsonConvert.DeserializeObject<UpdateLayoutData_LOCREQ_AD>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                        _userSynchroDataController.CreateInSendboxAndProcessNextMessage(MessageTypes.LayoutDataUpdateSyncRequest, updateLayoutDataResult.Item2, requestGuid, updateLayoutDataResult.Item3, updateLayoutDataResult.Item4, false, _localSetupController.GetActiveUser().Urn, RemoteHub.SendMessageToServer, SendMessageToApplications, _entitiesController.GetGlobalUrn, _themesController.GetGlobalUrn, _resourcesController.GetGlobalUrn, _resourcesController.GetLocalUrn);
                        SendMessageToApplications(MessageTypes.LayoutDataUpdated, updateLayoutDataResult.Item1, requestGuid, emitter);
                        break;

                    // A null result from the controller means nothing is queued and no reply is
                    // sent; the same holds for every case with a null check below.
                    case MessageTypes.PublishEntity:
                        Tuple<PublishEntity_LOCRES_DA, Publish_SYNREQ_DS, bool, bool> publishResult =
                            _entitiesController.PublishFromApplication(_localSetupController.GetActiveUser().Urn, JsonConvert.DeserializeObject<PublishEntity_LOCREQ_AD>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                        if (publishResult != null)
                        {
                            _userSynchroDataController.CreateInSendboxAndProcessNextMessage(MessageTypes.EntityPublishSyncRequest, publishResult.Item2, requestGuid, publishResult.Item3, publishResult.Item4, false, _localSetupController.GetActiveUser().Urn, RemoteHub.SendMessageToServer, SendMessageToApplications, _entitiesController.GetGlobalUrn, _themesController.GetGlobalUrn, _resourcesController.GetGlobalUrn, _resourcesController.GetLocalUrn);
                            SendMessageToApplications(MessageTypes.EntityPublished, publishResult.Item1, requestGuid, emitter);
                        }
                        break;

                    // Publishing strategy updates follow the queue-then-reply order and skip both
                    // on a null result.
                    case MessageTypes.UpdateEntityPublishingStrategy:
                        Tuple<UpdateEntityPublishingStrategy_LOCRES_DA, UpdatePublishingStrategy_SYNREQ_DS, bool, bool> updatePublishingStrategyResult =
                            _entitiesController.UpdatePublishingStrategyFromApplication(_localSetupController.GetActiveUser().Urn, JsonConvert.DeserializeObject<UpdateEntityPublishingStrategy_LOCREQ_AD>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                        if (updatePublishingStrategyResult != null)
                        {
                            _userSynchroDataController.CreateInSendboxAndProcessNextMessage(MessageTypes.EntityPublishingStrategyUpdateSyncRequest, updatePublishingStrategyResult.Item2, requestGuid, updatePublishingStrategyResult.Item3, updatePublishingStrategyResult.Item4, false, _localSetupController.GetActiveUser().Urn, RemoteHub.SendMessageToServer, SendMessageToApplications, _entitiesController.GetGlobalUrn, _themesController.GetGlobalUrn, _resourcesController.GetGlobalUrn, _resourcesController.GetLocalUrn);
                            SendMessageToApplications(MessageTypes.EntityPublishingStrategyUpdated, updatePublishingStrategyResult.Item1, requestGuid, emitter);
                        }
                        break;

                    // Sharing uses the same queue-then-reply order as publishing.
                    case MessageTypes.ShareEntity:
                        Tuple<ShareEntity_LOCRES_DA, Share_SYNREQ_DS, bool, bool> shareResult =
                            _entitiesController.ShareFromApplication(_localSetupController.GetActiveUser().Urn, JsonConvert.DeserializeObject<ShareEntity_LOCREQ_AD>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                        _userSynchroDataController.CreateInSendboxAndProcessNextMessage(MessageTypes.EntityShareSyncRequest, shareResult.Item2, requestGuid, shareResult.Item3, shareResult.Item4, false, _localSetupController.GetActiveUser().Urn, RemoteHub.SendMessageToServer, SendMessageToApplications, _entitiesController.GetGlobalUrn, _themesController.GetGlobalUrn, _resourcesController.GetGlobalUrn, _resourcesController.GetLocalUrn);
                        SendMessageToApplications(MessageTypes.EntityShared, shareResult.Item1, requestGuid, emitter);
                        break;

                    // Share-rights updates follow the same order and skip both on a null result.
                    case MessageTypes.UpdateEntityShareRights:
                        Tuple<UpdateShareRights_LOCRES_DA, UpdateShareRights_SYNREQ_DS, bool, bool> updateShareRightsResult =
                            _entitiesController.UpdateShareRightsFromApplication(_localSetupController.GetActiveUser().Urn, JsonConvert.DeserializeObject<UpdateShareRights_LOCREQ_AD>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                        if (updateShareRightsResult != null)
                        {
                            _userSynchroDataController.CreateInSendboxAndProcessNextMessage(MessageTypes.EntityShareRightsUpdateSyncRequest, updateShareRightsResult.Item2, requestGuid, updateShareRightsResult.Item3, updateShareRightsResult.Item4, false, _localSetupController.GetActiveUser().Urn, RemoteHub.SendMessageToServer, SendMessageToApplications, _entitiesController.GetGlobalUrn, _themesController.GetGlobalUrn, _resourcesController.GetGlobalUrn, _resourcesController.GetLocalUrn);
                            SendMessageToApplications(MessageTypes.EntityShareRightsUpdated, updateShareRightsResult.Item1, requestGuid, emitter);
                        }
                        break;

                    // Linking follows the same order and skips both on a null result.
                    case MessageTypes.LinkEntity:
                        Tuple<LinkEntity_LOCRES_DA, Link_SYNREQ_DS, bool, bool> linkResult =
                            _entitiesController.LinkFromApplication(_localSetupController.GetActiveUser().Urn, JsonConvert.DeserializeObject<LinkEntity_LOCREQ_AD>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                        if (linkResult != null)
                        {
                            _userSynchroDataController.CreateInSendboxAndProcessNextMessage(MessageTypes.EntityLinkSyncRequest, linkResult.Item2, requestGuid, linkResult.Item3, linkResult.Item4, false, _localSetupController.GetActiveUser().Urn, RemoteHub.SendMessageToServer, SendMessageToApplications, _entitiesController.GetGlobalUrn, _themesController.GetGlobalUrn, _resourcesController.GetGlobalUrn, _resourcesController.GetLocalUrn);
                            SendMessageToApplications(MessageTypes.EntityLinked, linkResult.Item1, requestGuid, emitter);
                        }
                        break;

                    // Deletion uses the same queue-then-reply order; the controller receives the
                    // active user's urn and the request.
                    case MessageTypes.DeleteEntity:
                        Tuple<DeleteEntity_LOCRES_DA, DeleteEntity_SYNREQ_DS, bool, bool> deleteEntityResult =
                            _entitiesController.DeleteFromApplication(_localSetupController.GetActiveUser().Urn, JsonConvert.DeserializeObject<DeleteEntity_LOCREQ_AD>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                        _userSynchroDataController.CreateInSendboxAndProcessNextMessage(MessageTypes.EntityDeleteSyncRequest, deleteEntityResult.Item2, requestGuid, deleteEntityResult.Item3, deleteEntityResult.Item4, false, _localSetupController.GetActiveUser().Urn, RemoteHub.SendMessageToServer, SendMessageToApplications, _entitiesController.GetGlobalUrn, _themesController.GetGlobalUrn, _resourcesController.GetGlobalUrn, _resourcesController.GetLocalUrn); 
                        SendMessageToApplications(MessageTypes.EntityDeleted, deleteEntityResult.Item1, requestGuid, emitter);
                        break;

                    // Classify returns a five-item tuple; Item5 goes into the sixth argument
                    // instead of the fixed false used by most other cases.
                    case MessageTypes.Classify:
                        Tuple<Classify_LOCRES_DA, Classify_SYNREQ_DS, bool, bool, bool> classifyResult =
                            _resourcesController.ClassifyFromApplication(_localSetupController.GetActiveUser().Urn, JsonConvert.DeserializeObject<Classify_LOCREQ_AD>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                        if (classifyResult != null)
                        {
                            _userSynchroDataController.CreateInSendboxAndProcessNextMessage(MessageTypes.ResourceClassifySyncRequest, classifyResult.Item2, requestGuid, classifyResult.Item3, classifyResult.Item4, classifyResult.Item5, _localSetupController.GetActiveUser().Urn, RemoteHub.SendMessageToServer, SendMessageToApplications, _entitiesController.GetGlobalUrn, _themesController.GetGlobalUrn, _resourcesController.GetGlobalUrn, _resourcesController.GetLocalUrn);
                            SendMessageToApplications(MessageTypes.Classified, classifyResult.Item1, requestGuid, emitter);
                        }
                        break;

                    // Read-only request: nothing is queued for the server, and a reply is sent
                    // only when the controller returns a result.
                    case MessageTypes.RequestResource:
                        RequestResource_LOCRES_DA res =
                            _resourcesController.RequestResource(_localSetupController.GetActiveUser().Urn, JsonConvert.DeserializeObject<RequestResource_LOCREQ_AD>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                        if (res != null)
                            SendMessageToApplications(MessageTypes.Resource, res, requestGuid, emitter);
                        break;

                    // Read-only search; as with RequestResource, a null result sends nothing.
                    case MessageTypes.FindResources:
                        FindResources_LOCRES_DA resourcesFound =
                            _resourcesController.FindResources(_localSetupController.GetActiveUser().Urn, JsonConvert.DeserializeObject<FindResources_LOCREQ_AD>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));

                        if (resourcesFound != null)
                            SendMessageToApplications(MessageTypes.ResourcesFound, resourcesFound, requestGuid, emitter);
                        break;

                    // Like Classify, resource updates pass their third flag (Item5) into the sixth
                    // argument.
                    case MessageTypes.UpdateResource:
                        Tuple<UpdateResource_LOCRES_DA, UpdateResource_SYNREQ_DS, bool, bool, bool> updateResourceResult =
                            _resourcesController.UpdateFromApplication(_localSetupController.GetActiveUser().Urn, JsonConvert.DeserializeObject<UpdateResource_LOCREQ_AD>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()));
                        if (updateResourceResult != null)
                        {
                            _userSynchroDataController.CreateInSendboxAndProcessNextMessage(MessageTypes.ResourceUpdateSyncRequest, updateResourceResult.Item2, requestGuid, updateResourceResult.Item3, updateResourceResult.Item4, updateResourceResult.Item5, _localSetupController.GetActiveUser().Urn, RemoteHub.SendMessageToServer, SendMessageToApplications, _entitiesController.GetGlobalUrn, _themesController.GetGlobalUrn, _resourcesController.GetGlobalUrn, _resourcesController.GetLocalUrn);
                            SendMessageToApplications(MessageTypes.ResourceUpdated, updateResourceResult.Item1, requestGuid, emitter);
                        }

                        break;

                    // Theme operations pass the whole active user struct to the controller rather
                    // than just the urn, and skip queuing and replying on a null result.
                    case MessageTypes.CreateTheme:
                        Tuple<CreateTheme_LOCRES_DA, CreateTheme_SYNREQ_DS, bool, bool> createThemeResult =
                            _themesController.CreateFromApplication(JsonConvert.DeserializeObject<CreateTheme_LOCREQ_AD>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), _localSetupController.GetActiveUser());

                        if (createThemeResult != null)
                        {
                            _userSynchroDataController.CreateInSendboxAndProcessNextMessage(MessageTypes.ThemeCreateSyncRequest, createThemeResult.Item2, requestGuid, createThemeResult.Item3, createThemeResult.Item4, false, _localSetupController.GetActiveUser().Urn, RemoteHub.SendMessageToServer, SendMessageToApplications, _entitiesController.GetGlobalUrn, _themesController.GetGlobalUrn, _resourcesController.GetGlobalUrn, _resourcesController.GetLocalUrn);
                            SendMessageToApplications(MessageTypes.ThemeCreated, createThemeResult.Item1, requestGuid, emitter);
                        }
                        break;

                    // Theme updates follow the same pattern as theme creation.
                    case MessageTypes.UpdateTheme:
                        Tuple<UpdateTheme_LOCRES_DA, UpdateTheme_SYNREQ_DS, bool, bool> updateThemeResult =
                            _themesController.UpdateFromApplication(JsonConvert.DeserializeObject<UpdateTheme_LOCREQ_AD>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), _localSetupController.GetActiveUser());

                        if (updateThemeResult != null)
                        {
                            _userSynchroDataController.CreateInSendboxAndProcessNextMessage(MessageTypes.ThemeUpdateSyncRequest, updateThemeResult.Item2, requestGuid, updateThemeResult.Item3, updateThemeResult.Item4, false, _localSetupController.GetActiveUser().Urn, RemoteHub.SendMessageToServer, SendMessageToApplications, _entitiesController.GetGlobalUrn, _themesController.GetGlobalUrn, _resourcesController.GetGlobalUrn, _resourcesController.GetLocalUrn);
                            SendMessageToApplications(MessageTypes.ThemeUpdated, updateThemeResult.Item1, requestGuid, emitter);
                        }
                        break;

                    // Theme deletion follows the same pattern.
                    case MessageTypes.DeleteTheme:
                        Tuple<DeleteTheme_LOCRES_DA, DeleteTheme_SYNREQ_DS, bool, bool> deleteThemeResult =
                            _themesController.DeleteFromApplication(JsonConvert.DeserializeObject<DeleteTheme_LOCREQ_AD>(body, DeserializerSettings.GetSettingsForOptionalEnumDeserialization()), _localSetupController.GetActiveUser());
                        if (deleteThemeResult != null)
                        {
                            _userSynchroDataController.CreateInSendboxAndProcessNextMessage(MessageTypes.ThemeDeleteSyncRequest, deleteThemeResult.Item2, requestGuid, deleteThemeResult.Item3, deleteThemeResult.Item4, false, _localSetupController.GetActiveUser().Urn, RemoteHub.SendMessageToServer, SendMessageToApplications, _entitiesController.GetGlobalUrn, _themesController.GetGlobalUrn, _resourcesController.GetGlobalUrn, _resourcesController.GetLocalUrn);
                            SendMessageToApplications(MessageTypes.ThemeDeleted, deleteThemeResult.Item1, requestGuid, emitter);
                        }
                        break;
                }
            }
            catch (IconInvalidFormatException e)
            {
                // The only failure that answers the applications: an Error message with the
                // invalid-icon status, addressed to the emitter with the request id.
                _logger.Log(LoggerMessageTypes.Exception, null, null, null, e);
                SendMessageToApplications(MessageTypes.Error, StatusFactory.InvalidIconFormat.ToMessage(), requestGuid, emitter);
            }
            catch (JsonSerializationException e)
            {
                // Wrapped so log readers can tell unreadable input apart from other failures; no
                // reply is sent.
                _logger.Log(LoggerMessageTypes.Exception, null, null, null, new MessageUnreadableException(e));
            }
            catch (PersistenceException e)
            {
                // Persistence failures are logged like any other exception and produce no reply.
                _logger.Log(LoggerMessageTypes.Exception, null, null, null, e);
            }
            catch (Exception e)
            {
                _logger.Log(LoggerMessageTypes.Exception, null, null, null, e);
            }
        }

        /// <summary>
        /// Runs inside the init data task. It sends an InitData message only once the active user's
        /// synchro state says the server snapshot is done; otherwise it sends nothing, though the
        /// task still completes and its continuation runs.
        /// </summary>
        private void SendInitData()
        {
            if (_userSynchroDataPersister.SynchroStatePersister.Get(_userSynchroDataPersister.PersistenceBackend.MakeQueryExecutor(_localSetupController.GetActiveUserUrn())).ServerSnapshotDone)
            {
                var initDataMessage = new DA_InitDataSerialization();
                try
                {
                    // One query executor scoped to the active user serves every read below, so all
                    // sections come from the same user's store.
                    IQueryExecutor queryExecutor = _userDataPersister.PersistenceBackend.MakeQueryExecutor(_localSetupController.GetActiveUser().Urn);
                    initDataMessage.containers = _containersController.GetInitData(queryExecutor);
                    initDataMessage.selbetos = _selbetosController.GetInitData(queryExecutor);
                    // Read before users, because GetInitData for users takes the current user's
                    // urn.
                    initDataMessage.me = _usersController.GetMeInitData(queryExecutor);
                    initDataMessage.users = _usersController.GetInitData(initDataMessage.me.urn, queryExecutor);
                    initDataMessage.participants = _themesController.GetParticipantsInitData(queryExecutor);
                    initDataMessage.intendants = _themesController.GetIntendantsInitData(queryExecutor);
                    initDataMessage.themes = _themesController.GetInitData(queryExecutor);                 
                    initDataMessage.structures = _structureController.GetInitData(queryExecutor);
                    initDataMessage.rights = _rightsController.GetInitData(queryExecutor);
                    // Storage units are looked up by user urn rather than through the shared query
                    // executor.
                    initDataMessage.storageUnits = _resourcesController.GetStorageUnitInitData(_localSetupController.GetActiveUser().Urn);
                    initDataMessage.currentLocalStorageUnit = FileManagement.OsIdentifier;
                }
                catch (Exception ex)
                {
                    // A failure part-way through is only logged; the message is still sent below
                    // with the sections filled so far and the rest left at their defaults.
                    _logger.Log(LoggerMessageTypes.Exception, "Error in InitData", null, null, ex);
                }
                SendMessageToApplications(MessageTypes.InitData, initDataMessage, null);
            }
        }

        /// <summary>
        /// Builds the JSON envelope for a message to applications and hands it to the registry. For
        /// example, type ActiveUser with a body and a request id becomes
        /// {"type":"...","body":{...},"id":"...","sendboxCount":n}, with sendboxCount present only
        /// while a user is active. A null emitter is passed through as is.
        /// </summary>
        public void SendMessageToApplications(string messageType, object messageBody, Guid? id = null, string emitter = null, Dictionary<string, object> otherRootProperties = null)
        {
            var message = new Dictionary<string, object>
                               {
                                   {KeyType, messageType},
                                   {KeyBody, messageBody}
                               };
            // A null or empty id leaves the id key out, which is how broadcast status messages are
            // sent without correlation.
            if (id.HasValue && id != Guid.Empty)
                message.Add(KeyID, id);
            LocalUserStruct localUser = _localSetupController.GetActiveUser();
            // The count comes from the sendbox persister but uses the user data persister's
            // backend to build the query executor.
            if (localUser != null && localUser.Urn != Guid.Empty)
                message.Add(KeySendboxCount, _userSynchroDataPersister.SendboxPersister.GetCount(_userDataPersister.PersistenceBackend.MakeQueryExecutor(localUser.Urn)));
            if (otherRootProperties != null && otherRootProperties.Count > 0)
            {
                // Extra root properties are merged into the envelope; a key that repeats type,
                // body, id or sendboxCount makes ToDictionary throw.
                message = message.Concat(otherRootProperties).ToDictionary(x => x.Key, x => x.Value);
            }
            string res = JsonConvert.SerializeObject(message);
            // The registry receives the message type as well as the serialized text, so it can
            // choose endpoints by type and emitter.
            _usersLocalCommunicationEndpointsRegistry.Send(messageType, res, emitter);
            // Logged after sending, with the same masking and FullLog truncation as incoming
            // messages, and with the id used for correlation.
            Logger.Log(LoggerMessageTypes.ApplicationMessageSent, FullLog ? ReplaceMessageProperties(messageType, res) : StripMessage(ReplaceMessageProperties(messageType, res)), id, GetCurrentDateTime());
        }

        public LocalUserStruct GetActiveUser()
        {
            return _localSetupController.GetActiveUser();
        }

        /// <summary>
        /// Shape of the user sent in ActiveUser messages: urn, email, parameters and the
        /// fromLocalDb flag. The password is never included.
        /// </summary>
        public Dictionary<string, object> LocalUserToMessageDictionary(LocalUserStruct localUserStruct, bool isFromLocalDb)
        {
            var userDictionary = new Dictionary<string, object>();
            userDictionary.Add("urn", localUserStruct.Urn);
            userDictionary.Add("email", localUserStruct.Email);
            userDictionary.Add(ParametersKey, localUserStruct.Parameters);
            userDictionary.Add(KeyFromLocalDb, isFromLocalDb);

            return userDictionary;
        }

        public ILocalCommunicationEndpointsRegistry GetLocalCommunicationChannelsRegistry()
        {
            return _usersLocalCommunicationEndpointsRegistry;
        }

        /// <summary>
        /// Must run after Logger and RemoteHub are assigned, because the first incoming message
        /// uses both.
        /// </summary>
        public void Start()
        {
            _localCommunicationListener.Listen(_daemonParameters.LocalTcpSocketPort);
        }

        /// <summary>
        /// Replaced on each SetInitDataTask call and cleared by ResetTasksAfterLogin.
        /// </summary>
        public Task InitDataTask { get; set; }
        public bool InitDataTaskCompleted { get; set; }
        /// <summary>
        /// Set when the task body starts and cleared by its continuation; InitDataStartingStrategy
        /// refuses to start a new task while it is true.
        /// </summary>
        public bool InitDataTaskInProgress { get; set; }
        /// <summary>
        /// Set when a task is created and cleared by the continuation or by ResetTasksAfterLogin,
        /// so it stays true while a created task has not yet finished.
        /// </summary>
        public bool InitDataTaskRequested { get; set; }
        
        /// <summary>
        /// Creates the init data task unstarted, attaches its continuation, and then lets the
        /// starting strategy decide whether to start it. If it does not start, the task stays in
        /// the Created state and InitDataTaskRequested stays true. Each call replaces InitDataTask,
        /// dropping any earlier task that was never started.
        /// </summary>
        public void SetInitDataTask()
        {
            InitDataTaskRequested = true;
            InitDataTask = new Task(delegate
            {
                InitDataTaskInProgress = true;
                _logger.Log(LoggerMessageTypes.Info, "InitData Starting");
                SendInitData();
            });
            InitDataContinuationStrategy(InitDataTask);
            InitDataStartingStrategy(InitDataTask);
        }

        /// <summary>
        /// The continuation runs whether the task succeeded or faulted, since ContinueWith is
        /// called without options. After resetting the flags, it starts the remote hub's inbox task
        /// if that is created but not yet started; otherwise it asks the hub to process its next
        /// queued server message.
        /// </summary>
        private void InitDataContinuationStrategy(Task t)
        {
            t.ContinueWith(delegate(Task antecedent)
            {
                InitDataTaskCompleted = true;
                InitDataTaskInProgress = false;
                InitDataTaskRequested = false;
                _logger.Log(LoggerMessageTypes.Info, "InitDataContinuationStrategy");
                if (RemoteHub != null && RemoteHub.InboxTask != null && RemoteHub.InboxTask.Status == TaskStatus.Created)
                    RemoteHub.InboxTask.Start();
                else if (RemoteHub != null)
                    RemoteHub.TryProcessNextQueuedServerMessage();
            });
        }

        /// <summary>
        /// Decides whether init data may be sent now. Offline or disconnected: only when no inbox
        /// or snapshot task exists or has completed, and a user is active. Online: only when the
        /// snapshot or the inbox task has completed, no server message is being handled with work
        /// still queued, and no earlier init task is in progress.
        /// </summary>
        private void InitDataStartingStrategy(Task t)
        {
            if (RemoteHub.GetOfflineMode() || !RemoteHub.IsConnected())
            {
                if (RemoteHub.InboxTask == null && !RemoteHub.InboxTaskCompleted &&
                    RemoteHub.FullServerSnapshotTask == null && !RemoteHub.FullServerSnapshotTaskCompleted &&
                    _localSetupController.GetActiveUserUrn() != Guid.Empty)
                {
                    t.Start();
                }
            }
            else
            {
                // && binds tighter than ||, so this reads (snapshot task completed or inbox task
                // completed) and (no current handler, or handler completed with an empty queue)
                // and no task in progress. InitDataTask already refers to t here, so the last
                // clause reduces to checking InitDataTaskInProgress.
                if ((RemoteHub.FullServerSnapshotTask != null && RemoteHub.FullServerSnapshotTaskCompleted ||
                    RemoteHub.InboxTask != null && RemoteHub.InboxTaskCompleted) && (RemoteHub.CurrentHandleServerMessageTask == null ||
                    RemoteHub.CurrentHandleServerMessageTask != null && RemoteHub.CurrentHandleServerMessageTaskCompleted && RemoteHub.ServerMessageQueue.Count == 0) &&
                    (InitDataTask == null || !InitDataTaskInProgress))
                {
                    t.Start();
                }
            }
        }

        /// <summary>
        /// Called on login paths together with the remote hub's own reset. It forgets the task and
        /// clears the completed and requested flags; InitDataTaskInProgress is left as it is and is
        /// cleared by a running task's continuation.
        /// </summary>
        public void ResetTasksAfterLogin()
        {
            InitDataTask = null;
            InitDataTaskCompleted = false;
            InitDataTaskRequested = false;
        }

    }
}
