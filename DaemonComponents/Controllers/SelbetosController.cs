/*
 * Translates sync messages for one entity kind between the local application, a server and the
 * local store, mapping global urns to local Guids for the active user. Methods named
 * FromApplication persist a local change, then return a local reply for the application and a
 * request for the server. CreatedFromServer and UpdatedFromServer record the server's
 * acknowledgement by writing global urns and global timestamps. The other FromServer methods apply
 * a broadcast, map its urns to local ones and build the broadcast for the application. Each
 * writing method stages its steps on one transaction and executes it once, and logs any exception
 * before rethrowing it as a PersistenceException.
 */
using DaemonComponents.Controllers.Interfaces;
using DaemonComponents.Persistence.Persisters.Interfaces;
using Selbeto.Communication;
using Selbeto.Communication.Api;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Api.MessageBodies;
using static Selbeto.Communication.Api.MessageBodies.DA_InitDataSerialization;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using DaemonComponents.LocalState.Persisters.Interfaces;
using System;
using System.Collections.Generic;
using Common.Persistence.Interfaces;
using Selbeto.Data.Enums;
using Common.Files;
using DaemonComponents.Communication.Exceptions;
using DaemonComponents.Communication.Local;
using System.Linq;
using Common.Logger;
using System.IO;

namespace DaemonComponents.Controllers
{
    /// <summary>
    /// The class declares no instance fields, so each call depends only on its arguments, the store
    /// and the collaborators handed to the base constructor. Each method that returns an int status
    /// uses 0 on its success path.
    /// </summary>
    public class SelbetosController : EntitiesController, ISelbetosController
    {
        public const string From = " from ";

        /// <summary>
        /// Passes all four collaborators straight to EntitiesController and does no setup of its
        /// own.
        /// </summary>
        public SelbetosController( IDaemonParameters daemonParameters, IUserDataPersister userDataPersister, ILogger logger, FileManagement fileManagement )
            : base( daemonParameters, userDataPersister, logger, fileManagement )
        {

        }

        /// <summary>
        /// Builds the startup snapshot of every stored entity of this kind for the application. For
        /// each one it resolves an icon path from the stored SHA1 or base64 text, and copies
        /// timestamps, names, owner and publishing data into a SelbetoSerialization.
        /// </summary>
        public List<SelbetoSerialization> GetInitData(IQueryExecutor queryExecutor)
        {
            // Starts as an empty list, so a failure in GetAll or in the projection still returns
            // an empty list rather than null.
            var ret = new List<SelbetoSerialization>();
            try
            {
                var selbetos = UserDataPersister.SelbetosPersister.GetAll(queryExecutor);
                // ToList forces the projection to run inside the try. An exception from any single
                // entity therefore abandons the whole list, not just that entity, because ret is
                // only reassigned once ToList completes.
                ret = selbetos.Select(s =>
                    {
                        // icon stays null when the entity has no SHA1, and that null later makes
                        // the serialized icon an empty string even if s.Icon holds something.
                        Icon icon = null;
                        if (!string.IsNullOrEmpty(s.SHA1))
                        {
                            icon = new Icon(DaemonParameters.IconCacheFolder);
                            // The cached file named by the stored SHA1 is tried first. Only when
                            // IconNotFoundOnDrive is raised is the stored BASE64 text used to
                            // produce a path.
                            try
                            {
                                // The path is written back onto the loaded entity s, not only into
                                // the serialization.
                                s.Icon = Icon.GetIconPathFromSha1(icon.IconFolder, s.SHA1);
                            }
                            catch (IconNotFoundOnDrive)
                            {
                                // The fallback fills the Icon from the entity's stored base64
                                // before asking it for a path; any other exception type escapes to
                                // the outer catch and empties the result.
                                icon.Base64 = s.BASE64;
                                s.Icon = icon.GetIconPath();
                            }

                        }

                        return new SelbetoSerialization{
                                localUrn = s.LocalUrn,
                                localCreatedAt = s.EntityStruct.LocalCreatedAt,
                                globalCreatedAt = s.EntityStruct.GlobalCreatedAt,
                                localUpdatedAt = s.EntityStruct.LocalUpdatedAt,
                                globalUpdatedAt = s.EntityStruct.GlobalUpdatedAt,
                                publishingStrategy = s.EntityStruct.PublishingStrategy,
                                publishingStrategyLocalUpdatedAt = s.EntityStruct.PublishingStrategyLocalUpdatedAt,
                                publishingStrategyGlobalUpdatedAt = s.EntityStruct.PublishingStrategyGlobalUpdatedAt,
                                icon = icon == null ? "" : s.Icon,
                                confidential = s.Confidential,
                                owner = s.EntityStruct.Owner,
                                creatorLangAtCreation = s.EntityStruct.CreatorLangAtCreation,
                                firstNameLang = s.EntityStruct.FirstNameLang,
                                names = s.EntityStruct.Names,
                                origin = s.OriginLocalUrn,
                                visualProperties = s.EntityStruct.VisualProperties,
                            };
                    }).ToList();

            }            
            catch ( Exception e )
            {
                // Errors are only logged here, whereas the other methods rethrow, so a caller
                // cannot tell a failure from an empty store.
                Logger.Log( LoggerMessageTypes.Error, exception: e );

            }

            return ret;
        }

