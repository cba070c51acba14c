/*
 * Holds the entities table name and its columns: URNs, type, owner, publishing strategy, name
 * languages and visual properties.
 */
namespace DaemonComponents.Persistence.Persisters.Names.Business
{
    public static class EntitySqlFieldNames
    {
        public const string TableName = "entities";
        public const string LocalUrn = "local_urn";
        public const string GlobalUrn = "global_urn";
        public const string Type = "type";
        public const string PublishingStrategy = "publishing_strategy";
        /// <summary>
        /// The publishing strategy has its own local and global update columns, separate from the
        /// entity's own timestamps.
        /// </summary>
        public const string PublishingStrategyLocalUpdatedAt = "publishing_strategy_local_updated_at";
        public const string PublishingStrategyGlobalUpdatedAt = "publishing_strategy_global_updated_at";
        public const string CreatorLangAtCreation = "creator_lang_at_creation";
        public const string FirstNameLang = "first_name_lang";
        public const string Owner = "owner";
        /// <summary>
        /// Created and updated times each come as a local and a global column, four in all.
        /// </summary>
        public const string LocalCreatedAt = "local_created_at";
        public const string LocalUpdatedAt = "local_updated_at";
        public const string GlobalCreatedAt = "global_created_at";
        public const string GlobalUpdatedAt = "global_updated_at";
        public const string VisualProperties = "visual_properties";
    }
}
