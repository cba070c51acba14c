namespace DaemonComponents.Persistence.Persisters.Names.Business {
	/// <summary>
	/// Names of the table and fields for "users" storage
	/// </summary>
	public static class UserSqlFieldNames {
		public const string TableName = "users";

		/// <summary>
		/// Users are keyed by a single URN, with no local and global pair as themes have.
		/// </summary>
		public const string Urn = "urn";
		public const string Name = "name";
		public const string Email = "email";
		public const string Colour = "colour";
		public const string Icon = "icon";
	}
}
