/*
 * Translates resource searches, classifications and title updates between application requests,
 * the user's local database and the synchronization server. Application requests
 * (ClassifyFromApplication, UpdateFromApplication) write locally and return two messages: a reply
 * for the application and a request for the server. They also return flags that say whether an
 * entity, theme or resource had no global urn and was sent under its local urn instead. Server
 * replies (ClassifiedFromServer) and server broadcasts (ClassifyFromServer, UpdateFromServer) map
 * global urns back to local ones, write the result and build the message for the application.
 * Database work goes through UserDataPersister with query executors or transactions made for the
 * active user, path conversion goes through the shared FileManagement instance, and the message
 * handlers turn storage failures into PersistenceException carrying the request text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaemonComponents.Communication;
using DaemonComponents.Controllers.Interfaces;
using DaemonComponents.Persistence;
using DaemonComponents.Persistence.Persisters;
using DaemonComponents.Persistence.Persisters.Interfaces;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using Selbeto.Communication.Serialization;
using Selbeto.Communication.Api.MessageBodies;
using Selbeto.Communication.Api.Common;
using Common.Persistence.Interfaces;
using System.IO;
using Common;
using Ionic;
using Common.Files;
using DaemonComponents.Communication.Local;
using DaemonComponents.Communication.Remote;
using Common.Logger;
using DaemonComponents.Communication.Exceptions;
using Selbeto.Data.Enums;
using Selbeto.Communication.Serialization.Converters;

namespace DaemonComponents.Controllers
{
    /// <summary>
    /// Besides the message handlers, the class converts between local and global resource urns for
    /// other callers. GetGlobalUrn, GetLocalUrn and GetLocalAndGlobalUrnList serve that role, and
    /// each delegates to ResourcesPersister with a query executor made for the given user.
    /// </summary>
    public class ResourcesController : BaseController, IResourcesController, IGetGlobalUrnController, IGetLocalUrnController
    {
        #region Member fields

        /// <summary>
        /// Converts between absolute paths and a storage unit name plus relative path, resolves a
        /// unit name to its local mount point, and exposes the Dropbox and Google Drive folder
        /// paths. Every file accessor built or parsed in this class goes through it.
        /// </summary>
        private readonly FileManagement _fileManagement;

        #endregion

        #region Enum

        /// <summary>
        /// Passed as the last argument of AssociationsPersister.Find. FindResources passes Theme
        /// when it searches by theme spaces and User for each author-filter search. Uninitialized
        /// is the zero default and is not passed by any call here.
        /// </summary>
        public enum ActorTypeEnum
        {
            Uninitialized = 0,
            User,
            Theme,
        }

        #endregion


        #region Helpers

        /// <summary>
        /// Turns an identifier coming from the application into a tuple of resource type, SHA-1
        /// text, a dictionary for messages and a dictionary for hashing. A file whose path cannot
        /// be related to a storage unit yields null instead of a tuple.
        /// </summary>
        private Tuple<ResourceTypeEnum, string, Dictionary<string, object>, Dictionary<string, object>> ProcessIdentifierFromApplication(
            Dictionary<string, object> identifier)
        {
            // The type returned here selects the branch. A type other than File or Url leaves both
            // dictionaries null, and they are passed to the hash helper and returned that way.
            var type = ResourcesHelpers.GuessResourceType(identifier);

            Dictionary<string, object> resolvedDictForMsg = null;
            Dictionary<string, object> resolvedDictForHash = null;

            switch (type)
            {
                case ResourceTypeEnum.File:

                    // Item1 is the storage unit name and Item2 the path relative to it; for
                    // example, an absolute path under a unit's mount point yields that unit name
                    // and the remainder of the path.
                    var t = _fileManagement.GetRelativePath(identifier["path"].ToString());

                    // A null result means the path lies under no known storage unit, so the whole
                    // identifier is rejected rather than hashed without a unit.
                    if (t == null) 
                        return null;

                    // The message dictionary carries the mount point so the receiver can rebuild
                    // the absolute path on this machine.
                    resolvedDictForMsg = new Dictionary<string, object>()
                        {
                            {"path", t.Item2},
                            {"storageUnit", t.Item1},
                            {"storageUnitMountPoint", _fileManagement.GetStorageUnitPathByName(t.Item1)},
                        };

                    // The hash dictionary leaves the mount point out, so the same unit and
                    // relative path hash the same whatever the unit's local mount point is.
                    resolvedDictForHash = new Dictionary<string, object>()
                        {
                            {"path", t.Item2},
                            {"storageUnit", t.Item1},
                        };

                    break;

                case ResourceTypeEnum.Url:

                    // Two separate copies are made so that later changes to one dictionary affect
                    // neither the other nor the caller's identifier.
                    resolvedDictForMsg = identifier.ToDictionary(p => p.Key, p => p.Value);
                    resolvedDictForHash = identifier.ToDictionary(p => p.Key, p => p.Value);

                    break;
            }

            // The hash is taken from the mount-point-free dictionary, never from the message one.
            string sha1 = ResourcesHelpers.MakeSha1FromIdentifier(type, resolvedDictForHash);

            return new Tuple<ResourceTypeEnum, string, Dictionary<string, object>, Dictionary<string, object>>(
                type,
                sha1,
                resolvedDictForMsg,
                resolvedDictForHash);
        }

        /// <summary>
        /// Counterpart for identifiers arriving from the server, which already name a storage unit
        /// instead of an absolute path. It returns the type, the hash and a message dictionary,
        /// with no separate hash dictionary.
        /// </summary>
        private Tuple<ResourceTypeEnum, string, Dictionary<string, object>> ProcessIdentifierFromServer(
            Dictionary<string, object> identifier)
        {
            var type = ResourcesHelpers.GuessResourceType(identifier);

            // The copy keeps the caller's identifier unchanged when the mount point is added
            // below.
            var resolvedDictForMsg = identifier.ToDictionary(p => p.Key, p => p.Value);

            // Only file identifiers get the local mount point of their named unit, looked up on
            // this machine.
            if (type == ResourceTypeEnum.File)
                resolvedDictForMsg["storageUnitMountPoint"] = _fileManagement.GetStorageUnitPathByName(identifier["storageUnit"].ToString());

            // The hash uses the original identifier, which has no mount point, so it matches the
            // hash made on the application side for the same unit and relative path.
            string sha1 = ResourcesHelpers.MakeSha1FromIdentifier(type, identifier);

            return new Tuple<ResourceTypeEnum, string, Dictionary<string, object>>(
                type,
                sha1,
                resolvedDictForMsg);
        }

        /// <summary>
        /// An empty local urn maps to Guid.Empty without querying the database; any other urn is
        /// looked up in the resources table of the given user.
        /// </summary>
        public Guid GetGlobalUrn(Guid resourceLocalUrn, Guid activeUserUrn)
        {
            return resourceLocalUrn == Guid.Empty 
                ? Guid.Empty 
                : UserDataPersister.ResourcesPersister.GetGlobalUrn(resourceLocalUrn,
                                                  PersistenceBackend.MakeQueryExecutor(activeUserUrn));
        }

        /// <summary>
        /// Builds one (local, global) pair per input urn, in input order, with one query for each
        /// non-empty urn; duplicates are kept, and an empty urn pairs with Guid.Empty.
        /// </summary>
        public List<Tuple<Guid, Guid>> GetLocalAndGlobalUrnList(List<Guid> localUrnList, Guid activeUserUrn)
        {
            return localUrnList.Select(localUrn => Tuple.Create(localUrn, GetGlobalUrn(localUrn, activeUserUrn))).ToList();
        }

        /// <summary>
        /// Mirror of GetGlobalUrn: an empty global urn returns Guid.Empty at once, and any other
        /// one is looked up for the given user.
        /// </summary>
        public Guid GetLocalUrn(Guid resourceGlobalUrn, Guid activeUserUrn)
        {
            return resourceGlobalUrn == Guid.Empty
                ? Guid.Empty 
                : UserDataPersister.ResourcesPersister.GetLocalUrn(resourceGlobalUrn,
                                                 PersistenceBackend.MakeQueryExecutor(activeUserUrn));
        }

        /// <summary>
        /// Builds the map from storage unit name to local mount point that describes the user's
        /// units on this machine. Units recorded for the user come first, and the Dropbox and
        /// Google Drive folders are added afterwards.
        /// </summary>
        public Dictionary<string, string> GetStorageUnitInitData(Guid activeUserUrn)
        {
            var storageUnitList = new Dictionary<string, string>();

            var sulist = UserDataPersister.FilePersister.GetStorageUnitsByUser(activeUserUrn, PersistenceBackend.MakeQueryExecutor(activeUserUrn));

            // A null or empty unit list skips the loop, so the result may hold only the cloud
            // folders or nothing at all.
            if (sulist != null && sulist.Count != 0)
                foreach (var su in sulist)
                {
                    // The cloud units are skipped here because they are added below from
                    // FileManagement. Adding them twice would make Dictionary.Add throw on the
                    // duplicate key. For example, a stored list of "USB1" and "DROPBOX" gives USB1
                    // from its mount point and DROPBOX only when DropboxFolderPath is set.
                    if (su == "DROPBOX"
                        || su == "GDRIVE")
                        continue;

                    var mountPoint = _fileManagement.GetStorageUnitPathByName(su);

                    // A unit with no mount point on this machine is left out instead of being
                    // reported with an empty path.
                    if (string.IsNullOrEmpty(mountPoint))
                        continue;

                    storageUnitList.Add(su, mountPoint);
                }

            // Each cloud folder is reported only when its path is set, whether or not the user's
            // stored list names it.
            if (!string.IsNullOrEmpty(_fileManagement.DropboxFolderPath))
            {
                storageUnitList.Add("DROPBOX", _fileManagement.DropboxFolderPath);
            }
            if (!string.IsNullOrEmpty(_fileManagement.GoogleDriveFolderPath))
            {
                storageUnitList.Add("GDRIVE", _fileManagement.GoogleDriveFolderPath);
            }

            return storageUnitList;
        }

        #endregion

        #region Api

        /// <summary>
        /// Initializes a new instance of the <see cref="ResourcesController"/> class.
        /// </summary>
        /// <param name="daemonParameters">Daemon backend parameterse.</param>
        /// <param name="userDataPersister">Data persister object for user root database.</param>
        /// <param name="logger">A warning, info and error logger.</param>
        public ResourcesController(IDaemonParameters daemonParameters,
                                   Persistence.Persisters.Interfaces.Business.IUserDataPersister userDataPersister,
                                   ILogger logger, FileManagement fileManagement)
            : base(userDataPersister.PersistenceBackend, daemonParameters, userDataPersister, logger)
        {
            // The FileManagement instance is not covered by the summary above; every path
            // conversion in this class goes through it.
            _fileManagement = fileManagement;
        }

        #endregion




        /// <summary>
        /// Answers an application search for resources tagged with entities, or for resources in
        /// theme spaces. It returns a reply that echoes the filters. The reply lists each found
        /// resource with its accessor, modification time and the associations that matched.
        /// </summary>
        public FindResources_LOCRES_DA FindResources(Guid activeUserUrn, FindResources_LOCREQ_AD messageBody)
        {
            FindResources_LOCRES_DA ret;
            try
            {
                // The reply starts with the request's filters and an empty resource list, so an
                // early return or an empty search still yields a well-formed message.
                ret = new FindResources_LOCRES_DA()
                {
                    authorFilter = messageBody.authorFilter,
                    logicalOperator = messageBody.logicalOperator,
                    resources = new List<FindResources_LOCRES_DA.Resource>(),
                    selbetos = messageBody.selbetos,
                    situation = new Situation_LOCRES_DA()
                        {
                            byUser = activeUserUrn,
                            localDateTime = LocalHub.GetCurrentDateTime()
                        }
                };

                // A non-null but empty tag list returns the empty reply without searching. A null
                // list does not return here: it reaches the author-filter search, and the theme
                // search ignores it.
                if (messageBody.selbetos != null && messageBody.selbetos.Count == 0)
                    return ret;

                List<ResourceStructAndAssociations> foundResourcesAndAssociationsList = 
                    new List<ResourceStructAndAssociations>();

                // Theme search is used only when themes are requested and every one is non-empty. It
                // replaces the author filter and searches all entities in the themes' owned spaces,
                // not the requested tags.
                if (messageBody.inThemes != null && messageBody.inThemes.Count > 0 && messageBody.inThemes.All(t => t != Guid.Empty))
                {

                    ret.inThemes = messageBody.inThemes;

                    // Each requested theme is mapped to its private space, one space per theme in
                    // request order.
                    List<Guid> ownedSpaceGuid = messageBody.inThemes
                        .Select(t => UserDataPersister.ThemesPersister.
                            GetSpaceLocalUrn(t, 
                                ThemeSpaceVisibilityEnum.Private, 
                                PersistenceBackend.MakeQueryExecutor(activeUserUrn))).ToList();

                    // The entity lists of all spaces are chained with Concat and read once by
                    // ToList when passed to Find, so an entity found in two spaces appears twice.
                    IEnumerable<Guid> allEntities = new List<Guid>();

                    foreach (var space in ownedSpaceGuid)
                    {
                        allEntities = allEntities.Concat(UserDataPersister.StructurePersister.GetAllEntityLocalUrn(space,
                                                            PersistenceBackend.MakeQueryExecutor(activeUserUrn)));
                    }

                    // In theme mode the author argument is Guid.Empty and the theme list is the
                    // requested themes, so the result covers associations made by anyone in those
                    // themes.
                    foundResourcesAndAssociationsList = 
                        UserDataPersister.AssociationsPersister.Find(PersistenceBackend.MakeQueryExecutor(activeUserUrn),
                                               allEntities.ToList(),
                                               messageBody.logicalOperator,
                                               Guid.Empty,
                                               messageBody.inThemes,
                                               activeUserUrn,
                                               ActorTypeEnum.Theme);
                }
                else
                {
                    // The author filter decides which associations count. By-me passes the active
                    // user as author. For-my-themes also passes the active user, plus the themes
                    // related to them. By-anyone passes Guid.Empty for both author and requester.
                    // A filter value with no case leaves the list empty.
                    switch (messageBody.authorFilter)
                    {
                        // The theme-list argument is null here, so no theme restriction is passed.
                        case AssociationAuthorFilterEnum.AssociationsCreatedByMe:
                            foundResourcesAndAssociationsList =
                                UserDataPersister.AssociationsPersister.Find(PersistenceBackend.MakeQueryExecutor(activeUserUrn),
                                                           messageBody.selbetos,
                                                           messageBody.logicalOperator,
                                                           activeUserUrn,
                                                           null,
                                                           activeUserUrn,
                                                           ActorTypeEnum.User);
                            break;

                        // The related themes are read first and handed to Find with the active
                        // user as author.
                        case AssociationAuthorFilterEnum.AssociationsCreatedForMyThemes:
                            var networkList = UserDataPersister.ThemesPersister
                                .GetRelatedThemesUrn(activeUserUrn, PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                            foundResourcesAndAssociationsList =
                                UserDataPersister.AssociationsPersister.Find(PersistenceBackend.MakeQueryExecutor(activeUserUrn),
                                                           messageBody.selbetos,
                                                           messageBody.logicalOperator,
                                                           activeUserUrn,
                                                           networkList,
                                                           activeUserUrn,
                                                           ActorTypeEnum.User);
                            break;
                        // Guid.Empty is given for both the author and the requesting user, and no
                        // theme list, so the search is not narrowed to any user.
                        case AssociationAuthorFilterEnum.AssociationsCreatedByAnyone:
                            foundResourcesAndAssociationsList =
                                UserDataPersister.AssociationsPersister.Find(PersistenceBackend.MakeQueryExecutor(activeUserUrn),
                                                           messageBody.selbetos,
                                                           messageBody.logicalOperator,
                                                           Guid.Empty,
                                                           null,
                                                           Guid.Empty,
                                                           ActorTypeEnum.User);
                            break;
                        // This throw happens inside the try, so the caller receives the
                        // PersistenceException from the catch below, not this exception type.
                        case AssociationAuthorFilterEnum.Uninitialized:
                            throw new UninitializedAssociationAuthorFilterEnum("FindResources called, without inTheme and without auThorFilter");
                    }
                }
                // With no matches the reply keeps the empty list created above, never null.
                if (foundResourcesAndAssociationsList.Any())
                {
                    ret.resources =
                        foundResourcesAndAssociationsList.Select(resourceAndAssociationsStruct =>
                            {
                                var fileModificationTime = DateTime.MinValue;
                                var textAccessor = "";
                                var storageUnits = new Dictionary<string, string>();

                                //retrieve modification time of the resource                        
                                if (resourceAndAssociationsStruct.ResourceType == ResourceTypeEnum.File)
                                {
                                    // A unit with no mount point here gives a null or empty base
                                    // path, and the accessor then falls back to the relative path
                                    // alone.
                                    var storageUnitBasePath = _fileManagement
                                        .GetStorageUnitPathByName(((FileStruct)resourceAndAssociationsStruct.ResourceStruct).StorageUnit);

                                    //Add the storage unit used to the structure:
                                    storageUnits.Add(((FileStruct)resourceAndAssociationsStruct.ResourceStruct).StorageUnit,
                                        ((FileStruct)resourceAndAssociationsStruct.ResourceStruct).RelativePath);

                                    // For example, a base path "D:\Data" and relative path
                                    // "docs\a.txt" give "D:\Data\docs\a.txt", which is also the
                                    // path whose modification time is read.
                                    textAccessor = Path.Combine(
                                        (string.IsNullOrEmpty(storageUnitBasePath) ? "" : storageUnitBasePath),
                                        ((FileStruct)resourceAndAssociationsStruct.ResourceStruct).RelativePath);

                                    // FileInfo does not require the file to exist; for a missing
                                    // file LastWriteTimeUtc reports the earliest Windows file time
                                    // instead of throwing.
                                    fileModificationTime = new FileInfo(textAccessor).LastWriteTimeUtc;
                                    // That earliest file time is mapped to DateTime.MinValue, so a
                                    // missing file reports an unknown time and a timestamp of 0
                                    // rather than a real-looking date.
                                    if (fileModificationTime.CompareTo(new DateTime(1601, 1, 1, 0, 0, 0)) == 0)
                                        fileModificationTime = DateTime.MinValue;
                                }

                                // URL resources use their stored string as accessor, keep
                                // DateTime.MinValue as modification time and have no storage
                                // units.
                                if (resourceAndAssociationsStruct.ResourceType == ResourceTypeEnum.Url)
                                {
                                    textAccessor = ((UrlStruct)resourceAndAssociationsStruct.ResourceStruct).UrlString;
                                }

                                // Timestamps are whole seconds since the Unix epoch, truncated by
                                // the int cast; for example, a write 3600.7 seconds after the
                                // epoch gives 3600. An unknown modification time gives 0. The
                                // last-association timestamp is converted the same way with no
                                // such special case. An empty storage-unit map is sent as null.
                                return new FindResources_LOCRES_DA.Resource()
                                {
                                    type = resourceAndAssociationsStruct.ResourceType,
                                    localUrn = resourceAndAssociationsStruct.LocalUrn,
                                    accessor = textAccessor,
                                    storageUnits = storageUnits.Count == 0 ? null : storageUnits,
                                    title = resourceAndAssociationsStruct.ResourceStruct.Title,
                                    lastTimeModified = fileModificationTime,
                                    lastTimeModifiedTimestamp =
                                        fileModificationTime == DateTime.MinValue
                                            ? 0
                                            : (int)fileModificationTime.Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds,
                                    lastAssociation = resourceAndAssociationsStruct.LastAssociationTimestamp,
                                    lastAssociationTimestamp = 
                                        (int)resourceAndAssociationsStruct.LastAssociationTimestamp.Subtract(
                                            new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds,
                                    myAssociations =
                                        resourceAndAssociationsStruct.Associations.Select(associationsStruct =>
                                            new FindResources_LOCRES_DA.Resource.MyAssociation()
                                            {
                                                selbeto = associationsStruct.Selbeto,
                                                byUser = associationsStruct.CreatedByUser,
                                                inTheme = associationsStruct.InTheme,
                                                localDateTime = associationsStruct.LocalCreatedAt,
                                                globalDateTime = associationsStruct.GlobalCreatedAt
                                            }).ToList()
                                };
                            }).ToList();
                }
            }
            catch (Exception ex)
            {
                // The original exception is only logged. The exception thrown carries just the
                // request text and does not hold the original as an inner exception.
                Logger.Log(LoggerMessageTypes.Error, null, exception: ex);
                throw new PersistenceException(messageBody.ToString());
            }
            return ret;
        }



        /// <summary>
        /// Applies an application's classify request: it removes and adds tag associations on files
        /// and URLs in one local transaction. It returns the reply for the application, the request
        /// for the server, and three flags that are true when an entity, theme or resource had no
        /// global urn and its local urn was sent instead. When no resource could be processed it
        /// returns null.
        /// </summary>
        public Tuple<Classify_LOCRES_DA,Classify_SYNREQ_DS, bool, bool, bool> 
            ClassifyFromApplication(Guid activeUserUrn, Classify_LOCREQ_AD messageBody)
        {
            // One timestamp is used for both messages and for every association written, so they
            // all agree on the moment of the change.
            var currentDate = LocalHub.GetCurrentDateTime();
            Classify_SYNREQ_DS sentMsg = new Classify_SYNREQ_DS()
                    {
                        add = new List<Classify_SYNREQ_DS.AddResource>(),
                        remove = new List<Classify_SYNREQ_DS.RemoveResource>(),
                        situation = new Situation_Classify_SYNREQ_DS()
                            {
                                byUser = activeUserUrn,
                                localDateTime = currentDate
                            }
                    };

            Classify_LOCRES_DA retMsg = new Classify_LOCRES_DA
                {
                    add = new List<Classify_LOCRES_DA.AddResource>(),
                    remove = new List<Classify_LOCRES_DA.RemoveResource>(),
                    situation = new Situation_Classify_LOCRES_DA
                        {
                            byUser = activeUserUrn,
                            localDateTime = currentDate
                        }
                };

            // These locals are shared across all items and reused. selbetoUserLocalUrn holds the
            // current resource's local urn in the add path, and selbetoUserGlobalUrn holds the
            // current association's entity global urn.
            var selbetoUserLocalUrn = Guid.Empty;
            var selbetoUserGlobalUrn = Guid.Empty;
            var inThemeUserLocalUrn = Guid.Empty;
            var inThemeUserGlobalUrn = Guid.Empty;

            // The flags only move from false to true, so each one reports whether any item in the
            // whole request needed the local-urn fallback.
            bool entityUserGlobalUrnUnavailableForDaemon = false;
            bool inThemeUserGlobalUrnUnavailableForDaemon = false;
            bool resourceUserGlobalUrnUnavailableForDaemon = false;

            // All writes go into one transaction, while every lookup uses a fresh query executor
            // for the active user.
            try
            {
                //*****************************************************************************************
                // START TRANSACTION
                //*****************************************************************************************
                var trans = PersistenceBackend.MakeTransaction(activeUserUrn);
                #region Remove Message Parsing
                // Removals are parsed before additions, and both lists are optional.
                if (messageBody.remove != null)
                {
                    foreach (var item in messageBody.remove)
                    {
                        // The server request and the application reply start from the same type
                        // and accessor. Their accessors are then rewritten from the stored
                        // resource where one is found.
                        var synresRes = new Classify_SYNREQ_DS.RemoveResource()
                            {
                                type = item.type,
                                accessor = item.accessor
                            };
                        var locresRes = new Classify_LOCRES_DA.RemoveResource()
                            {
                                type = item.type,
                                accessor = item.accessor
                            };
                        // Stays the default resource unless one of the cases below replaces it.
                        IResourceStruct resolved = ResourceStruct.MakeResource();
                        switch (item.type)
                        {
                            case ResourceTypeEnum.File:
                                Tuple<string, string> storageUnitAndRelativePath;
                                // A given local urn wins over the accessor. The absolute accessor
                                // is then rebuilt from the stored unit and relative path, or is
                                // the relative path alone when the unit has no mount point here.
                                if (item.localUrn != Guid.Empty)
                                {
                                    resolved = UserDataPersister.FilePersister.Get(item.localUrn,
                                                                 PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                                    storageUnitAndRelativePath = new Tuple<string, string>
                                        (((FileStruct)resolved).StorageUnit, ((FileStruct)resolved).RelativePath);
                                    var storageUnitPath = _fileManagement.GetStorageUnitPathByName(storageUnitAndRelativePath.Item1);
                                    locresRes.accessor = synresRes.accessor = 
                                        string.IsNullOrEmpty(storageUnitPath)
                                            ? storageUnitAndRelativePath.Item2
                                            : Path.Combine(storageUnitPath, storageUnitAndRelativePath.Item2);
                                }
                                else
                                {
                                    // Without a local urn the application's absolute path is split
                                    // into unit and relative path, and the file is looked up by
                                    // those together with the active user.
                                    storageUnitAndRelativePath = _fileManagement.GetRelativePath(item.accessor);
                                    resolved = UserDataPersister.FilePersister
                                        .Get(storageUnitAndRelativePath.Item2,
                                             storageUnitAndRelativePath.Item1,
                                             activeUserUrn,
                                             PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                                }

                                // A file not in the database is logged and skipped, so it adds
                                // nothing to either message and deletes nothing.
                                if (resolved.LocalUrn == Guid.Empty)
                                {
                                    Logger.Log(LoggerMessageTypes.Warning, "File: " + item.accessor + 
                                        " does not exist in the DB but still trying to remove it ?");
                                    continue;                                    
                                }

                                var storageUnits = new Dictionary<string, string>();
                                // The unit-to-relative-path map is the same dictionary object in
                                // both messages.
                                storageUnits.Add(storageUnitAndRelativePath.Item1, storageUnitAndRelativePath.Item2);
                                locresRes.storageUnits = synresRes.storageUnits = storageUnits;

                                // When the resource has no global urn, the flag is raised and its
                                // local urn is sent in the global urn field. For example, a file
                                // never published to the server goes out under its local urn.
                                if (resolved.GlobalUrn == Guid.Empty)
                                {
                                    resourceUserGlobalUrnUnavailableForDaemon = true;
                                    synresRes.globalUrn = resolved.LocalUrn;
                                }
                                else
                                {
                                    synresRes.globalUrn = resolved.GlobalUrn;
                                }

                                break;

                            case ResourceTypeEnum.Url:
                                // A URL is looked up by local urn when one is given, otherwise by
                                // its exact string.
                                resolved = (item.localUrn != Guid.Empty)
                                               ? (IResourceStruct)UserDataPersister.UrlPersister.Get(item.localUrn,
                                                                PersistenceBackend.MakeQueryExecutor(activeUserUrn))
                                               : (IResourceStruct)UserDataPersister.UrlPersister.GetByUrl(item.accessor,
                                                                PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                                if (resolved.LocalUrn == Guid.Empty)
                                {
                                    Logger.Log(LoggerMessageTypes.Warning, "Url: " + item.accessor + 
                                        " does not exist in the DB but still trying to remove it ?");
                                    continue;                                    
                                }

                                // The requested accessor is set first and then replaced, a few
                                // lines down, by the stored URL string once the global urn has
                                // been chosen.
                                synresRes.accessor = locresRes.accessor = item.accessor;

                                if (resolved.GlobalUrn == Guid.Empty)
                                {
                                    resourceUserGlobalUrnUnavailableForDaemon = true;
                                    synresRes.globalUrn = resolved.LocalUrn;
                                }
                                else
                                {
                                    synresRes.globalUrn = resolved.GlobalUrn;
                                }

                                // Update resource accessors
                                locresRes.accessor = synresRes.accessor = ((UrlStruct)resolved).UrlString;

                                break;
                        }

                        // set locresRes locres
                        locresRes.title = resolved.Title;
                        // Only the reply carries the local urn; the server request identifies the
                        // resource by globalUrn alone.
                        locresRes.localUrn = resolved.LocalUrn;

                        // synres and locres are similarly set
                        locresRes.associations = item.associations;
                        // The reply reuses the request's association list as is, while the server
                        // request gets a new list with global urns where known.
                        synresRes.associations = new List<Classify_SYNREQ_DS.RemoveResource.RemoveAssociation>();
                        foreach (var removeAssociation in item.associations)
                        {
                            // Each deletion is queued on the transaction with the byUser and
                            // inTheme named in the request, before the urns are translated for the
                            // server.
                            UserDataPersister.AssociationsPersister.Delete(resolved.LocalUrn, removeAssociation.selbeto, trans, removeAssociation.byUser, removeAssociation.inTheme);
                            
                            #region Manage Entity local and global urn fallback test
                            // An entity or theme with no global urn falls back to its local urn in
                            // the server message and raises its flag.
                            selbetoUserGlobalUrn =
                                UserDataPersister.EntitiesPersister.GetGlobalUrn(removeAssociation.selbeto,
                                                               PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                            if (selbetoUserGlobalUrn == Guid.Empty) entityUserGlobalUrnUnavailableForDaemon = true;
                            #endregion

                            #region Manage Theme local and global urn fallback test
                            inThemeUserGlobalUrn =
                                UserDataPersister.ThemesPersister.GetGlobalUrn(removeAssociation.inTheme,
                                                             PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                            if (inThemeUserGlobalUrn == Guid.Empty) inThemeUserGlobalUrnUnavailableForDaemon = true;
                            #endregion

                            // byUser passes through unchanged, while the entity and theme urns are
                            // replaced by their global urns when they have one.
                            synresRes.associations.Add(new Classify_SYNREQ_DS.RemoveResource.RemoveAssociation
                                {
                                    selbeto = 
                                        selbetoUserGlobalUrn == Guid.Empty ? removeAssociation.selbeto : selbetoUserGlobalUrn,
                                    byUser = removeAssociation.byUser,
                                    inTheme = 
                                        inThemeUserGlobalUrn == Guid.Empty ? removeAssociation.inTheme : inThemeUserGlobalUrn
                                                                           
                                });
                        }

                        retMsg.remove.Add(locresRes);
                        sentMsg.remove.Add(synresRes);
                    }
                    
                }
                #endregion
                #region Add Message Parsing
                // Additions follow the removals and go into the same transaction.
                if (messageBody.add != null)
                {
                    foreach (var item in messageBody.add)
                    {
                        var synreqRes = new Classify_SYNREQ_DS.AddResource()
                            {
                                type = item.type,
                                accessor = item.accessor
                            };
                        var locresRes = new Classify_LOCRES_DA.AddResource()
                            {
                                type = item.type,
                                accessor = item.accessor,
                            };
                        // As in the removal path, the default resource is replaced by whatever the
                        // matching case looks up.
                        IResourceStruct resolved = ResourceStruct.MakeResource();

                        switch (item.type)
                        {
                            case ResourceTypeEnum.Url:
                                // The lookup is by local urn when the request has one, otherwise
                                // by the URL string.
                                resolved = (item.localUrn != Guid.Empty)
                                               ? (IResourceStruct)UserDataPersister.UrlPersister.Get(item.localUrn,
                                                                PersistenceBackend.MakeQueryExecutor(activeUserUrn))
                                               : (IResourceStruct)UserDataPersister.UrlPersister.GetByUrl(item.accessor,
                                                                PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                                // A URL not yet stored gets a new local urn and is created in the
                                // transaction with no global urn and an empty title.
                                // synreqRes.globalUrn is not set here.
                                if (resolved.LocalUrn == Guid.Empty)
                                {
                                    // If the resource does not exist create a local urn
                                    selbetoUserLocalUrn = Guid.NewGuid();
                                    UserDataPersister.UrlPersister.Create(selbetoUserLocalUrn, Guid.Empty, item.accessor, trans, "");
                                    locresRes.accessor = synreqRes.accessor = item.accessor;
                                }
                                else if (resolved.GlobalUrn == Guid.Empty)
                                {
                                    // A stored but unpublished URL raises the resource flag and is
                                    // sent with its stored URL string.
                                    resourceUserGlobalUrnUnavailableForDaemon = true;
                                    // If the resource exists but is not publish
                                    selbetoUserLocalUrn = resolved.LocalUrn;
                                    locresRes.accessor = synreqRes.accessor = ((UrlStruct)resolved).UrlString;
                                }
                                else
                                {
                                    // If the resource exists and is published
                                    selbetoUserLocalUrn = resolved.LocalUrn;
                                    // A published URL sends its global urn. The same assignment
                                    // also writes the global urn into selbetoUserGlobalUrn, which
                                    // the association loop below overwrites.
                                    synreqRes.globalUrn = selbetoUserGlobalUrn = resolved.GlobalUrn;

                                    locresRes.accessor = synreqRes.accessor = ((UrlStruct)resolved).UrlString;
                                }

                                break;
                            case ResourceTypeEnum.File:

                                Tuple<string, string> relativePathAndStorageUnit;

                                // Despite the variable name, Item1 is the storage unit and Item2
                                // the relative path in both branches.
                                if (item.localUrn != Guid.Empty)
                                {
                                    resolved = UserDataPersister.FilePersister
                                        .Get(item.localUrn,
                                        PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                                    relativePathAndStorageUnit =
                                        new Tuple<string, string>(((FileStruct)resolved).StorageUnit,((FileStruct)resolved).RelativePath);
                                }
                                else
                                {
                                    relativePathAndStorageUnit =
                                        _fileManagement.GetRelativePath(item.accessor);

                                    resolved = UserDataPersister.FilePersister
                                        .Get(
                                            relativePathAndStorageUnit.Item2,
                                            relativePathAndStorageUnit.Item1,
                                            activeUserUrn,
                                            PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                                }

                                // The absolute accessor is rebuilt before the existence check, so
                                // new and existing files report the same path form: the mount
                                // point joined with the relative path, or the relative path alone.
                                var storageUnitPath =
                                    _fileManagement.GetStorageUnitPathByName(relativePathAndStorageUnit.Item1);

                                locresRes.accessor = synreqRes.accessor =
                                    string.IsNullOrEmpty(storageUnitPath)
                                        ? relativePathAndStorageUnit.Item2
                                        : Path.Combine(storageUnitPath, relativePathAndStorageUnit.Item2);

                                // A file not yet stored is created in the transaction under a new
                                // local urn. The active user is its creator, it has no global urn,
                                // and its title is empty.
                                if (resolved.LocalUrn == Guid.Empty)
                                {
                                    selbetoUserLocalUrn = Guid.NewGuid();

                                    UserDataPersister.FilePersister.Create(selbetoUserLocalUrn,
                                        Guid.Empty,
                                        relativePathAndStorageUnit.Item2,
                                        relativePathAndStorageUnit.Item1,
                                        activeUserUrn,
                                        trans, "");

                                    // A new file is sent with an empty global urn and is
                                    // identified by the localUrn set below.
                                    synreqRes.globalUrn = Guid.Empty;
                                }
                                else if (resolved.GlobalUrn == Guid.Empty)
                                {
                                    resourceUserGlobalUrnUnavailableForDaemon = true;
                                    selbetoUserLocalUrn = resolved.LocalUrn;
                                    // An unpublished file is sent with its local urn in the global
                                    // urn field, and the resource flag is raised.
                                    synreqRes.globalUrn = selbetoUserLocalUrn;
                                }
                                else
                                {
                                    selbetoUserLocalUrn = resolved.LocalUrn;
                                    synreqRes.globalUrn = selbetoUserGlobalUrn = resolved.GlobalUrn;
                                }

                                var storageUnits = new Dictionary<string, string>();
                                storageUnits.Add(relativePathAndStorageUnit.Item1, relativePathAndStorageUnit.Item2);
                                locresRes.storageUnits = synreqRes.storageUnits = storageUnits;

                                break;
                        }

                        locresRes.title = resolved.Title;
                        // Both messages get the resource's local urn, whether it is new or found.
                        synreqRes.localUrn = locresRes.localUrn = selbetoUserLocalUrn;

                        locresRes.associations = new List<Classify_LOCRES_DA.AddResource.Association>();
                        synreqRes.associations = new List<Classify_SYNREQ_DS.AddResource.Association>();

                        // Each requested association is checked, then either created or only has
                        // its local creation time set.
                        for (var blockIndex = 0; blockIndex < item.associations.Count; blockIndex++)
                        {
                            // An association with no theme is checked as if it were in the active
                            // user's own space. For example, an empty inTheme makes
                            // inThemeUserLocalUrn equal activeUserUrn, while the inTheme stored
                            // and sent stays Guid.Empty.
                            inThemeUserLocalUrn = (item.associations[blockIndex].inTheme == Guid.Empty
                                                      ? activeUserUrn
                                                      : item.associations[blockIndex].inTheme);

                            // The entity's global urn replaces its local urn in the server message
                            // when it exists.
                            selbetoUserGlobalUrn =
                                UserDataPersister.EntitiesPersister.GetGlobalUrn(item.associations[blockIndex].selbeto,
                                                               PersistenceBackend
                                                                   .MakeQueryExecutor(activeUserUrn));

                            // The theme lookup uses the requested inTheme, which may be
                            // Guid.Empty, not the substituted active user.
                            inThemeUserGlobalUrn =
                                UserDataPersister.ThemesPersister.GetGlobalUrn(item.associations[blockIndex].inTheme,
                                                             PersistenceBackend
                                                                 .MakeQueryExecutor(activeUserUrn));

                            if (inThemeUserGlobalUrn == Guid.Empty) inThemeUserGlobalUrnUnavailableForDaemon = true;

                            // Checks whether this resource, entity, user and theme already have an
                            // association; an empty Resource field means none exists.
                            var association = UserDataPersister.AssociationsPersister.Get(selbetoUserLocalUrn,
                                                                       item.associations[blockIndex].selbeto,
                                                                       activeUserUrn,
                                                                       PersistenceBackend
                                                                           .MakeQueryExecutor(activeUserUrn),
                                                                       item.associations[blockIndex].inTheme);

                            // Counts the rights checks that passed for a new association. Zero,
                            // which includes every already existing association, takes the
                            // timestamp-only branch, and one creates a new association.
                            var activeUserIsEntityOwnerOrInterestedIn = 0;

                            // The rights checks run only for associations that do not exist yet.
                            if (association.Resource == Guid.Empty)
                            {
                                var entity =
                                    UserDataPersister.EntitiesPersister.Get(item.associations[blockIndex].selbeto,
                                                          PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                                // A new association passes when the entity is owned by the theme's
                                // user, which is the active user for a themeless one, or when the
                                // entity's publishing strategy is Classify.
                                if (entity.Owner == inThemeUserLocalUrn ||
                                    entity.PublishingStrategy == PublishingStrategyEnum.Classify)
                                    activeUserIsEntityOwnerOrInterestedIn++;
                                else
                                {
                                    //if active user is the inThem owner code.['    ||(( inThem.activeUser                     = true ))||'];
                                    if (inThemeUserLocalUrn == activeUserUrn)
                                    {
                                        // In the user's own space, an entity owned by one of the
                                        // user's related themes passes.
                                        var allMIThemes =
                                            UserDataPersister.ThemesPersister.GetRelatedThemesUrn(activeUserUrn,
                                                                                PersistenceBackend
                                                                                    .MakeQueryExecutor(activeUserUrn));

                                        //check if it's one of my themes code.['    || inTheme ((-(Im-Related_to-)->))( entity-(Owned_by)->owner-(Related_to)->inThemOwner )'];
                                        if (allMIThemes.Any(c => c == entity.Owner))
                                            activeUserIsEntityOwnerOrInterestedIn++;
                                        else
                                        {
                                            // Otherwise the active user joins the theme list, and
                                            // any Owner right held by one of these themes over the
                                            // entity lets the association through.
                                            allMIThemes.Add(activeUserUrn);
                                            //code.['    ||(( inThem is-One_of-(allMyInterestThem) )) AND (( touchFn-> saysThatIcanDoGivenActionOnEntity(entity->(Someone_already_allowed-)target) ))||'];
                                            var themesRights =
                                                UserDataPersister.ThemesRightsPersister.GetAllFromThemeList(allMIThemes,
                                                                                          item.associations[blockIndex]
                                                                                              .selbeto,
                                                                                          PersistenceBackend
                                                                                              .MakeQueryExecutor(
                                                                                                  activeUserUrn));

                                            if (themesRights.Any(ar => ar.Rights == RightsEnum.Owner))
                                                activeUserIsEntityOwnerOrInterestedIn++;
                                        }
                                    }
                                    else
                                    {
                                        //code.['    ||(( inThem.activeUser is-NOT-true )) AND (( touchFn-> saysThatIcanDoGivenActionOnEntity(inThem->(Someone_already_allowed-)target) ))||'];
                                        var isOwnedByInTheme =
                                            UserDataPersister.ThemesRightsPersister.Get(
                                                inThemeUserLocalUrn,
                                                item.associations[blockIndex].selbeto,
                                                PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                                        // In a named theme, the theme's own right over the entity
                                        // must be Owner; any other right leaves the count at zero.
                                        if (isOwnedByInTheme.Rights == RightsEnum.Owner)
                                            activeUserIsEntityOwnerOrInterestedIn++;
                                    }
                                }
                            }

                            // Nothing new is created here: the existing or requested association
                            // gets its local creation time set to the current date, and it is
                            // still reported in both messages.
                            if (activeUserIsEntityOwnerOrInterestedIn == 0)
                            {
                                UserDataPersister.AssociationsPersister.SetLocalCreatedAt(selbetoUserLocalUrn,
                                                                        item.associations[blockIndex].selbeto,
                                                                        activeUserUrn,
                                                                        currentDate,
                                                                        trans,
                                                                        item.associations[blockIndex].inTheme);

                                synreqRes.associations.Add(new Classify_SYNREQ_DS.AddResource.Association()
                                    {
                                        selbeto = selbetoUserGlobalUrn == Guid.Empty 
                                            ? item.associations[blockIndex].selbeto 
                                            : selbetoUserGlobalUrn,

                                        inTheme = inThemeUserGlobalUrn == Guid.Empty 
                                            ? item.associations[blockIndex].inTheme 
                                            : inThemeUserGlobalUrn                                        
                                    });

                                locresRes.associations
                                         .Add(new Classify_LOCRES_DA.AddResource.Association()
                                             {
                                                 selbeto = item.associations[blockIndex].selbeto,
                                                 inTheme = item.associations[blockIndex].inTheme
                                             });
                            }
                            else if (activeUserIsEntityOwnerOrInterestedIn > 1)
                            {
                                // The association is logged and left out of both messages, while
                                // the rest of the item is still processed.
                                Logger.Log(LoggerMessageTypes.Error, "Error in parsing Classify from Application message");

                                continue;
                            }
                            else
                            {
                                // A new association is created with the current date as local
                                // creation time and DateTime.MinValue as global creation time,
                                // which marks it as not yet confirmed by the server.
                                UserDataPersister.AssociationsPersister.Create(selbetoUserLocalUrn,
                                                             item.associations[blockIndex].selbeto,
                                                             activeUserUrn,
                                                             item.associations[blockIndex].inTheme,
                                                             currentDate,
                                                             DateTime.MinValue,
                                                             trans);

                                synreqRes.associations.Add(new Classify_SYNREQ_DS.AddResource.Association()
                                    {
                                        selbeto = selbetoUserGlobalUrn == Guid.Empty 
                                            ? item.associations[blockIndex].selbeto 
                                            : selbetoUserGlobalUrn,
                                        inTheme = inThemeUserGlobalUrn == Guid.Empty 
                                            ? item.associations[blockIndex].inTheme 
                                            : inThemeUserGlobalUrn
                                    });

                                // The entity flag is raised only on this creation path, when the
                                // entity has no global urn.
                                if (selbetoUserGlobalUrn == Guid.Empty) entityUserGlobalUrnUnavailableForDaemon = true;

                                locresRes.associations
                                         .Add(new Classify_LOCRES_DA.AddResource.Association()
                                             {
                                                 selbeto = item.associations[blockIndex].selbeto,
                                                 inTheme = item.associations[blockIndex].inTheme,
                                             });
                            }
                        }

                        sentMsg.add.Add(synreqRes);
                        retMsg.add.Add(locresRes);
                    }

                }
                #endregion
                // The transaction is executed only if some resource reached either reply list.
                // Otherwise null is returned and the queued creates and deletes are never
                // executed. An added resource counts even when all its associations were skipped.
                if (retMsg.add.Count != 0 || retMsg.remove.Count != 0)
                    trans.Execute();
                else
                    return null;
                //*****************************************************************************************
                // END TRANSACTION
                //*****************************************************************************************
            }
            catch (Exception ex)
            {
                Logger.Log(LoggerMessageTypes.Error, null, exception: ex);
                throw new PersistenceException(messageBody.ToString());
            }
            // The flags are returned in the order entity, theme, resource.
            return Tuple.Create(retMsg, sentMsg, entityUserGlobalUrnUnavailableForDaemon, inThemeUserGlobalUrnUnavailableForDaemon, resourceUserGlobalUrnUnavailableForDaemon);
        }


        /// <summary>
        /// Handles the server's answer to a classify request this daemon sent. It stores the global
        /// urns and server times the server assigned, and builds the matching reply for the
        /// application, with local urns in place of global ones.
        /// </summary>
        public Tuple<Classify_SYNRES_DA, int> ClassifiedFromServer(
            Guid activeUserUrn, Classify_SYNRES_SD messageBody)
        {
            // The situation comes from the server, so the reply carries the server's user and
            // global time instead of a local one.
            Classify_SYNRES_DA retMsg = new Classify_SYNRES_DA
                                            {
                                                add = new List<Classify_LOCRES_DA.AddResource>(),
                                                remove = new List<Classify_LOCRES_DA.RemoveResource>(),
                                                situation = new Situation_Classify_SYNRES_DA() 
                                                    {
                                                        byUser = messageBody.situation.byUser,
                                                        globalDateTime = messageBody.situation.globalDateTime
                                                    }
                                            };

            try
            {
                // The transaction is created only when there are additions; the removal part below
                // only reads.
                if (messageBody.add != null && messageBody.add.Count > 0)
                {
                    ITransaction trans = PersistenceBackend.MakeTransaction(activeUserUrn);

                    foreach (var item in messageBody.add)
                    {
                        // The local urn echoed by the server is used when present; otherwise it is
                        // found from the global urn.
                        var localUrn = (item.localUrn == Guid.Empty)
                                           ? UserDataPersister.ResourcesPersister.GetLocalUrn(item.globalUrn,
                                                                            PersistenceBackend
                                                                                .MakeQueryExecutor(activeUserUrn))
                                           : item.localUrn;
                        // The resource is read only to copy its title into the reply.
                        var resolved = UserDataPersister.ResourcesPersister.Get(localUrn,
                                                              PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                        retMsg.add.Add(new Classify_LOCRES_DA.AddResource()
                            {
                                accessor = item.accessor,
                                type = item.type,
                                title = resolved.Title,
                                storageUnits = item.storageUnits,
                                localUrn = localUrn,
                                associations = new List<Classify_LOCRES_DA.AddResource.Association>()
                            });

                        // The global urn is stored only when the reply carries both urns, which is
                        // the case for a resource sent under its own local urn. A resource found
                        // by its global urn already has it stored.
                        if (item.localUrn != Guid.Empty && item.globalUrn != Guid.Empty)
                        {
                            UserDataPersister.ResourcesPersister.SetGlobalUrn(localUrn, item.globalUrn, trans);
                        }

                        // Each association's entity and theme are mapped from global to local
                        // urns, and its global creation time is set to the server's time.
                        foreach (var subassociation in item.associations)
                        {
                            var selbetoUserLocalUrn =
                                UserDataPersister.EntitiesPersister.GetLocalUrn(subassociation.selbeto,
                                                              PersistenceBackend
                                                                  .MakeQueryExecutor(activeUserUrn));

                            var inThemeUserLocalUrn =
                                UserDataPersister.ThemesPersister.GetLocalUrn(subassociation.inTheme,
                                                            PersistenceBackend
                                                                .MakeQueryExecutor(activeUserUrn));

                            // The association is matched by the server's byUser, not by the active
                            // user.
                            UserDataPersister.AssociationsPersister.SetGlobalCreatedAt(localUrn,
                                                                     selbetoUserLocalUrn,
                                                                     messageBody.situation.byUser,
                                                                     messageBody.situation.globalDateTime,
                                                                     trans,
                                                                     inThemeUserLocalUrn);
                            // Last() is the entry added for the current item above, so its
                            // associations fill in as the loop runs.
                            retMsg.add.Last().associations.Add(
                                new Classify_LOCRES_DA.AddResource.Association
                                    {
                                        selbeto = selbetoUserLocalUrn,
                                        inTheme = inThemeUserLocalUrn,
                                    });
                        }
                    }
                    trans.Execute();
                }

                // Removals were already applied locally when sent, so here they are only
                // translated into the reply with local urns and titles.
                if (messageBody.remove != null && messageBody.remove.Count > 0)
                {
                    foreach (var item in messageBody.remove)
                    {
                        var localUrn = UserDataPersister.ResourcesPersister.GetLocalUrn(item.globalUrn,
                                                                      PersistenceBackend
                                                                          .MakeQueryExecutor(activeUserUrn));
                        var resolved = UserDataPersister.ResourcesPersister.Get(localUrn,
                                                              PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                        // Each association's entity and theme are translated to local urns inline,
                        // with one lookup per field.
                        retMsg.remove.Add(new Classify_LOCRES_DA.RemoveResource()
                            {
                                accessor = item.accessor,
                                localUrn = localUrn,
                                storageUnits = item.storageUnits,
                                type = item.type,
                                title = resolved.Title,
                                associations = item.associations.Select(a => new Classify_LOCRES_DA.RemoveResource.RemoveAssociation()
                                    {
                                        selbeto = UserDataPersister.EntitiesPersister.GetLocalUrn(a.selbeto, PersistenceBackend.MakeQueryExecutor(activeUserUrn)),
                                        inTheme = UserDataPersister.ThemesPersister.GetLocalUrn(a.inTheme, PersistenceBackend.MakeQueryExecutor(activeUserUrn)),
                                        byUser = a.byUser
                                    }).ToList()
                            });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LoggerMessageTypes.Error, null, exception: ex);
                throw new PersistenceException(messageBody.ToString());
            }
            return new Tuple<Classify_SYNRES_DA, int>(
                retMsg,
                RemoteHub.SynchronizationCodeAcceptedByServer);
        }


        /// <summary>
        /// Applies classifications that other users made, as broadcast by the server. Removals are
        /// applied before additions, all in one transaction, and the reply to the application lists
        /// local urns and only the associations that could be mapped.
        /// </summary>
        public Tuple<Classify_BRCAST_DA, int> ClassifyFromServer(
            Guid activeUserUrn, Classify_BRCAST_SD messageBody)
        {
            var retMsg = new Classify_BRCAST_DA()
                            {
                                add = new List<Classify_BRCAST_DA.AddResource>(),
                                remove = new List<Classify_BRCAST_DA.RemoveResource>(),
                                situation = new Situation_Classify_BRCAST_DA 
                                    {
                                        byUser = messageBody.situation.byUser,
                                        globalDateTime = messageBody.situation.globalDateTime
                                    }
                            };
            try
            {
                // Removals and additions share this transaction and are committed together by the
                // single Execute at the end.
                ITransaction trans = PersistenceBackend.MakeTransaction(activeUserUrn);

                // Each removal is listed in the reply even when the resource is unknown here; its
                // association list then stays empty.
                if (messageBody.remove != null)
                {
                    foreach (var item in messageBody.remove)
                    {
                        var localUrn = UserDataPersister.ResourcesPersister.GetLocalUrn(item.globalUrn,
                                                                            PersistenceBackend
                                                                                .MakeQueryExecutor(activeUserUrn));
                        var resolved = UserDataPersister.ResourcesPersister.Get(localUrn,
                                                              PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                        // This entry is filled with associations below and reached through Last().
                        retMsg.remove.Add(new Classify_BRCAST_DA.RemoveResource()
                            {
                                accessor = item.accessor,
                                type = item.type,
                                localUrn = localUrn,
                                storageUnits = item.storageUnits,
                                associations = new List<Classify_BRCAST_DA.RemoveResource.RemoveAssociation>()
                            });

                        // An unknown resource gets no deletions, since there is nothing local to
                        // remove.
                        if (localUrn != Guid.Empty)
                        {
                            foreach (var subassociation in item.associations)
                            {
                                var selbetoUserLocalUrn =
                                    UserDataPersister.EntitiesPersister.GetLocalUrn(subassociation.selbeto,
                                                                    PersistenceBackend
                                                                        .MakeQueryExecutor(activeUserUrn));

                                var inThemeUserLocalUrn = UserDataPersister.ThemesPersister.GetLocalUrn(subassociation.inTheme,
                                                                    PersistenceBackend
                                                                        .MakeQueryExecutor(activeUserUrn));

                                // Associations whose entity has no local urn are skipped silently.
                                // The deletion uses the broadcast's per-association byUser, while
                                // the reply reports the situation's byUser.
                                if (selbetoUserLocalUrn != Guid.Empty)
                                {
                                    UserDataPersister.AssociationsPersister.Delete(localUrn, 
                                                                selbetoUserLocalUrn,
                                                                trans,
                                                                subassociation.byUser,
                                                                inThemeUserLocalUrn);
                                    retMsg.remove.Last().associations.Add(
                                        new Classify_BRCAST_DA.RemoveResource.RemoveAssociation()
                                            {
                                                selbeto = selbetoUserLocalUrn,
                                                byUser = messageBody.situation.byUser,
                                                inTheme = inThemeUserLocalUrn
                                            });
                                }
                            }                            
                        }
                    }
                }

                // Additions may create resources and associations that were not known locally
                // before.
                if (messageBody.add != null)
                {
                    foreach (var item in messageBody.add)
                    {
                        var localUrn = UserDataPersister.ResourcesPersister
                            .GetLocalUrn(item.globalUrn,
                                            PersistenceBackend
                                                .MakeQueryExecutor(activeUserUrn));

                        // A resource seen for the first time gets a new local urn and is created
                        // already linked to the broadcast's global urn, with an empty title.
                        if (localUrn == Guid.Empty)
                        {
                            localUrn = Guid.NewGuid();

                            switch (item.type)
                            {
                                case ResourceTypeEnum.Url:
                                UserDataPersister.UrlPersister.Create(localUrn, item.globalUrn, item.accessor, trans, "");
                                break;

                                case ResourceTypeEnum.File:
                                // The first storageUnits entry gives the unit as Key and the
                                // relative path as Value, passed here as path then unit, with the
                                // broadcasting user as creator. An empty map makes First throw,
                                // and the catch turns that into PersistenceException.
                                UserDataPersister.FilePersister.Create(localUrn, item.globalUrn,
                                                            item.storageUnits.First().Value,
                                                            item.storageUnits.First().Key,
                                                            messageBody.situation.byUser,
                                                            trans, "");
                                break;
                            }
                        }

                        var validAssociations = new List<Classify_BRCAST_DA.AddResource.Association>();

                        // Each association is mapped to local urns and then either created or
                        // updated.
                        for (var blockIndex = 0; blockIndex < item.associations.Count; blockIndex++)
                        {
#region Manage all the local and errors guid

                            var selbetoUserLocalUrn =
                                UserDataPersister.EntitiesPersister.GetLocalUrn(item.associations[blockIndex].selbeto,
                                                              PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                            var inThemeUserUrn =
                                    UserDataPersister.ThemesPersister.GetLocalUrn(item.associations[blockIndex].inTheme,
                                                                PersistenceBackend
                                                                    .MakeQueryExecutor(activeUserUrn));

                            // An entity unknown here is logged and its association dropped, while
                            // the resource itself is still added.
                            if (selbetoUserLocalUrn == Guid.Empty)
                            {
                                Logger.Log(LoggerMessageTypes.Error, "localUrn not found for association selbeto urn:" + item.associations[blockIndex].selbeto);
                                continue;
                            }

#endregion
                            // The lookup is for an association made by the broadcasting user, in
                            // the mapped theme.
                            var blockIndexAssociation = UserDataPersister.AssociationsPersister.Get(localUrn,
                                                                                    selbetoUserLocalUrn,
                                                                                    messageBody.situation.byUser,
                                                                                    PersistenceBackend
                                                                                    .MakeQueryExecutor(activeUserUrn),
                                                                                    inThemeUserUrn);
                            // A new association gets DateTime.MinValue as local creation time and
                            // the server's time as global creation time.
                            if (blockIndexAssociation.Resource == Guid.Empty)
                            {
                                UserDataPersister.AssociationsPersister.Create(localUrn,
                                                            selbetoUserLocalUrn,
                                                            messageBody.situation.byUser,
                                                            inThemeUserUrn,
                                                            DateTime.MinValue,
                                                            messageBody.situation.globalDateTime,
                                                            trans);

                                validAssociations.Add(
                                    new Classify_BRCAST_DA.AddResource.Association
                                        {
                                            selbeto = selbetoUserLocalUrn,
                                            inTheme = inThemeUserUrn
                                        });
                            }
                            else
                            {
                                // An existing association gets the server's time and its local
                                // time reset to DateTime.MinValue, leaving it in the same state a
                                // newly created one gets above.
                                UserDataPersister.AssociationsPersister.SetGlobalCreatedAt(localUrn,
                                                                        selbetoUserLocalUrn,
                                                                        messageBody.situation.byUser,
                                                                        messageBody.situation.globalDateTime,
                                                                        trans,
                                                                        inThemeUserUrn);
                                UserDataPersister.AssociationsPersister.SetLocalCreatedAt(localUrn,
                                                                        selbetoUserLocalUrn,
                                                                        messageBody.situation.byUser,
                                                                        DateTime.MinValue,
                                                                        trans,
                                                                        inThemeUserUrn);

                                validAssociations.Add(
                                    new Classify_BRCAST_DA.AddResource.Association
                                    {
                                        selbeto = selbetoUserLocalUrn,
                                        inTheme = inThemeUserUrn
                                    });
                            }
                        }

                        // Only associations that could be mapped are reported, under local urns;
                        // the resource's global urn is echoed.
                        var addedResource = new Classify_BRCAST_DA.AddResource()
                            {
                                accessor = item.accessor,
                                type = item.type,
                                localUrn = localUrn,
                                globalUrn = item.globalUrn,
                                storageUnits = item.storageUnits,
                                associations = validAssociations
                            };

                        retMsg.add.Add(addedResource);
                    }
                }
                // Nothing from this broadcast is executed if any step above threw.
                trans.Execute();
            }
            catch (Exception ex)
            {
                Logger.Log(LoggerMessageTypes.Error, null, exception: ex);
                throw new PersistenceException(messageBody.ToString());
            }
            // Returns 0 as the code, where ClassifiedFromServer returns
            // RemoteHub.SynchronizationCodeAcceptedByServer.
            return new Tuple<Classify_BRCAST_DA, int>(
                retMsg,
                0);
        }


        /// <summary>
        /// Looks up one resource by accessor and returns its urns, title and every association on
        /// it. The associations are grouped by theme and then by entity, with per-theme and overall
        /// counts.
        /// </summary>
        public RequestResource_LOCRES_DA RequestResource(Guid activeUserUrn, RequestResource_LOCREQ_AD messageBody)
        {
            var ret = new RequestResource_LOCRES_DA();
            try
            {
                // An empty accessor, like an unknown resource below, yields null rather than an
                // empty reply.
                if (string.IsNullOrEmpty(messageBody.accessor)) return null;

                var resource = (IResourceStruct) ResourceStruct.MakeResource();

                // URLs are found by their exact string; files by splitting the absolute path into
                // unit and relative path, then looking up with the active user.
                switch (messageBody.type)
                {
                    case ResourceTypeEnum.Url:
                    resource = (IResourceStruct) UserDataPersister.UrlPersister
                        .GetByUrl(messageBody.accessor,
                            PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                        break;

                    case ResourceTypeEnum.File:
                        var relativePathAndStorageUnit =
                            _fileManagement.GetRelativePath(messageBody.accessor);

                        resource = (IResourceStruct) UserDataPersister.FilePersister
                            .Get(relativePathAndStorageUnit.Item2,
                                    relativePathAndStorageUnit.Item1,
                                    activeUserUrn, PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                        // Only files report storage units, as a single unit-to-relative-path
                        // entry.
                        ret.storageUnits = new Dictionary<string, string>
                            {
                                {relativePathAndStorageUnit.Item1, relativePathAndStorageUnit.Item2}
                            };
                        break;
                }

                // The default resource from MakeResource, or an unknown accessor, has an empty
                // local urn, so null is returned.
                if (resource.LocalUrn == Guid.Empty) 
                    return null;

                ret.accessor = messageBody.accessor;
                ret.type = messageBody.type;
                ret.title = resource.Title;
                ret.localUrn = resource.LocalUrn;
                ret.globalUrn = resource.GlobalUrn;

                // All associations on the resource are read, from any user and any theme.
                IEnumerable<AssociationStruct> associations = UserDataPersister.AssociationsPersister
                    .GetAllAssociationsFromResource(resource.LocalUrn,
                                                    PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                // Keyed first by theme urn, then by entity urn; themeless associations group under
                // Guid.Empty.
                ret.associationsByTheme = new Dictionary<Guid, Dictionary<Guid, RequestResource_LOCRES_DA.BagOfAssociations>>();

                // Counts associations per entity across all themes, for the totals filled in after
                // the loop.
                var perSelbetoCounter = new Dictionary<Guid, int>();

                foreach (var associationsStruct in associations)
                {
                    // Associations are grouped by theme, then by tag. numberOfAssociationsInTheme
                    // counts within one theme. numberOfAssociationsInTotal is filled in afterwards
                    // from perSelbetoCounter across all themes. For example, if tag T is used
                    // twice in theme A and once in theme B, A reports 2 and 3, and B reports 1 and
                    // 3.
                    if (!ret.associationsByTheme.ContainsKey(associationsStruct.InTheme))
                    {
                        ret.associationsByTheme.Add(associationsStruct.InTheme,
                            new Dictionary<Guid, RequestResource_LOCRES_DA.BagOfAssociations>());
                    }

                    if (!ret.associationsByTheme[associationsStruct.InTheme].ContainsKey(associationsStruct.Selbeto))
                    {
                        ret.associationsByTheme[associationsStruct.InTheme]
                                .Add(associationsStruct.Selbeto, 
                                        new RequestResource_LOCRES_DA.BagOfAssociations());
                        ret.associationsByTheme[associationsStruct.InTheme][associationsStruct.Selbeto].associations = 
                            new List<RequestResource_LOCRES_DA.BagOfAssociations.Association>();
                    }

                    // The flag is set once any association in the group was made by the active
                    // user, and it never resets.
                    if (associationsStruct.CreatedByUser == activeUserUrn)
                        ret.associationsByTheme[associationsStruct.InTheme][associationsStruct.Selbeto].
                            includesAnAssociationFromMe = true;

                    ret.associationsByTheme[associationsStruct.InTheme][associationsStruct.Selbeto].numberOfAssociationsInTheme++;

                    // Both timestamps are seconds since the Unix epoch; for example, a creation
                    // time one day after the epoch gives 86400.
                    ret.associationsByTheme[associationsStruct.InTheme][associationsStruct.Selbeto]
                            .associations.Add(
                            new RequestResource_LOCRES_DA.BagOfAssociations.Association()
                                {
                                    by = associationsStruct.CreatedByUser,
                                    localTimestamp =
                                        (int) associationsStruct.LocalCreatedAt.Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).
                                                                 TotalSeconds,
                                    globalTimestamp =
                                        (int)
                                        associationsStruct.GlobalCreatedAt.Subtract(
                                            new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds
                                });

                    if (!perSelbetoCounter.ContainsKey(associationsStruct.Selbeto))
                        perSelbetoCounter.Add(associationsStruct.Selbeto, 0);

                    perSelbetoCounter[associationsStruct.Selbeto]++;
                }

                // Each entity's total is copied into every theme group that contains that entity.
                foreach (var entry in perSelbetoCounter)
                {
                    foreach (var themeEntry in ret.associationsByTheme)
                    {
                        if (themeEntry.Value.ContainsKey(entry.Key)) themeEntry.Value[entry.Key].numberOfAssociationsInTotal = entry.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LoggerMessageTypes.Error, null, exception: ex);
                throw new PersistenceException(messageBody.ToString());
            }

            return ret;
        }


        /// <summary>
        /// Renames a resource at the application's request. It returns the reply, the server
        /// request and three flags, of which only the last, set when the resource has no global
        /// urn, can be true.
        /// </summary>
        public Tuple<UpdateResource_LOCRES_DA, UpdateResource_SYNREQ_DS, bool, bool, bool> 
            UpdateFromApplication(Guid activeUserUrn, UpdateResource_LOCREQ_AD messageBody)
        {
            // Titles are cut to their first 255 characters before anything is stored or sent; for
            // example, a 300-character title keeps characters 0 to 254.
            if (messageBody.title.Length > 255) messageBody.title = messageBody.title.Substring(0, 255);

            var currentDate = LocalHub.GetCurrentDateTime();
            var resource = (IResourceStruct) ResourceStruct.MakeResource();

            // This check runs after the truncation, so the message body's title is already
            // shortened even when null is returned.
            if (string.IsNullOrEmpty(messageBody.accessor)) return null;

            try
            {
                switch (messageBody.type)
                {
                    case ResourceTypeEnum.Url:
                    resource = (IResourceStruct) UserDataPersister.UrlPersister
                        .GetByUrl(messageBody.accessor,
                            PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                        break;

                    case ResourceTypeEnum.File:
                        var relativePathAndStorageUnit =
                            _fileManagement.GetRelativePath(messageBody.accessor);

                        resource = (IResourceStruct)UserDataPersister.FilePersister
                                                        .Get(
                                                            relativePathAndStorageUnit.Item2,
                                                            relativePathAndStorageUnit.Item1,
                                                            activeUserUrn,
                                                            PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                        break;
                }

                // The update runs directly on a query executor, not in a transaction, and stamps
                // the current date.
                UserDataPersister.ResourcesPersister.Update(resource.LocalUrn, messageBody.title, currentDate,
                    PersistenceBackend.MakeQueryExecutor(activeUserUrn));
            }
            catch
            {
                // The original exception is neither logged nor kept; only the request text is
                // carried.
                throw new PersistenceException(messageBody.ToString());
            }

            var retMsg = new UpdateResource_LOCRES_DA()
                {
                    situation = new Situation_LOCRES_DA()
                        {
                            byUser = activeUserUrn,
                            localDateTime = currentDate
                        },
                    accessor = messageBody.accessor,
                    type = messageBody.type,
                    localUrn = resource.LocalUrn,
                    title = messageBody.title
                };

            // The server request uses the global urn, or the local urn when none exists, matching
            // the last flag returned.
            var syncRequest = new UpdateResource_SYNREQ_DS()
                {
                    situation = new Situation_SYNREQ_DS()
                        {
                            byUser = activeUserUrn,
                            localDateTime = currentDate
                        },
                    globalUrn = resource.GlobalUrn == Guid.Empty ? resource.LocalUrn : resource.GlobalUrn,
                    type = messageBody.type,
                    title = messageBody.title
                };

            return Tuple.Create(retMsg, syncRequest, false, false, resource.GlobalUrn == Guid.Empty);
        }


        /// <summary>
        /// Returns no reply and code 0 for every input; neither argument is read.
        /// </summary>
        public Tuple<UpdateResource_SYNRES_DA, int> UpdatedFromServer(
            Guid activeUserUrn, UpdateResource_SYNRES_SD messageBody)
        {
            return new Tuple<UpdateResource_SYNRES_DA, int>(null,0);
        }

        /// <summary>
        /// Applies a title change broadcast by the server. It maps the global urn to a local one,
        /// updates the stored title and returns a reply with the resource's local accessor.
        /// </summary>
        public Tuple<UpdateResource_BRCAST_DA, int> UpdateFromServer(
            Guid activeUserUrn, UpdateResource_BRCAST_SD messageBody)
        {
            // Titles from the server are cut to 255 characters, the same as for application
            // updates.
            if (messageBody.title.Length > 255) messageBody.title = messageBody.title.Substring(0, 255);

            var localUrn = Guid.Empty;
            var resource = (IResourceStruct) ResourceStruct.MakeResource();

            // A broadcast without a global urn is ignored and returns null.
            if (messageBody.globalUrn == Guid.Empty) 
                return null;

            try
            {
                // The local urn is found from the global urn, then the resource is loaded through
                // the persister for its type.
                localUrn = UserDataPersister.ResourcesPersister.GetLocalUrn(messageBody.globalUrn,
                                                          PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                switch (messageBody.type)
                {
                    case ResourceTypeEnum.Url:
                        resource = (IResourceStruct) UserDataPersister.UrlPersister
                                                            .Get(localUrn,
                                                                 PersistenceBackend
                                                                     .MakeQueryExecutor(activeUserUrn));
                        break;

                    case ResourceTypeEnum.File:
                        resource = (IResourceStruct) UserDataPersister.FilePersister
                                                            .Get(localUrn,
                                                                 PersistenceBackend
                                                                     .MakeQueryExecutor(activeUserUrn));
                        break;
                }

                // DateTime.MinValue is passed as the date here, where the application path passes
                // the current local date.
                UserDataPersister.ResourcesPersister.Update(localUrn, messageBody.title, DateTime.MinValue, PersistenceBackend.MakeQueryExecutor(activeUserUrn));
            }
            catch
            {
                throw new PersistenceException(messageBody.ToString());
            }

            // A file on a storage unit that this machine does not have keeps its relative path.
            var storageUnitPath = messageBody.type == ResourceTypeEnum.File
                ? _fileManagement.GetStorageUnitPathByName(((FileStruct)resource).StorageUnit)
                : null;
            // The accessor is the stored URL string for URLs. For files it is the mount point
            // joined with the relative path, or the relative path alone. Any other type gets null.
            var retMsg = new UpdateResource_BRCAST_DA()
            {
                situation = new Situation_BRCAST_DA()
                    {
                        byUser = messageBody.situation.byUser,
                        globalDateTime = messageBody.situation.globalDateTime
                    },
                localUrn = localUrn, 
                type = messageBody.type,
                accessor = (messageBody.type == ResourceTypeEnum.Url)
                    ? ((UrlStruct) resource).UrlString
                    : messageBody.type == ResourceTypeEnum.File
                        ? string.IsNullOrEmpty(storageUnitPath)
                            ? ((FileStruct) resource).RelativePath
                            : Path.Combine(storageUnitPath, ((FileStruct) resource).RelativePath)
                        : null,
                title = messageBody.title
            };

            return new Tuple<UpdateResource_BRCAST_DA, int>(retMsg, 0);
        }
    }
}
