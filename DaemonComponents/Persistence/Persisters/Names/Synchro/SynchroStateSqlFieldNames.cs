namespace DaemonComponents.Persistence.Persisters.Names.Synchro {
	/// <summary>
	/// Names of the table and fields for "synchro_state" storage
	/// </summary>
	public static class SynchroStateSqlFieldNames {
		public const string TableName = "synchro_state";

		/// <summary>
		/// The synchronisation position, whether the server snapshot is done, and the offline flag
		/// share this one table.
		/// </summary>
		public const string LastMessageId = "last_message_id";
		public const string ServerSnapshotDone = "server_snapshot_done";
		public const string Offline = "offline";
	}
}
