/*
 * Table of the string names that label messages, grouped by operation, with each constant's suffix
 * naming its place in the group. LOCREQ_AD and LOCRES_DA names use camelCase forms such as
 * "createTheme" and "themeCreated", while SYNREQ_DS, SYNRES_SD and BRCAST_SD names use a colon
 * form such as "theme:create" and "theme:created". Because these are const, C# copies each value
 * into any assembly that uses it, so another assembly sees a changed string only after it is
 * rebuilt.
 */
namespace Selbeto.Communication.Api {
    public static class MessagesNames {
        /// <summary>
        /// The string is "fullServerSnapshot" with a lower-case s, unlike the constant's name, so
        /// compare against this constant rather than a retyped literal.
        /// </summary>
        public const string FullServerSnapShot_SD = "fullServerSnapshot";

        public const string CreateSelbeto_LOCREQ_AD = "createSelbeto";
        public const string CreateSelbeto_LOCRES_DA = "selbetoCreated";

        /// <summary>
        /// SYNREQ_DS and BRCAST_SD share one string in this pair and in every group below, e.g.
        /// "selbeto:create" for both. The name alone therefore cannot separate a sync request from
        /// a broadcast, and a C# switch cannot list both constants as cases, since duplicate case
        /// labels do not compile.
        /// </summary>
        public const string CreateSelbeto_SYNREQ_DS = "selbeto:create";
        /// <summary>
        /// The SYNRES_SD name is the SYNREQ_DS name in past tense, "selbeto:create" becoming
        /// "selbeto:created", so unlike the request it is not shared with the broadcast.
        /// </summary>
        public const string CreateSelbeto_SYNRES_SD = "selbeto:created";

        public const string CreateSelbeto_BRCAST_SD = "selbeto:create";

        public const string UpdateSelbeto_LOCREQ_AD = "updateSelbeto";
        public const string UpdateSelbeto_LOCRES_DA = "selbetoUpdated";

        public const string UpdateSelbeto_SYNREQ_DS = "selbeto:update";
        public const string UpdateSelbeto_SYNRES_SD = "selbeto:updated";

        public const string UpdateSelbeto_BRCAST_SD = "selbeto:update";

        /// <summary>
        /// Layout data follows the same five-name pattern as selbeto creation and update, with
        /// "layoutData" before the colon.
        /// </summary>
        public const string UpdateLayoutData_LOCREQ_AD = "updateLayoutData";
        public const string UpdateLayoutData_LOCRES_DA = "layoutDataUpdated";

        public const string UpdateLayoutData_SYNREQ_DS = "layoutData:update";
        public const string UpdateLayoutData_SYNRES_SD = "layoutData:updated";

        public const string UpdateLayoutData_BRCAST_SD = "layoutData:update";

        public const string PublishEntity_LOCREQ_AD = "publishEntity";
        public const string PublishEntity_LOCRES_DA = "entityPublished";

        public const string PublishEntity_SYNREQ_DS = "entity:publish";
        #pragma warning disable 0414
        /// <summary>
        /// The past-tense name "entity:published" is declared as PublishEntity_SYNREQ_SD, so it
        /// must be referenced by that identifier.
        /// </summary>
        public const string PublishEntity_SYNREQ_SD = "entity:published";
        #pragma warning restore 0414

        public const string PublishEntity_BRCAST_SD = "entity:publish";

        /// <summary>
        /// Operations on an entity property put the property into the noun before the colon, as in
        /// "entityPublishingStrategy:update", instead of using "entity:".
        /// </summary>
        public const string UpdateEntityPublishingStrategy_LOCREQ_AD = "updateEntityPublishingStrategy";
        public const string UpdateEntityPublishingStrategy_LOCRES_DA = "entityPublishingStrategyUpdated";

        public const string UpdateEntityPublishingStrategy_SYNREQ_DS = "entityPublishingStrategy:update";
        public const string UpdateEntityPublishingStrategy_SYNRES_SD = "entityPublishingStrategy:updated";

        public const string UpdateEntityPublishingStrategy_BRCAST_SD = "entityPublishingStrategy:update";

        public const string ShareEntity_LOCREQ_AD = "shareEntity";
        public const string ShareEntity_LOCRES_DA = "entityShared";

        public const string ShareEntity_SYNREQ_DS = "entity:share";
        public const string ShareEntity_SYNRES_SD = "entity:shared";

        public const string ShareEntity_BRCAST_SD = "entity:share";

