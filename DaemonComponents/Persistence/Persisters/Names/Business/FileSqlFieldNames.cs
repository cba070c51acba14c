/*
 * Holds the files table name and its resource, path, user and storage-unit columns.
 */
namespace DaemonComponents.Persistence.Persisters.Names.Business
{
    public static class FileSqlFieldNames
    {
        public const string TableName = "files";
        public const string Resource = "resource";
        public const string RelativePath = "relative_path";
        public const string User = "user";
        public const string StorageUnit = "storage_unit";
    }
}
