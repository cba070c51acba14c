/*
 * Manages the locally signed-in user through the local setup persister. It reads the active user
 * and their language, signs a user in by email and password, creates a new user along with that
 * user's databases, and signs out. The active user is cached in a field, but GetActiveUser reads
 * it again from the persister on each call. Failures while reading or activating are logged and
 * replaced by a blank user from LocalUserStruct.MakeLocalUser. Missing-urn and wrong-password
 * errors are instead passed on to the caller.
 */
using System;
using Common.Files;
using Common.Logger;
using Common.Persistence.Interfaces;
using DaemonComponents.Communication.Local;
using DaemonComponents.Controllers.Interfaces;
using DaemonComponents.LocalState.Persisters.Interfaces;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using DaemonComponents.Persistence.Persisters.Interfaces.Synchro;
using Selbeto.Communication.Api.MessageBodies;
using Selbeto.Data.Enums;
using DaemonComponents.Communication.Exceptions;

namespace DaemonComponents.Controllers
{
    public class UserUrnNotFoundException : Exception { public UserUrnNotFoundException() { } }
    public class WrongPasswordForSuppliedEmailException : Exception { public WrongPasswordForSuppliedEmailException() { } }
    public class ActiveUserNotFoundException : Exception { public ActiveUserNotFoundException() { } }

    public class LocalSetupController : BaseController, ILocalSetupController
    {

        /// <summary>
        /// These are keys into a user's Parameters dictionary.
        /// </summary>
        public const string LangKey = "lang";
        public const string ParametersKey = "parameters";
        public const string PasswordKey = "password";

        private readonly ILocalSetupPersister _localSetupPersister;
        private readonly IUserSynchroDataPersister _synchroDataPersister;
        private LocalUserStruct _activeUser;

        public LocalSetupController(IDaemonParameters daemonParameters, ILocalSetupPersister localSetupPersister, ILogger logger, IUserDataPersister userDataPersister, IUserSynchroDataPersister synchroDataPersister)
            : base(localSetupPersister.PersistenceBackend,daemonParameters, userDataPersister, logger)
        {
            _localSetupPersister = localSetupPersister;
            _synchroDataPersister = synchroDataPersister;
            // The constructor reads the active user directly, so an exception from the persister
            // here is not caught.
            _activeUser = localSetupPersister.GetActiveUser();
        }

        public LocalUserStruct GetActiveUser()
        {
            // Resetting to a blank user first means a failed read returns a blank user instead of
            // the previously cached one.
            _activeUser = LocalUserStruct.MakeLocalUser();
            try
            {
                _activeUser = _localSetupPersister.GetActiveUser();  
            }
            catch (Exception exc)
            {
                Logger.Log(LoggerMessageTypes.Error, null, null, null, exc);
            }
            return _activeUser;
        }

        public Guid GetActiveUserUrn()
        {
            return GetActiveUser().Urn;
        }

        public LangEnum GetActiveUserLang()
        {
            GetActiveUser();
            // Reads the active user again; if there is no lang entry, the result is
            // LangEnum.Uninitialized.
            return _activeUser.Parameters.ContainsKey(LangKey) ? LangEnumValues.ToEnum(_activeUser.Parameters[LangKey].ToString()) : LangEnum.Uninitialized;
        }

        public LocalUserStruct SetActiveUser(LocalUserStruct value)
        {
            LocalUserStruct localUser = LocalUserStruct.MakeLocalUser();
            try
            {
                // A stored user with an empty urn counts as not found. The password is then
                // compared by plain string equality with the stored value.
                localUser = _localSetupPersister.GetUser(value.Email);
                //errors for bad connection
                if (localUser.Urn == Guid.Empty) throw new UserUrnNotFoundException();
                if (localUser.Password != value.Password) throw new WrongPasswordForSuppliedEmailException();

                // fix language
                string lang = LangEnum.fr_FR.ToString();
                string langFromLocalUser = !localUser.Parameters.ContainsKey(LangKey) || localUser.Parameters[LangKey] == null ? "" : localUser.Parameters[LangKey].ToString();
                string langFromValue = !value.Parameters.ContainsKey(LangKey) || value.Parameters[LangKey] == null ? "" : value.Parameters[LangKey].ToString();

                // Language precedence is the supplied value, then the stored one, then fr_FR. For
                // example, a supplied empty string with no stored entry yields fr_FR.
                if (!string.IsNullOrEmpty(langFromValue)) lang = langFromValue;
                else if (!string.IsNullOrEmpty(langFromLocalUser)) lang = langFromLocalUser;

                localUser.Parameters[LangKey] = lang;

                // fix user's parameters (language & colour)
                ITransaction transaction = PersistenceBackend.MakeTransaction();
                // Only the lang entry changes; the other stored parameters are written back as
                // read. They are saved in their own transaction before activation, so they stay
                // saved even if activation then fails.
                _localSetupPersister.UpdateParameters(localUser.Urn, localUser.Parameters, transaction);
                transaction.Execute();

                try
                {
                    // activate user
                    ITransaction activationTransaction = PersistenceBackend.MakeTransaction();
                    _localSetupPersister.SetActiveUser(localUser.Urn, activationTransaction);
                    activationTransaction.Execute();
                    // Reading again makes the returned user whatever the persister now reports as
                    // active.
                    localUser = GetActiveUser();
                }
                catch (Exception exc)
                {
                    //couldn't activate user
                    localUser = LocalUserStruct.MakeLocalUser();
                    Logger.Log(LoggerMessageTypes.Error, null, null, null, exc);
                }
            }
            catch (UserUrnNotFoundException)
            {
                // Catching and rethrowing these two keeps the sign-in errors visible to the
                // caller, since the general catch below would otherwise swallow them.
                throw;
            }
            catch (WrongPasswordForSuppliedEmailException)
            {
                throw;
            }
            catch (Exception exc)
            {
                //couldn't update the user's parameters, so the user is not activated
                localUser = LocalUserStruct.MakeLocalUser();
                Logger.Log(LoggerMessageTypes.Error, null, null, null, exc);
            }

            return localUser;
        }

        public bool IsDatabaseUsable()
        {
            return _localSetupPersister.IsDatabaseUsable();
        }

        public void CreateAndActivateUser(SD_Authentication messageBody)
        {
            LocalUserStruct user = LocalUserStruct.MakeLocalUser();
            user.Urn = messageBody.urn;
            user.Email = messageBody.email;
            user.Password = messageBody.password;
            user.Parameters = messageBody.parameters;
            try
            {
                // An empty urn is rejected before anything is written, and the catch below wraps
                // it like any other failure.
                if (messageBody.urn == Guid.Empty) throw new PersistenceException("authentication");
                ITransaction t = PersistenceBackend.MakeTransaction();
                // The steps run in order: setup record and activation, then the user's business
                // database, then a reset of the synchro database. A failure in a later step does
                // not undo the earlier ones here.
                _localSetupPersister.CreateAndActivateUser(user, t);
                t.Execute();
                UserDataPersister.CreateDatabase(messageBody.urn);
                _synchroDataPersister.ResetDatabase(messageBody.urn);
            } catch (Exception e)
            {
                Logger.Log(LoggerMessageTypes.Error, null, null, null, e);
                // Every failure surfaces as PersistenceException("authentication"), with the
                // original exception only in the log.
                throw new PersistenceException("authentication");
            }
        }

        public void UnsetActiveUser()
        {
            ITransaction transaction = PersistenceBackend.MakeTransaction();
            // Signs out by storing Guid.Empty as the active user urn.
            _localSetupPersister.SetActiveUser(Guid.Empty, transaction);
            transaction.Execute();
        }
    }
}