        /// <summary>
        /// Applies a publish broadcast from the server for the active user. It resolves the
        /// message's global urns to local ones, creates the entity if it is not stored yet, and
        /// otherwise checks that a publishing-strategy change is not outdated. It then calls
        /// Publish and handles discovered resources in the same transaction. On success exactly one
        /// broadcast is non-null: the short Known form for an entity that already existed, or the
        /// full Unknown form for one just created.
        /// </summary>
        public Tuple<PublishEntity_Known_BRCAST_DA, PublishEntity_Unknown_BRCAST_DA, int> PublishFromServer( PublishEntity_BRCAST_SD messageBody, LocalUserStruct localActiveUser )
        {
            var activeUserUrn = localActiveUser.Urn;
            var isKnownSelbeto = false;
			Icon icon = null;
            // Declared outside the try so the broadcasts built after it can use them; this
            // compiles because every catch path throws and every early exit returns.
            Guid SelbetoLocalUrn, originLocalUrn, hostContainerLocalUrn, inThemeLocalUrn, ownerLocalUrn;
            try
            {
                // A Guid.Empty result here selects the create branch below. The origin and host
                // container are resolved the same way through GetLocalUrn.
                SelbetoLocalUrn = GetLocalUrn( messageBody.entity.urn, activeUserUrn );
                originLocalUrn = GetLocalUrn( messageBody.entity.origin, activeUserUrn );
                hostContainerLocalUrn = GetLocalUrn( messageBody.structure.hostContainer, activeUserUrn );
                // The theme and owner urns go through ThemesPersister instead, each with a fresh
                // query executor for the active user.
                inThemeLocalUrn = UserDataPersister.ThemesPersister.GetLocalUrn( messageBody.situation.inTheme, UserDataPersister.PersistenceBackend.MakeQueryExecutor( activeUserUrn ) );
                ownerLocalUrn = UserDataPersister.ThemesPersister.GetLocalUrn( messageBody.entity.owner, UserDataPersister.PersistenceBackend.MakeQueryExecutor( activeUserUrn ) );

                // Only a non-empty icon payload creates an Icon. Its base64 text is stored with a
                // newly created entity and later turned into a path for the application.
                if (!string.IsNullOrEmpty( messageBody.entity.icon))
                {
					icon = new Icon(DaemonParameters.IconCacheFolder) { Base64 = messageBody.entity.icon };
                }


                // Names are rebuilt into a new dictionary whose values are cut to at most 64
                // characters; a 70-character name keeps its first 64. The replaced dictionary is
                // the one stored and broadcast, and a null name value would throw here and end as
                // a PersistenceException.
                if (messageBody.entity.names != null && messageBody.entity.names.Count > 0)
                {
                    messageBody.entity.names = messageBody.entity.names.ToDictionary(name => name.Key, name => name.Value.Length > 64 ? name.Value.Substring(0,64) : name.Value);
                    // With exactly one name and no first-name language set (0), that name's
                    // language key becomes the first-name language.
                    if (messageBody.entity.names.Count == 1 && messageBody.entity.firstNameLang == 0)
                        messageBody.entity.firstNameLang = messageBody.entity.names.First().Key;

                    // Otherwise, when the user has a lang parameter, the name whose key equals
                    // that language is chosen. If none matches, FirstOrDefault yields a default
                    // pair whose key leaves firstNameLang at 0.
                    if (localActiveUser.Parameters.ContainsKey("lang") && messageBody.entity.firstNameLang == 0)
                    {
                        var langNames = messageBody.entity.names.Where(  n => n.Key == LangEnumValues.ToEnum(localActiveUser.Parameters["lang"].ToString()));
                        messageBody.entity.firstNameLang = langNames.FirstOrDefault().Key;
                    }
                }            

                // One transaction collects the create, the publish steps and the resource handling
                // so they are executed together near the end of the try.
                var transaction = PersistenceBackend.MakeTransaction( activeUserUrn );

                // An empty local urn means the tag is not stored here yet. It is created under a
                // new local Guid. isKnownSelbeto is then true, which selects the full broadcast
                // below instead of the short one.
                if ( SelbetoLocalUrn == Guid.Empty )
                {                    
                    isKnownSelbeto = true;
                    SelbetoLocalUrn = Guid.NewGuid();

                    // Local timestamps are DateTime.MinValue because the data comes from the
                    // server, while the global creation, update and publishing-strategy times come
                    // from the message. The publishing strategy is read through the
                    // PublishEntity_LOCREQ_AD view of the message.
                    UserDataPersister.SelbetosPersister.Create( SelbetoLocalUrn, messageBody.entity.urn, DateTime.MinValue,
                        messageBody.entity.globalCreatedAt, DateTime.MinValue,
                        messageBody.entity.globalUpdatedAt, messageBody.entity.names,
                        ownerLocalUrn, ((PublishEntity_LOCREQ_AD)messageBody).publishingStrategy,
                        DateTime.MinValue,
                        messageBody.entity.publishingStrategyGlobalUpdatedAt,
                        (Dictionary<string, object>)messageBody.entity.visualProperties, messageBody.entity.iconSha1,
                        icon == null ? "":icon.Base64, messageBody.entity.confidential,
                        originLocalUrn, EntityTypeEnum.Selbeto, transaction,
                        messageBody.entity.firstNameLang,
                        messageBody.entity.creatorLangAtCreation);
                }
                else
                {
                    // For an entity already stored, a non-zero publishing strategy is accepted
                    // only if ValidPublishingStrategyUpdate approves the message's local date.
                    // Otherwise the method returns SynchronizationMessageOutdated with no
                    // broadcasts, before anything has been staged on the transaction.
                    if ( messageBody.entity.publishingStrategy != 0 &&
                         !ValidPublishingStrategyUpdate( SelbetoLocalUrn, messageBody.situation.localDateTime, activeUserUrn ) )
                    {
                        return new Tuple<PublishEntity_Known_BRCAST_DA, PublishEntity_Unknown_BRCAST_DA, int>
                            ( null, null, StatusFactory.SynchronizationMessageOutdated.Code );
                    }
                }

                // Publish receives inThemeLocalUrn twice, in the theme position and again after
                // byUser. When it returns false the method returns null itself, not a tuple, and
                // transaction.Execute is never reached, so a create staged above is never
                // executed.
                if ( !Publish( inThemeLocalUrn, ((PublishEntity_LOCREQ_AD)messageBody).publishingStrategy,
                        hostContainerLocalUrn, SelbetoLocalUrn, messageBody.structure.hostContainerLayoutType, messageBody.structure.hostedEntityLayoutData,
                        DateTime.MinValue, messageBody.situation.globalDateTime,
                        messageBody.situation.byUser, inThemeLocalUrn,
                        activeUserUrn, transaction ) )
                    return null;

                // Discovered resources are handled only when the message carries them, against the
                // new or existing local urn and inside the same transaction.
                if ( messageBody.discoveredResources != null )
                {
                    HandleResourcesFromSocialBroadcast( messageBody.discoveredResources, SelbetoLocalUrn,
                        activeUserUrn, true, transaction );
                }

                // Executing inside the try means a failing write is logged and rethrown as a
                // PersistenceException like any earlier failure.
                transaction.Execute();
            }
            catch ( Exception e )
            {
                Logger.Log( LoggerMessageTypes.Error, exception: e );
                // Only messageBody.ToString() travels with the new exception; the original
                // exception appears only in the log.
                throw new PersistenceException( messageBody.ToString() );
            }

            PublishEntity_Known_BRCAST_DA selbetoApp = null;
            // Reached for an entity that already existed locally: the application only needs local
            // urns for the entity, container and theme.
            if ( !isKnownSelbeto )
            {
                selbetoApp = new PublishEntity_Known_BRCAST_DA
                {
                    entity = SelbetoLocalUrn,
                    publishingStrategy = messageBody.publishingStrategy,
                    structure = new CreateSelbeto_LOCRES_DA.Structure
                    {
                        hostContainer = hostContainerLocalUrn,
                        hostContainerLayoutType = messageBody.structure.hostContainerLayoutType,
                        hostedEntityLayoutData = messageBody.structure.hostedEntityLayoutData
                    },
                    situation = new Situation_BRCAST_DA
                    {
                        byUser = messageBody.situation.byUser,
                        inTheme = inThemeLocalUrn,
                        globalDateTime = messageBody.situation.globalDateTime
                    }
                };
            }

            PublishEntity_Unknown_BRCAST_DA selbetoBroad = null;
            // For a newly created entity the full serialization is sent, with the icon as a local
            // path rather than base64 and origin and owner as local urns.
            if ( isKnownSelbeto )
            {
                selbetoBroad = new PublishEntity_Unknown_BRCAST_DA();
                selbetoBroad.entity = new FullBroadcastedSelbetoSerialization
                {
                    urn = messageBody.entity.urn,
                    localUrn = SelbetoLocalUrn,
                    confidential = messageBody.entity.confidential,
                    globalCreatedAt = messageBody.entity.globalCreatedAt,
                    globalUpdatedAt = messageBody.entity.globalUpdatedAt,
                    creatorLangAtCreation = messageBody.entity.creatorLangAtCreation,
                    firstNameLang = messageBody.entity.firstNameLang,
                    icon = icon == null ? "" : icon.GetIconPath(),
                    iconSha1 = messageBody.entity.iconSha1,
                    names = messageBody.entity.names,
                    origin = originLocalUrn,
                    owner = ownerLocalUrn,
                    publishingStrategy = ((PublishEntity_LOCREQ_AD)messageBody).publishingStrategy,
                    publishingStrategyGlobalUpdatedAt = messageBody.entity.publishingStrategyGlobalUpdatedAt,
                    visualProperties = messageBody.entity.visualProperties,
                };

                selbetoBroad.entityType = EntityTypeEnum.Selbeto;
                selbetoBroad.publishingStrategy = ((PublishEntity_LOCREQ_AD)messageBody).publishingStrategy;
                selbetoBroad.structure = new CreateSelbeto_LOCRES_DA.Structure
                {
                    hostContainer = hostContainerLocalUrn,
                    hostContainerLayoutType = messageBody.structure.hostContainerLayoutType,
                    hostedEntityLayoutData = messageBody.structure.hostedEntityLayoutData
                };
                selbetoBroad.situation = new Situation_BRCAST_DA
                {
                    byUser = messageBody.situation.byUser,
                    inTheme = inThemeLocalUrn,
                    globalDateTime = messageBody.situation.globalDateTime
                };
            }

            // Status 0 signals success; which of the two broadcasts is null tells the caller
            // whether the entity was new.
            return new Tuple<PublishEntity_Known_BRCAST_DA, PublishEntity_Unknown_BRCAST_DA, int>
                ( selbetoApp, selbetoBroad, 0 );
        }

