/*
 * Holds the table and column names of the associations table as const strings. Changing a value
 * therefore needs callers in other assemblies to be recompiled.
 */
namespace DaemonComponents.Persistence.Persisters.Names.Business
{
    public static class AssociationSqlFieldNames
    {
        public const string TableName = "associations";
        public const string Resource = "resource";
        public const string Selbeto = "selbeto";
        public const string CreatedByUser = "created_by_user";
        public const string InTheme = "in_theme";
        /// <summary>
        /// An association keeps separate local and global last-created-at columns.
        /// </summary>
        public const string LocalLastCreatedAt = "local_last_created_at";
        public const string GlobalLastCreatedAt = "global_last_created_at";
    }
}
