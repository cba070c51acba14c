/*
 * Holds the layout_data table name and its columns. Each row is keyed by host container, hosted
 * entity and host layout type, and stores one property name and value.
 */
namespace DaemonComponents.Persistence.Persisters.Names.Business
{
    public static class LayoutDataSqlFieldNames
    {
        public const string TableName = "layout_data";
        public const string HostContainer = "host_container";
        public const string HostedEntity = "hosted_entity";
        public const string Property = "property";
        public const string Value = "value";
        public const string HostContainerLayoutType = "host_container_layout_type";
        /// <summary>
        /// Layout data has only update times, both local and global, and no created-at column.
        /// </summary>
        public const string GlobalUpdatedAt = "global_updated_at";
        public const string LocalUpdatedAt = "local_updated_at";
    }
}
