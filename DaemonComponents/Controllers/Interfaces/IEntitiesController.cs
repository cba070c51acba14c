/*
 * Contract for entity operations, each with up to three handlers: one takes a LOCREQ_AD body from
 * the application, one a SYNRES_SD body and one a BRCAST_SD body from the server. Application
 * handlers return a tuple of a LOCRES_DA body, a SYNREQ_DS body and two flags. Server handlers
 * return the matching DA body and an int. ISelbetosController extends this contract.
 */
using System;
using Selbeto.Communication.Api.MessageBodies;
using DaemonComponents.LocalState.Persisters.Interfaces;
using Tuple = System.Tuple;

namespace DaemonComponents.Controllers.Interfaces
{
    /// <summary>
    /// Urn lookups come from the two inherited interfaces: a local urn together with the active
    /// user's urn gives a global urn, and the reverse lookup goes the other way.
    /// </summary>
    public interface IEntitiesController : IGetGlobalUrnController, IGetLocalUrnController
    {

        /// <summary>
        /// Item1 is the LOCRES_DA body and Item2 the SYNREQ_DS body; Item3 and Item4 are flags that
        /// the tuple type leaves unnamed.
        /// </summary>
        Tuple<UpdateLayoutData_LOCRES_DA, UpdateLayoutData_SYNREQ_DS, bool, bool>
            UpdateLayoutDataFromApplication(Guid activeUserUrn, UpdateLayoutData_LOCREQ_AD messageBody);

        /// <summary>
        /// Past-tense names such as UpdatedLayoutDataFromServer take a SYNRES_SD body, while
        /// present-tense names such as UpdateLayoutDataFromServer take a BRCAST_SD body; this
        /// one-letter difference runs through the whole interface.
        /// </summary>
        Tuple<UpdateLayoutData_SYNRES_DA, int> UpdatedLayoutDataFromServer(Guid activeUserUrn,
                                                    UpdateLayoutData_SYNRES_SD messageBody);
        Tuple<UpdateLayoutData_BRCAST_DA, int> UpdateLayoutDataFromServer(Guid activeUserUrn,
                                                    UpdateLayoutData_BRCAST_SD messageBody);

        // PUBLISH
        Tuple<PublishEntity_LOCRES_DA, Publish_SYNREQ_DS, bool, bool>
            PublishFromApplication(Guid activeUserUrn, PublishEntity_LOCREQ_AD messageBody);
        /// <summary>
        /// Publish has only its SYNRES handler here; its broadcast body goes to
        /// ISelbetosController.PublishFromServer.
        /// </summary>
        Tuple<PublishEntity_SYNRES_DA, int> PublishedFromServer(Guid activeUserUrn,
                                                        PublishEntity_SYNRES_SD messageBody);

        // UPDATE PUBLISHING STRATEGY
        Tuple<UpdateEntityPublishingStrategy_LOCRES_DA, UpdatePublishingStrategy_SYNREQ_DS, bool, bool>
            UpdatePublishingStrategyFromApplication(Guid activeUserUrn, UpdateEntityPublishingStrategy_LOCREQ_AD messageBody);
        Tuple<UpdateEntityPublishingStrategy_SYNRES_DA, int> UpdatedPublishingStrategyFromServer(Guid activeUserUrn,
                                                                                                 UpdateEntityPublishingStrategy_SYNRES_SD messageBody);
        Tuple<UpdateEntityPublishingStrategy_BRCAST_DA, int> UpdatePublishingStrategyFromServer(Guid activeUserUrn,
                                                                                                UpdateEntityPublishingStrategy_BRCAST_SD messageBody);

        // SHARE
        Tuple<ShareEntity_LOCRES_DA, Share_SYNREQ_DS, bool, bool>
            ShareFromApplication(Guid activeUserUrn, ShareEntity_LOCREQ_AD messageBody);
        /// <summary>
        /// Share has no BRCAST handler here; ISelbetosController.ShareFromServer handles that
        /// broadcast.
        /// </summary>
        Tuple<ShareEntity_SYNRES_DA, int> SharedFromServer(Guid activeUserUrn, ShareEntity_SYNRES_SD messageBody);

        // UPDATE SHARING RIGHTS
        Tuple<UpdateShareRights_LOCRES_DA, UpdateShareRights_SYNREQ_DS, bool, bool>
            UpdateShareRightsFromApplication(Guid activeUserUrn, UpdateShareRights_LOCREQ_AD messageBody);
        /// <summary>
        /// As with layout data, the Updated and Update forms differ by body type, so passing the
        /// wrong body to either fails to compile.
        /// </summary>
        Tuple<UpdateShareRights_SYNRES_DA, int> UpdatedShareRightsFromServer(Guid activeUserUrn,
                                                                             UpdateShareRights_SYNRES_SD messageBody);
        Tuple<UpdateShareRights_BRCAST_DA, int> UpdateShareRightsFromServer(Guid activeUserUrn,
                                                                            UpdateShareRights_BRCAST_SD messageBody);

        // Link entities
        Tuple<LinkEntity_LOCRES_DA, Link_SYNREQ_DS, bool, bool>
            LinkFromApplication(Guid activeUserUrn, LinkEntity_LOCREQ_AD messageBody);
        /// <summary>
        /// Link broadcasts likewise go through ISelbetosController.LinkFromServer.
        /// </summary>
        Tuple<LinkEntity_SYNRES_DA, int> LinkedFromServer(Guid activeUserUrn, LinkEntity_SYNRES_SD messageBody);

        // DELETE
        Tuple<DeleteEntity_LOCRES_DA, DeleteEntity_SYNREQ_DS, bool, bool>
            DeleteFromApplication(Guid activeUserUrn, DeleteEntity_LOCREQ_AD messageBody);
        /// <summary>
        /// DeletedFromServer and DeleteFromServer each accept only their own body type, so the
        /// names alone decide which server message a call handles.
        /// </summary>
        Tuple<DeleteEntity_SYNRES_DA, int> DeletedFromServer(Guid activeUserUrn, DeleteEntity_SYNRES_SD messageBody);
        Tuple<DeleteEntity_BRCAST_DA, int> DeleteFromServer(Guid activeUserUrn, DeleteEntity_BRCAST_SD messageBody);
    }
}
