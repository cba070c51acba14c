/*
 * Holds names for the entities_names table, which pairs an entity with a language and a name.
 */
namespace DaemonComponents.Persistence.Persisters.Names.Business
{
    public static class EntityNameSqlFieldNames
    {
        public const string TableName = "entities_names";
        public const string Id = "id";
        public const string Lang = "lang";
        public const string Name = "name";
        public const string Entity = "entity";
    }
}
