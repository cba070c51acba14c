/*
 * File resource that wraps a ResourceStruct with a storage unit, a relative path and a user urn,
 * and exposes the resource's urns and title through IResourceStruct.
 */
using Selbeto.Data.Enums;
using System;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
	public struct FileStruct : IResourceStruct
	{
		public ResourceStruct ResourceStruct;
		public string RelativePath;
		public string StorageUnit;
		public Guid UserUrn;

		public static FileStruct MakeFileStruct()
		{
			var ret = new FileStruct
			{
				RelativePath = "",
				StorageUnit = "",
				UserUrn = Guid.Empty,
				ResourceStruct = ResourceStruct.MakeResource()
			};
			// Set after MakeResource, so the file type overrides whatever that call put there; the
			// ResourceType property has no setter, so the field is written directly.
			ret.ResourceStruct.ResourceType = ResourceTypeEnum.File;

			return ret;
		}

		#region IResourceStruct Members
		/// <summary>
		/// Setters write into this struct's own ResourceStruct field, so a change made through a
		/// copy of FileStruct never reaches the original.
		/// </summary>
		public Guid LocalUrn { get { return ResourceStruct.LocalUrn; } set { ResourceStruct.LocalUrn = value; } }
		public Guid GlobalUrn { get { return ResourceStruct.GlobalUrn; } set { ResourceStruct.GlobalUrn = value; } }
		public ResourceTypeEnum ResourceType { get { return ResourceStruct.ResourceType; } }
		public string Title { get { return ResourceStruct.Title; } set { ResourceStruct.Title = value; } }
		#endregion
	}    
}
