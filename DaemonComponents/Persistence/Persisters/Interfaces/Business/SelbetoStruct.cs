/*
 * Selbeto record that embeds a shared EntityStruct and adds a confidentiality flag, an icon with
 * its SHA1 and BASE64 strings, and the urns of the entity it originates from. Its own urns are
 * read-only views onto EntityStruct.
 */
using System;
using Selbeto.Data.Enums;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
	public struct SelbetoStruct : IEntityStruct
	{
		public EntityStruct EntityStruct;
		public bool Confidential;
		public string Icon;
		public string BASE64;
		public string SHA1;
		public Guid OriginGlobalUrn;
		public Guid OriginLocalUrn;

		#region IEntityStruct Members
		public Guid LocalUrn { get { return EntityStruct.LocalUrn; } }
		public Guid GlobalUrn { get { return EntityStruct.GlobalUrn; } }
		#endregion
		
		/// <summary>
		/// Starts as non-confidential, with empty strings and empty origin urns.
		/// </summary>
		public static SelbetoStruct MakeSelbeto()
		{
			return new SelbetoStruct
			{
				EntityStruct = EntityStruct.MakeEntityStruct(),
				Confidential = false,
				Icon = "",
				SHA1 = "",
				BASE64 = "",
				OriginLocalUrn = Guid.Empty,
				OriginGlobalUrn = Guid.Empty
			};
		}
	}
}
