/*
 * Url resource that wraps a ResourceStruct with the url text, and exposes the resource's urns and
 * title through IResourceStruct.
 */
using Selbeto.Data.Enums;
using System;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
	public struct UrlStruct : IResourceStruct
    {
		public ResourceStruct ResourceStruct;
		public string UrlString;

		public static UrlStruct MakeUrlStruct()
		{
			var ret = new UrlStruct
			{
				UrlString = "",
				ResourceStruct = ResourceStruct.MakeResource()
			};
			// Tagged after MakeResource, so Url overrides whatever type that call set;
			// ResourceType is get-only on this struct, so the field is written directly.
			ret.ResourceStruct.ResourceType = ResourceTypeEnum.Url;

			return ret;
		}

		#region IResourceStruct Members
		public Guid LocalUrn { get { return ResourceStruct.LocalUrn; } set { ResourceStruct.LocalUrn = value; } }
		public Guid GlobalUrn { get { return ResourceStruct.GlobalUrn; } set { ResourceStruct.GlobalUrn = value; } }
		public ResourceTypeEnum ResourceType { get { return ResourceStruct.ResourceType; } }
		public string Title { get { return ResourceStruct.Title; } set { ResourceStruct.Title = value; } }
		#endregion
	}
}
