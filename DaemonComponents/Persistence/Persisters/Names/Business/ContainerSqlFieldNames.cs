/*
 * Holds the containers table name, its layout-type and visibility columns, and its local URN
 * column.
 */
namespace DaemonComponents.Persistence.Persisters.Names.Business
{
    public static class ContainerSqlFieldNames
    {
        public const string TableName = "containers";
        public const string ThemeSpaceLayoutType = "theme_space_layout_type";
        public const string ThemeSpacevisibility = "theme_space_visibility";
        /// <summary>
        /// Uses the same text as EntitySqlFieldNames.LocalUrn.
        /// </summary>
        public const string LocalUrn = "local_urn";
    }
}
