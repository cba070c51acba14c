/*
 * Container record that embeds a shared EntityStruct and adds a layout type and a theme-space
 * visibility. Its urns are read-only views onto that embedded entity.
 */
using System;
using Selbeto.Data.Enums;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
	public struct ContainerStruct : IEntityStruct
	{
		public EntityStruct EntityStruct;
		public ContainerLayoutTypeEnum LayoutType;
		public ThemeSpaceVisibilityEnum ThemeSpaceVisibility;

		#region IEntityStruct Members
		public Guid LocalUrn { get { return EntityStruct.LocalUrn; } }
		public Guid GlobalUrn { get { return EntityStruct.GlobalUrn; } }
		#endregion

		/// <summary>
		/// Starts from the MakeEntityStruct defaults and sets both enum fields to Uninitialized.
		/// </summary>
		public static ContainerStruct MakeContainer()
		{
			var ret = new ContainerStruct
			{
				EntityStruct = EntityStruct.MakeEntityStruct(),
				LayoutType = ContainerLayoutTypeEnum.Uninitialized,
				ThemeSpaceVisibility = ThemeSpaceVisibilityEnum.Uninitialized
			};

            return ret;
		}
	}
}
