using System;

namespace Common.Persistence.Sqlite
{
    /// <summary>
    /// A query that cannot be built, such as two combined queries sharing a parameter name.
    /// </summary>
    public class InvalidSqlOperationException : Exception
    {
    }
}
