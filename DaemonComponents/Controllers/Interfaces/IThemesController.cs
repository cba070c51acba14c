/*
 * Contract for themes. Besides theme, participant and intendant init data, it covers create, name
 * update, delete and invite. Each of these has an application handler returning a LOCRES_DA body,
 * a SYNREQ_DS body and two flags, a SYNRES handler, and a BRCAST handler returning a DA body and
 * an int. It resolves global urns only, since it does not extend IGetLocalUrnController.
 */
using System;
using System.Collections.Generic;
using Common.Persistence.Interfaces;
using Selbeto.Communication.Api.MessageBodies;
using static Selbeto.Communication.Api.MessageBodies.DA_InitDataSerialization;
using DaemonComponents.LocalState.Persisters.Interfaces;
using Tuple = System.Tuple;

namespace DaemonComponents.Controllers.Interfaces
{
    public interface IThemesController : IGetGlobalUrnController
    {
        // GetInit
        List<ThemeSerialization> GetInitData(IQueryExecutor queryExecutor);
        /// <summary>
        /// Participants and intendants come back as separate lists, each read through an executor
        /// passed in the same way as for the theme list.
        /// </summary>
        List<Participant> GetParticipantsInitData(IQueryExecutor queryExecutor);
        List<Intendant> GetIntendantsInitData(IQueryExecutor queryExecutor);

        // Creation
        Tuple<CreateTheme_LOCRES_DA, CreateTheme_SYNREQ_DS, bool, bool>
            CreateFromApplication(CreateTheme_LOCREQ_AD messageBody, LocalUserStruct localActiveUser);

        /// <summary>
        /// Theme SYNRES handlers take the body first and the urn second, the reverse of
        /// IEntitiesController; the two arguments differ in type, so a swap fails to compile.
        /// </summary>
        Tuple<CreateTheme_SYNRES_DA, int> CreatedFromServer(CreateTheme_SYNRES_SD messageBody, Guid activeUserUrn);
        Tuple<CreateTheme_BRCAST_DA, int> CreateFromServer(CreateTheme_BRCAST_SD messageBody, LocalUserStruct localActiveUser);

        // name update
        Tuple<UpdateTheme_LOCRES_DA, UpdateTheme_SYNREQ_DS, bool, bool>
            UpdateFromApplication(UpdateTheme_LOCREQ_AD messageBody, LocalUserStruct localActiveUser);

        Tuple<UpdateTheme_SYNRES_DA, int> UpdatedFromServer(UpdateTheme_SYNRES_SD messageBody, Guid activeUserUrn);
        Tuple<UpdateTheme_BRCAST_DA, int> UpdateFromServer(UpdateTheme_BRCAST_SD messageBody, LocalUserStruct localActiveUser);

        // delete
        Tuple<DeleteTheme_LOCRES_DA, DeleteTheme_SYNREQ_DS, bool, bool>
            DeleteFromApplication(DeleteTheme_LOCREQ_AD messageBody, LocalUserStruct localActiveUser);

        Tuple<DeleteTheme_SYNRES_DA, int> DeletedFromServer(DeleteTheme_SYNRES_SD messageBody, Guid activeUserUrn);
        Tuple<DeleteTheme_BRCAST_DA, int> DeleteFromServer(DeleteTheme_BRCAST_SD messageBody, LocalUserStruct localActiveUser);

        // Invite in theme
        Tuple<Invite_LOCRES_DA, Invite_SYNREQ_DS, bool, bool>
            InviteFromApplication(Invite_LOCREQ_AD messageBody, LocalUserStruct localActiveUser);

        Tuple<Invite_SYNRES_DA, int> InvitedFromServer(Invite_SYNRES_SD messageBody, Guid activeUserUrn);
        Tuple<Invite_BRCAST_DA, int> InviteFromServer(Invite_BRCAST_SD messageBody, LocalUserStruct localActiveUser);
    }
}
