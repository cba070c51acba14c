/*
 * Table name and urn column names for the glu table; the urn names match those in Base.
 */
namespace DaemonComponents.Persistence.Persisters.Names.Business
{
	public class GluSqlFieldNames
	{
		public const string TableName = "glu";
		public const string LocalUrn = "local_urn";
		public const string GlobalUrn = "global_urn";
	}
}
