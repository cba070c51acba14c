/*
 * Theme record with local and global urns, a name, icon strings, a colour, private and public
 * space urns, and who created and last updated it, with local and global times.
 */
using System;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
	public struct ThemeStruct
	{
		public Guid LocalUrn;
		public Guid GlobalUrn;
		public string Name;
		public string Icon;
		public string Base64;
		public string Sha1;
		public uint Colour;
		public DateTime LocalCreatedAt;
		public DateTime GlobalCreatedAt;
		public Guid CreatedBy;
		public Guid PrivateSpace;
		public Guid PublicSpace;
		public DateTime LocalUpdatedAt;
		public DateTime GlobalUpdatedAt;
		public Guid UpdatedBy;

		/// <summary>
		/// Colour defaults to 2^24 - 1 = 16777215, the same value as EntityStruct.Colour and the
		/// UserStruct default; the urns, strings and times start empty.
		/// </summary>
		public static ThemeStruct MakeTheme()
		{
			return new ThemeStruct
			{
				LocalUrn = Guid.Empty,
				GlobalUrn = Guid.Empty,
				Name = "",
				Icon = "",
				Sha1 = "",
				Base64 = "",
				Colour = ((uint)Math.Pow(2, 3 * 8) - 1),
				PrivateSpace = Guid.Empty,
				PublicSpace = Guid.Empty,
				CreatedBy = Guid.Empty,
				UpdatedBy = Guid.Empty,
				LocalCreatedAt = DateTime.MinValue,
				GlobalCreatedAt = DateTime.MinValue,
				LocalUpdatedAt = DateTime.MinValue,
				GlobalUpdatedAt = DateTime.MinValue
			};
		}
	}
}
