/*
 * Exposes an entity's local and global URNs as read-only properties.
 */
using System;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface IEntityStruct
    {
        Guid LocalUrn { get; }
        Guid GlobalUrn { get; }
    }
}