        /// <summary>
        /// Applies a share broadcast from the server. It creates the entity if unknown, replaces
        /// any existing LINK placement, and then either transfers ownership to the sharee theme or
        /// writes that theme's rights. It finally recreates the structure row with the share
        /// gesture and layout. The returned tuple follows the same Known/Unknown rule as
        /// PublishFromServer.
        /// </summary>
        public Tuple<ShareEntity_Known_BRCAST_DA, ShareEntity_Unknown_BRCAST_DA, int> ShareFromServer( ShareEntity_BRCAST_SD messageBody, LocalUserStruct localActiveUser )
        {
            var isKnownSelbeto = false;
			Icon icon = null;
            var activeUserUrn = localActiveUser.Urn;
            Guid SelbetoLocalUrn, originLocalUrn, hostContainerLocalUrn, inThemeLocalUrn, sharingTargetLocalUrn, ownerLocalUrn;
            try
            {
                // The icon is prepared first, but it is only persisted when the entity is created
                // below.
                if (!string.IsNullOrEmpty(messageBody.entity.icon))
                {
					icon = new Icon(DaemonParameters.IconCacheFolder) { Base64 = messageBody.entity.icon };
                }
                SelbetoLocalUrn = GetLocalUrn( messageBody.entity.urn, activeUserUrn );
                originLocalUrn = GetLocalUrn( messageBody.entity.origin, activeUserUrn );
                hostContainerLocalUrn = GetLocalUrn( messageBody.structure.hostContainer, activeUserUrn );
                inThemeLocalUrn = UserDataPersister.ThemesPersister.GetLocalUrn( messageBody.situation.inTheme, UserDataPersister.PersistenceBackend.MakeQueryExecutor( activeUserUrn ) );
                // shareeTheme is mapped like the other theme urns and becomes the target of
                // rights, ownership and the new structure row.
                sharingTargetLocalUrn = UserDataPersister.ThemesPersister.GetLocalUrn( messageBody.shareeTheme,UserDataPersister.PersistenceBackend.MakeQueryExecutor( activeUserUrn ));
                ownerLocalUrn = UserDataPersister.ThemesPersister.GetLocalUrn( messageBody.entity.owner, UserDataPersister.PersistenceBackend.MakeQueryExecutor( activeUserUrn ) );

                if ( messageBody.entity.names != null && messageBody.entity.names.Count > 0 )
                {
                    messageBody.entity.names = messageBody.entity.names.ToDictionary(name => name.Key, name => name.Value.Length > 64 ? name.Value.Substring(0,64) : name.Value);
                    if (messageBody.entity.names.Count == 1 && messageBody.entity.firstNameLang == 0)
                        messageBody.entity.firstNameLang = messageBody.entity.names.First().Key;

                    if (localActiveUser.Parameters.ContainsKey("lang") && messageBody.entity.firstNameLang == 0)
                    {
                        var langNames = messageBody.entity.names.Where(  n => n.Key == LangEnumValues.ToEnum(localActiveUser.Parameters["lang"].ToString()));
                        messageBody.entity.firstNameLang = langNames.FirstOrDefault().Key;
                    }
                }

                var transaction = PersistenceBackend.MakeTransaction( activeUserUrn );

                // For a stored entity the rights change must pass ValidRightsUpdate against the
                // message's local date. This check runs before anything is staged, and a stale
                // message yields SynchronizationMessageOutdated with no broadcasts.
                if ( SelbetoLocalUrn != Guid.Empty )
                {
                    if ( !ValidRightsUpdate( sharingTargetLocalUrn, SelbetoLocalUrn, ((ShareEntity_LOCREQ_AD)messageBody).rights, messageBody.situation.localDateTime, activeUserUrn ) )
                        return new Tuple<ShareEntity_Known_BRCAST_DA, ShareEntity_Unknown_BRCAST_DA, int>
                                ( null, null, StatusFactory.SynchronizationMessageOutdated.Code );
                }

                // An entity first seen through a share is created with the Private publishing
                // strategy, whatever strategy the message carries, and isKnownSelbeto then selects
                // the full broadcast.
                if ( SelbetoLocalUrn == Guid.Empty )
                {
                    isKnownSelbeto = true;
                    SelbetoLocalUrn = Guid.NewGuid();

                    UserDataPersister.SelbetosPersister.Create( SelbetoLocalUrn, messageBody.entity.urn, DateTime.MinValue,
                        messageBody.entity.globalCreatedAt, DateTime.MinValue,
                        messageBody.entity.globalUpdatedAt, messageBody.entity.names,
                        ownerLocalUrn, PublishingStrategyEnum.Private,
                        DateTime.MinValue,
                        messageBody.entity.publishingStrategyGlobalUpdatedAt,
                        (Dictionary<string, object>)messageBody.entity.visualProperties, messageBody.entity.iconSha1,
                        icon == null ? "":icon.Base64, messageBody.entity.confidential,
                        originLocalUrn, EntityTypeEnum.Selbeto, transaction,
                        messageBody.entity.firstNameLang,
                        messageBody.entity.creatorLangAtCreation);
                }

                // A prior LINK structure row for this container and entity is removed together
                // with its layout data. Rows with any other gesture are handled by the
                // unconditional delete further down.
                var structureStruct = UserDataPersister.StructurePersister.GetStructure( hostContainerLocalUrn, SelbetoLocalUrn, UserDataPersister.PersistenceBackend.MakeQueryExecutor( activeUserUrn ) );
                if ( structureStruct.HostedEntity != Guid.Empty && structureStruct.Gesture == "LINK" )
                {
                    UserDataPersister.StructurePersister.Delete( hostContainerLocalUrn, SelbetoLocalUrn, transaction );
                    UserDataPersister.StructurePersister.DeleteLayoutData( hostContainerLocalUrn, SelbetoLocalUrn, transaction );
                }


                // Owner rights transfer ownership: the sharee theme becomes owner, the strategy
                // resets to Private and its rights row is deleted. The entity is removed from the
                // public space of the theme it was shared in, and associations made with it are
                // changed over to the sharee through ChangeAllAssociationsInThemeMadeWithSelbeto.
                if ( ((ShareEntity_LOCREQ_AD)messageBody).rights == RightsEnum.Owner )
                {
                    UserDataPersister.EntitiesPersister.SetOwner( SelbetoLocalUrn, sharingTargetLocalUrn, transaction );
                    UserDataPersister.EntitiesPersister.SetPublishingStrategy( SelbetoLocalUrn, PublishingStrategyEnum.Private, DateTime.MinValue, transaction );
                    UserDataPersister.ThemesRightsPersister.Delete( sharingTargetLocalUrn, SelbetoLocalUrn, transaction );
                    UserDataPersister.StructurePersister.Delete( UserDataPersister.ThemesPersister.GetSpaceLocalUrn( inThemeLocalUrn, ThemeSpaceVisibilityEnum.Public, PersistenceBackend.MakeQueryExecutor( activeUserUrn ) ), SelbetoLocalUrn, transaction );
                    UserDataPersister.StructurePersister.Delete( UserDataPersister.ThemesPersister.GetSpaceLocalUrn( inThemeLocalUrn, ThemeSpaceVisibilityEnum.Public, PersistenceBackend.MakeQueryExecutor( activeUserUrn ) ), SelbetoLocalUrn, transaction );
                    UserDataPersister.AssociationsPersister.ChangeAllAssociationsInThemeMadeWithSelbeto( SelbetoLocalUrn, sharingTargetLocalUrn, transaction );
                }
                else
                {
                    // Any other rights value is written as the sharee theme's rights on the
                    // entity, stamped with the server's global date.
                    UserDataPersister.ThemesRightsPersister.Update( sharingTargetLocalUrn, SelbetoLocalUrn,
                        DateTime.MinValue,
                        messageBody.situation.globalDateTime,
                        ((ShareEntity_LOCREQ_AD)messageBody).rights, transaction );
                }

                // The structure row is deleted and then recreated, so a repeated share leaves one
                // row per container and entity. Its gesture is TRANSFERED for owner rights and
                // SHARE otherwise, and the sharee theme takes the theme position.
                UserDataPersister.StructurePersister.Delete( hostContainerLocalUrn, SelbetoLocalUrn, transaction );
                UserDataPersister.StructurePersister.Create( hostContainerLocalUrn, SelbetoLocalUrn,
                    messageBody.structure.hostContainerLayoutType,
                    DateTime.MinValue,
                    messageBody.situation.globalDateTime,
                    messageBody.situation.byUser,
                    sharingTargetLocalUrn,
                    ((ShareEntity_LOCREQ_AD)messageBody).rights == RightsEnum.Owner ? "TRANSFERED" : "SHARE",Guid.Empty, transaction );
                // Layout data is rewritten from the message with MinValue as the local date and
                // the server's global date.
                UserDataPersister.StructurePersister.UpdateLayoutData( hostContainerLocalUrn, SelbetoLocalUrn,
                    messageBody.structure.hostContainerLayoutType,
                    messageBody.structure.hostedEntityLayoutData,
                    DateTime.MinValue,
                    messageBody.situation.globalDateTime,
                    transaction );
                // The structure's global creation time is set explicitly from the message after
                // the row has been recreated.
                UserDataPersister.StructurePersister.SetStructureGlobalCreatedAt( hostContainerLocalUrn, SelbetoLocalUrn, messageBody.situation.globalDateTime, transaction );

                if ( messageBody.discoveredResources != null )
                {
                    HandleResourcesFromSocialBroadcast( messageBody.discoveredResources, SelbetoLocalUrn,
                        activeUserUrn, true, transaction );
                }

                transaction.Execute();
            }
            catch ( Exception e )
            {
                Logger.Log( LoggerMessageTypes.Error, exception: e );
                throw new PersistenceException( messageBody.ToString() );
            }

            ShareEntity_Known_BRCAST_DA selbetoApp = null;
            // For an entity that already existed, the short broadcast carries the rights and
            // sharee theme as local values.
            if ( !isKnownSelbeto )
            {
                selbetoApp = new ShareEntity_Known_BRCAST_DA
                {
                    entity = SelbetoLocalUrn,
                    rights = ((ShareEntity_LOCREQ_AD)messageBody).rights,
                    shareeTheme = sharingTargetLocalUrn,
                    structure = new CreateSelbeto_LOCRES_DA.Structure
                    {
                        hostContainer = hostContainerLocalUrn,
                        hostContainerLayoutType = messageBody.structure.hostContainerLayoutType,
                        hostedEntityLayoutData = messageBody.structure.hostedEntityLayoutData
                    },
                    situation = new Situation_BRCAST_DA
                    {
                        byUser = messageBody.situation.byUser,
                        inTheme = inThemeLocalUrn,
                        globalDateTime = messageBody.situation.globalDateTime
                    }
                };
            }

            ShareEntity_Unknown_BRCAST_DA selbetoBroad = null;
            // For a newly created entity the full serialization is sent. Its publishingStrategy
            // field is taken from the message, while the stored value was set to Private above.
            if ( isKnownSelbeto )
            {
                selbetoBroad = new ShareEntity_Unknown_BRCAST_DA();
                selbetoBroad.entityType = EntityTypeEnum.Selbeto; 
                selbetoBroad.entity = new FullBroadcastedSelbetoSerialization
                {
                    localUrn = SelbetoLocalUrn,
                    urn = messageBody.entity.urn,
                    confidential = messageBody.entity.confidential,
                    globalCreatedAt = messageBody.entity.globalCreatedAt,
                    globalUpdatedAt = messageBody.entity.globalUpdatedAt,
                    creatorLangAtCreation = messageBody.entity.creatorLangAtCreation,
                    firstNameLang = messageBody.entity.firstNameLang,
                    icon = icon == null ? "" : icon.GetIconPath(),
                    iconSha1 = messageBody.entity.iconSha1,
                    names = messageBody.entity.names,
                    origin = originLocalUrn,
                    owner = ownerLocalUrn,
                    publishingStrategy = messageBody.entity.publishingStrategy,
                    publishingStrategyGlobalUpdatedAt = messageBody.entity.publishingStrategyGlobalUpdatedAt,
                    visualProperties = messageBody.entity.visualProperties,
                };
                selbetoBroad.rights = ((ShareEntity_LOCREQ_AD)messageBody).rights;
                selbetoBroad.shareeTheme = sharingTargetLocalUrn;
                selbetoBroad.structure = new CreateSelbeto_LOCRES_DA.Structure
                {
                    hostContainer = hostContainerLocalUrn,
                    hostContainerLayoutType = messageBody.structure.hostContainerLayoutType,
                    hostedEntityLayoutData = messageBody.structure.hostedEntityLayoutData
                };
                
                selbetoBroad.situation = new Situation_BRCAST_DA
                {
                    byUser = messageBody.situation.byUser,
                    inTheme = inThemeLocalUrn,
                    globalDateTime = messageBody.situation.globalDateTime
                };
            }

            // Status 0 on success, with exactly one of the two broadcasts set.
            return new Tuple<ShareEntity_Known_BRCAST_DA, ShareEntity_Unknown_BRCAST_DA, int>
                ( selbetoApp, selbetoBroad, 0 );
        }

