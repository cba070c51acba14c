namespace DaemonComponents.Persistence.Persisters.Names.Business {
	/// <summary>
	/// Names of the table and fields for "urls" storage
	/// </summary>
	public static class UrlSqlFieldNames {
		public const string TableName = "urls";

		/// <summary>
		/// A resource is linked to its URL through this resource column.
		/// </summary>
		public const string Resource = "resource";
		public const string Url = "url";
	}
}
