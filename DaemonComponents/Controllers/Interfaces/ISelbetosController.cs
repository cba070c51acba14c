/*
 * Extends the entity contract with selbeto creation and update, and with the Publish, Share and
 * Link broadcast handlers that IEntitiesController leaves out. Those three return a Known body, an
 * Unknown body and an int, so one server message can yield two outgoing bodies.
 */
using System;
using System.Collections.Generic;
using Common.Persistence.Interfaces;
using Selbeto.Communication.Api.MessageBodies;
using static Selbeto.Communication.Api.MessageBodies.DA_InitDataSerialization;
using DaemonComponents.LocalState.Persisters.Interfaces;
// ReSharper disable InconsistentNaming

namespace DaemonComponents.Controllers.Interfaces
{
    /// <summary>
    /// Listing IGetGlobalUrnController and IGetLocalUrnController again adds no members, since
    /// IEntitiesController already brings them in.
    /// </summary>
    public interface ISelbetosController : IEntitiesController, IGetGlobalUrnController, IGetLocalUrnController
    {
        // getInit
        List<SelbetoSerialization> GetInitData(IQueryExecutor queryExecutor);

        // creation
        Tuple<CreateSelbeto_LOCRES_DA, CreateSelbeto_SYNREQ_DS, bool, bool>
            CreateFromApplication(CreateSelbeto_LOCREQ_AD messageBody, LocalUserStruct localActiveUser);

        /// <summary>
        /// The SYNRES handler takes the user's urn first. The other create handlers take the body
        /// first and then a whole LocalUserStruct, the reverse of the IEntitiesController parameter
        /// order.
        /// </summary>
        Tuple<CreateSelbeto_SYNRES_DA, int> CreatedFromServer(Guid activeUserUrn, CreateSelbeto_SYNRES_SD messageBody);
        Tuple<CreateSelbeto_BRCAST_DA, int> CreateFromServer(CreateSelbeto_BRCAST_SD messageBody, LocalUserStruct localActiveUser);

        // edition des noms tag et note
        Tuple<UpdateSelbeto_LOCRES_DA, UpdateSelbeto_SYNREQ_DS, bool, bool>
            UpdateFromApplication(UpdateSelbeto_LOCREQ_AD messageBody, LocalUserStruct localActiveUser);

        Tuple<UpdateSelbeto_SYNRES_DA, int> UpdatedFromServer(Guid activeUserUrn, UpdateSelbeto_SYNRES_SD messageBody);
        Tuple<UpdateSelbeto_BRCAST_DA, int> UpdateFromServer(UpdateSelbeto_BRCAST_SD messageBody, LocalUserStruct localActiveUser);

        // Publish entities
        Tuple<PublishEntity_Known_BRCAST_DA, PublishEntity_Unknown_BRCAST_DA, int> PublishFromServer(
            PublishEntity_BRCAST_SD messageBody, LocalUserStruct localActiveUser);

        // Share entities
        Tuple<ShareEntity_Known_BRCAST_DA, ShareEntity_Unknown_BRCAST_DA, int> ShareFromServer(
            ShareEntity_BRCAST_SD messageBody, LocalUserStruct localActiveUser);

        // Link entities
        Tuple<LinkEntity_Known_BRCAST_DA, LinkEntity_Unknown_BRCAST_DA, int> LinkFromServer(
            LinkEntity_BRCAST_SD messageBody, LocalUserStruct localActiveUser);
    }
}
