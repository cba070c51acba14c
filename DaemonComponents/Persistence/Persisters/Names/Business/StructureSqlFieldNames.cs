namespace DaemonComponents.Persistence.Persisters.Names.Business {
	/// <summary>
	/// Names of the table and fields for "structures" storage (presence of an entity in the structure of a host container/entity)
	/// </summary>
	public static class StructureSqlFieldNames {
		public const string TableName = "structures";

		/// <summary>
		/// These strings are the column names stored in the local database, so renaming a value
		/// leaves rows in existing databases unreadable by the new name.
		/// </summary>
		public const string HostContainer = "host_container";
		public const string HostedEntity = "hosted_entity";
		public const string HostedEntityLayoutType = "hosted_entity_layout_type";

		public const string LocalCreatedAt = "local_created_at";
		public const string GlobalCreatedAt = "global_created_at";

		public const string CreatedByUser = "created_by_user";
		public const string CreatedInTheme = "created_in_theme";

		public const string Gesture = "gesture";
		public const string ActingInTheNameOf = "acting_in_the_name_of";

		/// <summary>
		/// Gesture values are stored as plain text in the gesture column, so the exact spelling,
		/// including TRANSFERED, is what existing rows hold.
		/// </summary>
		public const string GestureCreate = "CREATE";
		public const string GesturePublish = "PUBLISH";
		public const string GestureShare = "SHARE";
		public const string GestureLink = "LINK";
		public const string GestureTransfered = "TRANSFERED";
	}
}
