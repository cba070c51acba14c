/*
 * Holds the intendants table name and its intendant, theme and creation-time columns.
 */
namespace DaemonComponents.Persistence.Persisters.Names.Business
{
    public static class IntendantsSqlFieldNames
    {
        public const string TableName = "intendants";
        public const string Intendant = "intendant";
        public const string Theme = "theme";
        public const string CreatedAt = "created_at";
    }
}
