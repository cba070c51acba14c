/*
 * Holds the me table name and its columns. The icon is one column here.
 */
namespace DaemonComponents.Persistence.Persisters.Names.Business
{
    public static class MeSqlFieldNames
    {
        public const string TableName = "me";
        /// <summary>
        /// The me table has a single urn column, with no local or global split.
        /// </summary>
        public const string Urn = "urn";
        public const string Name = "name";
        public const string Email = "email";
        public const string Icon = "icon";
        public const string Colour = "colour";
        public const string CreatedAt = "created_at";
        public const string UpdatedAt = "updated_at";
    }
}
