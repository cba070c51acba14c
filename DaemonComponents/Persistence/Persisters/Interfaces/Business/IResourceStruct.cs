/*
 * Describes a resource as a type, a title and local and global URNs. ResourceType is get-only,
 * while Title and both URNs can be reassigned.
 */
using System;
using Selbeto.Data.Enums;
using Common.Persistence.Interfaces;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface IResourceStruct
    {
        ResourceTypeEnum ResourceType { get; }
        string Title { get; set; }
        Guid LocalUrn { get; set; }
        Guid GlobalUrn { get; set; }
    }
}
