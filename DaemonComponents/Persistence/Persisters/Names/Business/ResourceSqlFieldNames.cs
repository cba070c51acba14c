/*
 * Holds the resources table name and its columns: local and global URNs, type, title, and four
 * timestamps.
 */
namespace DaemonComponents.Persistence.Persisters.Names.Business
{
    public static class ResourceSqlFieldNames
    {
        public const string TableName = "resources";
        public const string LocalUrn = "local_urn";
        public const string GlobalUrn = "global_urn";
        public const string Type = "type";
        public const string Title = "title";
        /// <summary>
        /// Created and updated times each come as a local and a global column.
        /// </summary>
        public const string LocalCreatedAt = "local_created_at";
        public const string LocalUpdatedAt = "local_updated_at";
        public const string GlobalCreatedAt = "global_created_at";
        public const string GlobalUpdatedAt = "global_updated_at";
    }
}
