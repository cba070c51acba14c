/*
 * Groups the wire names by operation and gives each one a local alias; within an operation the
 * constants follow the suffix order LOCREQ_AD, LOCRES_DA, SYNREQ_DS, then BRCAST_SD where one
 * exists. The aliases follow a loose pattern: the LOCREQ_AD one is usually verb-first
 * (CreateTheme), the LOCRES_DA one past tense (ThemeCreated), the SYNREQ_DS one ends in
 * SyncRequest, and the BRCAST_SD one is noun then verb (ThemeCreate). Since every alias is const,
 * it can be a switch case label, and its value is copied into each compiled caller, so a change in
 * MessagesNames reaches other assemblies only when they are rebuilt.
 */
namespace Selbeto.Communication.Api {
    /// <summary>
    /// The names the local hub dispatches on, each pointing at its wire name in MessagesNames.
    /// </summary>
    public static class MessageTypes {
        /// <summary>
        /// Logout keeps the wire name's own form; Login and Error map to names with only a _DA
        /// suffix, Authentication to an _SD name, and AuthenticationGet, whose verb is moved last,
        /// to GetAuthentication_DS.
        /// </summary>
        public const string Logout = MessagesNames.Logout;
        public const string RequestActiveUser = MessagesNames.RequestActiveUser_LOCREQ_AD;
        public const string RequestSetActiveUser = MessagesNames.RequestSetActiveUser_LOCREQ_AD;
        public const string ActiveUser = MessagesNames.ActiveUser_LOCRES_DA;
        public const string Login = MessagesNames.Login_DA;
        public const string Error = MessagesNames.Error_DA;
        public const string RequestInitData = MessagesNames.RequestInitData_LOCREQ_AD;
        public const string InitData = MessagesNames.InitData_LOCRES_DA;
        /// <summary>
        /// InitDataDone is another LOCREQ_AD, not a LOCRES_DA, despite its name.
        /// </summary>
        public const string InitDataDone = MessagesNames.InitDataDone_LOCREQ_AD;
        public const string Authentication = MessagesNames.Authentication_SD;
        public const string AuthenticationGet = MessagesNames.GetAuthentication_DS;

        /// <summary>
        /// CreateSelbeto is the LOCREQ_AD alias and SelbetoCreate is the BRCAST_SD one; the two
        /// differ only in word order.
        /// </summary>
        public const string CreateSelbeto = MessagesNames.CreateSelbeto_LOCREQ_AD;
        public const string SelbetoCreated = MessagesNames.CreateSelbeto_LOCRES_DA;
        public const string SelbetoCreateSyncRequest = MessagesNames.CreateSelbeto_SYNREQ_DS;
        public const string SelbetoCreate = MessagesNames.CreateSelbeto_BRCAST_SD;
        public const string UpdateSelbeto = MessagesNames.UpdateSelbeto_LOCREQ_AD;
        public const string SelbetoUpdated = MessagesNames.UpdateSelbeto_LOCRES_DA;
        public const string SelbetoUpdateSyncRequest = MessagesNames.UpdateSelbeto_SYNREQ_DS;
        public const string SelbetoUpdate = MessagesNames.UpdateSelbeto_BRCAST_SD;
        /// <summary>
        /// Layout data has the local pair and a SYNREQ_DS alias, but no BRCAST_SD alias.
        /// </summary>
        public const string UpdateLayoutData = MessagesNames.UpdateLayoutData_LOCREQ_AD;
        public const string LayoutDataUpdated = MessagesNames.UpdateLayoutData_LOCRES_DA;
        public const string LayoutDataUpdateSyncRequest = MessagesNames.UpdateLayoutData_SYNREQ_DS;

