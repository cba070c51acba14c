/*
 * Contract for the hub facing the server: it holds one controller per data area, logs in, sends
 * messages to the server and handles server messages. It handles them either directly through
 * ProcessMessage or as tasks in ServerMessageQueue, which sits beside
 * TryProcessNextQueuedServerMessage. It also tracks inbox, full-snapshot and current-message
 * tasks, plus offline mode and web availability.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common.Network.Interfaces;
using DaemonComponents.Communication.Local.Interfaces;
using DaemonComponents.Controllers.Interfaces;
using DaemonComponents.LocalState.Persisters.Interfaces;
using Selbeto.Data.Enums;
// ReSharper disable InconsistentNaming

namespace DaemonComponents.Communication.Remote.Interfaces
{
    // ReSharper disable once InconsistentNaming
    public interface IRemoteHub
    {
        ILocalHub LocalHub { get; set; }

        // ReSharper disable once InconsistentNaming
        IThemesController ThemesController { get; set; }
        IRightsController RightsController { get; set; }
        IEntitiesController EntitiesController { get; set; }
        ISelbetosController SelbetosController { get; set; }
        IContainersController ContainersController { get; set; }
        IStructuresController StructureController { get; set; }
        IResourcesController ResourcesController { get; set; }
        IUsersController UsersController { get; set; }
        IFullServerSnapshotController FullServerSnapshotController { get; set; }
        IUserSynchroDataController UserSynchroDataController { get; set; }

        // Synchronization stuff
        Queue<Task> ServerMessageQueue { get; }
        /// <summary>
        /// Each task property has its own settable Completed flag, and nothing here ties a flag to
        /// its task's state, so replacing a task leaves its flag as it was unless that flag is set
        /// too.
        /// </summary>
        Task InboxTask { get; set; }
        bool InboxTaskCompleted { get; set; }
        Task FullServerSnapshotTask { get; set; }
        bool FullServerSnapshotTaskCompleted { get; set; }
        Task CurrentHandleServerMessageTask { get; set; }
        bool CurrentHandleServerMessageTaskCompleted { get; set; }
        bool ResetTasksPerformed { get; set; }

        void ResetTasksAfterLogin();
        void TryProcessNextQueuedServerMessage();

        void SetOfflineMode(bool offlineRequested);
        bool GetOfflineMode();

        void HandleServerMessage(string messageType, string messageData);
        /// <summary>
        /// The message ids and the synchronization code default to -1 when omitted, and
        /// isInboxMessage defaults to false, so callers pass only the values they have.
        /// </summary>
        void ProcessMessage(string messageType, string messageBodyString,
                            Guid? id = null, DateTime? receptionDate = null,
                            long sendboxMessageId = -1, long inboxMessageId = -1,
                            int synchronizationCode = -1, bool isInboxMessage = false);
        /// <summary>
        /// Its four parameters match the Action&lt;string, object, Guid?, int&gt; callback that
        /// IUserSynchroDataController takes, so this method can be passed as that callback; the
        /// sendbox id is an int here but a long in ProcessMessage.
        /// </summary>
        void SendMessageToServer(string messageType, object messageBody,
                                 Guid? id = null, int sendboxMessageId = -1);

        /// <summary>
        /// Logs in either from typed credentials with a language or from a stored local user.
        /// </summary>
        void Login(string email, string password, LangEnum lang);
        void Login(LocalUserStruct activeUser);
        bool IsConnected();

        bool IsWebAvailable();
        void CheckAndNotifyWebAvailability();
    }
}
