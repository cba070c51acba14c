using System;

namespace Common.Persistence.Sqlite
{
    /// <summary>
    /// A value that was required to be a valid, non-empty Guid.
    /// </summary>
    public class InvalidGuidException : Exception
    {
        public InvalidGuidException(object urn, string context) : base($"Invalid guid ({urn}) in {context}")
        {
        }
    }
}
