/*
 * Describes one entity placed inside a host container: who placed it, in which theme and in whose
 * name, the gesture used, and its layout data. LayoutDataStruct holds integer layout properties
 * for one host layout type, with their own local and global update times.
 */
using System;
using Selbeto.Data.Enums;
using System.Collections.Generic;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
	public struct StructureStruct
	{
		public string Gesture;
		public DateTime GlobalCreatedAt;
		public Guid HostContainer;
		public Guid HostedEntity;
		public List<LayoutDataStruct> HostedEntityLayoutData;
		public ContainerLayoutTypeEnum HostedEntityLayoutType;
		public DateTime LocalCreatedAt;
		public Guid CreatedByUser;
		public Guid CreatedInTheme;
		public Guid ActingInTheNameOf;

		/// <summary>
		/// Unlike the other fields, HostedEntityLayoutData does not start empty. It holds one entry
		/// from MakeLayoutData, so code that reads the first entry of a fresh structure finds an
		/// Uninitialized layout.
		/// </summary>
		public static StructureStruct MakeStructure()
		{
			return new StructureStruct
			{
				HostContainer = Guid.Empty,    
				HostedEntity = Guid.Empty,
				HostedEntityLayoutType = ContainerLayoutTypeEnum.Uninitialized,
				HostedEntityLayoutData = new List<LayoutDataStruct>() { LayoutDataStruct.MakeLayoutData() },
				CreatedByUser = Guid.Empty,
				Gesture = string.Empty,
				CreatedInTheme = Guid.Empty,
				ActingInTheNameOf = Guid.Empty,
				LocalCreatedAt = DateTime.MinValue,
				GlobalCreatedAt = DateTime.MinValue
			};
		}
	}

	public struct LayoutDataStruct
	{
		public ContainerLayoutTypeEnum HostContainerLayoutType;
		public Dictionary<string, int> LayoutDataProperties;
		public DateTime LocalUpdatedAt;
		public DateTime GlobalUpdatedAt;

		/// <summary>
		/// LayoutDataProperties gets an empty dictionary, so callers can add keys without first
		/// checking for null.
		/// </summary>
		public static LayoutDataStruct MakeLayoutData()
		{
			return new LayoutDataStruct
			{
				HostContainerLayoutType = ContainerLayoutTypeEnum.Uninitialized,
				LocalUpdatedAt = DateTime.MinValue,
				GlobalUpdatedAt = DateTime.MinValue,
				LayoutDataProperties = new Dictionary<string, int>()
			};
		}
	}
}