        public const string UpdateEntityShareRights_LOCREQ_AD = "updateEntityShareRights";
        public const string UpdateEntityShareRights_LOCRES_DA = "entityShareRightsUpdated";

        public const string UpdateEntityShareRights_SYNREQ_DS = "entityShareRights:update";
        public const string UpdateEntityShareRights_SYNRES_SD = "entityShareRights:updated";

        public const string UpdateEntityShareRights_BRCAST_SD = "entityShareRights:update";

        public const string LinkEntity_LOCREQ_AD = "linkEntity";
        public const string LinkEntity_LOCRES_DA = "entityLinked";

        public const string LinkEntity_SYNREQ_DS = "entity:link";
        #pragma warning disable 0414
        /// <summary>
        /// Link and delete mirror publish: the past-tense partners are "entity:linked" and
        /// "entity:deleted", each unique in this class.
        /// </summary>
        public const string LinkEntity_SYNRES_SD = "entity:linked";
        #pragma warning restore 0414

        public const string LinkEntity_BRCAST_SD = "entity:link";

        public const string DeleteEntity_LOCREQ_AD = "deleteEntity";
        public const string DeleteEntity_LOCRES_DA = "entityDeleted";

        public const string DeleteEntity_SYNREQ_DS = "entity:delete";
        #pragma warning disable 0414
        public const string DeleteEntity_SYNRES_SD = "entity:deleted";
        #pragma warning restore 0414

        public const string DeleteEntity_BRCAST_SD = "entity:delete";

        /// <summary>
        /// Two request names, "requestActiveUser" and "requestSetActiveUser", sit beside a single
        /// LOCRES_DA name, "activeUser".
        /// </summary>
        public const string RequestActiveUser_LOCREQ_AD = "requestActiveUser";
        public const string RequestSetActiveUser_LOCREQ_AD = "requestSetActiveUser";
        public const string ActiveUser_LOCRES_DA = "activeUser";

        /// <summary>
        /// Logout, and FSSReceived below, carry none of the suffixes used elsewhere in this class.
        /// </summary>
        public const string Logout = "logout";

        public const string RequestInitData_LOCREQ_AD = "requestInitData";
        public const string InitData_LOCRES_DA = "initData";

        /// <summary>
        /// InitDataDone_LOCREQ_AD is a second LOCREQ_AD name in the init group and has no LOCRES_DA
        /// partner in this class.
        /// </summary>
        public const string InitDataDone_LOCREQ_AD = "initDataDone";

        /// <summary>
        /// These four names carry only the DA suffix and have no request counterpart in this class.
        /// </summary>
        public const string Error_DA = "error";

        public const string Login_DA = "login";
        public const string Service_DA = "service";
        public const string InboxProcessing_DA = "inboxProcessing";
        
        public const string FSSReceived = "fssReceived";

        /// <summary>
        /// Finding and requesting resources have only LOCREQ_AD and LOCRES_DA names here; no SYN or
        /// BRCAST constants exist for them.
        /// </summary>
        public const string FindResources_LOCREQ_AD = "findResources";
        public const string FindResources_LOCRES_DA = "resourcesFound";

        public const string RequestResource_LOCREQ_AD = "requestResource";
        /// <summary>
        /// The response name "resource" is a bare noun, unlike most LOCRES_DA names, which use a
        /// past participle.
        /// </summary>
        public const string RequestResource_LOCRES_DA = "resource";

        public const string Classify_LOCREQ_AD = "classify";
        public const string Classify_LOCRES_DA = "classified";

        public const string Classify_SYNREQ_DS = "resource:classify";
        /// <summary>
        /// As with publishing, the past-tense "resource:classified" is declared under the SYNREQ_SD
        /// suffix, so it must be referenced as Classify_SYNREQ_SD.
        /// </summary>
        public const string Classify_SYNREQ_SD = "resource:classified";

        public const string Classify_BRCAST_SD = "resource:classify";

        public const string UpdateResource_LOCREQ_AD = "updateResource";
        public const string UpdateResource_LOCRES_DA = "resourceUpdated";

        public const string UpdateResource_SYNREQ_DS = "resource:update";
        public const string UpdateResource_SYNRES_SD = "resource:updated";
        /// <summary>
        /// From here on, some groups add SYNRES_DA and BRCAST_DA names that reuse the LOCRES_DA
        /// string: UpdateResource_LOCRES_DA, _SYNRES_DA and _BRCAST_DA are all "resourceUpdated". A
        /// receiver therefore cannot tell the three apart by name, and only one of them can be a
        /// case label in a single switch.
        /// </summary>
        public const string UpdateResource_SYNRES_DA = "resourceUpdated";