        /// <summary>
        /// Applies a link broadcast from the server. It places the entity in a host container with
        /// gesture LINK, creating the entity first if it is unknown. An existing entity is first
        /// checked for being in the container already and for the link being current. The returned
        /// tuple follows the same Known/Unknown rule as the publish and share handlers.
        /// </summary>
        public Tuple<LinkEntity_Known_BRCAST_DA, LinkEntity_Unknown_BRCAST_DA, int> LinkFromServer( LinkEntity_BRCAST_SD messageBody, LocalUserStruct localActiveUser )
        {
            var activeUserUrn = localActiveUser.Urn;
            var isKnownSelbeto = false;
			Icon icon = null;
            Guid SelbetoLocalUrn, originLocalUrn, hostContainerLocalUrn, inThemeLocalUrn, ownerLocalUrn;
            try
            {
                if (!string.IsNullOrEmpty(messageBody.entity.icon))
                {
					icon = new Icon(DaemonParameters.IconCacheFolder){ Base64 = messageBody.entity.icon };
                }
                SelbetoLocalUrn = GetLocalUrn( messageBody.entity.urn, activeUserUrn );
                originLocalUrn = GetLocalUrn( messageBody.entity.origin, activeUserUrn );
                hostContainerLocalUrn = GetLocalUrn( messageBody.structure.hostContainer, activeUserUrn );
                inThemeLocalUrn = UserDataPersister.ThemesPersister.GetLocalUrn( messageBody.situation.inTheme, UserDataPersister.PersistenceBackend.MakeQueryExecutor( activeUserUrn ) );
                ownerLocalUrn = UserDataPersister.ThemesPersister.GetLocalUrn( messageBody.entity.owner, UserDataPersister.PersistenceBackend.MakeQueryExecutor( activeUserUrn ) );

                if (messageBody.entity.names != null && messageBody.entity.names.Count > 0)
                {
                    messageBody.entity.names = messageBody.entity.names.ToDictionary(name => name.Key, name => name.Value.Length > 64 ? name.Value.Substring(0,64) : name.Value);
                    if (messageBody.entity.names.Count == 1 && messageBody.entity.firstNameLang == 0)
                        messageBody.entity.firstNameLang = messageBody.entity.names.First().Key;

                    if (localActiveUser.Parameters.ContainsKey("lang") && messageBody.entity.firstNameLang == 0)
                    {
                        var langNames = messageBody.entity.names.Where(  n => n.Key == LangEnumValues.ToEnum(localActiveUser.Parameters["lang"].ToString()));
                        messageBody.entity.firstNameLang = langNames.FirstOrDefault().Key;
                    }
                }

                var transaction = PersistenceBackend.MakeTransaction( activeUserUrn );

                // A linked entity seen for the first time is stored with the Private publishing
                // strategy and MinValue local dates.
                if ( SelbetoLocalUrn == Guid.Empty )
                {                    
                    isKnownSelbeto = true;
                    SelbetoLocalUrn = Guid.NewGuid();

                    UserDataPersister.SelbetosPersister.Create( SelbetoLocalUrn, messageBody.entity.urn, DateTime.MinValue,
                        messageBody.entity.globalCreatedAt, DateTime.MinValue,
                        messageBody.entity.globalUpdatedAt, messageBody.entity.names,
                        ownerLocalUrn, PublishingStrategyEnum.Private,
                        DateTime.MinValue,
                        messageBody.entity.publishingStrategyGlobalUpdatedAt,
                        (Dictionary<string, object>)messageBody.entity.visualProperties, messageBody.entity.iconSha1,
                        icon == null ? "":icon.Base64, messageBody.entity.confidential,
                        originLocalUrn, EntityTypeEnum.Selbeto, transaction,
                        messageBody.entity.firstNameLang,
                        messageBody.entity.creatorLangAtCreation);
                }
                else
                {
                    // An entity already in this container ends the call with status 4 and no
                    // broadcasts. Otherwise ValidEntityLink must accept the message's local date,
                    // or SynchronizationMessageOutdated is returned; both checks come before any
                    // write is staged.
                    if ( IsEntityAlreadyInContainer( hostContainerLocalUrn, SelbetoLocalUrn, activeUserUrn) )
                    {
                        return new Tuple<LinkEntity_Known_BRCAST_DA, LinkEntity_Unknown_BRCAST_DA, int>( 
                            null, null, 4 );
                    }
                    else if ( !ValidEntityLink( hostContainerLocalUrn, SelbetoLocalUrn, 
                        messageBody.situation.localDateTime, activeUserUrn) )
                    {
                        return new Tuple<LinkEntity_Known_BRCAST_DA, LinkEntity_Unknown_BRCAST_DA, int>
                                    ( null, null, StatusFactory.SynchronizationMessageOutdated.Code );
                    }
                }

                // Deleting before creating leaves a single row per container and entity. The new
                // row uses gesture LINK, inThemeLocalUrn as its theme, and byUser from the
                // message.
                UserDataPersister.StructurePersister.Delete( hostContainerLocalUrn, SelbetoLocalUrn, transaction );
                UserDataPersister.StructurePersister.Create( hostContainerLocalUrn, SelbetoLocalUrn,
                    messageBody.structure.hostContainerLayoutType,
                    DateTime.MinValue, 
                    messageBody.situation.globalDateTime,
                    messageBody.situation.byUser,
                    inThemeLocalUrn, "LINK",Guid.Empty, transaction );
                // Layout data follows the row, with MinValue as the local date and the server's
                // global date.
                UserDataPersister.StructurePersister.UpdateLayoutData( hostContainerLocalUrn, SelbetoLocalUrn,
                    messageBody.structure.hostContainerLayoutType,
                    messageBody.structure.hostedEntityLayoutData,
                    DateTime.MinValue,
                    messageBody.situation.globalDateTime,
                    transaction );

                transaction.Execute();
            }
            catch ( Exception e )
            {
                Logger.Log( LoggerMessageTypes.Error, exception: e );
                throw new PersistenceException( messageBody.ToString() );
            }

            LinkEntity_Known_BRCAST_DA selbetoApp = null;
            if ( !isKnownSelbeto )
            {
                // actingInTheNameOf is copied unchanged from the message, with no urn mapping.
                selbetoApp = new LinkEntity_Known_BRCAST_DA
                {
                    entity = SelbetoLocalUrn,
                    actingInTheNameOf = messageBody.actingInTheNameOf,
                    structure = new CreateSelbeto_LOCRES_DA.Structure
                    {
                        hostContainer = hostContainerLocalUrn,
                        hostContainerLayoutType = messageBody.structure.hostContainerLayoutType,
                        hostedEntityLayoutData = messageBody.structure.hostedEntityLayoutData
                    },
                    situation = new Situation_BRCAST_DA
                    {
                        byUser = messageBody.situation.byUser,
                        inTheme = inThemeLocalUrn,
                        globalDateTime = messageBody.situation.globalDateTime
                    }
                };
            }

            LinkEntity_Unknown_BRCAST_DA selbetoBroad = null;
            if ( isKnownSelbeto )
            {
                selbetoBroad = new LinkEntity_Unknown_BRCAST_DA();
                selbetoBroad.entity = new FullBroadcastedSelbetoSerialization
                {
                    localUrn = SelbetoLocalUrn,
                    urn = messageBody.entity.urn,
                    confidential = messageBody.entity.confidential,
                    globalCreatedAt = messageBody.entity.globalCreatedAt,
                    globalUpdatedAt = messageBody.entity.globalUpdatedAt,
                    creatorLangAtCreation = messageBody.entity.creatorLangAtCreation,
                    firstNameLang = messageBody.entity.firstNameLang,
                    icon = icon == null ? "" : icon.GetIconPath(),
                    iconSha1 = messageBody.entity.iconSha1,
                    names = messageBody.entity.names,
                    origin = originLocalUrn,
                    owner = ownerLocalUrn,
                    publishingStrategy = messageBody.entity.publishingStrategy,
                    publishingStrategyGlobalUpdatedAt = messageBody.entity.publishingStrategyGlobalUpdatedAt,
                    visualProperties = messageBody.entity.visualProperties,
                };

                // The full broadcast repeats actingInTheNameOf and the local structure and
                // situation used in the short form.
                selbetoBroad.entityType = EntityTypeEnum.Selbeto;
                selbetoBroad.actingInTheNameOf = messageBody.actingInTheNameOf;
                selbetoBroad.structure = new CreateSelbeto_LOCRES_DA.Structure
                {
                    hostContainer = hostContainerLocalUrn,
                    hostContainerLayoutType = messageBody.structure.hostContainerLayoutType,
                    hostedEntityLayoutData = messageBody.structure.hostedEntityLayoutData
                };
                
                selbetoBroad.situation = new Situation_BRCAST_DA
                {
                    byUser = messageBody.situation.byUser,
                    inTheme = inThemeLocalUrn,
                    globalDateTime = messageBody.situation.globalDateTime
                };
            }

            return new Tuple<LinkEntity_Known_BRCAST_DA, LinkEntity_Unknown_BRCAST_DA, int>
                ( selbetoApp, selbetoBroad, 0 );
        }

