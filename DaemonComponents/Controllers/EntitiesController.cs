/*
 * Applies entity operations (layout changes, publishing, publishing-strategy changes, sharing,
 * rights changes, links and deletes) to a per-user local store through UserDataPersister. Most
 * operations come in up to three handlers. A FromApplication method writes locally at the current
 * local time and builds both a local response and a sync request with URNs translated to global
 * ones. An -ed FromServer method stamps server times once the server confirms the user's own
 * change. A FromServer broadcast method maps global URNs to local ones, checks staleness and
 * applies another client's change. Most writes are queued in a transaction made for the call and
 * committed by Execute, and other exceptions are logged and rethrown as PersistenceException
 * holding the message body's text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaemonComponents.Communication.Exceptions;
using DaemonComponents.Controllers.Interfaces;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using Selbeto.Communication;
using Selbeto.Communication.Api;
using Common.Files;
using Common.Logger;
using Common.Persistence.Interfaces;
using DaemonComponents.Communication.Local;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Api.MessageBodies;
using Selbeto.Data.Enums;

namespace DaemonComponents.Controllers
{
    /// <summary>
    /// Besides the message handlers, exposes GetGlobalUrn and GetLocalUrn, the lookups the handlers
    /// use to move between the URN the server knows and the URN stored locally. The protected
    /// Valid* checks, Publish and the resource helpers are shared building blocks for the public
    /// handlers.
    /// </summary>
    public class EntitiesController : BaseController, IEntitiesController, IGetGlobalUrnController, IGetLocalUrnController
    {
        private const string From = " from ";
        /// <summary>
        /// Used only when a broadcast brings a new File resource, to turn its accessor into the
        /// pair of strings that FilePersister.Create stores.
        /// </summary>
        private FileManagement _fileManagement;
        /// <summary>
        /// An empty local URN short-circuits to Guid.Empty without a query. Otherwise the mapping
        /// is read with a query executor scoped to the active user. The FromApplication handlers
        /// treat an empty result as "no global URN yet", send the local URN in its place and set
        /// the matching flag in their returned tuple.
        /// </summary>
        public Guid GetGlobalUrn(Guid localUrn, Guid activeUserUrn)
        {
            return localUrn == Guid.Empty ? Guid.Empty : UserDataPersister.EntitiesPersister.GetGlobalUrn(localUrn, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
        }

        /// <summary>
        /// Looks up each URN separately, one query per element, and keeps the input order. An
        /// unmapped URN appears paired with Guid.Empty, and an empty list yields an empty list.
        /// </summary>
        public List<Tuple<Guid, Guid>> GetLocalAndGlobalUrnList(List<Guid> localUrnList, Guid activeUserUrn)
        {
            return localUrnList.Select(localUrn => Tuple.Create(localUrn, GetGlobalUrn(localUrn, activeUserUrn))).ToList();
        }

        /// <summary>
        /// Mirror of GetGlobalUrn: Guid.Empty in gives Guid.Empty out without touching the store. A
        /// URN the user has never received also comes back empty; DeleteFromServer rejects that
        /// case outright, and UpdateLayoutDataFromServer uses it to pick its status code.
        /// </summary>
        public Guid GetLocalUrn(Guid entityGlobalUrn, Guid activeUserUrn)
        {
            return entityGlobalUrn == Guid.Empty ? Guid.Empty : UserDataPersister.EntitiesPersister.GetLocalUrn(entityGlobalUrn, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
        }

        /// <summary>
        /// An empty HostedEntity in the result marks that no placement of this entity exists in the
        /// container. LinkFromApplication relies on this to refuse a second link into the same
        /// container.
        /// </summary>
        protected bool IsEntityAlreadyInContainer(Guid hostContainer, Guid hostedEntity, Guid activeUserUrn)
        {
            return UserDataPersister.StructurePersister.GetStructure(hostContainer, hostedEntity,
                UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn)).HostedEntity != Guid.Empty;
        }

        /// <summary>
        /// Decides whether a broadcast rights change for the sharee theme is newer than what is
        /// stored. If that theme owns the entity, its current rights count as Owner and its
        /// timestamp is the entity's PublishingStrategyLocalUpdatedAt; otherwise both values come
        /// from the theme's rights row.
        /// </summary>
        protected bool ValidRightsUpdate(Guid shareeThemeLocalUrn, Guid entityUrn, RightsEnum rights,
            DateTime localUpdatedAt, Guid activeUserUrn)
        {
            var entityStruct = UserDataPersister.EntitiesPersister.Get(entityUrn,
                    PersistenceBackend.MakeQueryExecutor(activeUserUrn));
            RightsEnum currentRights;
            DateTime currentLocalUpdatedAt;
            if (entityStruct.Owner == shareeThemeLocalUrn)
            {
                currentRights = RightsEnum.Owner;
                currentLocalUpdatedAt = entityStruct.PublishingStrategyLocalUpdatedAt;
            }
            else
            {
                // For a non-owner the rights row supplies both values, and its LocalCreatedAt, not
                // an update time, is the timestamp compared against the message.
                ActorRightStruct currentRightStruct = UserDataPersister.ThemesRightsPersister.Get(shareeThemeLocalUrn,
                    entityUrn, PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                currentRights = currentRightStruct.Rights;
                currentLocalUpdatedAt = currentRightStruct.LocalCreatedAt;
            }

            // Higher rights in enum order win at once; equal rights win only when nothing was
            // stamped yet (DateTime.MinValue) or the message is strictly later. Example with equal
            // rights: stored 10:00, a message at 10:05 is accepted, one at 10:00 or 09:55 is
            // refused. Lower candidate rights are refused whatever their time.
            return currentRights < rights || (currentRights == rights && (currentLocalUpdatedAt == DateTime.MinValue ||
                       DateTime.Compare(localUpdatedAt, currentLocalUpdatedAt) > 0));
        }

        /// <summary>
        /// Accepts when no layout data was stamped yet or the message's local time is strictly
        /// later, so an update arriving twice with the same timestamp is refused the second time.
        /// Example: stored 12:00:00, a message at 12:00:01 passes, one at 12:00:00 fails.
        /// </summary>
        protected bool ValidLayoutDataUpdate(Guid hostContainer, Guid hostedEntity, ContainerLayoutTypeEnum layoutType,
            DateTime localUpdatedAt, Guid activeUserUrn)
        {
            LayoutDataStruct current = UserDataPersister.StructurePersister.GetLayoutData(hostContainer, hostedEntity, layoutType,
                    PersistenceBackend.MakeQueryExecutor(activeUserUrn));
            return current.LocalUpdatedAt == DateTime.MinValue || DateTime.Compare(localUpdatedAt, current.LocalUpdatedAt) > 0;
        }

        /// <summary>
        /// Same last-writer rule as the layout check, applied to the entity's publishing-strategy
        /// timestamp. UpdatePublishingStrategyFromServer answers SynchronizationMessageOutdated
        /// when it fails.
        /// </summary>
        protected bool ValidPublishingStrategyUpdate(Guid hostedEntity, DateTime localUpdatedAt, Guid activeUserUrn)
        {
            var current = UserDataPersister.EntitiesPersister.Get(hostedEntity, PersistenceBackend.MakeQueryExecutor(activeUserUrn));

            return current.PublishingStrategyLocalUpdatedAt == DateTime.MinValue || DateTime.Compare(localUpdatedAt, current.PublishingStrategyLocalUpdatedAt) > 0;
        }

        /// <summary>
        /// Same rule as the publishing-strategy check, but compared with the entity's own
        /// LocalUpdatedAt.
        /// </summary>
        protected bool ValidEntityUpdate(Guid hostedEntity, DateTime localUpdatedAt, Guid activeUserUrn)
        {
            var current = UserDataPersister.EntitiesPersister.Get(hostedEntity, PersistenceBackend.MakeQueryExecutor(activeUserUrn));

            return current.LocalUpdatedAt == DateTime.MinValue || DateTime.Compare(localUpdatedAt, current.LocalUpdatedAt) > 0;
        }

        /// <summary>
        /// Unlike the other checks there is no DateTime.MinValue exemption: the link time must be
        /// strictly later than the stored placement's LocalCreatedAt.
        /// </summary>
        protected bool ValidEntityLink(Guid hostContainer, Guid hostedEntity, DateTime localLinkedAt, Guid activeUserUrn)
        {
            var structure = UserDataPersister.StructurePersister.GetStructure(hostContainer, hostedEntity, PersistenceBackend.MakeQueryExecutor(activeUserUrn));
            return DateTime.Compare(localLinkedAt, structure.LocalCreatedAt) > 0;
        }

        /// <summary>
        /// Placements are gathered only when the active user is the theme's intendant. Those in the
        /// theme's own private and public spaces are then dropped, and the delete counts as valid
        /// when nothing is left. Example: one placement in the private space and one in another
        /// container leave one entry, so the answer is false. When the user is not intendant the
        /// list stays empty and the answer is true.
        /// </summary>
        private bool DeleteValidInTheme(Guid entityLocalUrn, Guid inTheme, Guid activeUserUrn)
        {
            EntityStruct entityStruct = UserDataPersister.EntitiesPersister.Get(entityLocalUrn,
                UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
            IntendantStruct intendantStruct = UserDataPersister.IntendantsPersister.GetIntendant(inTheme, activeUserUrn,
                UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
            List<StructureStruct> structureStructs = new List<StructureStruct>();
            if (intendantStruct.IntendantUrn == activeUserUrn)
            {
                structureStructs = UserDataPersister.StructurePersister.GetAll(entityLocalUrn,
                    UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                ThemeStruct theme = UserDataPersister.ThemesPersister.Get(inTheme,
                    UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                // Placements inside the theme's own spaces do not block the delete; only
                // placements in other containers do.
                structureStructs.RemoveAll(
                    s => s.HostContainer == theme.PrivateSpace || s.HostContainer == theme.PublicSpace);
            }
            return structureStructs.Count == 0;
        }
        
        private bool ContainClassedResources(Guid entity, Guid activeUserUrn)
        {
            return false;
        }
        
        /// <summary>
        /// Hands the persister's backend, the daemon parameters, the persister and the logger to
        /// the base controller, and keeps the file manager for file resources.
        /// </summary>
        public EntitiesController(IDaemonParameters daemonParameters, IUserDataPersister userDataPersister, ILogger logger, FileManagement fileManagement) : base(userDataPersister.PersistenceBackend, daemonParameters, userDataPersister, logger)
        {
            _fileManagement = fileManagement;
        }

        /// <summary>
        /// For each resource named by global URN, translates it to a local URN and asks for
        /// associations still pointing at it, passing Guid.Empty and null as the last two
        /// arguments. A resource that still has an association is skipped; otherwise its Url or
        /// File record is deleted in the caller's transaction, which the caller must execute.
        /// Resource types other than Url and File fall through the switch untouched.
        /// </summary>
        protected void PrepareToRemoveResources(IEnumerable<SD_FullServerSnapshotDeserialization.ResourceWithAssociations> resources, Guid activeUserUrn, ITransaction transaction)
        {
            foreach (var resource in resources)
            {
                Guid localUrn = UserDataPersister.ResourcesPersister.GetLocalUrn(resource.urn,
                    UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                IEnumerable<AssociationStruct> assocs = UserDataPersister.AssociationsPersister.GetAllAssociationsFromResource(localUrn,
                    UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn), Guid.Empty, null);
                if (assocs.Any()) continue;
                switch (resource.type)
                {
                    case ResourceTypeEnum.Url:
                        UserDataPersister.UrlPersister.Delete(localUrn, transaction);
                        break;
                    case ResourceTypeEnum.File:
                        UserDataPersister.FilePersister.Delete(localUrn, transaction);
                        break;
                }
            }
        }

        /// <summary>
        /// When isApparition is true, creates the missing associations between each resource and
        /// the selbeto, and creates the resource record if it is absent. When false, only deletes
        /// those associations; resource records are left for PrepareToRemoveResources.
        /// </summary>
        protected void HandleResourcesFromSocialBroadcast(IEnumerable<SD_FullServerSnapshotDeserialization.ResourceWithAssociations> resources, Guid selbetoLocalUrn, Guid activeUserUrn, bool isApparition,
            ITransaction transaction)
        {
            foreach (var resource in resources)
            {
                // The resource's local URN is resolved once, before the association loop, and
                // serves both the associations and the record check below.
                Guid resourceLocalUrn = UserDataPersister.ResourcesPersister.GetLocalUrn(resource.urn,
                    UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                // An empty associations list changes no association, but an appearing resource
                // still gets its record created below.
                foreach (var association in resource.associations)
                {
                    // Each association names its theme by global URN, so the translation is done
                    // per association, and the local theme URN is one of the keys passed to Get,
                    // Create and Delete.
                    Guid themeLocalUrn = UserDataPersister.ThemesPersister.GetLocalUrn(association.inTheme,
                        UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                    // Disappearance removes the association row keyed by resource, selbeto,
                    // creator and theme; the resource record itself is not touched here.
                    if (!isApparition)
                    {
                        UserDataPersister.AssociationsPersister.Delete(resourceLocalUrn,
                            selbetoLocalUrn, transaction, association.createdByUser, themeLocalUrn);
                    }
                    else
                    {
                        // The lookup uses the same four keys that Create and Delete receive, read
                        // through a separate query executor rather than the transaction.
                        var assoc = UserDataPersister.AssociationsPersister.Get(resourceLocalUrn,
                                    selbetoLocalUrn, association.createdByUser,
                                    UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn),
                                    themeLocalUrn);
                        // An empty Selbeto field means no matching association exists. The check
                        // stops a repeated broadcast from creating duplicates.
                        if (assoc.Selbeto == Guid.Empty)
                        {
                            // Both creation times are copied from the broadcast rather than taken
                            // from the local clock.
                            UserDataPersister.AssociationsPersister.Create(resourceLocalUrn,
                                selbetoLocalUrn, association.createdByUser, themeLocalUrn, 
                                association.localLastCreatedAt, association.globalLastCreatedAt, transaction);
                        }
                        
                    }
                }
                // The record is created after its associations are queued, and only when the
                // lookup finds no row (empty LocalUrn); a resource already present keeps its
                // stored title and accessor.
                if (isApparition)
                {
                    if (UserDataPersister.ResourcesPersister.Get(resourceLocalUrn,
                            UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn)).LocalUrn == Guid.Empty)
                    {
                        switch (resource.type)
                        {
                            case ResourceTypeEnum.Url:
                                // A Url record stores the accessor and the title, with Guid.Empty
                                // in the second argument.
                                UserDataPersister.UrlPersister.Create(resourceLocalUrn, Guid.Empty, resource.accessor, transaction, resource.title);
                                break;
                            case ResourceTypeEnum.File:
                                // GetRelativePath yields a pair; Item2 is passed before Item1,
                                // followed by the active user, the transaction and the title.
                                Tuple<string, string> pathFileName = _fileManagement.GetRelativePath(resource.accessor);
                                UserDataPersister.FilePersister.Create(resourceLocalUrn, Guid.Empty, pathFileName.Item2,
                                    pathFileName.Item1, activeUserUrn, transaction, resource.title);
                                break;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Writes the layout at the current local time with DateTime.MinValue as the global time,
        /// which UpdatedLayoutDataFromServer later stamps, and commits before any URN translation.
        /// The sync request carries global URNs where they exist and local ones otherwise, while
        /// the local response echoes the application's own URNs. The third tuple item is true when
        /// the entity or the container lacks a global URN, the fourth when the theme does.
        /// </summary>
        public Tuple<UpdateLayoutData_LOCRES_DA, UpdateLayoutData_SYNREQ_DS, bool, bool> UpdateLayoutDataFromApplication(
            Guid activeUserUrn, UpdateLayoutData_LOCREQ_AD messageBody)
        {
            DateTime localDateTime = LocalHub.GetCurrentDateTime();
            UpdateLayoutData_SYNREQ_DS updateLayoutDataSyncrequest;
            Guid hostedEntityGlobalUrn, hostContainerGlobalUrn, situationLocalUrn;
            try
            {
                var executor = this.PersistenceBackend.MakeTransaction(activeUserUrn);
                this.UserDataPersister.StructurePersister.UpdateLayoutData(messageBody.hostContainer, messageBody.hostedEntity,
                    messageBody.hostContainerLayoutType, messageBody.hostedEntityLayoutData, localDateTime, DateTime.MinValue, executor);
                // The commit happens inside the try, so if a later URN lookup throws, the caller
                // gets PersistenceException although the layout change is already stored.
                executor.Execute();

                hostedEntityGlobalUrn = GetGlobalUrn(messageBody.hostedEntity, activeUserUrn);
                hostContainerGlobalUrn = GetGlobalUrn(messageBody.hostContainer, activeUserUrn);
                // situationLocalUrn receives the theme's global URN here; an empty value means the
                // theme has none and the local one is sent instead.
                situationLocalUrn =
                    this.UserDataPersister.ThemesPersister.GetGlobalUrn(messageBody.situation.inTheme, this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                updateLayoutDataSyncrequest = new UpdateLayoutData_SYNREQ_DS
                {
                    hostedEntity = hostedEntityGlobalUrn == Guid.Empty ? messageBody.hostedEntity : hostedEntityGlobalUrn,
                    hostContainer = hostContainerGlobalUrn == Guid.Empty ? messageBody.hostContainer : hostContainerGlobalUrn,
                    hostContainerLayoutType = messageBody.hostContainerLayoutType,
                    hostedEntityLayoutData = messageBody.hostedEntityLayoutData,
                    situation = new Situation_SYNREQ_DS()
                    {
                        byUser = activeUserUrn,
                        inTheme = situationLocalUrn == Guid.Empty ? messageBody.situation.inTheme : situationLocalUrn,
                        localDateTime = localDateTime
                    }
                };
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);
                // The caught exception goes only to the log; callers see PersistenceException
                // carrying the message body's text.
                throw new PersistenceException(messageBody.ToString());
            }

            var updateLayoutDataLocresponse = new UpdateLayoutData_LOCRES_DA
            {
                hostedEntity = messageBody.hostedEntity,
                hostContainer = messageBody.hostContainer,
                hostContainerLayoutType = messageBody.hostContainerLayoutType,
                hostedEntityLayoutData = messageBody.hostedEntityLayoutData,
                situation = new Situation_LOCRES_DA()
                {
                    byUser = activeUserUrn,
                    inTheme = messageBody.situation.inTheme,
                    localDateTime = localDateTime
                }
            };

            // Both flags are computed from the lookups made inside the try, so they describe
            // exactly the URNs placed in the sync request.
            return Tuple.Create(updateLayoutDataLocresponse, updateLayoutDataSyncrequest,
                hostedEntityGlobalUrn == Guid.Empty || hostContainerGlobalUrn == Guid.Empty, situationLocalUrn == Guid.Empty);
        }

        /// <summary>
        /// Handles the server's confirmation of this user's own layout update. Translates URNs,
        /// reads the stored layout data first, then stamps its global updated time in a
        /// transaction. The response reports the stored layout properties rather than those in the
        /// message, with status 0.
        /// </summary>
        public Tuple<UpdateLayoutData_SYNRES_DA, int> UpdatedLayoutDataFromServer(Guid activeUserUrn, UpdateLayoutData_SYNRES_SD messageBody)
        {
            Guid localHostContainerUrn, localHostedEntityUrn, themeLocalUrn;
            LayoutDataStruct currentData = LayoutDataStruct.MakeLayoutData();

            try
            {
                localHostContainerUrn = GetLocalUrn(messageBody.hostContainer, activeUserUrn);
                localHostedEntityUrn = GetLocalUrn(messageBody.hostedEntity, activeUserUrn);
                themeLocalUrn = this.UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.situation.inTheme, this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                currentData = this.UserDataPersister.StructurePersister.GetLayoutData(localHostContainerUrn,
                    localHostedEntityUrn, messageBody.hostContainerLayoutType, this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                var executor = this.PersistenceBackend.MakeTransaction(activeUserUrn);
                this.UserDataPersister.StructurePersister.SetLayoutDataGlobalUpdatedAt(localHostContainerUrn, localHostedEntityUrn,
                    messageBody.hostContainerLayoutType, messageBody.situation.globalDateTime, executor);
                executor.Execute();
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);
                throw new PersistenceException(messageBody.ToString());
            }

            // Status 0 goes with a filled body; the refusal paths of the broadcast handlers pair a
            // null body with a StatusFactory code instead.
            return new Tuple<UpdateLayoutData_SYNRES_DA, int>(new UpdateLayoutData_SYNRES_DA
            {
                hostContainer = localHostContainerUrn,
                hostedEntity = localHostedEntityUrn,
                hostContainerLayoutType = messageBody.hostContainerLayoutType,
                hostedEntityLayoutData = currentData.LayoutDataProperties,
                situation = new Situation_SYNRES_DA()
                {
                    byUser = messageBody.situation.byUser,
                    inTheme = themeLocalUrn,
                    globalDateTime = messageBody.situation.globalDateTime
                }
            }, 0);
        }

        /// <summary>
        /// Applies a layout change made by another client. After URN translation the staleness
        /// check runs; on failure nothing is written and the result is a null body with a status
        /// code. Otherwise the layout data and its global updated time are written in one
        /// transaction.
        /// </summary>
        public Tuple<UpdateLayoutData_BRCAST_DA, int> UpdateLayoutDataFromServer(Guid activeUserUrn,
            UpdateLayoutData_BRCAST_SD messageBody)
        {
            Guid localHostContainerUrn, localHostedEntityUrn, themeLocalUrn;
            try
            {
                localHostContainerUrn = GetLocalUrn(messageBody.hostContainer, activeUserUrn);
                localHostedEntityUrn = GetLocalUrn(messageBody.hostedEntity, activeUserUrn);
                themeLocalUrn = this.UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.situation.inTheme,
                    this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                // The status says why the update is refused: a hosted entity with no local URN
                // yields SynchronizationEntityUnknown, anything else
                // SynchronizationMessageOutdated, for example a broadcast whose local time equals
                // the stored one.
                if (!this.ValidLayoutDataUpdate(localHostContainerUrn, localHostedEntityUrn, messageBody.hostContainerLayoutType,
                        messageBody.situation.localDateTime, activeUserUrn))
                    return new Tuple<UpdateLayoutData_BRCAST_DA, int>(null,
                        localHostedEntityUrn == Guid.Empty
                            ? StatusFactory.SynchronizationEntityUnknown.Code
                            : StatusFactory.SynchronizationMessageOutdated.Code);
                
                var executor = this.PersistenceBackend.MakeTransaction(activeUserUrn);
                this.UserDataPersister.StructurePersister.UpdateLayoutData(localHostContainerUrn, localHostedEntityUrn,
                    messageBody.hostContainerLayoutType, messageBody.hostedEntityLayoutData, messageBody.situation.localDateTime,
                    messageBody.situation.globalDateTime, executor);
                this.UserDataPersister.StructurePersister.SetLayoutDataGlobalUpdatedAt(localHostContainerUrn, localHostedEntityUrn,
                    messageBody.hostContainerLayoutType, messageBody.situation.globalDateTime, executor);
                
                executor.Execute();
                
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);

                throw new PersistenceException(messageBody.ToString());
            }

            // The broadcast response replaces container, entity and theme with local URNs but
            // keeps the sender's byUser and the server time.
            return new Tuple<UpdateLayoutData_BRCAST_DA, int>(
                new UpdateLayoutData_BRCAST_DA
                {
                    hostContainer = localHostContainerUrn,
                    hostedEntity = localHostedEntityUrn,
                    hostContainerLayoutType = messageBody.hostContainerLayoutType,
                    hostedEntityLayoutData = messageBody.hostedEntityLayoutData,
                    situation = new Situation_BRCAST_DA()
                    {
                        byUser = messageBody.situation.byUser,
                        globalDateTime = messageBody.situation.globalDateTime,
                        inTheme = themeLocalUrn
                    }
                }, 0);
        }

        /// <summary>
        /// Queues a publication into the caller's transaction and reports whether anything was
        /// queued. Both refusals, a Private strategy and advertising a Private entity, return false
        /// before any write, so the caller can skip Execute. On success the entity's strategy may
        /// change, and its placement in the host container is rebuilt with gesture PUBLISH and its
        /// layout data.
        /// </summary>
        protected bool Publish(Guid publisher, PublishingStrategyEnum publishingStrategyEnum, Guid hostContainer, Guid hostedEntity, ContainerLayoutTypeEnum hostContainerLayoutType, Dictionary<string, int> layoutDataProperties,
            DateTime localDateTime, DateTime globalDateTime, Guid byUser, Guid inThemeLocalUrn, Guid activeUserUrn, ITransaction transaction)
        {
            if (publishingStrategyEnum == PublishingStrategyEnum.Private)
            {
                Logger.Log(LoggerMessageTypes.SYNCERROR, "Publish message should not have a private publishing strategy");
                return false;
            }
            EntityStruct entityStruct = this.UserDataPersister.EntitiesPersister.Get(hostedEntity, this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
            // When a non-owner publishes as PUBLIC, this is an advertisement. The entity's own
            // strategy is left unchanged, and the entity must not be PRIVATE. Otherwise the
            // strategy is set.
            if (entityStruct.Owner != publisher && publishingStrategyEnum == PublishingStrategyEnum.Icon)
            {
                if (entityStruct.PublishingStrategy == PublishingStrategyEnum.Private)
                {
                    Logger.Log(LoggerMessageTypes.SYNCERROR,
                        "Can't advertise an EntityStruct with a private publishing strategy");
                    return false;
                }
                Logger.Log(LoggerMessageTypes.EVENT, "Advertise");
            }
            else
            {
                this.UserDataPersister.EntitiesPersister.SetPublishingStrategy(hostedEntity, publishingStrategyEnum, localDateTime, transaction);
            }
            // Deleting before creating means a re-publication into a container where the entity
            // already sits replaces that placement instead of adding a second one; both steps go
            // into the same transaction.
            this.UserDataPersister.StructurePersister.Delete(hostContainer, hostedEntity, transaction);
            this.UserDataPersister.StructurePersister.Create(hostContainer, hostedEntity, hostContainerLayoutType, localDateTime, globalDateTime, byUser,inThemeLocalUrn, "PUBLISH", Guid.Empty, transaction);
            this.UserDataPersister.StructurePersister.UpdateLayoutData(hostContainer, hostedEntity, hostContainerLayoutType, layoutDataProperties, localDateTime, globalDateTime, transaction);
            return true;
        }

        /// <summary>
        /// Passes the situation theme as publisher, so Publish treats the call as the owner's only
        /// when that theme owns the entity. Returns null with nothing committed when Publish
        /// refuses. After the commit, URNs are translated for the sync request with local
        /// fallbacks, and the two flags report missing global URNs as in the other FromApplication
        /// methods.
        /// </summary>
        public Tuple<PublishEntity_LOCRES_DA, Publish_SYNREQ_DS, bool, bool> PublishFromApplication(Guid activeUserUrn, PublishEntity_LOCREQ_AD messageBody)
        {
            DateTime localDateTime = LocalHub.GetCurrentDateTime();
            Guid inThemeLocalUrn = messageBody.situation.inTheme;
            Publish_SYNREQ_DS publishSyncrequest;
            Guid entityGlobalUrn, structureGlobalUrn, themeGlobalUrn;

            try
            {
                var executor = UserDataPersister.PersistenceBackend.MakeTransaction(activeUserUrn);
                // The global time is DateTime.MinValue until PublishedFromServer stamps it, and
                // the active user serves both as byUser and as the query scope.
                if (Publish(inThemeLocalUrn, messageBody.publishingStrategy, messageBody.structure.hostContainer, messageBody.entity,
                    messageBody.structure.hostContainerLayoutType, messageBody.structure.hostedEntityLayoutData, localDateTime, DateTime.MinValue, activeUserUrn, messageBody.situation.inTheme, activeUserUrn, executor))
                    executor.Execute();
                else return null;

                entityGlobalUrn = GetGlobalUrn(messageBody.entity, activeUserUrn);
                structureGlobalUrn = GetGlobalUrn(messageBody.structure.hostContainer, activeUserUrn);
                themeGlobalUrn = this.UserDataPersister.ThemesPersister.GetGlobalUrn(messageBody.situation.inTheme, this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                publishSyncrequest = new Publish_SYNREQ_DS
                {
                    entity = entityGlobalUrn == Guid.Empty ? messageBody.entity : entityGlobalUrn,
                    publishingStrategy = messageBody.publishingStrategy,
                    structure = new CreateSelbeto_LOCRES_DA.Structure
                    {
                        hostContainer = structureGlobalUrn == Guid.Empty ? messageBody.structure.hostContainer : structureGlobalUrn,
                        hostContainerLayoutType = messageBody.structure.hostContainerLayoutType,
                        hostedEntityLayoutData = messageBody.structure.hostedEntityLayoutData
                    },
                    situation = new Situation_SYNREQ_DS
                    {
                        byUser = activeUserUrn,
                        inTheme = themeGlobalUrn == Guid.Empty ? messageBody.situation.inTheme : themeGlobalUrn,
                        localDateTime = localDateTime
                    }
                };
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);

                throw new PersistenceException(messageBody.ToString());
            }

            var publishEntityLocresponse = new PublishEntity_LOCRES_DA
            {
                entity = messageBody.entity,
                publishingStrategy = messageBody.publishingStrategy,
                structure = new CreateSelbeto_LOCRES_DA.Structure
                {
                    hostContainer = messageBody.structure.hostContainer,
                    hostContainerLayoutType = messageBody.structure.hostContainerLayoutType,
                    hostedEntityLayoutData = messageBody.structure.hostedEntityLayoutData
                },
                situation = new Situation_LOCRES_DA
                {
                    byUser = activeUserUrn,
                    inTheme = messageBody.situation.inTheme,
                    localDateTime = localDateTime
                }
            };

            return Tuple.Create(publishEntityLocresponse, publishSyncrequest,
                entityGlobalUrn == Guid.Empty || structureGlobalUrn == Guid.Empty, themeGlobalUrn == Guid.Empty);
        }

        /// <summary>
        /// Accepts the server's confirmation only when the active user made the publication. The
        /// entity's global published time and the placement's global created time are then both set
        /// to the server time in one transaction. Any other byUser yields a null body with
        /// SynchronizationMalformedMessage.
        /// </summary>
        public Tuple<PublishEntity_SYNRES_DA, int> PublishedFromServer(Guid activeUserUrn, PublishEntity_SYNRES_SD messageBody)
        {
            Guid entityLocalUrn, structureLocalUrn, themeLocalUrn;

            try
            {
                entityLocalUrn = GetLocalUrn(messageBody.entity, activeUserUrn);
                structureLocalUrn = GetLocalUrn(messageBody.structure.hostContainer, activeUserUrn);
                themeLocalUrn = this.UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.situation.inTheme, this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                if (messageBody.situation.byUser == activeUserUrn)
                {
                    var executor = this.UserDataPersister.PersistenceBackend.MakeTransaction(activeUserUrn);
                    this.UserDataPersister.EntitiesPersister.SetGlobalPublishedAt(entityLocalUrn,
                        messageBody.situation.globalDateTime, executor);
                    this.UserDataPersister.StructurePersister.SetStructureGlobalCreatedAt(structureLocalUrn, entityLocalUrn, messageBody.situation.globalDateTime, executor);
                    executor.Execute();
                }
                else
                    return new Tuple<PublishEntity_SYNRES_DA, int>(null, StatusFactory.SynchronizationMalformedMessage.Code);
                
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);
                throw new PersistenceException(messageBody.ToString());
            }

            return new Tuple<PublishEntity_SYNRES_DA, int>(new PublishEntity_SYNRES_DA
            {
                entity = entityLocalUrn,
                structure = new PublishEntity_SYNRES_SD.Structure
                {
                    hostContainer = structureLocalUrn
                },
                situation = new Situation_SYNRES_DA
                {
                    byUser = messageBody.situation.byUser,
                    inTheme = themeLocalUrn,
                    globalDateTime = messageBody.situation.globalDateTime
                }
            }, 0);
        }

        /// <summary>
        /// Only the owner theme can change the strategy: when the situation theme is not the
        /// entity's Owner, the method logs and returns null before any write. A change to Private
        /// also removes the entity from every public space in the same transaction. The sync
        /// request and flags are then built as in the other FromApplication methods.
        /// </summary>
        public Tuple<UpdateEntityPublishingStrategy_LOCRES_DA, UpdatePublishingStrategy_SYNREQ_DS, bool, bool> UpdatePublishingStrategyFromApplication(Guid activeUserUrn, UpdateEntityPublishingStrategy_LOCREQ_AD messageBody)
        {
            DateTime localDateTime = LocalHub.GetCurrentDateTime();
            Guid inThemeLocalUrn = messageBody.situation.inTheme;
            UpdatePublishingStrategy_SYNREQ_DS updateEntityPublishingStrategySyncrequest;
            Guid entityGlobalUrn, structureGlobalUrn, themeGlobalUrn;

            try
            {
                var current = UserDataPersister.EntitiesPersister.Get(messageBody.entity,
                    UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                if (inThemeLocalUrn != current.Owner)
                {
                    Logger.Log(LoggerMessageTypes.SYNCERROR,
                        "EntityStruct owner (in the database) is not the emitter (byTheme OR publishedBy)");
                    return null;
                }

                var executor = this.PersistenceBackend.MakeTransaction(activeUserUrn);
                this.UserDataPersister.EntitiesPersister.SetPublishingStrategy(messageBody.entity,
                    messageBody.publishingStrategy, localDateTime, executor);
                Logger.Log(LoggerMessageTypes.EVENT, "Update PublishingStrategy of EntityStruct " + messageBody.entity +
                                                     " to " + messageBody.publishingStrategy);
                if (messageBody.publishingStrategy == PublishingStrategyEnum.Private)
                {
                    this.UserDataPersister.StructurePersister.DeleteEntityFromAllPublicSpaces(messageBody.entity, executor);
                    Logger.Log(LoggerMessageTypes.EVENT, "Remove EntityStruct " + messageBody.entity + " from all publicSpace");
                }
                executor.Execute();

                entityGlobalUrn = GetGlobalUrn(messageBody.entity, activeUserUrn);
                structureGlobalUrn = GetGlobalUrn(messageBody.structure.hostContainer, activeUserUrn);
                themeGlobalUrn = this.UserDataPersister.ThemesPersister.GetGlobalUrn(messageBody.situation.inTheme, 
                    this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                updateEntityPublishingStrategySyncrequest = new UpdatePublishingStrategy_SYNREQ_DS
                {
                    entity = entityGlobalUrn == Guid.Empty ? messageBody.entity : entityGlobalUrn,
                    publishingStrategy = messageBody.publishingStrategy,
                    structure = new UpdateEntityPublishingStrategy_LOCREQ_AD.Structure
                    {
                        hostContainer = structureGlobalUrn == Guid.Empty ? messageBody.structure.hostContainer : structureGlobalUrn,
                    },
                    situation = new Situation_SYNREQ_DS
                    {
                        byUser = activeUserUrn,
                        inTheme =  themeGlobalUrn == Guid.Empty ? messageBody.situation.inTheme : themeGlobalUrn,
                        localDateTime = localDateTime
                    }
                };
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);

                throw new PersistenceException(messageBody.ToString());
            }

            var updateEntityPublishingStrategyLocresponse = new UpdateEntityPublishingStrategy_LOCRES_DA
            {
                entity = messageBody.entity,
                publishingStrategy = messageBody.publishingStrategy,
                structure = new UpdateEntityPublishingStrategy_LOCREQ_AD.Structure
                {
                    hostContainer = messageBody.structure.hostContainer,
                },
                situation = new Situation_LOCRES_DA
                {
                    byUser = activeUserUrn,
                    inTheme = messageBody.situation.inTheme,
                    localDateTime = localDateTime
                }
            };

            return Tuple.Create(updateEntityPublishingStrategyLocresponse, updateEntityPublishingStrategySyncrequest,
                entityGlobalUrn == Guid.Empty || structureGlobalUrn == Guid.Empty, themeGlobalUrn == Guid.Empty);
        }

        /// <summary>
        /// Stamps the entity's global published time from the server's confirmation. The call
        /// receives a query executor, not a transaction, so there is no Execute step here; the
        /// response carries local URNs and status 0.
        /// </summary>
        public Tuple<UpdateEntityPublishingStrategy_SYNRES_DA, int> UpdatedPublishingStrategyFromServer(Guid activeUserUrn, UpdateEntityPublishingStrategy_SYNRES_SD messageBody)
        {
            Guid entityLocalUrn, structureLocalUrn, themeLocalUrn;
            try
            {
                entityLocalUrn = GetLocalUrn(messageBody.entity, activeUserUrn);
                structureLocalUrn = GetLocalUrn(messageBody.structure.hostContainer, activeUserUrn);
                themeLocalUrn = this.UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.situation.inTheme, 
                    this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                this.UserDataPersister.EntitiesPersister.SetGlobalPublishedAt(entityLocalUrn,
                    messageBody.situation.globalDateTime, this.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);
                throw new PersistenceException(messageBody.ToString());
            }

            return new Tuple<UpdateEntityPublishingStrategy_SYNRES_DA, int>(new UpdateEntityPublishingStrategy_SYNRES_DA()
            { 
                entity = entityLocalUrn,
                structure = new UpdateEntityPublishingStrategy_SYNRES_SD.Structure()
                {
                    hostContainer = structureLocalUrn,
                },
                situation = new Situation_SYNRES_DA
                {
                    byUser = messageBody.situation.byUser,
                    inTheme = themeLocalUrn,
                    globalDateTime = messageBody.situation.globalDateTime
                }
            }, 0);
        }

        /// <summary>
        /// Applies a publishing-strategy change broadcast by the server. A PRIVATE strategy can
        /// remove the selbeto entirely when its only placement is the message's container.
        /// Resources discovered with the change are added, and disappeared resources are removed
        /// only when the user can no longer see the entity.
        /// </summary>
        public Tuple<UpdateEntityPublishingStrategy_BRCAST_DA, int> UpdatePublishingStrategyFromServer(Guid activeUserUrn, UpdateEntityPublishingStrategy_BRCAST_SD messageBody)
        {
            // Set only when the whole selbeto is deleted below; it later decides whether
            // disappeared resources are removed without checking the user's remaining access.
            bool orphan = false;
            Guid entityLocalUrn, structureLocalUrn, inThemeLocalUrn;
            try
            {
                entityLocalUrn = GetLocalUrn(messageBody.entity, activeUserUrn);
                structureLocalUrn = GetLocalUrn(messageBody.structure.hostContainer,activeUserUrn);
                inThemeLocalUrn = this.UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.situation.inTheme,
                    this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                // A broadcast not strictly newer than the stored publishing-strategy time is
                // answered with SynchronizationMessageOutdated and changes nothing.
                if (!ValidPublishingStrategyUpdate(entityLocalUrn, messageBody.situation.localDateTime, activeUserUrn))
                    return new Tuple<UpdateEntityPublishingStrategy_BRCAST_DA, int>(
                        null, StatusFactory.SynchronizationMessageOutdated.Code);

                var executor = this.PersistenceBackend.MakeTransaction(activeUserUrn);

                // For Private, the path depends first on whether the theme has a local URN. With
                // an unknown theme, the user's own change updates the strategy and clears public
                // spaces, while another user's change goes through the orphan check. With a known
                // theme, a related theme only clears public spaces, and an unrelated one goes
                // through the orphan check.
                if (messageBody.publishingStrategy == PublishingStrategyEnum.Private)
                {
                    //Remove entity from all public spaces
                    if (inThemeLocalUrn == Guid.Empty)
                    {
                        // The user's own change coming back from the server: the strategy and
                        // global published time are set directly, without the orphan check.
                        if (messageBody.situation.byUser == activeUserUrn)
                        {
                            //Remove entity from all public spaces
                            this.UserDataPersister.StructurePersister.DeleteEntityFromAllPublicSpaces(entityLocalUrn, executor);
                            Logger.Log(LoggerMessageTypes.EVENT, "Remove Entity " + entityLocalUrn + " from all publicSpace");
                            this.UserDataPersister.EntitiesPersister.SetPublishingStrategy(entityLocalUrn,
                                messageBody.publishingStrategy, messageBody.situation.localDateTime, executor);
                            this.UserDataPersister.EntitiesPersister.SetGlobalPublishedAt(entityLocalUrn, messageBody.situation.globalDateTime, executor);
                            Logger.Log(LoggerMessageTypes.EVENT, "Update PublishingStrategy of Entity " + entityLocalUrn +
                                                                 " to " + messageBody.publishingStrategy);
                        }
                        else
                        {
                            // Exactly one placement, in the message's container, means that
                            // placement is the user's only link. The selbeto is deleted and
                            // marked orphan, so its disappeared resources are removed
                            // unconditionally below.
                            List<StructureStruct> structureStructs = this.UserDataPersister.StructurePersister.GetAll(entityLocalUrn,
                                this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                            // Le sémiotag en question n'est lié qu'à l'utilisateur, il faut donc purger toutes ses traces
                            if (structureStructs.Count == 1 &&
                                structureStructs.First().HostContainer == structureLocalUrn)
                            {
                                //Delete the selbeto
                                this.UserDataPersister.SelbetosPersister.Delete(entityLocalUrn, executor);
                                orphan = true;
                                Logger.Log(LoggerMessageTypes.EVENT, "Complete Remove of Entity and Selbeto " + entityLocalUrn);
                            }
                            else
                            {
                                this.UserDataPersister.EntitiesPersister.SetPublishingStrategy(entityLocalUrn,
                                    messageBody.publishingStrategy, messageBody.situation.localDateTime, executor);
                                this.UserDataPersister.EntitiesPersister.SetGlobalPublishedAt(entityLocalUrn,
                                    messageBody.situation.globalDateTime, executor);
                                Logger.Log(LoggerMessageTypes.EVENT,
                                    "Update PublishingStrategy of Entity " + entityLocalUrn + " to " +
                                    messageBody.publishingStrategy);
                            }
                            // Runs whichever way the orphan check went, including after the
                            // selbeto delete.
                            this.UserDataPersister.StructurePersister.DeleteEntityFromAllPublicSpaces(entityLocalUrn, executor);
                            Logger.Log(LoggerMessageTypes.EVENT, "Remove Entity " + entityLocalUrn + " from all publicSpace");
                        }
                    }
                    else
                    {
                        // If the theme is among the user's related themes, only public placements
                        // are removed; the stored strategy and global published time are left as
                        // they are in this branch.
                        List<Guid> guids = this.UserDataPersister.ThemesPersister.GetRelatedThemesUrn(activeUserUrn, 
                            this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                        if (guids.Exists(c => c == inThemeLocalUrn))
                        {
                            //Remove entity from all public spaces
                            this.UserDataPersister.StructurePersister.DeleteEntityFromAllPublicSpaces(entityLocalUrn, executor);
                            Logger.Log(LoggerMessageTypes.EVENT, "Remove Entity " + entityLocalUrn + " from all publicSpace");
                        }
                        else
                        {
                            // For a theme not related to the user, this repeats the handling of
                            // another user's change with an unknown theme.
                            List<StructureStruct> structureStructs = this.UserDataPersister.StructurePersister.GetAll(entityLocalUrn,
                                this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                            // Le sémiotag en question n'est lié qu'à l'utilisateur, il faut donc purger toutes ses traces
                            if (structureStructs.Count == 1 && structureStructs.First().HostContainer == structureLocalUrn)
                            {
                                //Delete the selbeto
                                this.UserDataPersister.SelbetosPersister.Delete(entityLocalUrn, executor);
                                orphan = true;
                                Logger.Log(LoggerMessageTypes.EVENT, "Complete Remove of Entity and Selbeto " + entityLocalUrn);
                            }
                            else
                            {
                                this.UserDataPersister.EntitiesPersister.SetPublishingStrategy(entityLocalUrn,
                                    messageBody.publishingStrategy, messageBody.situation.localDateTime, executor);
                                this.UserDataPersister.EntitiesPersister.SetGlobalPublishedAt(entityLocalUrn, messageBody.situation.globalDateTime, executor);
                                Logger.Log(LoggerMessageTypes.EVENT, "Update PublishingStrategy of Entity " + entityLocalUrn +
                                                                     " to " + messageBody.publishingStrategy);
                            }
                            this.UserDataPersister.StructurePersister.DeleteEntityFromAllPublicSpaces(entityLocalUrn, executor);
                            Logger.Log(LoggerMessageTypes.EVENT, "Remove Entity " + entityLocalUrn + " from all publicSpace");
                        }
                    }
                }
                else
                {
                    // Non-private strategies need no placement cleanup: only the strategy, with
                    // the message's local time, and the global published time are written.
                    this.UserDataPersister.EntitiesPersister.SetPublishingStrategy(entityLocalUrn, messageBody.publishingStrategy, messageBody.situation.localDateTime, executor);
                    this.UserDataPersister.EntitiesPersister.SetGlobalPublishedAt(entityLocalUrn, messageBody.situation.globalDateTime, executor);
                    Logger.Log(LoggerMessageTypes.EVENT, "Update PublishingStrategy of Entity " + entityLocalUrn + " to " + messageBody.publishingStrategy);
                }

                // Discovered resources are attached whatever the strategy or the orphan outcome,
                // in the same transaction.
                if (messageBody.discoveredResources != null)
                {
                    HandleResourcesFromSocialBroadcast(messageBody.discoveredResources, entityLocalUrn, activeUserUrn,
                        true, executor);
                }
                if (messageBody.disappearedResources != null)
                {
                    // An orphaned selbeto has just been deleted, so its disappeared resources are
                    // detached without further checks.
                    if (orphan)
                        HandleResourcesFromSocialBroadcast(messageBody.disappearedResources, entityLocalUrn,
                            activeUserUrn, false, executor);
                    else
                    {
                        // Otherwise the associations go only if the user has lost sight of the
                        // entity: the owner is neither one of the user's related themes nor the
                        // user, and no rights row among those themes reaches Icon. Example:
                        // related themes A and B, owner C, A holds a right below Icon and B holds
                        // none, so the resources are detached; if A held Icon or more they stay.
                        // When the owner is among them nothing is detached.
                        SelbetoStruct selbetoStruct =
                            this.UserDataPersister.SelbetosPersister.Get(entityLocalUrn,
                                this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                        List<Guid> relatedThemes = this.UserDataPersister.ThemesPersister.GetRelatedThemesUrn(activeUserUrn, 
                            this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                        // Adding the user's own URN lets an entity owned directly by the user
                        // count as visible.
                        relatedThemes.Add(activeUserUrn);
                        if (!relatedThemes.Contains(selbetoStruct.EntityStruct.Owner))
                        {
                            List<ActorRightStruct> rightStructs = this.UserDataPersister.ThemesRightsPersister.GetAllFromThemeList(relatedThemes,
                                            entityLocalUrn, 
                                            this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                            if (rightStructs.Count == 0 || rightStructs.All(r => r.Rights < RightsEnum.Icon))
                            {
                                //Remove resources
                                HandleResourcesFromSocialBroadcast(messageBody.disappearedResources, entityLocalUrn,
                                    activeUserUrn, false, executor);
                            }
                        }
                    }
                        
                }
                // Every write queued by this handler, from strategy changes to resource handling,
                // is committed here together.
                executor.Execute();
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);

                throw new PersistenceException(messageBody.ToString());
            }

            return new Tuple<UpdateEntityPublishingStrategy_BRCAST_DA, int>(new UpdateEntityPublishingStrategy_BRCAST_DA()
            {
                entity = entityLocalUrn,
                publishingStrategy = messageBody.publishingStrategy,
                structure = new UpdateEntityPublishingStrategy_LOCREQ_AD.Structure
                {
                    hostContainer = structureLocalUrn,
                },
                situation = new Situation_BRCAST_DA
                {
                    byUser = messageBody.situation.byUser,
                    inTheme = inThemeLocalUrn,
                    globalDateTime = messageBody.situation.globalDateTime
                }
            }, 0);
        }

        /// <summary>
        /// Shares the entity into a host container for the sharee theme. With Owner rights the
        /// entity is transferred: the sharee becomes owner, the strategy resets to Private, the
        /// sharee's rights row is deleted, placements in the situation theme's public and private
        /// spaces are dropped and associations are moved to the sharee. Other rights only update
        /// the sharee's rights row. The placement is then created with gesture TRANSFERED or SHARE
        /// and its layout written, all in one transaction.
        /// </summary>
        public Tuple<ShareEntity_LOCRES_DA, Share_SYNREQ_DS, bool, bool> ShareFromApplication(Guid activeUserUrn, ShareEntity_LOCREQ_AD messageBody)
        {
            DateTime localdatetime = LocalHub.GetCurrentDateTime();
            Guid entityGlobalUrn, structureGlobalUrn, situationLocalUrn, shareeThemeGlobalUrn;
            situationLocalUrn = messageBody.situation.inTheme;
            Share_SYNREQ_DS shareSyncrequest;

            try
            {
                var executor = this.PersistenceBackend.MakeTransaction(activeUserUrn);
                var structure = UserDataPersister.StructurePersister.GetStructure(messageBody.structure.hostContainer, messageBody.entity,
                    UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                // Only an existing LINK placement, with its layout data, is removed; the Create
                // below then puts the placement back into the same container with the share
                // gesture.
                if (structure.HostedEntity != Guid.Empty && structure.Gesture == "LINK")
                {
                    this.UserDataPersister.StructurePersister.Delete(messageBody.structure.hostContainer, messageBody.entity,
                        executor);
                    this.UserDataPersister.StructurePersister.DeleteLayoutData(messageBody.structure.hostContainer, messageBody.entity,
                        executor);
                }
                // Transfert du sémiotag au partageur
                if (messageBody.rights == RightsEnum.Owner)
                {
                    // Update ownership on EntityStruct table
                    this.UserDataPersister.EntitiesPersister.SetOwner(messageBody.entity, messageBody.shareeTheme, executor);
                    this.UserDataPersister.EntitiesPersister.SetPublishingStrategy(messageBody.entity, PublishingStrategyEnum.Private,
                        localdatetime, executor);
                    // Delete all rights on selbeto relative to Entity
                    this.UserDataPersister.ThemesRightsPersister.Delete(messageBody.shareeTheme, messageBody.entity, executor);
                    // Delete all references to that selbeto in the theme's public and private spaces
                    this.UserDataPersister.StructurePersister.Delete(
                        this.UserDataPersister.ThemesPersister.GetSpaceLocalUrn(situationLocalUrn, ThemeSpaceVisibilityEnum.Public,
                            this.PersistenceBackend.MakeQueryExecutor(activeUserUrn)),
                        messageBody.entity, executor);
                    this.UserDataPersister.StructurePersister.Delete(
                        this.UserDataPersister.ThemesPersister.GetSpaceLocalUrn(situationLocalUrn, ThemeSpaceVisibilityEnum.Private,
                            this.PersistenceBackend.MakeQueryExecutor(activeUserUrn)),
                        messageBody.entity, executor);
                    UserDataPersister.AssociationsPersister.ChangeAllAssociationsInThemeMadeWithSelbeto(messageBody.entity, messageBody.shareeTheme, executor);
                }
                else
                {
                    // Set right for ShareeTheme
                    this.UserDataPersister.ThemesRightsPersister.Update(messageBody.shareeTheme, messageBody.entity,
                        localdatetime, DateTime.MinValue, messageBody.rights, executor);
                }
                // Add it in the shareethemeurn
                this.UserDataPersister.StructurePersister.Create(messageBody.structure.hostContainer, messageBody.entity,
                    messageBody.structure.hostContainerLayoutType,
                    localdatetime, DateTime.MinValue, activeUserUrn, messageBody.shareeTheme,
                    messageBody.rights == RightsEnum.Owner ? "TRANSFERED" : "SHARE",
                    Guid.Empty, executor);
                this.UserDataPersister.StructurePersister.UpdateLayoutData(messageBody.structure.hostContainer, messageBody.entity,
                    messageBody.structure.hostContainerLayoutType, messageBody.structure.hostedEntityLayoutData, localdatetime,
                    DateTime.MinValue, executor);
                executor.Execute();

                entityGlobalUrn = GetGlobalUrn(messageBody.entity, activeUserUrn);
                structureGlobalUrn = GetGlobalUrn(messageBody.structure.hostContainer, activeUserUrn);
                situationLocalUrn = this.UserDataPersister.ThemesPersister.GetGlobalUrn(messageBody.situation.inTheme, this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                shareeThemeGlobalUrn =
                    this.UserDataPersister.ThemesPersister.GetGlobalUrn(messageBody.shareeTheme, this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                shareSyncrequest = new Share_SYNREQ_DS
                {
                    entity = entityGlobalUrn == Guid.Empty ? messageBody.entity : entityGlobalUrn,
                    rights = messageBody.rights,
                    shareeTheme = shareeThemeGlobalUrn == Guid.Empty ? messageBody.shareeTheme : shareeThemeGlobalUrn,
                    structure = new CreateSelbeto_LOCRES_DA.Structure
                    {
                        hostContainer = structureGlobalUrn == Guid.Empty ? messageBody.structure.hostContainer : structureGlobalUrn,
                        hostContainerLayoutType = messageBody.structure.hostContainerLayoutType,
                        hostedEntityLayoutData = messageBody.structure.hostedEntityLayoutData
                    },
                    situation = new Situation_SYNREQ_DS
                    {
                        byUser = activeUserUrn,
                        inTheme = situationLocalUrn == Guid.Empty ? messageBody.situation.inTheme : situationLocalUrn,
                        localDateTime = localdatetime
                    }
                };
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);

                throw new PersistenceException(messageBody.ToString());
            }

            var shareEntityLocresponse = new ShareEntity_LOCRES_DA
            {
                entity = messageBody.entity,
                rights = messageBody.rights,
                shareeTheme = messageBody.shareeTheme,
                structure = new CreateSelbeto_LOCRES_DA.Structure
                {
                    hostContainer = messageBody.structure.hostContainer,
                    hostContainerLayoutType = messageBody.structure.hostContainerLayoutType,
                    hostedEntityLayoutData = messageBody.structure.hostedEntityLayoutData
                },
                situation = new Situation_LOCRES_DA
                {
                    byUser = activeUserUrn,
                    inTheme = messageBody.situation.inTheme,
                    localDateTime = localdatetime
                }
            };

            // Unlike the single-theme methods, the fourth item is true when either the situation
            // theme or the sharee theme lacks a global URN.
            return Tuple.Create(shareEntityLocresponse, shareSyncrequest,
                entityGlobalUrn == Guid.Empty || structureGlobalUrn == Guid.Empty, situationLocalUrn == Guid.Empty || shareeThemeGlobalUrn == Guid.Empty);
        }

        /// <summary>
        /// Confirms a share. Stamps the placement's global created time and, when a rights row
        /// exists for the sharee theme and is not Owner, that row's global created time too, all in
        /// one transaction. The response gives the sharee and situation themes as local URNs.
        /// </summary>
        public Tuple<ShareEntity_SYNRES_DA, int> SharedFromServer(Guid activeUserUrn, ShareEntity_SYNRES_SD messageBody)
        {
            Guid entityLocalUrn, structureLocalUrn, themeLocalOriginUrn, themeLocalDestinationUrn;
            ActorRightStruct shareeThemeRights;
            try
            {
                entityLocalUrn = GetLocalUrn(messageBody.entity, activeUserUrn);
                structureLocalUrn = GetLocalUrn(messageBody.structure.hostContainer, activeUserUrn);
                themeLocalOriginUrn = this.UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.situation.inTheme, 
                    this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                themeLocalDestinationUrn = this.UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.shareeTheme, 
                    this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                shareeThemeRights = this.UserDataPersister.ThemesRightsPersister.Get(themeLocalDestinationUrn,
                    entityLocalUrn, this.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                var executor = this.UserDataPersister.PersistenceBackend.MakeTransaction(activeUserUrn);
                this.UserDataPersister.StructurePersister.SetStructureGlobalCreatedAt(structureLocalUrn, entityLocalUrn, 
                    messageBody.situation.globalDateTime, executor);
                // An empty ThemeUrn means no rights row was found; an Owner row is not stamped.
                if (shareeThemeRights.ThemeUrn != Guid.Empty && shareeThemeRights.Rights != RightsEnum.Owner)
                    this.UserDataPersister.ThemesRightsPersister.SetGlobalCreatedAt(themeLocalDestinationUrn,
                        entityLocalUrn, messageBody.situation.globalDateTime, executor);
                executor.Execute();
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);
                throw new PersistenceException(messageBody.ToString());
            }

            return new Tuple<ShareEntity_SYNRES_DA, int>(new ShareEntity_SYNRES_DA
            {
                entity = entityLocalUrn,
                shareeTheme = themeLocalDestinationUrn,
                structure = new ShareEntity_SYNRES_SD.Structure
                {
                    hostContainer = structureLocalUrn
                },
                situation = new Situation_SYNRES_DA
                {
                    byUser = messageBody.situation.byUser,
                    inTheme = themeLocalOriginUrn,
                    globalDateTime = messageBody.situation.globalDateTime
                }
            }, 0);
        }

        /// <summary>
        /// Accepts only an upgrade: the requested rights must be strictly higher, in enum order,
        /// than the sharee's current rights, else the method logs and returns null with nothing
        /// written. Example: current Icon asking for Icon is refused. A transfer follows the share
        /// path but relabels the existing placement TRANSFERED instead of creating one; other
        /// rights update the sharee's rights row.
        /// </summary>
        public Tuple<UpdateShareRights_LOCRES_DA, UpdateShareRights_SYNREQ_DS, bool, bool> UpdateShareRightsFromApplication(Guid activeUserUrn, UpdateShareRights_LOCREQ_AD messageBody)
        {
            // This read sits outside the try, so an exception from it reaches the caller
            // unwrapped.
            var currentShareeRights = UserDataPersister.ThemesRightsPersister.Get(messageBody.shareeTheme, messageBody.entity,
                UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
            if (!(currentShareeRights.Rights < messageBody.rights))
            {
                Logger.Log(LoggerMessageTypes.SYNCERROR, "updateEntityShareRights from " + TargetOrSource.Application
                                                         + ": candidate rights (" + messageBody.rights +
                                                         ") are lower than the current ones (" +
                                                         currentShareeRights.Rights + ")");
                return null;
            }
            DateTime localDateTime = LocalHub.GetCurrentDateTime();
            Guid situationLocalUrn = messageBody.situation.inTheme;
            UpdateShareRights_SYNREQ_DS updateShareRightsSyncrequest;
            Guid entityGlobalUrn, structureGlobalUrn, shareeThemeGlobalUrn;
            try
            {
                var executor = this.PersistenceBackend.MakeTransaction(activeUserUrn);
                // Transfert du sémiotag au partageur
                if (messageBody.rights == RightsEnum.Owner)
                {
                    // Update ownership on EntityStruct table
                    this.UserDataPersister.EntitiesPersister.SetOwner(messageBody.entity, messageBody.shareeTheme, executor);
                    this.UserDataPersister.EntitiesPersister.SetPublishingStrategy(messageBody.entity, PublishingStrategyEnum.Private, localDateTime, executor);
                    this.UserDataPersister.StructurePersister.SetGesture(messageBody.structure.hostContainer, messageBody.entity, "TRANSFERED",
                        executor);
                    // Delete all rights on selbeto relative to Entity
                    this.UserDataPersister.ThemesRightsPersister.Delete(messageBody.shareeTheme, messageBody.entity, executor);
                    // Delete all references to that selbeto in the theme's public and private spaces
                    this.UserDataPersister.StructurePersister.Delete(
                        UserDataPersister.ThemesPersister.GetSpaceLocalUrn(situationLocalUrn,
                            ThemeSpaceVisibilityEnum.Public, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn)),
                        messageBody.entity, executor);
                    UserDataPersister.StructurePersister.Delete(
                        UserDataPersister.ThemesPersister.GetSpaceLocalUrn(situationLocalUrn,
                            ThemeSpaceVisibilityEnum.Private, UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn)),
                        messageBody.entity, executor);
                    UserDataPersister.AssociationsPersister.ChangeAllAssociationsInThemeMadeWithSelbeto(messageBody.entity, messageBody.shareeTheme, executor);
                }
                else
                {
                    // Set right for ShareeTheme
                    UserDataPersister.ThemesRightsPersister.Update(messageBody.shareeTheme, messageBody.entity, localDateTime,
                        DateTime.MinValue, messageBody.rights, executor);
                }
                // URN translation follows the commit, and situationLocalUrn is reused to hold the
                // theme's global URN.
                executor.Execute();
                entityGlobalUrn = GetGlobalUrn(messageBody.entity, activeUserUrn);
                structureGlobalUrn = GetGlobalUrn(messageBody.structure.hostContainer, activeUserUrn);
                situationLocalUrn = UserDataPersister.ThemesPersister.GetGlobalUrn(messageBody.situation.inTheme,
                    UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                shareeThemeGlobalUrn = UserDataPersister.ThemesPersister.GetGlobalUrn(messageBody.shareeTheme,
                    UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                updateShareRightsSyncrequest = new UpdateShareRights_SYNREQ_DS
                {
                    entity = entityGlobalUrn == Guid.Empty ? messageBody.entity : entityGlobalUrn,
                    shareeTheme = shareeThemeGlobalUrn == Guid.Empty ? messageBody.shareeTheme : shareeThemeGlobalUrn,
                    rights = messageBody.rights,
                    structure = new UpdateShareRights_LOCREQ_AD.Structure
                    {
                        hostContainer = structureGlobalUrn == Guid.Empty ? messageBody.structure.hostContainer : structureGlobalUrn
                    },
                    situation = new Situation_SYNREQ_DS
                    {
                        byUser = activeUserUrn,
                        inTheme = situationLocalUrn == Guid.Empty ? messageBody.situation.inTheme : situationLocalUrn,
                        localDateTime = localDateTime
                    }
                };
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);

                throw new PersistenceException(messageBody.ToString());
            }

            var updateShareRightsLocresponse = new UpdateShareRights_LOCRES_DA
            {
                entity = messageBody.entity,
                shareeTheme = messageBody.shareeTheme,
                rights = messageBody.rights,
                structure = new UpdateShareRights_LOCREQ_AD.Structure
                {
                    hostContainer = messageBody.structure.hostContainer
                },
                situation = new Situation_LOCRES_DA
                {
                    byUser = activeUserUrn,
                    inTheme = messageBody.situation.inTheme,
                    localDateTime = localDateTime
                }
            };

            return Tuple.Create(updateShareRightsLocresponse, updateShareRightsSyncrequest,
                entityGlobalUrn == Guid.Empty || structureGlobalUrn == Guid.Empty, situationLocalUrn == Guid.Empty || shareeThemeGlobalUrn == Guid.Empty);
        }

        /// <summary>
        /// Confirms a rights change by stamping the sharee's rights row with the server time, when
        /// a row exists and its rights are not Uninitialized. The call receives a query executor,
        /// not a transaction, so nothing is executed here.
        /// </summary>
        public Tuple<UpdateShareRights_SYNRES_DA, int> UpdatedShareRightsFromServer(Guid activeUserUrn, UpdateShareRights_SYNRES_SD messageBody)
        {
            Guid entityLocalUrn, structureLocalUrn, themeLocalOriginUrn, themeLocalDestinationUrn;
            ActorRightStruct shareeThemeRights;
            try
            {
                entityLocalUrn = GetLocalUrn(messageBody.entity, activeUserUrn);
                structureLocalUrn = GetLocalUrn(messageBody.structure.hostContainer, activeUserUrn);
                themeLocalOriginUrn = UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.situation.inTheme,
                    UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                themeLocalDestinationUrn = UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.shareeTheme,
                    UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                shareeThemeRights = this.UserDataPersister.ThemesRightsPersister.Get(themeLocalDestinationUrn, entityLocalUrn,
                    this.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                if (shareeThemeRights.ThemeUrn != Guid.Empty && shareeThemeRights.Rights != RightsEnum.Uninitialized)
                {
                    this.UserDataPersister.ThemesRightsPersister.SetGlobalCreatedAt(themeLocalDestinationUrn,
                        entityLocalUrn, messageBody.situation.globalDateTime,
                        this.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                }
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);

                throw new PersistenceException(messageBody.ToString());
            }

            return new Tuple<UpdateShareRights_SYNRES_DA, int>(new UpdateShareRights_SYNRES_DA()
            {
                entity = entityLocalUrn,
                shareeTheme = themeLocalDestinationUrn,
                structure = new UpdateShareRights_SYNRES_SD.Structure
                {
                    hostContainer = structureLocalUrn
                },
                situation = new Situation_SYNRES_DA
                {
                    byUser = messageBody.situation.byUser,
                    inTheme = themeLocalOriginUrn,
                    globalDateTime = messageBody.situation.globalDateTime
                }
            }, 0);
        }

        /// <summary>
        /// Applies another client's rights change once ValidRightsUpdate accepts it; a stale one
        /// returns SynchronizationMessageOutdated with no writes. A non-owner change updates the
        /// sharee's row with both the message's local and global times. Discovered resources are
        /// attached in the same transaction. Unlike the share path, no placement is created.
        /// </summary>
        public Tuple<UpdateShareRights_BRCAST_DA, int> UpdateShareRightsFromServer(Guid activeUserUrn, UpdateShareRights_BRCAST_SD messageBody)
        {
            Guid entityLocalUrn, structureLocalUrn, themeLocalUrn, shareeThemeLocalUrn, themeLocalDestinationUrn;
            try
            {
                entityLocalUrn = GetLocalUrn(messageBody.entity, activeUserUrn);
                structureLocalUrn = GetLocalUrn(messageBody.structure.hostContainer, activeUserUrn);
                themeLocalUrn = this.UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.situation.inTheme,
                    this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                shareeThemeLocalUrn = this.UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.shareeTheme,
                    this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                
                // The situation theme doubles as the destination whose public and private spaces a
                // transfer clears.
                themeLocalDestinationUrn = themeLocalUrn;
                if (!this.ValidRightsUpdate(shareeThemeLocalUrn, entityLocalUrn, messageBody.rights,
                        messageBody.situation.localDateTime, activeUserUrn))
                    return new Tuple<UpdateShareRights_BRCAST_DA, int>(
                        null, StatusFactory.SynchronizationMessageOutdated.Code);

                var executor = this.PersistenceBackend.MakeTransaction(activeUserUrn);
                
                // Transfert du sémiotag au partageur
                if (messageBody.rights == RightsEnum.Owner)
                {
                    // Update ownership on EntityStruct table
                    this.UserDataPersister.EntitiesPersister.SetOwner(entityLocalUrn, shareeThemeLocalUrn, executor);
                    this.UserDataPersister.EntitiesPersister.SetPublishingStrategy(entityLocalUrn, PublishingStrategyEnum.Private,
                        messageBody.situation.localDateTime, executor);
                    // On transfer the existing placement is relabelled TRANSFERED rather than
                    // replaced.
                    this.UserDataPersister.StructurePersister.SetGesture(structureLocalUrn, entityLocalUrn, "TRANSFERED", executor);
                    // Delete all rights on selbeto relative to Entity
                    this.UserDataPersister.ThemesRightsPersister.Delete(shareeThemeLocalUrn, entityLocalUrn, executor);
                    // Delete all references to that selbeto in the theme's public and private spaces
                    this.UserDataPersister.StructurePersister.Delete(
                        UserDataPersister.ThemesPersister.GetSpaceLocalUrn(themeLocalDestinationUrn, ThemeSpaceVisibilityEnum.Public,
                            this.PersistenceBackend.MakeQueryExecutor(activeUserUrn)),
                        entityLocalUrn, executor);
                    UserDataPersister.StructurePersister.Delete(
                        UserDataPersister.ThemesPersister.GetSpaceLocalUrn(themeLocalDestinationUrn, ThemeSpaceVisibilityEnum.Private,
                            this.PersistenceBackend.MakeQueryExecutor(activeUserUrn)),
                        entityLocalUrn, executor);
                    // The entity's associations move to the sharee theme, which is now the owner.
                    UserDataPersister.AssociationsPersister.ChangeAllAssociationsInThemeMadeWithSelbeto(entityLocalUrn, shareeThemeLocalUrn, executor);
                }
                else
                {
                    // Set right for ShareeTheme
                    this.UserDataPersister.ThemesRightsPersister.Update(shareeThemeLocalUrn, entityLocalUrn, messageBody.situation.localDateTime,
                        messageBody.situation.globalDateTime, messageBody.rights, executor);
                }

                if (messageBody.discoveredResources != null)
                {
                    HandleResourcesFromSocialBroadcast(messageBody.discoveredResources, entityLocalUrn, activeUserUrn,
                        true, executor);
                }
                
                executor.Execute();
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);

                throw new PersistenceException(messageBody.ToString());
            }

            return new Tuple<UpdateShareRights_BRCAST_DA, int>(new UpdateShareRights_BRCAST_DA
            {
                entity = entityLocalUrn,
                rights = messageBody.rights,
                shareeTheme = shareeThemeLocalUrn,
                structure = new UpdateShareRights_LOCREQ_AD.Structure
                {
                    hostContainer = structureLocalUrn
                },
                situation = new Situation_BRCAST_DA
                {
                    byUser = messageBody.situation.byUser,
                    inTheme = themeLocalUrn,
                    globalDateTime = messageBody.situation.globalDateTime
                }
            }, 0);
        }

        /// <summary>
        /// Links the entity into a host container. If a placement already exists there, returns
        /// null with nothing written. Otherwise the placement is created with gesture LINK and the
        /// actingInTheNameOf theme, and its layout data written, in one transaction.
        /// </summary>
        public Tuple<LinkEntity_LOCRES_DA, Link_SYNREQ_DS, bool, bool> LinkFromApplication(Guid activeUserUrn, LinkEntity_LOCREQ_AD messageBody)
        {
            DateTime localDateTime = LocalHub.GetCurrentDateTime();
            Link_SYNREQ_DS linkSyncrequest;
            Guid entityGlobalUrn, structureGlobalUrn, themeGlobalUrn, actingInTheNameGlobalUrn;

            try
            {
                if (IsEntityAlreadyInContainer(messageBody.structure.hostContainer, messageBody.entity, activeUserUrn))
                    return null;

                var executor = this.UserDataPersister.PersistenceBackend.MakeTransaction(activeUserUrn);
                this.UserDataPersister.StructurePersister.Create(messageBody.structure.hostContainer, messageBody.entity,
                    messageBody.structure.hostContainerLayoutType, localDateTime, DateTime.MinValue, activeUserUrn, 
                    messageBody.situation.inTheme, "LINK", 
                    messageBody.actingInTheNameOf, executor);
                this.UserDataPersister.StructurePersister.UpdateLayoutData(messageBody.structure.hostContainer, messageBody.entity,
                    messageBody.structure.hostContainerLayoutType, messageBody.structure.hostedEntityLayoutData,
                    localDateTime, DateTime.MinValue, executor);
                executor.Execute();

                entityGlobalUrn = GetGlobalUrn(messageBody.entity, activeUserUrn);
                structureGlobalUrn = GetGlobalUrn(messageBody.structure.hostContainer, activeUserUrn);
                themeGlobalUrn = this.UserDataPersister.ThemesPersister.GetGlobalUrn(messageBody.situation.inTheme, this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                actingInTheNameGlobalUrn =
                    this.UserDataPersister.ThemesPersister.GetGlobalUrn(messageBody.actingInTheNameOf, this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                // actingInTheNameOf is sent as its global lookup, with no local fallback, and is
                // not counted in the returned flags, so an unmapped value travels as Guid.Empty.
                linkSyncrequest = new Link_SYNREQ_DS
                {
                    entity = entityGlobalUrn == Guid.Empty ? messageBody.entity : entityGlobalUrn,
                    actingInTheNameOf = actingInTheNameGlobalUrn,
                    structure = new CreateSelbeto_LOCRES_DA.Structure
                    {
                        hostContainer = structureGlobalUrn == Guid.Empty ? messageBody.structure.hostContainer : structureGlobalUrn,
                        hostContainerLayoutType = messageBody.structure.hostContainerLayoutType,
                        hostedEntityLayoutData = messageBody.structure.hostedEntityLayoutData
                    },
                    situation = new Situation_SYNREQ_DS()
                    {
                        byUser = activeUserUrn,
                        localDateTime = localDateTime,
                        inTheme = themeGlobalUrn == Guid.Empty ? messageBody.situation.inTheme : themeGlobalUrn
                    }
                };
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);

                throw new PersistenceException(messageBody.ToString());
            }

            var linkEntityLocresponse = new LinkEntity_LOCRES_DA
            {
                entity = messageBody.entity,
                actingInTheNameOf = messageBody.actingInTheNameOf,
                structure = new CreateSelbeto_LOCRES_DA.Structure
                {
                    hostContainer = messageBody.structure.hostContainer,
                    hostContainerLayoutType = messageBody.structure.hostContainerLayoutType,
                    hostedEntityLayoutData = messageBody.structure.hostedEntityLayoutData
                },
                situation = new Situation_LOCRES_DA
                {
                    byUser = activeUserUrn,
                    inTheme = messageBody.situation.inTheme,
                    localDateTime = localDateTime
                }
            };

            return Tuple.Create(linkEntityLocresponse, linkSyncrequest,
                entityGlobalUrn == Guid.Empty || structureGlobalUrn == Guid.Empty, themeGlobalUrn == Guid.Empty);
        }

        /// <summary>
        /// Stamps the link placement's global created time in one transaction. actingInTheNameOf is
        /// echoed from the server message without translation.
        /// </summary>
        public Tuple<LinkEntity_SYNRES_DA, int> LinkedFromServer(Guid activeUserUrn, LinkEntity_SYNRES_SD messageBody)
        {
            Guid entityLocalUrn, structureLocalUrn, themeLocalUrn;
            try
            {
                entityLocalUrn = GetLocalUrn(messageBody.entity, activeUserUrn);
                structureLocalUrn = GetLocalUrn(messageBody.structure.hostContainer, activeUserUrn);
                themeLocalUrn = this.UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.situation.inTheme,
                    this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                var executor = this.PersistenceBackend.MakeTransaction(activeUserUrn);
                this.UserDataPersister.StructurePersister.SetStructureGlobalCreatedAt(structureLocalUrn, entityLocalUrn,
                    messageBody.situation.globalDateTime, executor);
                executor.Execute();
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);

                throw new PersistenceException(messageBody.ToString());
            }

            return new Tuple<LinkEntity_SYNRES_DA, int>(new LinkEntity_SYNRES_DA
            {
                entity = entityLocalUrn,
                actingInTheNameOf = messageBody.actingInTheNameOf,
                structure = new LinkEntity_SYNRES_SD.Structure
                {
                    hostContainer = structureLocalUrn
                },
                situation = new Situation_SYNRES_DA
                {
                    byUser = messageBody.situation.byUser,
                    inTheme = themeLocalUrn,
                    globalDateTime = messageBody.situation.globalDateTime
                }
            }, 0);
        }

        /// <summary>
        /// Deletes locally. The owner theme may delete only through its private space, and that
        /// removes the selbeto together with every placement, right and association. A non-owner
        /// holding any rights removes only the one placement. Any other user gets
        /// ForbiddenActionException.
        /// </summary>
        public Tuple<DeleteEntity_LOCRES_DA, DeleteEntity_SYNREQ_DS, bool, bool> DeleteFromApplication(
            Guid activeUserUrn, DeleteEntity_LOCREQ_AD messageBody)
        {
            if (ContainClassedResources(messageBody.entity, activeUserUrn))
                return null;
            
            DateTime localUpdatedAt = LocalHub.GetCurrentDateTime();
            
            Guid inThemeLocalUrn = messageBody.situation.inTheme;

            Guid entityGlobalUrn, structureGlobalUrn, themeGlobalUrn;
            DeleteEntity_SYNREQ_DS deleteEntitySyncrequest;
            try
            {
                // All three global URNs are looked up before anything is deleted, and the sync
                // request is built from them. Then, when a situation theme is given, the active
                // user must be its intendant, else InconsistentMessageException is thrown.
                entityGlobalUrn = GetGlobalUrn(messageBody.entity, activeUserUrn);
                structureGlobalUrn = GetGlobalUrn(messageBody.hostContainer, activeUserUrn);
                themeGlobalUrn = this.UserDataPersister.ThemesPersister.GetGlobalUrn(messageBody.situation.inTheme,
                    this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                
                // Verify if the message obtained is right
                if (messageBody.situation.inTheme !=
                    Guid.Empty) 
                    if (
                        this.UserDataPersister.IntendantsPersister.GetIntendant(messageBody.situation.inTheme,
                                activeUserUrn,
                                this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn)).IntendantUrn !=
                        activeUserUrn)
                        throw new InconsistentMessageException("Entity deleter (" + activeUserUrn +
                                                               ") is not intendant of for Theme " +
                                                               messageBody.situation.inTheme);
                var currentEntityStruct = UserDataPersister.EntitiesPersister.Get(messageBody.entity,
                    UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                // The owner path needs the situation theme to be the entity's Owner and the host
                // container to be that theme's private space, otherwise
                // InconsistentMessageException.
                if (currentEntityStruct.Owner == inThemeLocalUrn)
                {
                    Guid privateSpace = this.UserDataPersister.ThemesPersister.GetSpaceLocalUrn(inThemeLocalUrn,
                        ThemeSpaceVisibilityEnum.Private,
                        this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                    if (messageBody.hostContainer != privateSpace)
                        throw new InconsistentMessageException(
                            "Deleter is owner of the EntityStruct but hostContainer is not its private space");
                    
                    var structureStructs = this.UserDataPersister.StructurePersister.GetAll(messageBody.entity,
                        this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                    ITransaction transaction = this.UserDataPersister.PersistenceBackend.MakeTransaction(activeUserUrn);
                    // Every placement is removed with its layout data, then all rights, all
                    // associations and the selbeto itself, in one transaction; the log reports how
                    // many placements were removed.
                    structureStructs.ForEach(s =>
                    {
                        this.UserDataPersister.StructurePersister.Delete(s.HostContainer, messageBody.entity, transaction);
                        this.UserDataPersister.StructurePersister.DeleteLayoutData(s.HostContainer, messageBody.entity, transaction);
                    });
                    this.UserDataPersister.ThemesRightsPersister.DeleteAllOnEntity(messageBody.entity, transaction);
                    this.UserDataPersister.AssociationsPersister.DeleteAll(messageBody.entity, transaction);
                    this.UserDataPersister.SelbetosPersister.Delete(messageBody.entity, transaction);
                    transaction.Execute();
                    
                    Logger.Log(LoggerMessageTypes.EVENT, "Entity Structure and LayoutData removed from " + structureStructs.Count + " spaces");
                    Logger.Log(LoggerMessageTypes.EVENT, "All Rights and Assocations have been removed");
                }
                else
                {
                    // An entity can be deleted in space where it is not the owner. 
                    // However, the source of the delete should have the rights to do that. If a user has the write on an entity,
                    // she can remove it from every space where the entity is.

                    List<Guid> relatedThemes = this.UserDataPersister.ThemesPersister.GetRelatedThemesUrn(activeUserUrn,
                        this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                    // Rights rows held by the user's related themes on this entity decide access.
                    // Any such row, whatever its rights value, allows removing just the named
                    // placement and its layout, leaving rights, associations and other placements
                    // in place.
                    List<ActorRightStruct> rightStructs =
                        this.UserDataPersister.ThemesRightsPersister.GetAllFromThemeList(relatedThemes, messageBody.entity,
                            this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                    if (rightStructs.Count > 0 &&
                        rightStructs.Exists(r => r.EntityLocalUrn == messageBody.entity))
                    {
                        ITransaction transaction = this.UserDataPersister.PersistenceBackend.MakeTransaction(activeUserUrn);
                        this.UserDataPersister.StructurePersister.Delete(messageBody.hostContainer, messageBody.entity, transaction);
                        this.UserDataPersister.StructurePersister.DeleteLayoutData(messageBody.hostContainer, messageBody.entity, transaction);
                        transaction.Execute();
                        
                        Logger.Log(LoggerMessageTypes.EVENT, "Entity Structure and LayoutData removed from " + messageBody.hostContainer + "\nEverything else remains.");
                    }
                    else
                        throw new ForbiddenActionException(
                            "ActiveUser is neither owner nor has she rights on selbeto " + messageBody.entity);
                }
                // The request carries the local entity URN next to the global one;
                // DeletedFromServer reports the entity with the entityLocalUrn from the server's
                // reply instead of looking it up.
                deleteEntitySyncrequest = new DeleteEntity_SYNREQ_DS
                {
                    entity = entityGlobalUrn == Guid.Empty ? messageBody.entity : entityGlobalUrn,
                    entityLocalUrn = messageBody.entity,
                    entityType = messageBody.entityType,
                    hostContainer = structureGlobalUrn == Guid.Empty ? messageBody.hostContainer : structureGlobalUrn,
                    situation = new Situation_SYNREQ_DS
                    {
                        byUser = activeUserUrn,
                        localDateTime = localUpdatedAt,
                        inTheme = themeGlobalUrn == Guid.Empty ? messageBody.situation.inTheme : themeGlobalUrn
                    }
                };

            }
            catch (ForbiddenActionException)
            {
                // Access and consistency failures keep their own types; only other exceptions are
                // logged and wrapped.
                throw;
            }
            catch (InconsistentMessageException)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);

                throw new PersistenceException(messageBody.ToString());
            }

            var deleteEntityLocresponse = new DeleteEntity_LOCRES_DA
            {
                entity = messageBody.entity,
                entityType = messageBody.entityType,
                hostContainer = messageBody.hostContainer,
                situation = new Situation_LOCRES_DA
                {
                    byUser = activeUserUrn,
                    inTheme = messageBody.situation.inTheme,
                    localDateTime = localUpdatedAt
                }
            };

            return Tuple.Create(deleteEntityLocresponse, deleteEntitySyncrequest,
                entityGlobalUrn == Guid.Empty || structureGlobalUrn == Guid.Empty, themeGlobalUrn == Guid.Empty);
        }

        /// <summary>
        /// Finishes a delete the server confirmed by removing the entity's global-to-local mapping
        /// by its global URN. The entity is reported by the local URN the server echoed, and
        /// completeRemove, newOwner and previousOwner pass through unchanged.
        /// </summary>
        public Tuple<DeleteEntity_SYNRES_DA, int> DeletedFromServer(
            Guid activeUserUrn, DeleteEntity_SYNRES_SD messageBody)
        {
            Guid structureLocalUrn, themeLocalUrn;
            try
            {
                structureLocalUrn = GetLocalUrn(messageBody.hostContainer, activeUserUrn);
                themeLocalUrn = this.UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.situation.inTheme, this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                var executor = this.UserDataPersister.PersistenceBackend.MakeTransaction(activeUserUrn);
                this.UserDataPersister.GluPersister.DeleteByGlobal(messageBody.entity, executor);
                executor.Execute();
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);
                throw new PersistenceException(messageBody.ToString());
            }

            return new Tuple<DeleteEntity_SYNRES_DA, int>(
                new DeleteEntity_SYNRES_DA
                {
                    entity = messageBody.entityLocalUrn,
                    entityType = messageBody.entityType,
                    hostContainer = structureLocalUrn,
                    completeRemove = messageBody.completeRemove,
                    newOwner = messageBody.newOwner,
                    previousOwner = messageBody.previousOwner,
                    situation = new Situation_SYNRES_DA
                    {
                        byUser = messageBody.situation.byUser,
                        inTheme = themeLocalUrn,
                        globalDateTime = messageBody.situation.globalDateTime
                    }
                }, 0);
        }

        /// <summary>
        /// Applies another client's delete. Entity, container and theme must all have local URNs;
        /// otherwise a null body with SynchronizationMalformedMessage is returned, and when only
        /// the entity is missing the log marks the message as possibly already executed. The owner
        /// path matches DeleteFromApplication and also drops the URN mapping; the rights path
        /// removes one placement.
        /// </summary>
        public Tuple<DeleteEntity_BRCAST_DA, int> DeleteFromServer(Guid activeUserUrn,
            DeleteEntity_BRCAST_SD messageBody)
        {
            Guid entityLocalUrn, structureLocalUrn, themeLocalUrn;
            try
            {
                entityLocalUrn = GetLocalUrn(messageBody.entity, activeUserUrn);
                structureLocalUrn = GetLocalUrn(messageBody.hostContainer, activeUserUrn);
                themeLocalUrn = this.UserDataPersister.ThemesPersister.GetLocalUrn(messageBody.situation.inTheme, 
                    this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                if (entityLocalUrn == Guid.Empty || structureLocalUrn == Guid.Empty || themeLocalUrn == Guid.Empty)
                {
                    if (structureLocalUrn != Guid.Empty && themeLocalUrn != Guid.Empty)
                        Logger.Log(LoggerMessageTypes.SYNCERROR, "Possibly already executed messages, only entity does not exist in DB");
                    return new Tuple<DeleteEntity_BRCAST_DA, int>(
                        null, StatusFactory.SynchronizationMalformedMessage.Code);
                }
                Guid inThemeLocalUrn = themeLocalUrn;
                
                EntityStruct currentEntityStruct = this.UserDataPersister.EntitiesPersister.Get(entityLocalUrn, 
                    this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                // Ownership is judged against the theme the delete was made in, not against the
                // sending user.
                if (currentEntityStruct.Owner == inThemeLocalUrn)
                {
                    Guid privateSpace = this.UserDataPersister.ThemesPersister.GetSpaceLocalUrn(inThemeLocalUrn, 
                        ThemeSpaceVisibilityEnum.Private, this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                    // The same private-space rule as for local deletes applies to the broadcast.
                    if (structureLocalUrn != privateSpace)
                         throw new InconsistentMessageException("hostContainer is not the private space of the deleter");
                    ITransaction transaction = this.UserDataPersister.PersistenceBackend.MakeTransaction(activeUserUrn);
                    var structureStructs = this.UserDataPersister.StructurePersister.GetAll(entityLocalUrn,
                        UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                    structureStructs.ForEach(s =>
                    {
                        this.UserDataPersister.StructurePersister.Delete(s.HostContainer, entityLocalUrn, transaction);
                        this.UserDataPersister.StructurePersister.DeleteLayoutData(s.HostContainer, entityLocalUrn, transaction);
                    });
                    this.UserDataPersister.SelbetosPersister.Delete(entityLocalUrn, transaction);
                    // Unlike the local delete, the global-to-local mapping is dropped here too;
                    // for a local delete it goes in DeletedFromServer.
                    this.UserDataPersister.GluPersister.DeleteByLocal(entityLocalUrn, transaction);
                    this.UserDataPersister.ThemesRightsPersister.DeleteAllOnEntity(entityLocalUrn, transaction);
                    this.UserDataPersister.AssociationsPersister.DeleteAll(entityLocalUrn, transaction);
                    transaction.Execute();

                    Logger.Log(LoggerMessageTypes.EVENT, "Entity Structure and LayoutData" + entityLocalUrn + " removed from " + structureStructs.Count + " spaces");
                    Logger.Log(LoggerMessageTypes.EVENT,"All Rights and Assocations have been removed, the Selbeto, Entity and Names as well");
                }
                else
                {
                    // An entity can be deleted in space where it is not the owner. 
                    // However, the source of the delete should have the rights to do that. If a user has the write on an entity,
                    // she can remove it from every space where the entity is.
                    
                    List<Guid> relatedThemes = this.UserDataPersister.ThemesPersister.GetRelatedThemesUrn(activeUserUrn,
                        this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                    List<ActorRightStruct> rightStructs =
                        this.UserDataPersister.ThemesRightsPersister.GetAllFromThemeList(relatedThemes, entityLocalUrn,
                            this.UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));
                    // Same rights rule as the local delete: any row from a related theme allows
                    // removing only this placement.
                    if (rightStructs.Count > 0 &&
                        rightStructs.Exists(r => r.EntityLocalUrn == entityLocalUrn))
                    {
                        ITransaction transaction = this.UserDataPersister.PersistenceBackend.MakeTransaction(activeUserUrn);
                        this.UserDataPersister.StructurePersister.Delete(structureLocalUrn, entityLocalUrn, transaction);
                        this.UserDataPersister.StructurePersister.DeleteLayoutData(structureLocalUrn, entityLocalUrn, transaction);
                        transaction.Execute();

                        Logger.Log(LoggerMessageTypes.EVENT, "Entity Structure and LayoutData removed from " + structureLocalUrn + "\nEverything else remains.");
                    }
                    else
                        throw new ForbiddenActionException(
                            "ActiveUser is neither owner nor has she rights on selbeto " + entityLocalUrn);
                }

            }
            catch (InconsistentMessageException)
            {
                // Only InconsistentMessageException passes through unchanged here; a
                // ForbiddenActionException from the rights check is logged and becomes
                // PersistenceException.
                throw;
            }
            catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, exception: e);
                
                throw new PersistenceException(messageBody.ToString());
            }

            return new Tuple<DeleteEntity_BRCAST_DA, int>(
                new DeleteEntity_BRCAST_DA
                {
                    entity = entityLocalUrn,
                    entityType = messageBody.entityType,
                    hostContainer = structureLocalUrn,
                    newOwner = messageBody.newOwner,
                    previousOwner = messageBody.previousOwner,
                    completeRemove = messageBody.completeRemove,
                    situation = new Situation_BRCAST_DA
                    {
                        byUser = messageBody.situation.byUser,
                        inTheme = themeLocalUrn,
                        globalDateTime = messageBody.situation.globalDateTime
                    }
                }, 0);
        }
    }
}
