/*
 * Holds the participants table name and its user, theme and creation-time columns.
 */
namespace DaemonComponents.Persistence.Persisters.Names.Business
{
    public static class ParticipantsSqlFieldNames
    {
        public const string TableName = "participants";
        public const string User = "user";
        public const string Theme = "theme";
        public const string CreatedAt = "created_at";
    }
}