        /// <summary>
        /// Persists an entity created in the application and prepares two outgoing messages: a
        /// local reply for the application and a sync request for the server. The two flags tell
        /// the caller whether the host container and the theme still lack global urns. In that case
        /// the server request carries the local Guid in place of the missing global one.
        /// </summary>
        public Tuple<CreateSelbeto_LOCRES_DA, CreateSelbeto_SYNREQ_DS, bool, bool> CreateFromApplication( CreateSelbeto_LOCREQ_AD messageBody, LocalUserStruct localActiveUser )
        {
            var isCreatedSelbeto = false;
            var isNewTheme = false;
            var activeUserUrn = localActiveUser.Urn;
            // One timestamp serves as the local creation date of the entity, structure and layout,
            // and as the localDateTime in both outgoing messages, so all of them agree.
            var CreationDate = LocalHub.GetCurrentDateTime();
			Icon icon = null;
            // The local urn is generated up front; the global urn is stored as Guid.Empty until
            // CreatedFromServer writes it.
            var SelbetoLocalUrn = Guid.NewGuid();
            Guid hostContainerGlobalUrn, inThemeGlobalUrn;

            // Here the icon field is a file path, and it is loaded only if that file exists. This
            // happens outside the try, so a failure in Icon.FromFile reaches the caller without
            // being logged or wrapped.
            if ( !string.IsNullOrEmpty( messageBody.selbeto.icon) && File.Exists( messageBody.selbeto.icon))
            {
                icon = Icon.FromFile(messageBody.selbeto.icon, DaemonParameters.IconCacheFolder, false);
            }

            try
            {
                // Without a lang parameter the creator language is LangEnum.Uninitialized;
                // otherwise the parameter's text is converted with LangEnumValues.ToEnum.
                object languageConfigured;
                localActiveUser.Parameters.TryGetValue("lang",out languageConfigured);
                LangEnum activeUserLanguage = languageConfigured != null ? LangEnumValues.ToEnum( languageConfigured.ToString() ) : LangEnum.Uninitialized; 

                // Names get the same 64-character cut and first-name-language choice as the
                // broadcast handlers.
                if (messageBody.selbeto.names != null && messageBody.selbeto.names.Count > 0)
                {
                    messageBody.selbeto.names = messageBody.selbeto.names.ToDictionary(name => name.Key, name => name.Value.Length > 64 ? name.Value.Substring(0,64) : name.Value);
                    if (messageBody.selbeto.names.Count == 1 && messageBody.selbeto.firstNameLang == 0)
                        messageBody.selbeto.firstNameLang = messageBody.selbeto.names.First().Key;

                    if (localActiveUser.Parameters.ContainsKey("lang") && messageBody.selbeto.firstNameLang == 0)
                    {
                        var langNames = messageBody.selbeto.names.Where(  n => n.Key == LangEnumValues.ToEnum(localActiveUser.Parameters["lang"].ToString()));
                        messageBody.selbeto.firstNameLang = langNames.FirstOrDefault().Key;
                    }
                }

                var transaction = PersistenceBackend.MakeTransaction( activeUserUrn );

                // situation.inTheme becomes the owner, and all global dates are MinValue. The icon
                // is stored by its SHA1 and base64, or as empty strings when no file was loaded.
                UserDataPersister.SelbetosPersister.Create( SelbetoLocalUrn, Guid.Empty, CreationDate, DateTime.MinValue,
                    DateTime.MinValue, DateTime.MinValue,
                    messageBody.selbeto.names, messageBody.situation.inTheme,
                    PublishingStrategyEnum.Private, DateTime.MinValue, DateTime.MinValue,
                    (Dictionary<string, object>)messageBody.selbeto.visualProperties, icon == null ? "": icon.Sha1,
                    icon == null ? "" : icon.Base64, messageBody.selbeto.confidential,
                    messageBody.selbeto.origin, EntityTypeEnum.Selbeto, transaction,
                    messageBody.selbeto.firstNameLang,
                    activeUserLanguage);

                // The structure row uses gesture CREATE, the active user as byUser, and the
                // creation date as its local date.
                UserDataPersister.StructurePersister.Create( messageBody.structure.hostContainer,
                    SelbetoLocalUrn,
                    messageBody.structure.hostContainerLayoutType,
                    CreationDate,
                    DateTime.MinValue,
                    activeUserUrn,
                    messageBody.situation.inTheme,
                    "CREATE",Guid.Empty, transaction );
                UserDataPersister.StructurePersister.UpdateLayoutData( messageBody.structure.hostContainer,
                    SelbetoLocalUrn,
                    messageBody.structure.hostContainerLayoutType,
                    messageBody.structure.hostedEntityLayoutData,
                    CreationDate,
                    DateTime.MinValue, transaction );

                transaction.Execute();

                // Global urns are looked up only after the write has been executed.
                hostContainerGlobalUrn = GetGlobalUrn( messageBody.structure.hostContainer, activeUserUrn );
                inThemeGlobalUrn  = UserDataPersister.ThemesPersister.GetGlobalUrn( messageBody.situation.inTheme, 
                    UserDataPersister.PersistenceBackend.MakeQueryExecutor(activeUserUrn));

                // isNewTheme is true when the host container has no global urn, and
                // isCreatedSelbeto is true when the theme has none. For example, a host container
                // whose global urn is Guid.Empty makes the server request carry
                // messageBody.structure.hostContainer instead.
                isNewTheme = hostContainerGlobalUrn == Guid.Empty;
                isCreatedSelbeto = inThemeGlobalUrn == Guid.Empty; 
            }
            catch ( Exception e )
            {
                Logger.Log( LoggerMessageTypes.Error, exception: e );
                throw new PersistenceException( messageBody.ToString() );
            }

            // The server request carries the icon as base64 and global urns where known; origin is
            // passed through as the application sent it.
            var selbetoApp = new CreateSelbeto_SYNREQ_DS
            {
                selbeto = new CreateSelbeto_SYNREQ_DS.Selbeto
                {
                    confidential = messageBody.selbeto.confidential,
                    firstNameLang = messageBody.selbeto.firstNameLang,
                    icon = icon == null ? "" : icon.Base64,
                    localUrn = SelbetoLocalUrn,
                    names = messageBody.selbeto.names,
                    origin = messageBody.selbeto.origin,
                    visualProperties = messageBody.selbeto.visualProperties
                },
                structure = new CreateSelbeto_LOCRES_DA.Structure
                {
                    hostContainer = isNewTheme ? messageBody.structure.hostContainer : hostContainerGlobalUrn,
                    hostContainerLayoutType = messageBody.structure.hostContainerLayoutType,
                    hostedEntityLayoutData = messageBody.structure.hostedEntityLayoutData
                },
                situation = new Situation_SYNREQ_DS
                {
                    byUser = localActiveUser.Urn,
                    inTheme = isCreatedSelbeto ? messageBody.situation.inTheme : inThemeGlobalUrn,
                    localDateTime = CreationDate
                }
            };

            // The application reply keeps local urns throughout, gives the icon as a cached file
            // path, and names the theme as owner.
            var selbetoRes = new CreateSelbeto_LOCRES_DA
            {
                selbeto = new CreateSelbeto_LOCRES_DA.Selbeto
                {
                    confidential = messageBody.selbeto.confidential,
                    firstNameLang = messageBody.selbeto.firstNameLang,
                    icon = icon == null ? "" : icon.GetIconPath(),
                    localUrn = SelbetoLocalUrn,
                    names = messageBody.selbeto.names,
                    origin = messageBody.selbeto.origin,
                    visualProperties = messageBody.selbeto.visualProperties,
                    owner = messageBody.situation.inTheme
                },
                structure = new CreateSelbeto_LOCRES_DA.Structure
                {
                    hostContainer = messageBody.structure.hostContainer,
                    hostContainerLayoutType = messageBody.structure.hostContainerLayoutType,
                    hostedEntityLayoutData = messageBody.structure.hostedEntityLayoutData
                },
                situation = new Situation_LOCRES_DA
                {
                    byUser = localActiveUser.Urn,
                    inTheme = messageBody.situation.inTheme,
                    localDateTime = CreationDate
                }
            };

            // The application reply comes first in the tuple, then the server request, then
            // isNewTheme and isCreatedSelbeto.
            return Tuple.Create( selbetoRes, selbetoApp, isNewTheme, isCreatedSelbeto );
        }

