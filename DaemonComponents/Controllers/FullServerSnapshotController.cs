/*
 * Rebuilds a user's local business database from a full server snapshot. Execute deletes the
 * user's existing data, then queues inserts for each snapshot section into one transaction with
 * foreign key checks disabled. As it goes, it turns each global urn into a newly generated local
 * urn through a shared registry, so later rows can point at rows queued earlier. Once that
 * transaction succeeds, a second transaction on the synchro store records that the snapshot is
 * done and stores the last message id. The registry is an instance field, cleared at the start of
 * each run and after success, so concurrent calls on one instance would share it.
 */
using System;
using Common.Files;
using Common.Logger;
using Common.Persistence.Interfaces;
using DaemonComponents.Communication.Exceptions;
using DaemonComponents.Communication.Local;
using DaemonComponents.Controllers.Interfaces;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using DaemonComponents.Persistence.Persisters.Interfaces.Synchro;
using Selbeto.Communication.Api.MessageBodies;
using Selbeto.Data.Enums;
using System.Collections.Generic;
using Container = Selbeto.Communication.Api.MessageBodies.SD_FullServerSnapshotDeserialization.ContainerDeserialization;
using Resource = Selbeto.Communication.Api.MessageBodies.SD_FullServerSnapshotDeserialization.ResourceWithAssociations;
using SelbetoItem = Selbeto.Communication.Api.MessageBodies.SD_FullServerSnapshotDeserialization.SelbetoDeserialization;

using System.Linq;
namespace DaemonComponents.Controllers
{

    /// <summary>
    /// Writes business rows through the base controller's user data persister and backend, and
    /// snapshot state through a separate synchro persister.
    /// </summary>
    public class FullServerSnapshotController : BaseController, IFullServerSnapshotController
    {



        private readonly IUserSynchroDataPersister _userSynchroDataPersister;

        /// <summary>
        /// Maps global urn to local urn for the current run. An entry is created the first time a
        /// urn is seen, so a theme or owner referenced before its own row still gets one stable
        /// local urn. For example, a theme first met as an intendant's theme reuses that same Guid
        /// when the themes section reaches it.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _globalLocalRegistry = new Dictionary<Guid, Guid>();

        public FullServerSnapshotController(IDaemonParameters daemonParameters, IUserDataPersister userDataPersister,
           IUserSynchroDataPersister userSynchroDataPersister, ILogger logger)
            : base(userDataPersister.PersistenceBackend, daemonParameters, userDataPersister, logger)
        {
            _userSynchroDataPersister = userSynchroDataPersister;
        }