        /// <summary>
        /// Among the entity operations, only Publish and Share have a BRCAST_SD alias; strategy,
        /// share rights, link and delete stop at SYNREQ_DS.
        /// </summary>
        public const string PublishEntity = MessagesNames.PublishEntity_LOCREQ_AD;
        public const string EntityPublished = MessagesNames.PublishEntity_LOCRES_DA;
        public const string EntityPublishSyncRequest = MessagesNames.PublishEntity_SYNREQ_DS;
        public const string EntityPublish = MessagesNames.PublishEntity_BRCAST_SD;
        public const string UpdateEntityPublishingStrategy = MessagesNames.UpdateEntityPublishingStrategy_LOCREQ_AD;
        public const string EntityPublishingStrategyUpdated = MessagesNames.UpdateEntityPublishingStrategy_LOCRES_DA;
        public const string EntityPublishingStrategyUpdateSyncRequest = MessagesNames.UpdateEntityPublishingStrategy_SYNREQ_DS;
        public const string ShareEntity = MessagesNames.ShareEntity_LOCREQ_AD;
        public const string EntityShared = MessagesNames.ShareEntity_LOCRES_DA;
        public const string EntityShareSyncRequest = MessagesNames.ShareEntity_SYNREQ_DS;
        public const string EntityShare = MessagesNames.ShareEntity_BRCAST_SD;
        public const string UpdateEntityShareRights = MessagesNames.UpdateEntityShareRights_LOCREQ_AD;
        public const string EntityShareRightsUpdated = MessagesNames.UpdateEntityShareRights_LOCRES_DA;
        public const string EntityShareRightsUpdateSyncRequest = MessagesNames.UpdateEntityShareRights_SYNREQ_DS;
        public const string LinkEntity = MessagesNames.LinkEntity_LOCREQ_AD;
        public const string EntityLinked = MessagesNames.LinkEntity_LOCRES_DA;
        public const string EntityLinkSyncRequest = MessagesNames.LinkEntity_SYNREQ_DS;
        public const string DeleteEntity = MessagesNames.DeleteEntity_LOCREQ_AD;
        public const string EntityDeleted = MessagesNames.DeleteEntity_LOCRES_DA;
        public const string EntityDeleteSyncRequest = MessagesNames.DeleteEntity_SYNREQ_DS;

        /// <summary>
        /// The sync alias here is ResourceClassifySyncRequest, not ClassifySyncRequest, so a search
        /// on the short form misses it.
        /// </summary>
        public const string Classify = MessagesNames.Classify_LOCREQ_AD;
        public const string Classified = MessagesNames.Classify_LOCRES_DA;
        public const string ResourceClassifySyncRequest = MessagesNames.Classify_SYNREQ_DS;
        /// <summary>
        /// RequestResource and FindResources have only the local pair, with no SYNREQ_DS; their
        /// LOCRES_DA aliases are Resource and ResourcesFound.
        /// </summary>
        public const string RequestResource = MessagesNames.RequestResource_LOCREQ_AD;
        public const string Resource = MessagesNames.RequestResource_LOCRES_DA;
        public const string FindResources = MessagesNames.FindResources_LOCREQ_AD;
        public const string ResourcesFound = MessagesNames.FindResources_LOCRES_DA;
        public const string UpdateResource = MessagesNames.UpdateResource_LOCREQ_AD;
        public const string ResourceUpdated = MessagesNames.UpdateResource_LOCRES_DA;
        public const string ResourceUpdateSyncRequest = MessagesNames.UpdateResource_SYNREQ_DS;

        /// <summary>
        /// Create and Update have all four aliases; DeleteTheme has no BRCAST_SD alias, just as
        /// DeleteEntity has none.
        /// </summary>
        public const string CreateTheme = MessagesNames.CreateTheme_LOCREQ_AD;
        public const string ThemeCreated = MessagesNames.CreateTheme_LOCRES_DA;
        /// <summary>
        /// The MessagesNames member shares its name with the CreateTheme_SYNREQ_DS body class.
        /// </summary>
        public const string ThemeCreateSyncRequest = MessagesNames.CreateTheme_SYNREQ_DS;
        public const string ThemeCreate = MessagesNames.CreateTheme_BRCAST_SD;
        public const string UpdateTheme = MessagesNames.UpdateTheme_LOCREQ_AD;
        public const string ThemeUpdated = MessagesNames.UpdateTheme_LOCRES_DA;
        public const string ThemeUpdateSyncRequest = MessagesNames.UpdateTheme_SYNREQ_DS;
        public const string ThemeUpdate = MessagesNames.UpdateTheme_BRCAST_SD;
        public const string DeleteTheme = MessagesNames.DeleteTheme_LOCREQ_AD;
        public const string ThemeDeleted = MessagesNames.DeleteTheme_LOCRES_DA;
        public const string ThemeDeleteSyncRequest = MessagesNames.DeleteTheme_SYNREQ_DS;
    }
}