        /// <summary>
        /// Records the server's acknowledgement of a create that started in CreateFromApplication.
        /// It writes the assigned global urn and global creation dates for the entity and its
        /// structure row, then reads the entity back to build the reply for the application.
        /// </summary>
        public Tuple<CreateSelbeto_SYNRES_DA, int> CreatedFromServer( Guid activeUserUrn, CreateSelbeto_SYNRES_SD messageBody )
        {
            SelbetoStruct newSelbeto;
            Guid hostContainerUrn, inThemeLocalUrn;
            try
            {
                // The host container and theme are mapped to local urns so the reply speaks in
                // local identifiers.
                hostContainerUrn = GetLocalUrn( messageBody.structure.hostContainer, activeUserUrn );
                inThemeLocalUrn = UserDataPersister.ThemesPersister.GetLocalUrn( messageBody.situation.inTheme, UserDataPersister.PersistenceBackend.MakeQueryExecutor( activeUserUrn ) );

                var transaction = PersistenceBackend.MakeTransaction( activeUserUrn );
                // The global urn is written to both the entity-kind record and the generic entity
                // record. The entity's and structure row's global creation times are then set from
                // the message's global date.
                UserDataPersister.SelbetosPersister.SetGlobalUrn( messageBody.selbeto.localUrn, messageBody.selbeto.urn, transaction );
                UserDataPersister.EntitiesPersister.SetGlobalCreatedAt( messageBody.selbeto.localUrn, messageBody.situation.globalDateTime, transaction );
                UserDataPersister.EntitiesPersister.SetGlobalUrn( messageBody.selbeto.localUrn, messageBody.selbeto.urn, transaction );

                UserDataPersister.StructurePersister.SetStructureGlobalCreatedAt( hostContainerUrn, messageBody.selbeto.localUrn, messageBody.situation.globalDateTime, transaction );

                transaction.Execute();

                // Read back after execution, so the reply takes the global urn and the origin's
                // global urn from the stored record.
                newSelbeto = UserDataPersister.SelbetosPersister.Get( messageBody.selbeto.localUrn, UserDataPersister.PersistenceBackend.MakeQueryExecutor( activeUserUrn ) );
            }
            catch ( Exception e )
            {
                // This log call adds a context string built from the message name and
                // TargetOrSource.Server, unlike the other handlers.
                Logger.Log( LoggerMessageTypes.Error, "selbeto:created" + TargetOrSource.Server, exception: e );
                throw new PersistenceException( messageBody.ToString() );
            }

            // The reply pairs the local urn with the stored global urn, and gives the host
            // container and theme as local urns.
            var ret = new CreateSelbeto_SYNRES_DA
            {
                selbeto = new CreateSelbeto_SYNRES_SD.Selbeto{
                    localUrn = messageBody.selbeto.localUrn,
                    urn = newSelbeto.EntityStruct.GlobalUrn,
                    origin = newSelbeto.OriginGlobalUrn
                },
                structure = new CreateSelbeto_SYNRES_SD.Structure{
                        hostContainer = hostContainerUrn
                },
                situation = new Situation_SYNRES_DA
                {
                    byUser = activeUserUrn,
                    inTheme = inThemeLocalUrn,
                    globalDateTime = messageBody.situation.globalDateTime
                }
            };

            return new Tuple<CreateSelbeto_SYNRES_DA, int>( ret, 0 );
        }

