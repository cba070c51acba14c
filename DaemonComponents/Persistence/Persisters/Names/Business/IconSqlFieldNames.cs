/*
 * Holds the icons table name and its sha1 and base64 columns.
 */
namespace DaemonComponents.Persistence.Persisters.Names.Business
{
    public static class IconSqlFieldNames
    {
        public const string TableName = "icons";
        public const string Sha1 = "sha1";
        public const string Base64 = "base64";
    }
}
