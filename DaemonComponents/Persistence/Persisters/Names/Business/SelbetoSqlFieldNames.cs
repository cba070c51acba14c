/*
 * Holds the selbetos table name and its columns: confidential flag, icon, and origin URNs.
 */
namespace DaemonComponents.Persistence.Persisters.Names.Business
{
    public static class SelbetoSqlFieldNames
    {
        public const string TableName = "selbetos";
        public const string Confidential = "confidential";
        public const string Icon = "icon";
        /// <summary>
        /// The origin is stored under both a local and a global URN column.
        /// </summary>
        public const string OriginLocalUrn = "origin_local_urn";
        public const string OriginGlobalUrn = "origin_global_urn";
    }
}
