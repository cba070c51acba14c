/*
 * Keeps a per-user outgoing queue, the sendbox, and sends its oldest message to the server one at
 * a time. CreateInSendboxAndProcessNextMessage stores a message. ProcessNextSendboxMessage loads
 * it, deserializes it, swaps local URNs for global ones through caller-supplied lookups and passes
 * it to sendMessageToServer. The id of the message in flight and its send time are shared state:
 * DeleteInSendboxAndProcessNextMessage accepts only that id, and ProcessNextSendboxMessageIfOld
 * resends once the configured interval has passed. A send count per id turns a message into an
 * error for the application after repeated attempts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Common.Logger;
using Common.Serialization;
using DaemonComponents.Controllers.Interfaces;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using DaemonComponents.Persistence.Persisters.Interfaces.Synchro;
using Selbeto.Communication.Api;
using Selbeto.Communication.Api.Interfaces;
using Selbeto.Communication.Api.MessageBodies;

namespace DaemonComponents.Controllers
{
  public class UserSynchroDataController : BaseController, IUserSynchroDataController
  {
    private readonly IDaemonParameters _daemonParameters;
    private readonly ILogger _logger;
    private readonly NamesManager _namesManager;
    private readonly IUserSynchroDataPersister _userSynchroDataPersister;
    /// <summary>
    /// Id of the message that was sent and not yet deleted. -1 means nothing is in flight, so the
    /// next call can send at once.
    /// </summary>
    private int _lastSendboxMessageIdInProcessing;
    /// <summary>
    /// Time of the last send; starting at DateTime.MinValue makes the first interval check pass.
    /// </summary>
    private DateTime _lastTimeSendboxProcessWasCalled;

    public UserSynchroDataController(IDaemonParameters daemonParameters, IUserDataPersister userDataPersister, IUserSynchroDataPersister userSynchroDataPersister, NamesManager namesManager, ILogger logger)
      : base(userDataPersister.PersistenceBackend, daemonParameters, userDataPersister, logger)
    {
      _userSynchroDataPersister = userSynchroDataPersister;
      _namesManager = namesManager;
      _daemonParameters = daemonParameters;
      _lastSendboxMessageIdInProcessing = -1;
      _lastTimeSendboxProcessWasCalled = DateTime.MinValue;
      _logger = logger;
      SendboxMessageIdSentToServerCount = new Dictionary<int, uint>();
    }

    /// <summary>
    /// Maps a local URN to its global URN through the glu table. An empty URN returns empty without
    /// a query, and empty also means not found.
    /// </summary>
    private Guid GetGluGlobalUrn(Guid localUrn, Guid activeUserUrn)
    {
      return localUrn == Guid.Empty ? Guid.Empty : UserDataPersister.GluPersister.GetGlobalUrn(localUrn, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
    }

    /// <summary>
    /// True when the candidate is already a global URN, shown by the glu table mapping it back to a
    /// non-empty local URN.
    /// </summary>
    private bool IsGlobalUrn(Guid candidateUrn, Guid activeUserUrn)
    {
      return candidateUrn != Guid.Empty && UserDataPersister.GluPersister.GetLocalUrn(candidateUrn, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn)) != Guid.Empty;
    }

    /// <summary>
    /// Checks the entities table first and falls back to the glu table, so a URN known to either
    /// one counts as existing.
    /// </summary>
    private bool CheckLocalUrnExistence(Guid localUrn, Guid activeUserUrn)
    {
      if (UserDataPersister.EntitiesPersister.Get(localUrn, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn)).LocalUrn != Guid.Empty) return true;
      Guid urn = UserDataPersister.GluPersister.CheckLocalUrn(localUrn, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
      return urn != Guid.Empty;
    }

    /// <summary>
    /// Counts the messages still queued for the given user.
    /// </summary>
    public int GetSendboxCount(Guid activeUserUrn)
    {
      return _userSynchroDataPersister.SendboxPersister.GetCount(_userSynchroDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
    }

    // Externally pushes a message with a context function  to SendMessages to server
    public void CreateInSendboxAndProcessNextMessage(string messageType, object messageBody, Guid? messageId, bool entitiesMissingGlobalUrns, bool themesMissingGlobalUrns, bool resourcesMissingGlobalUrns, Guid activeUserUrn, Action<string, object, Guid?, int> sendMessageToServer, Action<string, object, Guid?, string, Dictionary<string, object>> sendMessageToApplication, Func<Guid, Guid, Guid> getEntityGlobalUrn, Func<Guid, Guid, Guid> getThemeGlobalUrn, Func<Guid, Guid, Guid> getResourceGlobalUrn, Func<Guid, Guid, Guid> getResourceLocalUrn)
    {
      // The message is stored before any send is tried, so it survives a failed send. A storage
      // error is rethrown as PersistenceException naming the message type, and nothing is
      // processed.
      try
      {
        _userSynchroDataPersister.SendboxPersister.CreateMessage(messageId, messageBody, messageType, entitiesMissingGlobalUrns, themesMissingGlobalUrns, resourcesMissingGlobalUrns, _userSynchroDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
      }
      catch (System.Exception)
      {
        throw new Communication.Exceptions.PersistenceException("Create SendboxMessage " + messageType);
      }

      // Sends right away only if the gate in ProcessNextSendboxMessageIfOld allows it; otherwise
      // the new message waits behind the one in flight.
      ProcessNextSendboxMessageIfOld(messageId, activeUserUrn, sendMessageToServer, sendMessageToApplication, getEntityGlobalUrn, getThemeGlobalUrn, getResourceGlobalUrn, getResourceLocalUrn);
    }

    public void ProcessNextSendboxMessageIfOld(Guid? messageId, Guid activeUserUrn, Action<string, object, Guid?, int> sendMessageToServer, Action<string, object, Guid?, string, Dictionary<string, object>> sendMessageToApplication, Func<Guid, Guid, Guid> getEntityGlobalUrn, Func<Guid, Guid, Guid> getThemeGlobalUrn, Func<Guid, Guid, Guid> getResourceGlobalUrn, Func<Guid, Guid, Guid> getResourceLocalUrn)
    {
      // Runs when nothing is in flight, or when the last send is older than
      // SendboxMessageProcessAndResponseInterval. With a 30 s interval and a send 20 s ago, the
      // call does nothing; at 31 s it reloads the oldest message, usually the same one, and sends
      // it again.
      if (DateTime.Now - _lastTimeSendboxProcessWasCalled > _daemonParameters.SendboxMessageProcessAndResponseInterval|| _lastSendboxMessageIdInProcessing == -1)
      {
        ProcessNextSendboxMessage(messageId, activeUserUrn, sendMessageToServer, sendMessageToApplication, getEntityGlobalUrn, getThemeGlobalUrn, getResourceGlobalUrn, getResourceLocalUrn);
      }
    }

    /// <summary>
    /// Optional gate checked before each send. Null means sending is always allowed; a false result
    /// leaves all state unchanged, including the in-flight id.
    /// </summary>
    public Func<bool> MaySendToServer { get; set; }

    // Load SendboxMessage by oldest and try to send it to server
    private void ProcessNextSendboxMessage(Guid? messageId, Guid activeUserUrn, Action<string, object, Guid?, int> sendMessageToServer, Action<string, object, Guid?, string, Dictionary<string, object>> sendMessageToApplication, Func<Guid, Guid, Guid> getEntityGlobalUrn, Func<Guid, Guid, Guid> getThemeGlobalUrn, Func<Guid, Guid, Guid> getResourceGlobalUrn, Func<Guid, Guid, Guid> getResourceLocalUrn)
    {
      if (MaySendToServer != null && !MaySendToServer()) return; 

      IEntitiesMissingGlobalUrns message = null;
      // The next message is read fresh from storage, so a message that was not acknowledged is
      // picked again until it is deleted.
      Persistence.Persisters.Interfaces.Synchro.SendboxMessage sendboxMessage = _userSynchroDataPersister.SendboxPersister.GetNextMessage(_userSynchroDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
      // An id of 0 means the sendbox is empty, so the in-flight marker is cleared and the next
      // stored message can be sent at once.
      if (sendboxMessage.SendboxMessageId == 0)
      {
        _lastSendboxMessageIdInProcessing = -1;
        return;
      }
      // The id and time are recorded before deserializing. If any step below throws, the message
      // still counts as in flight and is retried only after the interval.
      _lastSendboxMessageIdInProcessing = sendboxMessage.SendboxMessageId;
      _lastTimeSendboxProcessWasCalled = DateTime.Now;

      // A null body skips deserializing and URN fixing, and null is what is sent to the server.
      if (sendboxMessage.MessageBody != null)
      {
        MemoryStream stream = new MemoryStream((byte[])sendboxMessage.MessageBody);
        BinaryFormatter bformatter = new BinaryFormatter();
        // The stored type string picks the body class. An as cast gives null when the bytes hold
        // another type, and an unknown type throws.
        switch (sendboxMessage.MessageType)
        {
          case "selbeto:create":
            message = bformatter.Deserialize(stream) as CreateSelbeto_SYNREQ_DS;
            break;
          case "selbeto:update":
            message = bformatter.Deserialize(stream) as UpdateSelbeto_SYNREQ_DS;
            break;
          case "layoutData:update":
            message = bformatter.Deserialize(stream) as UpdateLayoutData_SYNREQ_DS;
            break;
          case "entity:publish":
            message = bformatter.Deserialize(stream) as Publish_SYNREQ_DS;
            break;
          case "entityPublishingStrategy:update":
            message = bformatter.Deserialize(stream) as UpdatePublishingStrategy_SYNREQ_DS;
            break;
          case "entity:share":
            message = bformatter.Deserialize(stream) as Share_SYNREQ_DS;
            break;
          case "entityShareRights:update":
            message = bformatter.Deserialize(stream) as UpdateShareRights_SYNREQ_DS;
            break;
          case "entity:link":
            message = bformatter.Deserialize(stream) as Link_SYNREQ_DS;
            break;
          case "entity:delete":
            message = bformatter.Deserialize(stream) as DeleteEntity_SYNREQ_DS;
            break;
          case "resource:classify":
            message = bformatter.Deserialize(stream) as Classify_SYNREQ_DS;
            break;
          case "resource:update":
            message = bformatter.Deserialize(stream) as UpdateResource_SYNREQ_DS;
            break;
          case "theme:create":
            message = bformatter.Deserialize(stream) as CreateTheme_SYNREQ_DS;
            break;
          case "theme:update":
            message = bformatter.Deserialize(stream) as UpdateTheme_SYNREQ_DS;
            break;
          case "theme:delete":
            message = bformatter.Deserialize(stream) as DeleteTheme_SYNREQ_DS;
            break;

          default:
            throw new UnknownMessageTypeInSendboxMessage("Unknown " + sendboxMessage.MessageType + " sendboxMessage with missing urn, unable to fix it");
        }

        // Flags stored with the message say which kinds of URN still need fixing. Each block below
        // runs only for its flag, in the order entities, themes, resources.
        if (sendboxMessage.EntitiesMissingGlobalUrns)
        {
          // Maps each local URN to Guid.Empty until it is resolved; ToDictionary throws if the
          // list repeats a URN. The loop goes over a copy of the keys so that values can be
          // written back inside it.
          Dictionary<Guid, Guid> cacheEntityUrns = message.GetEntitiesMissingGlobalUrns().ToDictionary(x => x, x => Guid.Empty);
          foreach (Guid localUrn in cacheEntityUrns.Keys.ToList())
          {
            // An empty local URN cannot be resolved, so it stops the whole message. This throw is
            // outside the try and keeps its own type.
            if (localUrn == Guid.Empty) throw new LocalUrnEmptyInSendboxMessageException("Entity LocalUrn is empty in " + sendboxMessage.MessageType + " sendboxMessage, can't fix entity missing urn");
            try
            {
              // Lookups run in order: the caller's lookup, then the glu table, then the URN itself
              // if it is already global.
              Guid globalUrn = getEntityGlobalUrn(localUrn, activeUserUrn);
              if (globalUrn != Guid.Empty)
                cacheEntityUrns[localUrn] = globalUrn;
              else
              {
                globalUrn = GetGluGlobalUrn(localUrn, activeUserUrn);
                if (globalUrn != Guid.Empty) cacheEntityUrns[localUrn] = globalUrn;
                else
                  if (IsGlobalUrn(localUrn, activeUserUrn)) cacheEntityUrns[localUrn] = localUrn;
                else
                {
                  // this should never happen as glu always exist.
                  // if postCreate daemon has gone wrong (content post from semionath)
                  // a glu may be missing, so we try to detect it by checking the existence 
                  // of the local urn
                  if (CheckLocalUrnExistence(localUrn, activeUserUrn)) throw new Exception("Local Urn for Entity: " + localUrn + " still exists, but no GlobalUrn could be found");

                  // The many time the case occurs, the local entity has been deleted by another user
                  Logger.Log(LoggerMessageTypes.Warning, "Neither GlobalUrn, nor Local Entity (" + localUrn + ") could be found in Db, they may have been deleted by another user. As a result, sendboxMessage: " + sendboxMessage.SendboxMessageId + " will be deleted.");
                  // When neither a global URN nor the local entity exists, the message is deleted
                  // and nothing is sent. The in-flight id still names the deleted message, so the
                  // next one goes out only once ProcessNextSendboxMessageIfOld finds the interval
                  // has passed.
                  DeleteMessageInSendbox(sendboxMessage.SendboxMessageId, activeUserUrn);
                  return;
                }
              }
            }
            catch (System.Exception)
            {
              // Any failure inside the try, including the "still exists" exception above, reaches
              // the caller as GlobalUrnNotFoundInDbException.
              throw new GlobalUrnNotFoundInDbException("Entity GlobalUrn not found in localDatabase for localUrn: " + localUrn + " in message type " + sendboxMessage.MessageType);
            }
          }
          // Writes the resolved map into the message. A false return stops with
          // FixMissingGlobalUrnException, and the message stays queued.
          if (!message.FixEntitiesMissingGlobalUrns(cacheEntityUrns)) throw new FixMissingGlobalUrnException("FixEntitiesMissingGlobalUrns for " + sendboxMessage.MessageType + " has failed");
        }

        if (sendboxMessage.ThemesMissingGlobalUrns)
        {
          // Themes resolve the same way as entities, with their URNs read through
          // IThemesMissingGlobalUrns on the same message object.
          Dictionary<Guid, Guid> cacheThemeUrns = (message as IThemesMissingGlobalUrns).GetThemesMissingGlobalUrns().ToDictionary(x => x, x => Guid.Empty);
          foreach (Guid localUrn in cacheThemeUrns.Keys.ToList())
          {
            if (localUrn == Guid.Empty) throw new LocalUrnEmptyInSendboxMessageException("Theme LocalUrn is empty in " + sendboxMessage.MessageType + " sendboxMessage, can't fix theme missing urn");
            try
            {
              Guid globalUrn = getThemeGlobalUrn(localUrn, activeUserUrn);
              if (globalUrn != Guid.Empty)
                cacheThemeUrns[localUrn] = globalUrn;
              else
              {
                globalUrn = GetGluGlobalUrn(localUrn, activeUserUrn);
                if (globalUrn != Guid.Empty) cacheThemeUrns[localUrn] = globalUrn;
                else
                  if (IsGlobalUrn(localUrn, activeUserUrn)) cacheThemeUrns[localUrn] = localUrn;
                else
                {
                  // this should never happen as glu always exist.
                  // if postCreate daemon has gone wrong (content post from semionath)
                  // a glu may be missing, so we try to detect it by checking the existence 
                  // of the local urn
                  if (CheckLocalUrnExistence(localUrn, activeUserUrn)) throw new Exception("Local Urn for Theme: " + localUrn + " still exists, but no GlobalUrn could be found");
                  Logger.Log(LoggerMessageTypes.Warning, "Neither GlobalUrn, nor Local Theme (" + localUrn + ") could be found in Db, they may have been deleted by another user. As a result, sendboxMessage: " + sendboxMessage.SendboxMessageId + " will be deleted.");
                  // As with entities, a theme that cannot be found anywhere drops the whole
                  // message, not just that URN.
                  DeleteMessageInSendbox(sendboxMessage.SendboxMessageId, activeUserUrn);
                  return;
                }
              }
            }
            catch (System.Exception)
            {
              throw new GlobalUrnNotFoundInDbException("Theme GlobalUrn not found in localDatabase for localUrn: " + localUrn + " in message type " + sendboxMessage.MessageType);
            }
          }
          if (!(message as IThemesMissingGlobalUrns).FixThemesMissingGlobalUrns(cacheThemeUrns)) throw new FixMissingGlobalUrnException("FixThemesMissingGlobalUrns for " + sendboxMessage.MessageType + " has failed");
        }

        if (sendboxMessage.ResourcesMissingGlobalUrns)
        {
          // Resources resolve differently: there is no glu lookup and no deletion path, so any
          // unresolved resource makes the message fail.
          Dictionary<Guid, Guid> cacheResourceUrns = (message as IResourceMissingGlobalUrns).GetResourcesMissingGlobalUrns().ToDictionary(x => x, x => Guid.Empty);
          foreach (Guid urn in cacheResourceUrns.Keys.ToList())
          {
            if (urn == Guid.Empty) throw new LocalUrnEmptyInSendboxMessageException("Resource LocalUrn is empty in " + sendboxMessage.MessageType + " sendboxMessage, can't fix resource missing urn");
            try
            {
              Guid globalUrn = getResourceGlobalUrn(urn, activeUserUrn);
              if (globalUrn != Guid.Empty)
                cacheResourceUrns[urn] = globalUrn;
              else
              {
                // If the caller's local lookup knows the URN, it is mapped to itself. A URN
                // unknown to both lookups throws, and the catch wraps it again with a shorter
                // message.
                Guid localUrn = getResourceLocalUrn(urn, activeUserUrn);
                if (localUrn != Guid.Empty)
                  cacheResourceUrns[urn] = urn;
                else
                  throw new GlobalUrnNotFoundInDbException("Resource GlobalUrn and LocalUrn not found in localDatabase for urn: " + urn);
              }
            }
            catch (System.Exception)
            {
              throw new GlobalUrnNotFoundInDbException("Resource GlobalUrn not found in localDatabase for localUrn: " + urn);
            }
          }
          if (!(message as IResourceMissingGlobalUrns).FixResourcesMissingGlobalUrns(cacheResourceUrns)) throw new FixMissingGlobalUrnException("FixResourcesMissingGlobalUrns for " + sendboxMessage.MessageType + " has failed");
        }
      }

      // The first send stores 0 and each resend adds 1, so attempts one to four have counts 0, 1,
      // 2 and 3.
      if (SendboxMessageIdSentToServerCount.ContainsKey(sendboxMessage.SendboxMessageId))
        SendboxMessageIdSentToServerCount[sendboxMessage.SendboxMessageId]++;
      else
        SendboxMessageIdSentToServerCount.Add(sendboxMessage.SendboxMessageId, 0);
      // From the fourth attempt on, the application gets a sendbox error for the message URN
      // instead of a server send. The message stays in the sendbox and stays in flight.
      if (SendboxMessageIdSentToServerCount[sendboxMessage.SendboxMessageId] >= 3)
        sendMessageToApplication("error", StatusFactory.SendboxError.ToMessage(), sendboxMessage.MessageUrn, null, null);
      else
      {
        _logger.Log(LoggerMessageTypes.Info,
          "Type: " + sendboxMessage.MessageType + " sendboxMessageId: " + sendboxMessage.SendboxMessageId +
          " sendCount: " + SendboxMessageIdSentToServerCount[sendboxMessage.SendboxMessageId]);

        // The sendbox id travels with the message; DeleteInSendboxAndProcessNextMessage later acts
        // only on an id equal to the one recorded above.
        sendMessageToServer(sendboxMessage.MessageType, message, sendboxMessage.MessageUrn, sendboxMessage.SendboxMessageId);
      }
    }

    // Delete SendboxMessage and process the next one
    public void DeleteInSendboxAndProcessNextMessage(Guid? messageId, long sendboxMessageId, long inboxMessageId, Guid activeUserUrn, Action<string, object, Guid?, int> sendMessageToServer, Action<string, object, Guid?, string, Dictionary<string, object>> sendMessageToApplication, Func<Guid, Guid, Guid> getEntityGlobalUrn, Func<Guid, Guid, Guid> getThemeGlobalUrn, Func<Guid, Guid, Guid> getResourceGlobalUrn, Func<Guid, Guid, Guid> getResourceLocalUrn)
    {
      // Ids other than the one in flight are ignored, so a late or repeated acknowledgement cannot
      // delete a message or move the queue on.
      if (sendboxMessageId != _lastSendboxMessageIdInProcessing) return;
      // The delete and the inbox id update happen in one persister call. Only on success is the
      // next message sent; otherwise the timed retry sends this one again.
      if (DeleteMessageInSendboxAndSetLastMessageId(sendboxMessageId, inboxMessageId, activeUserUrn))
      {
        ProcessNextSendboxMessage(messageId, activeUserUrn, sendMessageToServer, sendMessageToApplication, getEntityGlobalUrn, getThemeGlobalUrn, getResourceGlobalUrn, getResourceLocalUrn);
      }
    }

    /// <summary>
    /// Deletes one message without touching the last inbox id; it is used when a message is dropped
    /// because a URN cannot be resolved.
    /// </summary>
    private bool DeleteMessageInSendbox(long sendboxMessageId, Guid activeUserUrn)
    {
      return _userSynchroDataPersister.DeleteSendboxMessage(sendboxMessageId, activeUserUrn);
    }

    /// <summary>
    /// Number of send attempts per sendbox id, held in memory rather than in the sendbox store.
    /// </summary>
    public Dictionary<int, uint> SendboxMessageIdSentToServerCount;

    public bool DeleteMessageInSendboxAndSetLastMessageId(long sendboxMessageId, long inboxMessageId, Guid activeUserUrn)
    {
      return _userSynchroDataPersister.DeleteSendboxMessageAndSetLastMessageId(sendboxMessageId, inboxMessageId, activeUserUrn);
    }

    /// <summary>
    /// Records the last inbox id without touching the sendbox.
    /// </summary>
    public bool SetLastMessageId(long inboxMessageId, Guid activeUserUrn)
    {
      return _userSynchroDataPersister.SetLastMessageId(inboxMessageId, activeUserUrn);
    }

    /// <summary>
    /// Deletes every stored message and always returns true, while a storage error propagates. The
    /// in-flight id and the send counts are left as they are.
    /// </summary>
    public bool ClearSendbox(Guid activeUserUrn)
    {
      _userSynchroDataPersister.SendboxPersister.DeleteAll(_userSynchroDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
      return true;
    }
    
  }


}
