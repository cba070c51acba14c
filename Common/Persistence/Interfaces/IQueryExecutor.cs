/*
 * Queries with named parameters, given separately or as a pair; AddWithResult returns a list of
 * string-keyed value dictionaries.
 */
using System;
using System.Collections.Generic;

namespace Common.Persistence.Interfaces
{
    public interface IQueryExecutor
    {
        void Add(string query, Dictionary<string, object> parameters = null);
        void Add(Tuple<string, Dictionary<string, object>> queryAndParameters);
        List<Dictionary<string, object>> AddWithResult(string query, Dictionary<string, object> parameters);
        List<Dictionary<string, object>> AddWithResult(Tuple<string, Dictionary<string, object>> queryAndParameters);
    }
}
