/*
 * Wraps a UserStruct with an email and creation and update times; MakeMe leaves Email null,
 * whereas MakeUser sets its strings to "".
 */
using System;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
	public struct MeStruct
	{
		public UserStruct UserStruct;
		public DateTime CreatedAt;
		public DateTime UpdatedAt;
		public string Email;

		public static MeStruct MakeMe()
		{
			return new MeStruct
			{
				UserStruct = UserStruct.MakeUser(),
				CreatedAt = DateTime.MinValue,
				UpdatedAt = DateTime.MinValue,
			};
		}
    }
}
