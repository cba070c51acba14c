/*
 * Minimal record holding only a local and a global urn, and MakeGluStruct sets both to Guid.Empty.
 */
using System;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
	public struct GluStruct
	{
		public Guid LocalUrn;
		public Guid GlobalUrn;

		public static GluStruct MakeGluStruct()
		{
			return new GluStruct { LocalUrn = Guid.Empty, GlobalUrn = Guid.Empty};
		}
	}
}