        /// <summary>
        /// Applies a create broadcast from the server for an entity made elsewhere. A repeat of an
        /// already applied broadcast is detected by its global urn and answered with
        /// MessageAlreadyProcessed. Otherwise the entity, its CREATE structure row and its layout
        /// are written under a fresh local urn, and a broadcast with local urns is built for the
        /// application.
        /// </summary>
        public Tuple<CreateSelbeto_BRCAST_DA, int> CreateFromServer( CreateSelbeto_BRCAST_SD messageBody, LocalUserStruct localActiveUser )
        {
            // Generated before the duplicate check and used only when the broadcast turns out to
            // be new.
            var SelbetoLocalUrn = Guid.NewGuid();
            Icon icon = null;
            var activeUserUrn = localActiveUser.Urn;            
            if (!string.IsNullOrEmpty(messageBody.selbeto.icon))
            {
                // The icon is built from the message's base64 before the try, and is stored only
                // if the create goes ahead.
                icon = new Icon(DaemonParameters.IconCacheFolder){ Base64 = messageBody.selbeto.icon };
            }
            Guid originLocalUrn, hostContainerUrn, inThemeLocalUrn;
            try
            {
                // A stored local urn for this global urn means the create was already applied, so
                // nothing is written. This lowercase variable is separate from SelbetoLocalUrn.
                var selbetoLocalUrn = UserDataPersister.EntitiesPersister.GetLocalUrn( messageBody.selbeto.urn, UserDataPersister.PersistenceBackend.MakeQueryExecutor( activeUserUrn ) );

                if ( selbetoLocalUrn != Guid.Empty )
                {
                    return new Tuple<CreateSelbeto_BRCAST_DA, int>( null, StatusFactory.MessageAlreadyProcessed.Code );
                }

                originLocalUrn   = GetLocalUrn( messageBody.selbeto.origin, activeUserUrn );
                hostContainerUrn = GetLocalUrn( messageBody.structure.hostContainer, activeUserUrn );
                inThemeLocalUrn  = UserDataPersister.ThemesPersister.GetLocalUrn( messageBody.situation.inTheme, UserDataPersister.PersistenceBackend.MakeQueryExecutor( activeUserUrn ) );
                // The receiving user's language is read as in CreateFromApplication and falls back
                // to LangEnum.Uninitialized.
                object languageConfigured;
                localActiveUser.Parameters.TryGetValue("lang",out languageConfigured);
                LangEnum activeUserLanguage = languageConfigured != null ? LangEnumValues.ToEnum( languageConfigured.ToString() ) : LangEnum.Uninitialized; 


                // Names get the same 64-character cut and first-name-language choice as the other
                // handlers.
                if (messageBody.selbeto.names != null && messageBody.selbeto.names.Count > 0)
                {
                    messageBody.selbeto.names = messageBody.selbeto.names.ToDictionary(name => name.Key, name => name.Value.Length > 64 ? name.Value.Substring(0,64) : name.Value);
                    if (messageBody.selbeto.names.Count == 1 && messageBody.selbeto.firstNameLang == 0)
                        messageBody.selbeto.firstNameLang = messageBody.selbeto.names.First().Key;

                    if (localActiveUser.Parameters.ContainsKey("lang") && messageBody.selbeto.firstNameLang == 0)
                    {
                        var langNames = messageBody.selbeto.names.Where(  n => n.Key == LangEnumValues.ToEnum(localActiveUser.Parameters["lang"].ToString()));
                        messageBody.selbeto.firstNameLang = langNames.FirstOrDefault().Key;
                    }
                }

                var transaction = PersistenceBackend.MakeTransaction( activeUserUrn );

                // The owner is the resolved local theme, and the global creation date comes from
                // the message's situation. The receiving user's language fills the
                // creator-language argument, the slot that the publish, share and link handlers
                // fill with creatorLangAtCreation.
                UserDataPersister.SelbetosPersister.Create( SelbetoLocalUrn, messageBody.selbeto.urn, DateTime.MinValue,
                    messageBody.situation.globalDateTime,
                    DateTime.MinValue, DateTime.MinValue,
                    messageBody.selbeto.names, inThemeLocalUrn,
                    PublishingStrategyEnum.Private, DateTime.MinValue, DateTime.MinValue,
                    (Dictionary<string, object>)messageBody.selbeto.visualProperties, icon == null ? "": icon.Sha1,
                    icon == null ? "" : icon.Base64, messageBody.selbeto.confidential,
                    originLocalUrn, EntityTypeEnum.Selbeto, transaction,
                    messageBody.selbeto.firstNameLang, activeUserLanguage );

                // The structure row uses gesture CREATE, the message's byUser, MinValue as local
                // date and the server's global date.
                UserDataPersister.StructurePersister.Create( hostContainerUrn,
                    SelbetoLocalUrn,
                    messageBody.structure.hostContainerLayoutType,
                    DateTime.MinValue,
                    messageBody.situation.globalDateTime,
                    messageBody.situation.byUser,
                    inThemeLocalUrn, "CREATE",Guid.Empty, transaction );
                UserDataPersister.StructurePersister.UpdateLayoutData( hostContainerUrn,
                    SelbetoLocalUrn,
                    messageBody.structure.hostContainerLayoutType,
                    messageBody.structure.hostedEntityLayoutData,
                    DateTime.MinValue,
                    messageBody.situation.globalDateTime,
                    transaction );

                transaction.Execute();
            }
            catch ( Exception e )
            {
                Logger.Log( LoggerMessageTypes.Error, exception: e );
                throw new PersistenceException( messageBody.ToString() );
            }

            // The application broadcast replaces the origin, host container, theme and owner with
            // local urns and gives the icon as a path.
            var ret = new CreateSelbeto_BRCAST_DA();
            ret.selbeto = new CreateSelbeto_BRCAST_DA.Selbeto
            {
                urn = messageBody.selbeto.urn,
                localUrn = SelbetoLocalUrn,
                confidential = messageBody.selbeto.confidential,
                firstNameLang = messageBody.selbeto.firstNameLang,
                icon = icon == null ? "" : icon.GetIconPath(),
                names = messageBody.selbeto.names,
                origin = originLocalUrn,
                visualProperties = messageBody.selbeto.visualProperties,
                owner = inThemeLocalUrn
            };
            ret.structure = new CreateSelbeto_LOCREQ_AD.Structure
            {
                hostContainer = hostContainerUrn,
                hostContainerLayoutType = messageBody.structure.hostContainerLayoutType,
                hostedEntityLayoutData = messageBody.structure.hostedEntityLayoutData
            };
            ret.situation = new Situation_BRCAST_DA
            {
                byUser = messageBody.situation.byUser,
                inTheme = inThemeLocalUrn,
                globalDateTime = messageBody.situation.globalDateTime
            };

            return new Tuple<CreateSelbeto_BRCAST_DA, int>( ret,  0 );
        }

        /// <summary>
        /// Persists an edit made in the application and prepares the application reply and the
        /// server sync request. It returns two flags derived from missing global urns, in the same
        /// tuple order as CreateFromApplication.
        /// </summary>
        public Tuple<UpdateSelbeto_LOCRES_DA, UpdateSelbeto_SYNREQ_DS, bool, bool> UpdateFromApplication( UpdateSelbeto_LOCREQ_AD messageBody, LocalUserStruct localActiveUser )
        {
            var isCreatedSelbeto = false;
            var isNewTheme = false;
            // One current timestamp is used for the stored local update date and for both outgoing
            // messages.
            DateTime UpdateDate = LocalHub.GetCurrentDateTime();
			Icon icon = null;
            var activeUserUrn = localActiveUser.Urn;
            Guid selbetoGlobalUrn, inThemeGlobalUrn;
            try
            {
                // As in CreateFromApplication the icon is a file path loaded only if it exists,
                // but here the load sits inside the try, so its failures are logged and wrapped.
                if ( !string.IsNullOrEmpty( messageBody.icon) && File.Exists( messageBody.icon))
                {
                    icon = Icon.FromFile(messageBody.icon, DaemonParameters.IconCacheFolder, false);
                }
                // Names get the same 64-character cut and first-name-language choice before they
                // are stored.
                if (messageBody.names != null && messageBody.names.Count > 0)
                {
                    messageBody.names = messageBody.names.ToDictionary(name => name.Key, name => name.Value.Length > 64 ? name.Value.Substring(0,64) : name.Value);
                    if (messageBody.names.Count == 1 && messageBody.firstNameLang == 0)
                        messageBody.firstNameLang = messageBody.names.First().Key;

                    if (localActiveUser.Parameters.ContainsKey("lang") && messageBody.firstNameLang == 0)
                    {
                        var langNames = messageBody.names.Where(  n => n.Key == LangEnumValues.ToEnum(localActiveUser.Parameters["lang"].ToString()));
                        messageBody.firstNameLang = langNames.FirstOrDefault().Key;
                    }
                }
                var transaction = PersistenceBackend.MakeTransaction( activeUserUrn );
                // Only the local update date is set, and the global date stays MinValue. When no
                // icon file was given, empty strings are passed for its SHA1 and base64.
                UserDataPersister.SelbetosPersister.Update( messageBody.localUrn, UpdateDate, DateTime.MinValue,
                    messageBody.firstNameLang, (Dictionary<string, object>)messageBody.visualProperties,
                    messageBody.names, messageBody.confidential,
                    icon == null ? "" : icon.Sha1, icon == null ? "" : icon.Base64, transaction );

                transaction.Execute();

                // The entity's global urn is resolved after the write has been executed.
                selbetoGlobalUrn = GetGlobalUrn( messageBody.localUrn, activeUserUrn );
                inThemeGlobalUrn  = UserDataPersister.ThemesPersister.GetGlobalUrn( messageBody.situation.inTheme, 
                    UserDataPersister.PersistenceBackend.MakeQueryExecutor( activeUserUrn ) );

                // Here isNewTheme is true when the entity itself has no global urn, and the server
                // request's urn then falls back to the local urn. isCreatedSelbeto is true when
                // the theme has none, and the theme falls back the same way.
                isNewTheme = selbetoGlobalUrn == Guid.Empty;
                isCreatedSelbeto = inThemeGlobalUrn == Guid.Empty; 
            }
            catch ( Exception e )
            {
                Logger.Log( LoggerMessageTypes.Error, exception: e );
                throw new PersistenceException( messageBody.ToString() );
            }

            // The server request carries the icon as base64, and both the local urn and the urn
            // chosen above.
            var selbetoApp = new UpdateSelbeto_SYNREQ_DS
            {
                localUrn = messageBody.localUrn,
                urn = isNewTheme ? messageBody.localUrn : selbetoGlobalUrn,
                confidential = messageBody.confidential,
                firstNameLang = messageBody.firstNameLang,
                icon = icon == null ? "" : icon.Base64,
                names = messageBody.names,
                visualProperties = messageBody.visualProperties,
                situation = new Situation_SYNREQ_DS
                {
                    byUser = activeUserUrn,
                    inTheme = isCreatedSelbeto ? messageBody.situation.inTheme : inThemeGlobalUrn,
                    localDateTime = UpdateDate
                }
            };

            // The application reply uses only local identifiers and the icon as a cached path.
            var SelbetoRes = new UpdateSelbeto_LOCRES_DA
            {
                localUrn = messageBody.localUrn,
                confidential = messageBody.confidential,
                firstNameLang = messageBody.firstNameLang,
                icon = icon == null ? "" : icon.GetIconPath(),
                names = messageBody.names,
                visualProperties = messageBody.visualProperties,
                situation = new Situation_LOCRES_DA
                {
                    byUser = activeUserUrn,
                    inTheme = messageBody.situation.inTheme,
                    localDateTime = UpdateDate
                }
            };

            return Tuple.Create( SelbetoRes, selbetoApp, isNewTheme, isCreatedSelbeto );
        }

