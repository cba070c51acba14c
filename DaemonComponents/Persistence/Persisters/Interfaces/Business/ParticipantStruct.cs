/*
 * Ties a user urn to a theme's local urn with a creation time; MakeParticipant starts every field
 * empty or at DateTime.MinValue.
 */
using System;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
	public struct ParticipantStruct
	{
		public Guid ThemeLocalUrn;
		public DateTime CreatedAt;
		public Guid UserUrn;

		public static ParticipantStruct MakeParticipant()
		{
			return new ParticipantStruct
			{
				ThemeLocalUrn = Guid.Empty,
				CreatedAt = DateTime.MinValue,
				UserUrn = Guid.Empty
			};
		}
    }
}
