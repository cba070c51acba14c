/*
 * Holds one resource's type, title, local and global URN and local update time as a mutable value
 * type, with a factory for a blank resource.
 */
using System;
using System.Diagnostics;
using Selbeto.Data.Enums;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    /// <summary>
    /// As a struct, every assignment or method argument copies all five fields, so setting a
    /// property on a copy leaves the original unchanged.
    /// </summary>
    public struct ResourceStruct:IResourceStruct
    {
        #region Private members

        /// <summary>
        /// Hiding each backing field keeps the debugger showing only the properties.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ResourceTypeEnum _resourceType;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _title;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Guid _localUrn;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Guid _globalUrn;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DateTime _localUpdatedAt;

        #endregion;

        #region Implementation

        public ResourceTypeEnum ResourceType
        {
            get { return _resourceType; }
            set { _resourceType = value; }
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public Guid LocalUrn
        {
            get { return _localUrn; }
            set { _localUrn = value; }
        }

        public Guid GlobalUrn
        {
            get { return _globalUrn; }
            set { _globalUrn = value; }
        }

        public DateTime LocalUpdatedAt
        {
            get { return _localUpdatedAt; }
            set { _localUpdatedAt = value; }
        }

        #endregion;

        #region Utility functions

        /// <summary>
        /// Unlike default(ResourceStruct), whose Title is null, this gives an empty Title. Both
        /// URNs equal Guid.Empty either way. ResourceType stays at the enum's zero value, and
        /// LocalUpdatedAt stays at DateTime.MinValue.
        /// </summary>
        public static ResourceStruct MakeResource()
        {
            return new ResourceStruct
            {
                Title = "",
                LocalUrn = Guid.Empty,
                GlobalUrn = Guid.Empty
            };
        }

        #endregion;
    }
}
