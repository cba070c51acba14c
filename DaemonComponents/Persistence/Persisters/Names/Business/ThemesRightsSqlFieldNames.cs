namespace DaemonComponents.Persistence.Persisters.Names.Business {
	/// <summary>
	/// Names of the table and fields for "themes rights" storage
	/// </summary>
	public static class ThemesRightsSqlFieldNames {
		public const string TableName = "themes_rights";

		public const string Theme = "theme";
		public const string Entity = "entity";
		/// <summary>
		/// The Right constant maps to a column called "type", not "right", so queries must go
		/// through this constant.
		/// </summary>
		public const string Right = "type";

		public const string LocalCreatedAt = "local_created_at";
		public const string GlobalCreatedAt = "global_created_at";
	}
}
