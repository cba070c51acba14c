/*
 * Contract for the hub facing local applications: it takes raw incoming strings with the endpoint
 * they came from and sends typed messages back out. It holds a settable RemoteHub while IRemoteHub
 * holds a settable LocalHub, so the two hubs are wired to each other after both exist.
 */
using Common.Network.Interfaces;
using DaemonComponents.Communication.Remote.Interfaces;
using DaemonComponents.LocalState.Persisters.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DaemonComponents.Communication.Local.Interfaces
{
    public interface ILocalHub
    {
        IRemoteHub RemoteHub { get; set; }
        /// <summary>
        /// The init-data task and its three state flags are separate settable members, so setting
        /// one leaves the others unchanged.
        /// </summary>
        Task InitDataTask { get; set; }
        bool InitDataTaskCompleted { get; set; }
        bool InitDataTaskInProgress { get; set; }
        bool InitDataTaskRequested { get; set; }

        void SetInitDataTask();
        void HandleIncomingMessage(string msg, ILocalCommunicationEndpoint lastEndpoint);
        void SendMessageToApplications(string messageType, object messageBody,
                                       Guid? id = null, string emitter = null,
                                       Dictionary<string, object> otherRootProperties = null);

        Dictionary<string, object> LocalUserToMessageDictionary(LocalUserStruct localUserStruct, bool isFromLocalDb);
        ILocalCommunicationEndpointsRegistry GetLocalCommunicationChannelsRegistry();

        void ResetTasksAfterLogin();
        void Start();
    }
}
