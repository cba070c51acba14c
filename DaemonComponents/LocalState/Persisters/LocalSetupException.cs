/*
 * Exception type that only carries a message; its constant is the standard text for a failed local
 * database creation.
 */
using System;

namespace DaemonComponents.LocalState.Persisters
{
    public class LocalSetupException: Exception
    {
        public const string LocalDatabaseCreationProblem = "An error occurred when attempting to create local database.";
        public LocalSetupException(string msg): base(msg)
        { }
    }
}
