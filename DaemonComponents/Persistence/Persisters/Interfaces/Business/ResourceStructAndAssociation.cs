/*
 * AssociationStruct ties a selbeto to a resource with the creating user, the theme and its
 * creation times. ResourceStructAndAssociations pairs any IResourceStruct with its list of
 * associations and the latest association timestamp. It forwards the IResourceStruct members to
 * the resource it holds, so it can be passed wherever a plain resource is expected.
 */
using Selbeto.Data.Enums;
using System;
using System.Collections.Generic;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
	/// <summary>
	/// Links a selbeto to a resource, with local and global creation times.
	/// </summary>
	public struct AssociationStruct
	{
		public Guid Selbeto;
		public Guid Resource;
		public Guid CreatedByUser;
		public Guid InTheme;
		public DateTime LocalCreatedAt;
		public DateTime GlobalCreatedAt;

		public static AssociationStruct MakeAssociation()
		{
			return new AssociationStruct
			{
				Resource = Guid.Empty,
				Selbeto = Guid.Empty,
				CreatedByUser = Guid.Empty,
				InTheme = Guid.Empty,
				LocalCreatedAt = DateTime.MinValue,
				GlobalCreatedAt = DateTime.MinValue
			};
		}
	}
	
	public struct ResourceStructAndAssociations : IResourceStruct
	{
		/// <summary>
		/// Held through an interface reference, so copies of the wrapper share one resource object
		/// and a title or urn set through either copy shows in both. In
		/// default(ResourceStructAndAssociations) this field is null, and every forwarded member
		/// then throws NullReferenceException.
		/// </summary>
		public IResourceStruct ResourceStruct;
		public DateTime LastAssociationTimestamp;
		public List<AssociationStruct> Associations;

		#region IResourceStruct Members
		public ResourceTypeEnum ResourceType { get { return ResourceStruct.ResourceType; } }
		public string Title { get { return ResourceStruct.Title; } set { ResourceStruct.Title = value; } }
		public Guid LocalUrn { get { return ResourceStruct.LocalUrn; } set { ResourceStruct.LocalUrn = value; } }
		public Guid GlobalUrn { get { return ResourceStruct.GlobalUrn; } set { ResourceStruct.GlobalUrn = value; } }
		#endregion

		public static ResourceStructAndAssociations MakeResourceAndAssociations()
		{
			return new ResourceStructAndAssociations
			{
				ResourceStruct = Business.ResourceStruct.MakeResource(),
				Associations = new List<AssociationStruct>(),
				LastAssociationTimestamp = DateTime.MinValue
			};
		}
	}
}
