/*
 * Keeps the per-user sendbox and the last inbox message id. Its processing methods receive the
 * send functions and urn resolvers on every call rather than holding them. MaySendToServer is
 * set-only, so a caller installs a bool check that cannot be read back through this interface.
 */
using System;
using System.Collections.Generic;
// ReSharper disable InconsistentNaming

namespace DaemonComponents.Controllers.Interfaces
{
    public interface IUserSynchroDataController
    {
        int GetSendboxCount(Guid activeUserUrn);
        Func<bool> MaySendToServer { set; }

        /// <summary>
        /// The four Func&lt;Guid, Guid, Guid&gt; parameters match GetGlobalUrn(localUrn,
        /// activeUserUrn) and GetLocalUrn(globalUrn, activeUserUrn), so those controller methods
        /// can be passed as method groups.
        /// </summary>
        void CreateInSendboxAndProcessNextMessage(string messageType, object messageBody,
                                                  Guid? messageId, bool entitiesMissingGlobalUrns,
                                                  bool themesMissingGlobalUrns, bool resourcesMissingGlobalUrns,
                                                  Guid activeUserUrn, Action<string, object, Guid?, int> sendMessageToServer,
                                                  Action<string, object, Guid?, string, Dictionary<string, object>> sendMessageToApplication,
                                                  Func<Guid, Guid, Guid> getEntityGlobalUrn,
                                                  Func<Guid, Guid, Guid> getThemeGlobalUrn,
                                                  Func<Guid, Guid, Guid> getResourceGlobalUrn,
                                                  Func<Guid, Guid, Guid> getResourceLocalUrn);

        /// <summary>
        /// sendMessageToServer matches IRemoteHub.SendMessageToServer and sendMessageToApplication
        /// matches ILocalHub.SendMessageToApplications parameter for parameter, so both hub methods
        /// can be passed directly.
        /// </summary>
        void ProcessNextSendboxMessageIfOld(Guid? messageId, Guid activeUserUrn,
                                            Action<string, object, Guid?, int> sendMessageToServer,
                                            Action<string, object, Guid?, string, Dictionary<string, object>> sendMessageToApplication,
                                            Func<Guid, Guid, Guid> getEntityGlobalUrn,
                                            Func<Guid, Guid, Guid> getThemeGlobalUrn,
                                            Func<Guid, Guid, Guid> getResourceGlobalUrn,
                                            Func<Guid, Guid, Guid> getResourceLocalUrn);

        /// <summary>
        /// Both ids are longs here, as in ProcessMessage, though the sendMessageToServer callback
        /// carries an int sendbox id.
        /// </summary>
        void DeleteInSendboxAndProcessNextMessage(Guid? messageId, long sendboxMessageId,
                                                  long inboxMessageId, Guid activeUserUrn,
                                                  Action<string, object, Guid?, int> sendMessageToServer,
                                                  Action<string, object, Guid?, string, Dictionary<string, object>> sendMessageToApplication,
                                                  Func<Guid, Guid, Guid> getEntityGlobalUrn,
                                                  Func<Guid, Guid, Guid> getThemeGlobalUrn,
                                                  Func<Guid, Guid, Guid> getResourceGlobalUrn,
                                                  Func<Guid, Guid, Guid> getResourceLocalUrn);

        bool DeleteMessageInSendboxAndSetLastMessageId(long sendboxMessageId, long inboxMessageId,
                                                       Guid activeUserUrn);
        /// <summary>
        /// These three report their outcome as a bool instead of taking callbacks.
        /// </summary>
        bool SetLastMessageId(long inboxMessageId, Guid activeUserUrn);
        bool ClearSendbox(Guid activeUserUrn);
    }
}