        /// <summary>
        /// Records the server's acknowledgement of an update by stamping the global update time,
        /// and echoes the local urn with the local theme back to the application.
        /// </summary>
        public Tuple<UpdateSelbeto_SYNRES_DA, int> UpdatedFromServer( Guid activeUserUrn, UpdateSelbeto_SYNRES_SD messageBody )
        {
            Guid inThemeLocalUrn;
            try
            {
                var transaction = PersistenceBackend.MakeTransaction( activeUserUrn );
                // Only the global update time is written; no content fields are touched.
                UserDataPersister.EntitiesPersister.SetGlobalUpdatedAt( messageBody.localUrn, messageBody.situation.globalDateTime, transaction );
                transaction.Execute();
                // The theme is resolved after execution, so a lookup failure still raises a
                // PersistenceException even though the timestamp write has already been executed.
                inThemeLocalUrn = UserDataPersister.ThemesPersister.GetLocalUrn( messageBody.situation.inTheme, UserDataPersister.PersistenceBackend.MakeQueryExecutor( activeUserUrn ) );
            }
            catch( Exception e )
            {
                Logger.Log( LoggerMessageTypes.Error, exception: e );
                throw new PersistenceException( messageBody.ToString() );
            }

            UpdateSelbeto_SYNRES_DA responseMessageBody = new UpdateSelbeto_SYNRES_DA
            {
                localUrn = messageBody.localUrn,
                situation = new Situation_SYNRES_DA
                {
                    byUser = activeUserUrn,
                    inTheme = inThemeLocalUrn,
                    globalDateTime = messageBody.situation.globalDateTime
                }
            };

            return new Tuple<UpdateSelbeto_SYNRES_DA, int>( responseMessageBody, 0 );
        }

        /// <summary>
        /// Applies an update broadcast from the server to a locally stored entity. The update must
        /// pass ValidEntityUpdate first; then the name normalization runs, and the new fields and
        /// icon are written with the message's local and global dates. It returns the broadcast for
        /// the application with local urns.
        /// </summary>
        public Tuple<UpdateSelbeto_BRCAST_DA, int> UpdateFromServer( UpdateSelbeto_BRCAST_SD messageBody, LocalUserStruct localActiveUser )
        {
			Icon icon = null;
            var activeUserUrn = localActiveUser.Urn;
            Guid SelbetoLocalUrn, inThemeLocalUrn;
            try
            {
                if (!string.IsNullOrEmpty(messageBody.icon))
                {
					icon = new Icon(DaemonParameters.IconCacheFolder){ Base64 = messageBody.icon };
                }

                // An unknown global urn resolves to Guid.Empty here, and the status chosen below
                // depends on it.
                SelbetoLocalUrn       = GetLocalUrn( messageBody.urn, activeUserUrn );
                inThemeLocalUrn        = UserDataPersister.ThemesPersister.GetLocalUrn( messageBody.situation.inTheme, UserDataPersister.PersistenceBackend.MakeQueryExecutor( activeUserUrn ) );

                // ValidEntityUpdate gates the write on the message's local date. On refusal, a
                // Guid.Empty local urn gives SynchronizationEntityUnknown and any other gives
                // SynchronizationMessageOutdated, and nothing has been staged yet.
                if ( !ValidEntityUpdate( SelbetoLocalUrn, messageBody.situation.localDateTime, activeUserUrn ) )
                    return new Tuple<UpdateSelbeto_BRCAST_DA, int>( null,
                        SelbetoLocalUrn == Guid.Empty ? StatusFactory.SynchronizationEntityUnknown.Code : StatusFactory.SynchronizationMessageOutdated.Code );

                // Names get the same 64-character cut and first-name-language choice as the other
                // handlers.
                if (messageBody.names != null && messageBody.names.Count > 0)
                {
                    messageBody.names = messageBody.names.ToDictionary(name => name.Key, name => name.Value.Length > 64 ? name.Value.Substring(0,64) : name.Value);
                    if (messageBody.names.Count == 1 && messageBody.firstNameLang == 0)
                        messageBody.firstNameLang = messageBody.names.First().Key;

                    if (localActiveUser.Parameters.ContainsKey("lang") && messageBody.firstNameLang == 0)
                    {
                        var langNames = messageBody.names.Where(  n => n.Key == LangEnumValues.ToEnum(localActiveUser.Parameters["lang"].ToString()));
                        messageBody.firstNameLang = langNames.FirstOrDefault().Key;
                    }
                }

                var transaction = PersistenceBackend.MakeTransaction( activeUserUrn );

                // Both the local and the global update dates come from the message situation,
                // whereas UpdateFromApplication uses the current time and MinValue.
                UserDataPersister.SelbetosPersister.Update( SelbetoLocalUrn,
                    messageBody.situation.localDateTime,
                    messageBody.situation.globalDateTime,
                    messageBody.firstNameLang, (Dictionary<string, object>)messageBody.visualProperties,
                    messageBody.names, messageBody.confidential,
                    icon == null ? "" : icon.Sha1, icon == null ? "" : icon.Base64, transaction
                );

                transaction.Execute();
            }
            catch ( Exception e )
            {
                Logger.Log( LoggerMessageTypes.Error, exception: e );
                throw new PersistenceException( messageBody.ToString() );
            }

            // The application broadcast carries the local urn, the local theme and the icon as a
            // path, or an empty string when the message had no icon.
            var ret = new UpdateSelbeto_BRCAST_DA
            {
                confidential = messageBody.confidential,
                firstNameLang = messageBody.firstNameLang,
                icon = icon == null ? "" : icon.GetIconPath(),
                localUrn = SelbetoLocalUrn,
                names = messageBody.names,
                visualProperties = messageBody.visualProperties,
                situation = new Situation_BRCAST_DA
                {
                    byUser = messageBody.situation.byUser,
                    inTheme = inThemeLocalUrn,
                    globalDateTime = messageBody.situation.globalDateTime
                }
            };

            return new Tuple<UpdateSelbeto_BRCAST_DA, int>( ret, 0 ); 
        }
    }
}
