/*
 * Carries one local user's urn, email, password, active flag and named parameters, with factories
 * that build either an empty default or a user filled from a message body.
 */
using System;
using System.Collections.Generic;

namespace DaemonComponents.LocalState.Persisters.Interfaces
{
    public class LocalUserStruct
    {
        public Guid Urn;
        public string Email;
        public string Password;
        public Dictionary<string, object> Parameters;
        public bool Active;

        /// <summary>
        /// Defaults give an inactive user with an empty urn, empty strings and no parameters.
        /// </summary>
        public static LocalUserStruct MakeLocalUser()
        {
            LocalUserStruct localUserStruct = new LocalUserStruct();
            localUserStruct.Urn = Guid.Empty;
            localUserStruct.Email = "";
            localUserStruct.Password = "";
            localUserStruct.Active = false;
            localUserStruct.Parameters = new Dictionary<string, object>();
            return localUserStruct;
        }

        /// <summary>
        /// The default urn argument equals Guid.Empty, so Urn stays empty unless a real one is
        /// passed. A null or empty password keeps the empty default. The given parameters
        /// dictionary is stored as passed, replacing the fresh one.
        /// </summary>
        public static LocalUserStruct MakeFromMessageBody(Dictionary<string, object> parameters, string email, string password = null, Guid urn = new Guid())
        {
            LocalUserStruct localUserStruct = MakeLocalUser();
            if (urn != Guid.Empty)
                localUserStruct.Urn = urn;
            localUserStruct.Email = email;
            if(!string.IsNullOrEmpty(password))
                localUserStruct.Password = password;
            localUserStruct.Parameters = parameters;
            return localUserStruct;
        }
    }
}
