/*
 * Passes parent and child types and values straight to SqlInheritanceConsistencyException; only
 * its distinct type sets it apart in catch blocks.
 */
using Common.Persistence.Sqlite.Exceptions;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Exceptions
{
    public class GlobalUrnException : SqlInheritanceConsistencyException
    {
        public GlobalUrnException(string parentType, string childType, object parentValue, object childValue)
            :base(parentType, childType, parentValue, childValue)
        {
        }
    }
}