        public bool Execute(SD_FullServerSnapshotDeserialization messageBody, Guid activeUserUrn)
        {
            Action<LoggerMessageTypes, string, int> iterationLogger = delegate (LoggerMessageTypes lmt, string s, int count)
            {
                Logger.Log(lmt, "FULLSERVER`SCHNAPS`HOT :: " + s + " (" + count + ")");
            };

            // An empty user urn returns false before anything is deleted.
            if (activeUserUrn.Equals(Guid.Empty)) return false;
            // Removes entries left by an earlier run that stopped before reaching the success
            // path.
            _globalLocalRegistry.Clear();

            // The delete runs outside the transaction, so the old data is gone even if queuing
            // throws or the transaction later fails.
            UserDataPersister.DeleteData(activeUserUrn);
            ITransaction transaction = PersistenceBackend.MakeTransaction(activeUserUrn);
            // Rows are queued in section order, not dependency order, so foreign key checks must
            // be off: themes are created after the intendants, structures and rights that
            // reference them.
            transaction.DisableForeignKeyCheck();
            // One timestamp serves as the local creation time of every row in this snapshot.
            DateTime currentDateTime = LocalHub.GetCurrentDateTime();

            iterationLogger(LoggerMessageTypes.Debug, "THEMES INTENDANTS", messageBody.intendants.Count);

            foreach (Intendant i in messageBody.intendants)
            {
                Guid localUrn;
                // A theme's global urn gets a local urn on first use, and later sections that
                // refer to the same theme reuse it.
                if (!_globalLocalRegistry.ContainsKey(i.theme))
                {
                    localUrn = Guid.NewGuid();
                    _globalLocalRegistry.Add(i.theme, localUrn);
                }
                else localUrn = GetLocalFromUrnRegistry(i.theme);

                UserDataPersister.IntendantsPersister.Create(localUrn, i.user, i.createdAt, transaction);
            }

            iterationLogger(LoggerMessageTypes.Debug, "THEMES MEMBERS", messageBody.participants.Count);

            foreach (Participant p in messageBody.participants)
            {
                Guid localUrn;
                if (!_globalLocalRegistry.ContainsKey(p.theme))
                {
                    localUrn = Guid.NewGuid();
                    _globalLocalRegistry.Add(p.theme, localUrn);
                }
                else localUrn = GetLocalFromUrnRegistry(p.theme);

                UserDataPersister.ParticipantsPersister.Create(localUrn, p.user, p.createdAt, transaction);
            }

            iterationLogger(LoggerMessageTypes.Debug, "SELBETOS", messageBody.selbetos.Count);

            // Every selbeto urn is registered before any row is queued, so an origin resolves
            // whatever its position in the list. A duplicate selbeto urn, or one already
            // registered as a theme, makes Dictionary.Add throw.
            messageBody.selbetos.ForEach(s => _globalLocalRegistry.Add(s.urn, Guid.NewGuid()));
            foreach (SelbetoItem s in messageBody.selbetos)
            {
                Guid localUrn = _globalLocalRegistry[s.urn];

                // The origin's row is only queued in this transaction, so it is found in the registry.
                Guid origin = _globalLocalRegistry.ContainsKey(s.origin) ? _globalLocalRegistry[s.origin] : Guid.Empty;

                Icon icon = new Icon(DaemonParameters.IconCacheFolder)
                {
                    Base64 = s.icon
                };

                // Owner urns share the registry with entities, so the same global owner maps to
                // the same local urn throughout one run.
                if (!_globalLocalRegistry.ContainsKey(s.owner))
                {
                    Guid localOwnerUrn = Guid.NewGuid();
                    _globalLocalRegistry.Add(s.owner, localOwnerUrn);
                }
                Guid localOwnerUrnToCreateWith = GetLocalFromUrnRegistry(s.owner);

                // Local update timestamps are DateTime.MinValue, while the global ones come from
                // the server message.
                UserDataPersister.SelbetosPersister.Create(localUrn, //local urn
                    s.urn, //global urn
                    currentDateTime, // local creation
                    s.globalCreatedAt, //global creation
                    DateTime.MinValue, // local update
                    s.globalUpdatedAt, //global update
                    s.names, //names
                    localOwnerUrnToCreateWith, // owner
                    s.publishingStrategy, // publishing strategy
                    DateTime.MinValue, // publishing strategy local update
                    s.publishingStrategyGlobalUpdatedAt, // publishing strategy global update
                    s.visualProperties, // visual properties
                    icon.Sha1, // icon sha 1
                    icon.Base64, // icon base 64
                    s.confidential, //confidential
                    origin, //origin
                    EntityTypeEnum.Selbeto, // entity type
                    transaction,
                    s.firstNameLang,
                    s.creatorLangAtCreation);
            }

            iterationLogger(LoggerMessageTypes.Debug, "CONTAINERS", messageBody.containers.Count);

            foreach (Container c in messageBody.containers)
            {
                Guid localUrn = Guid.NewGuid();
                // Add throws if the container urn is already registered, for example because it
                // was seen earlier as a theme or an owner.
                _globalLocalRegistry.Add(c.urn, localUrn);
                if (!_globalLocalRegistry.ContainsKey(c.owner))
                {
                    Guid localOwnerUrn = Guid.NewGuid();
                    _globalLocalRegistry.Add(c.owner, localOwnerUrn);
                }
                Guid localOwnerUrnToCreateWith = GetLocalFromUrnRegistry(c.owner);
                UserDataPersister.ContainersPersister.Create(localUrn, //local urn
                    c.urn, //global urn
                    currentDateTime, // local creation
                    c.globalCreatedAt, //global creation
                    DateTime.MinValue, // local update
                    c.globalUpdatedAt, //global update
                    c.names, //names
                    localOwnerUrnToCreateWith, // owner
                    c.publishingStrategy, // publishing strategy
                    DateTime.MinValue, // publishing strategy local update
                    c.publishingStrategyGlobalUpdatedAt, // publishing strategy global update
                    c.visualProperties, // visual properties
                    c.themeSpaceLayoutType, //layout type
                    c.themeSpaceVisibility, // visibility
                    transaction,
                    c.firstNameLang,
                    c.creatorLangAtCreation);
            }

            iterationLogger(LoggerMessageTypes.Debug, "STRUCTURES", messageBody.structures.Count);

            foreach (StructureDeserialization s in messageBody.structures)
            {

                // The host container and hosted entity must already be registered by the selbeto
                // or container sections. Otherwise GetLocalFromUrnRegistry throws outside the try
                // block, so that exception reaches the caller unwrapped.
                Guid localUrnHostContainer = GetLocalFromUrnRegistry(s.hostContainer);
                Guid localUrnHostEntity = GetLocalFromUrnRegistry(s.hostedEntity);

                if (!_globalLocalRegistry.ContainsKey(s.inTheme))
                {
                    Guid localUrnThemeToBeHostedIn = Guid.NewGuid();
                    _globalLocalRegistry.Add(s.inTheme, localUrnThemeToBeHostedIn);
                }
                Guid localUrnThemeToBeHostedInFinal = GetLocalFromUrnRegistry(s.inTheme);

                UserDataPersister.StructurePersister.Create(
                    localUrnHostContainer,
                    localUrnHostEntity,
                    ContainerLayoutTypeEnum.freespace,
                    currentDateTime,
                    s.globalCreatedAt,
                    s.createdByUser,
                    localUrnThemeToBeHostedInFinal,
                    s.gesture,
                    s.actingInTheNameOf,
                    transaction);

                // Layout is always stored as freespace, and a missing coordinate becomes 0. For
                // example, x null and y 15 are saved as x=0 and y=15.
                UserDataPersister.StructurePersister.UpdateLayoutData(localUrnHostContainer,
                    localUrnHostEntity,
                    ContainerLayoutTypeEnum.freespace,
                    new Dictionary<string, int>
                    {
                        {"x", (!s.layoutData.freespace.x.HasValue ? 0 : s.layoutData.freespace.x.Value)},
                        {"y", (!s.layoutData.freespace.y.HasValue ? 0 : s.layoutData.freespace.y.Value)}
                    },
                    currentDateTime,
                    s.layoutData.freespace.globalUpdatedAt,
                    transaction
                    );

            }

            iterationLogger(LoggerMessageTypes.Debug, "RIGHTS", messageBody.rights.Count);

            foreach (RightsDeserialization r in messageBody.rights)
            {
                // The right's entity must already be in the registry; only the theme may be
                // allocated here on first sight.
                Guid localEntityUrn = GetLocalFromUrnRegistry(r.entity);

                if (!_globalLocalRegistry.ContainsKey(r.theme))
                {
                    Guid localUrnThemeToBeGrantedRightsTo = Guid.NewGuid();
                    _globalLocalRegistry.Add(r.theme, localUrnThemeToBeGrantedRightsTo);
                }
                Guid localUrnThemeToBeGrantedRightsToFinal = GetLocalFromUrnRegistry(r.theme);

                UserDataPersister.ThemesRightsPersister.Create(
                    localUrnThemeToBeGrantedRightsToFinal,
                    localEntityUrn,
                    currentDateTime,
                    r.globalCreatedAt,
                    r.type,
                    transaction);
            }

            iterationLogger(LoggerMessageTypes.Debug, "ME", 1);

            Icon myIcon = new Icon(DaemonParameters.IconCacheFolder)
            {
                Base64 = messageBody.me.icon
            };
            // Me and the users are stored under their global urns, without any registry mapping.
            UserDataPersister.MePersister.Create(messageBody.me.urn,
                messageBody.me.email,
                messageBody.me.name,
                myIcon.Sha1,
                myIcon.Base64,
                messageBody.me.colour,
                messageBody.me.createdAt,
                messageBody.me.updatedAt,
                transaction);

            iterationLogger(LoggerMessageTypes.Debug, "USERS", messageBody.users.Count);

            foreach (UserDeserialization u in messageBody.users)
            {
                Icon userIcon = new Icon(DaemonParameters.IconCacheFolder)
                {
                    Base64 = u.icon
                };
                UserDataPersister.UsersPersister.Create(u.urn, u.name, userIcon.Sha1, userIcon.Base64, u.colour, transaction);
            }

            iterationLogger(LoggerMessageTypes.Debug, "THEMES", messageBody.themes.Count);

            foreach (ThemeDeserialization t in messageBody.themes)
            {
                Guid localUrn;
                // A theme already referenced by intendants, participants, structures or rights
                // keeps the local urn allocated then.
                if (!_globalLocalRegistry.ContainsKey(t.urn))
                {
                    localUrn = Guid.NewGuid();
                    _globalLocalRegistry.Add(t.urn, localUrn);
                }
                else localUrn = GetLocalFromUrnRegistry(t.urn);

                // The public space must already be registered. An empty private space urn stays
                // Guid.Empty rather than being looked up, since looking it up would throw.
                Guid publicSpaceUrn = GetLocalFromUrnRegistry(t.publicSpace);
                Guid privateSpaceUrn = (t.privateSpace == Guid.Empty ? Guid.Empty : GetLocalFromUrnRegistry(t.privateSpace));

                Icon themeIcon = new Icon(DaemonParameters.IconCacheFolder)
                {
                    Base64 = t.icon
                };

                UserDataPersister.ThemesPersister.Create(
                    localUrn,
                    t.urn,
                    t.createdByUser,
                    t.updatedByUser,
                    t.localCreatedAt,
                    t.globalCreatedAt,
                    t.localUpdatedAt,
                    t.globalUpdatedAt,
                    publicSpaceUrn,
                    privateSpaceUrn,
                    themeIcon.Sha1,
                    themeIcon.Base64,
                    t.colour,
                    t.name,
                    transaction);
            }

            iterationLogger(LoggerMessageTypes.Debug, "RESOURCES", messageBody.resources.Count);

            foreach (Resource r in messageBody.resources)
            {
                // Resource local urns are never added to the registry, so no later lookup can find
                // them.
                Guid localUrn = Guid.NewGuid();

                // Only Url and File types create a resource row. Any other type creates none, yet
                // its associations below are still queued.
                switch (r.type)
                {
                    case ResourceTypeEnum.Url:
                        UserDataPersister.UrlPersister.Create(localUrn,
                            r.urn,
                            r.accessor,
                            transaction, r.title);
                        break;
                    case ResourceTypeEnum.File:
                        // A file resource takes the first entry of storageUnits, passing its value
                        // and then its key. First throws if the dictionary is empty.
                        UserDataPersister.FilePersister.Create(localUrn,
                            r.urn,
                            r.storageUnits.Values.First(),
                            r.storageUnits.Keys.First(),
                            activeUserUrn,
                            transaction, r.title);
                        break;
                }

                foreach (Resource.Association a in r.associations)
                {
                    Guid localUrnSelbeto = GetLocalFromUrnRegistry(a.selbeto);
                    // An empty inTheme stays Guid.Empty rather than being looked up.
                    Guid localUrnThemeToBeHostedInFinal = a.inTheme == Guid.Empty ? Guid.Empty : GetLocalFromUrnRegistry(a.inTheme);

                    UserDataPersister.AssociationsPersister.Create(localUrn,
                        localUrnSelbeto,
                        a.createdByUser,
                        localUrnThemeToBeHostedInFinal,
                        DateTime.MinValue,
                        a.globalLastCreatedAt,
                        transaction);
                }
            }

            try
            {
                // Completion is recorded only after the business transaction has executed, in a
                // separate transaction. If that second transaction fails, the business rows
                // already written are not undone here.
                transaction.Execute();
                ITransaction synchroStateTransaction = _userSynchroDataPersister.PersistenceBackend.MakeTransaction(activeUserUrn);
                _userSynchroDataPersister.SynchroStatePersister.SetFullServerSnapshotDone(true, synchroStateTransaction);
                _userSynchroDataPersister.SynchroStatePersister.SetLastMessageId(messageBody.lastMessageId, synchroStateTransaction);
                synchroStateTransaction.Execute();
                _globalLocalRegistry.Clear();
            }
            catch (Exception exc)
            {
                Logger.Log(LoggerMessageTypes.Error, null, null, null, exc);
                // A failure in either transaction is logged and rethrown as a
                // PersistenceException, which drops the original exception type. The registry
                // keeps its entries until the next run clears them.
                throw new PersistenceException("fullServerSnapshot");
            }

            return true;
        }

        /// <summary>
        /// Resolves a global urn to its local urn, throwing a plain Exception when the urn is
        /// absent or mapped to Guid.Empty. Every lookup in Execute therefore depends on the
        /// referenced section having been processed earlier in the same run.
        /// </summary>
        private Guid GetLocalFromUrnRegistry(Guid globalUrn)
        {
            if (_globalLocalRegistry.ContainsKey(globalUrn))
            {
                Guid local = _globalLocalRegistry[globalUrn];
                if (local != Guid.Empty)
                    return local;
            }
            throw new Exception("localUrn not found in GlobalLocalResgistry for urn :" + globalUrn);
        }
    }
}
