/*
 * Table and column names for local users; as const values they are copied into each caller when it
 * is compiled.
 */
namespace DaemonComponents.LocalState.Persisters.Names
{
    public static class LocalUserSqlFieldNames
    {
        public const string TableName = "users";

        public const string Urn = "urn";
        public const string Email = "email";
        public const string Password = "password";
        public const string Active = "active";
    }
}
