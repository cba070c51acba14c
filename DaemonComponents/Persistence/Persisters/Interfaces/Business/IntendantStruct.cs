/*
 * Links an intendant urn to a theme's local urn with a creation time; MakeIntendant starts every
 * field empty or at DateTime.MinValue.
 */
using System;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
	public struct IntendantStruct
	{
		public Guid ThemeLocalUrn;
		public DateTime CreateAt;
		public Guid IntendantUrn;

		public static IntendantStruct MakeIntendant()
		{
			return new IntendantStruct
			{
				ThemeLocalUrn = Guid.Empty,
				IntendantUrn = Guid.Empty,
				CreateAt = DateTime.MinValue
            };
		}
	}
}
