/*
 * Holds the table name and the column names of the sendbox table as string constants.
 */
namespace DaemonComponents.Persistence.Persisters.Names.Synchro {
	/// <summary>
	/// Names of the table and fields for "sendbox" storage
	/// </summary>
	public static class SendboxSqlFieldNames {
		public const string TableName = "sendbox";

		/// <summary>
		/// The constant names differ from the column text they hold (SendboxMessageId is "id",
		/// MessageUrn is "urn"), so SQL must be built from the values.
		/// </summary>
		public const string SendboxMessageId = "id";
		public const string MessageUrn = "urn";
		public const string MessageType = "message_type";
		public const string JsonMessage = "json";
		public const string Message = "message";
		public const string EntitiesMissingGlobalUrns = "entities_missing_global_urns";
		public const string ThemesMissingGlobalUrns = "themes_missing_global_urns";
		public const string ResourcesMissingGlobalUrns = "resources_missing_global_urns";
	}
}
