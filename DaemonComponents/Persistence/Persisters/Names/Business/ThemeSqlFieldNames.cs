/*
 * Holds the table name and the column names of the themes table as string constants, so that SQL
 * text can refer to each column through one shared spelling.
 */
namespace DaemonComponents.Persistence.Persisters.Names.Business {
	/// <summary>
	/// Names of the table and fields for "themes" storage
	/// </summary>
	public static class ThemeSqlFieldNames {
		public const string TableName = "themes";

		/// <summary>
		/// A theme row has two URN columns, one local and one global.
		/// </summary>
		public const string LocalUrn = "local_urn";
		public const string GlobalUrn = "global_urn";

		public const string Name = "name";
		public const string Colour = "colour";
		public const string Icon = "icon";
		public const string PublicSpace = "public_space";
		public const string PrivateSpace = "private_space";

		public const string CreatedByUser = "created_by_user";
		public const string UpdatedByUser = "updated_by_user";

		/// <summary>
		/// Creation and update times each have a local and a global column, in the same way as the
		/// URNs.
		/// </summary>
		public const string LocalCreatedAt = "local_created_at";
		public const string GlobalCreatedAt = "global_created_at";
		public const string LocalUpdatedAt = "local_updated_at";
		public const string GlobalUpdatedAt = "global_updated_at";
	}
}
