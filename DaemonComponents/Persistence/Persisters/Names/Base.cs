/*
 * Column-name constants for the local and global urn fields.
 */
namespace DaemonComponents.Persistence.Persisters.Names
{
	public class Base
	{
		public const string LocalUrn = "local_urn";
		public const string GlobalUrn = "global_urn";
	}
}
