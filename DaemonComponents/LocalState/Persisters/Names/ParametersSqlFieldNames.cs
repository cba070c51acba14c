/*
 * Table and column names for user parameters, with user_urn linking each value to a user.
 */
namespace DaemonComponents.LocalState.Persisters.Names
{
    public static class ParametersSqlFieldNames
    {
        public const string TableName = "parameters";

        public const string UserUrn = "user_urn";
        public const string Name = "name";
        public const string Value = "value";
    }
}
