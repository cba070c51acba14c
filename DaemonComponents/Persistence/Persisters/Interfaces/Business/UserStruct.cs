/*
 * User record with an urn, a name, icon strings and a colour; MakeUser gives empty strings and
 * colour 2^24 - 1 = 16777215.
 */
using System;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
	public struct UserStruct
	{
		public Guid Urn;
		public string Name;
		public string Icon;
		public string Base64;
		public string Sha1;
        public uint Colour;

		public static UserStruct MakeUser()
		{
			return new UserStruct
			{
				Urn = Guid.Empty,
				Name = "",
				Icon = "",
				Sha1 = "",
				Base64 = "",
				Colour = ((uint)Math.Pow(2, 3 * 8) - 1)
			};
		}
    }
}
