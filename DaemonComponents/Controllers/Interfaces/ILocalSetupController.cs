/*
 * Manages the local active user: it reads the user, its urn and its language, creates one from an
 * authentication body, sets another user as active and unsets the active user.
 */
using DaemonComponents.LocalState.Persisters.Interfaces;
using Selbeto.Communication.Api.MessageBodies;
using Selbeto.Data.Enums;
using System;

namespace DaemonComponents.Controllers.Interfaces
{
    public interface ILocalSetupController
    {
        LocalUserStruct GetActiveUser();
        Guid GetActiveUserUrn();
        LangEnum GetActiveUserLang();
        void CreateAndActivateUser(SD_Authentication messageBody);
        LocalUserStruct SetActiveUser(LocalUserStruct value);
        bool IsDatabaseUsable();
        void UnsetActiveUser();
    }
}
