/*
 * Stores local users and their parameters over a persistence backend. Creating, activating and
 * updating parameters take an ITransaction from the caller, while reads do not. A user is found by
 * email or as the active one, and parameters form a name-to-object map per user urn.
 */
using Common.Persistence.Interfaces;
using System;
using System.Collections.Generic;

namespace DaemonComponents.LocalState.Persisters.Interfaces
{
    public interface ILocalSetupPersister
    {
        IPersistenceBackend PersistenceBackend { get; }

        bool IsDatabaseUsable();
        void CreateAndActivateUser(LocalUserStruct localUserStruct, ITransaction transaction);
        LocalUserStruct GetActiveUser();
        LocalUserStruct GetUser(string email);
        void SetActiveUser(Guid urn, ITransaction transaction);

        // parameters
        void UpdateParameters(Guid userUrn, Dictionary<string, object> localParameters, ITransaction transaction);
        Dictionary<string, object> GetParameters(Guid urn);
    }
}