        public const string UpdateResource_BRCAST_SD = "resource:update";
        public const string UpdateResource_BRCAST_DA = "resourceUpdated";

        /// <summary>
        /// These names use the colon form with the verb after the noun, like SYNREQ_DS names, but
        /// carry only the DS or SD suffix.
        /// </summary>
        public const string GetSynchronizedData_DS = "synchronizedData:get";
        #pragma warning disable 0414
        public const string Inbox_SD = "inbox";
        #pragma warning restore 0414

        public const string GetAuthentication_DS = "authentication:get";
        #pragma warning disable 0414
        /// <summary>
        /// Two SD names here differ only by the ":failed" ending, "authentication" versus
        /// "authentication:failed".
        /// </summary>
        public const string Authentication_SD = "authentication";
        public const string AuthenticationFailed_SD = "authentication:failed";
        #pragma warning restore 0414

        public const string CreateTheme_LOCREQ_AD = "createTheme";
        public const string CreateTheme_LOCRES_DA = "themeCreated";

        public const string CreateTheme_SYNREQ_DS = "theme:create";
        public const string CreateTheme_SYNRES_SD = "theme:created";
        /// <summary>
        /// Theme creation repeats the three-way reuse: "themeCreated" is the value of
        /// CreateTheme_LOCRES_DA, _SYNRES_DA and _BRCAST_DA.
        /// </summary>
        public const string CreateTheme_SYNRES_DA = "themeCreated";

        public const string CreateTheme_BRCAST_SD = "theme:create";
        public const string CreateTheme_BRCAST_DA = "themeCreated";

        public const string UpdateTheme_LOCREQ_AD = "updateTheme";
        public const string UpdateTheme_LOCRES_DA = "themeUpdated";

        public const string UpdateTheme_SYNREQ_DS = "theme:update";
        public const string UpdateTheme_SYNRES_SD = "theme:updated";
        /// <summary>
        /// "themeUpdated" is likewise shared by three constants, and "themeDeleted" below by three
        /// more.
        /// </summary>
        public const string UpdateTheme_SYNRES_DA = "themeUpdated";

        public const string UpdateTheme_BRCAST_SD = "theme:update";
        public const string UpdateTheme_BRCAST_DA = "themeUpdated";

        public const string DeleteTheme_LOCREQ_AD = "deleteTheme";
        public const string DeleteTheme_LOCRES_DA = "themeDeleted";

        public const string DeleteTheme_SYNREQ_DS = "theme:delete";
        public const string DeleteTheme_SYNRES_SD = "theme:deleted";
        public const string DeleteTheme_SYNRES_DA = "themeDeleted";

        public const string DeleteTheme_BRCAST_SD = "theme:delete";
        public const string DeleteTheme_BRCAST_DA = "themeDeleted";

        /// <summary>
        /// The constants are named Invite, but their strings are built on "invitation", as in
        /// "sendInvitation" and "invitation:send", so a text search for "invite" will not find the
        /// values.
        /// </summary>
        public const string Invite_LOCREQ_AD = "sendInvitation";
        public const string Invite_LOCRES_DA = "invitationSent";

        public const string Invite_SYNREQ_DS = "invitation:send";
        public const string Invite_SYNRES_SD = "invitation:sent";
        public const string Invite_SYNRES_DA = "invitationSent";

        public const string Invite_BRCAST_SD = "invitation:send";
        public const string Invite_BRCAST_DA = "invitationSent";

        public const string Refuse_LOCREQ_AD = "refuseInvitation";
        public const string Refuse_LOCRES_DA = "invitationRefused";

        public const string Refuse_SYNREQ_DS = "invitation:refuse";
        public const string Refuse_SYNRES_SD = "invitation:refused";
        /// <summary>
        /// "invitationRefused" is shared by Refuse_LOCRES_DA, _SYNRES_DA and _BRCAST_DA, just as
        /// "invitationSent" is for Invite.
        /// </summary>
        public const string Refuse_SYNRES_DA = "invitationRefused";

        public const string Refuse_BRCAST_SD = "invitation:refuse";
        public const string Refuse_BRCAST_DA = "invitationRefused";
    }
}
