/*
 * Builds parameterised SQLite query text, pairing each statement string with a dictionary of
 * "$name" parameters, and converts dates, GUIDs and URLs between program values and their stored
 * text form. Every builder concatenates the caller's table, column and clause names directly into
 * the SQL and binds only the values as parameters. Parameter names come from column names, plus an
 * index for list values, so a column named twice in one call raises a duplicate-key error. The
 * select builders return text ending in ";", which CombineSelectQuery relies on when it joins two
 * of their results with UNION or INTERSECT.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Common.Logger;

namespace Common.Persistence.Sqlite
{
    /// <summary>
    /// Formats SQL (Sqlite) queries for usage with the SqliteQueryExecutor.
    /// </summary>
    public class BaseSqlitePersister
    {
        /// <summary>
        /// Static, so each construction replaces the logger seen by every instance and by the
        /// static members.
        /// </summary>
        protected static ILogger Logger;

        protected BaseSqlitePersister(ILogger logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// Constructs a select query.
        /// </summary>
        /// <param name="tableName">Table name</param>
        /// <param name="selectedFields">List of fields to be selected. Empty list to select all fields.</param>
        /// <param name="whereClause">Where conditions (optional). All criteria will be AND-ed together. If null, no where operator will be added to the query.</param>
        /// <param name="orderByClause">Columns to order by (optional).</param>
        /// <param name="additionalWhereClauseIn">Clause use in case where there is more than one where clause
        /// to check within criteria. Uses and or or, then where property name, then options. Fairly hardcoded
        /// at the moment...</param>
        /// <param name="isDistinct">Only distinct entries - remove duplicates.</param>
        /// <param name="groupByClause">Columns which can repeat - for combining into groups.</param>
        /// <returns><see cref="BuildSelectQuery"/> returns a configured <see cref="Tuple{T1,T2}"/>
        /// holding a formatted select query and a dictionary of query parameters.
        /// </returns>
        public static Tuple<string, Dictionary<string, object>> BuildSelectQuery(
            string tableName, List<string> selectedFields = null, Dictionary<string, object> whereClause = null, List<string> orderByClause = null,
            Tuple<string, List<object>> whereClauseIn = null, Tuple<string, string, List<object>> additionalWhereClauseIn = null, bool isDistinct = false, List<string> groupByClause = null)
        {
            // DISTINCT is added only when explicit fields are given; with a null or empty list the
            // query selects "*" and isDistinct has no effect.
            var fields = selectedFields != null && selectedFields.Count != 0
                ? isDistinct ? " DISTINCT " + string.Join(",", selectedFields) : string.Join(",", selectedFields)
                : "*";
            var whereQueryArguments = new Dictionary<string, object>();
            string whereQueryPart = null;
            string orderClause = null;
            string groupClause = null;

            if (whereClause != null)
            {
                // Each key is both the column and the parameter name: {"Id": 5} gives "Id=$Id"
                // with argument "$Id" → 5. An empty dictionary joins to an empty string, which the
                // final assembly treats as no WHERE.
                whereQueryPart =
                    string.Join(" AND ",
                        whereClause.Select(pair => pair.Key + "=$" + pair.Key).ToList());
                foreach (var pair in whereClause)
                    whereQueryArguments.Add("$" + pair.Key, pair.Value);
            }

            // For ("Type", [a, b]) this appends "Type IN ($Type0 , $Type1) " with arguments $Type0
            // and $Type1; an empty list yields "Type IN () ".
            if (whereClauseIn != null)
            {
                if (whereClause != null) whereQueryPart += " AND ";
                whereQueryPart += whereClauseIn.Item1 + " IN (";
                for (var i = 0; i < whereClauseIn.Item2.Count; i++)
                {
                    whereQueryArguments.Add("$" + whereClauseIn.Item1 + i, whereClauseIn.Item2[i]);
                    whereQueryPart += "$" + whereClauseIn.Item1 + i;

                    if (i + 1 < whereClauseIn.Item2.Count)
                        whereQueryPart += " , ";
                }

                whereQueryPart += ") ";
            }

            // Item1 is placed verbatim as the connector (such as AND or OR), Item2 is the column
            // and Item3 the values. If Item2 matches the whereClauseIn column, the indexed
            // parameter names collide and Dictionary.Add throws ArgumentException.
            if (additionalWhereClauseIn != null)
            {
                whereQueryPart += " " + additionalWhereClauseIn.Item1 + " ";
                whereQueryPart += additionalWhereClauseIn.Item2 + " IN (";
                
                for (var i = 0; i < additionalWhereClauseIn.Item3.Count; i++)
                {
                    whereQueryArguments.Add("$" + additionalWhereClauseIn.Item2 + i, additionalWhereClauseIn.Item3[i]);
                    whereQueryPart += "$" + additionalWhereClauseIn.Item2 + i;

                    if (i + 1 < additionalWhereClauseIn.Item3.Count)
                        whereQueryPart += " , ";
                }

                whereQueryPart += ") ";
            }


            if (orderByClause != null && orderByClause.Count > 0)
            {
                orderClause = string.Join(", ", orderByClause);
            }

            if (groupByClause != null && groupByClause.Count > 0)
            {
                groupClause = string.Join(", ", groupByClause);
            }

            // Clause order is fixed as WHERE, GROUP BY, ORDER BY, and the trailing ";" is what
            // CombineSelectQuery strips.
            var query = "SELECT " + fields + " FROM " + tableName +
                        (string.IsNullOrEmpty(whereQueryPart) ? "" : " WHERE " + whereQueryPart) +
                        (string.IsNullOrEmpty(groupClause) ? "" : " GROUP BY " + groupClause) + (string.IsNullOrEmpty(orderClause) ? "" : " ORDER BY " + orderClause) + ";";

            return new Tuple<string, Dictionary<string, object>>(query, whereQueryArguments);
        }

        /// <summary>
        /// Joins two built select queries into one statement and merges their parameters. Each
        /// query text must contain a ";", otherwise LastIndexOf returns -1 and Remove throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        protected Tuple<string, Dictionary<string, object>> CombineSelectQuery(
                Tuple<string, Dictionary<string, object>> firstQuery,
                Tuple<string, Dictionary<string, object>> secondQuery, bool unionClause)
        {
            var firstQueryString = firstQuery.Item1.Remove(firstQuery.Item1.LastIndexOf(';'));
            var secondQueryString = secondQuery.Item1.Remove(secondQuery.Item1.LastIndexOf(';'));
            var query = firstQueryString;
            query += unionClause ? " UNION " : " INTERSECT ";
            query += secondQueryString + ";";

            // Both queries name parameters after their columns, so two queries filtering the same
            // column both produce, for example, "$Id".
            var pairs = firstQuery.Item2.Concat(secondQuery.Item2).ToList();

            var dupes = 
                pairs.GroupBy(x => x.Key).Where(x => x.Count() > 1).Select(x => x.Key).ToList();

            // Any parameter name used by both queries raises InvalidSqlOperationException, even
            // when the values are equal, because one dictionary could not bind both.
            if (dupes.Count() != 0) throw new InvalidSqlOperationException();

            var dict = pairs.ToDictionary(p => p.Key, p => p.Value);

            return new Tuple<string, Dictionary<string, object>>(query, dict);
        }

        /// <summary>
        /// Builds a single inner JOIN; onFromField and onJoinField are inserted as written, so they
        /// should carry table prefixes when the column names are shared.
        /// </summary>
        protected static Tuple<string, Dictionary<string, object>> BuildSelectJoinQuery(
            string fromTableName, string joinTableName, string onFromField, string onJoinField, bool distinctValue = false, List<string> selectedFields = null,
            Dictionary<string, object> whereClause = null, List<string> orderByClause = null, Tuple<string, string, IEnumerable<object>> whereClauseIn = null)
        {
            var fields = selectedFields != null && selectedFields.Count != 0
                ? string.Join(",", selectedFields)
                : "*";
            var whereQueryArguments = new Dictionary<string, object>();
            string whereQueryPart = null;
            string orderClause = null;
            string query = null;

            query = distinctValue ? "SELECT DISTINCT " : "SELECT ";

            if (whereClause != null)
            {
                whereQueryPart =
                    string.Join(" AND ",
                        whereClause.Select(pair => pair.Key + "=$" + pair.Key).ToList());
                foreach (var pair in whereClause)
                    whereQueryArguments.Add("$" + pair.Key, pair.Value);
            }

            if (whereClauseIn != null)
            {
                // Item1 is the connector, used only when equality conditions come first; without
                // whereClause the IN condition starts the WHERE part directly.
                if (whereClause != null) whereQueryPart += " " + whereClauseIn.Item1 + " ";
                whereQueryPart += whereClauseIn.Item2 + " IN (";
                // Item3 is an IEnumerable, so Count() and ElementAt(i) re-enumerate it on every
                // pass; a lazily computed sequence is evaluated repeatedly.
                for (var i = 0; i < whereClauseIn.Item3.Count(); i++)
                {
                    whereQueryArguments.Add("$" + whereClauseIn.Item2 + i, whereClauseIn.Item3.ElementAt(i));
                    whereQueryPart += "$" + whereClauseIn.Item2 + i;

                    if (i + 1 < whereClauseIn.Item3.Count())
                        whereQueryPart += " , ";
                }
                whereQueryPart += ") ";
            }
            if (orderByClause != null && orderByClause.Count > 0)
            {
                orderClause = string.Join(", ", orderByClause);
            }
            query += fields + " FROM " + fromTableName + " JOIN " + joinTableName + " ON " + onFromField + " = " + onJoinField +
                     (string.IsNullOrEmpty(whereQueryPart) ? "" : " WHERE " + whereQueryPart) +
                     (string.IsNullOrEmpty(orderClause) ? "" : " ORDER BY " + orderClause) + ";";

            return new Tuple<string, Dictionary<string, object>>(query, whereQueryArguments);
        }

        /// <summary>
        /// Repeats the same SELECT once for each value in whereClauseCompound and chains the copies
        /// with UNION or INTERSECT. For table T, no other filters, union and ("Tag", [x, y]), the
        /// result is "SELECT * FROM T WHERE Tag = $Tag0 UNION SELECT * FROM T WHERE Tag = $Tag1;".
        /// </summary>
        public static Tuple<string, Dictionary<string, object>> BuildSelectCompoundQuery(
            string fromTableName, bool unionClause, List<string> selectedFields = null,
            Dictionary<string, object> whereClause = null, Tuple<string, List<string>> whereClauseIn = null,
            Tuple<string, List<string>> whereClauseCompound = null, List<string> orderByClause = null)
        {
            var query = "";
            var fields = selectedFields != null && selectedFields.Count != 0
                ? string.Join(",", selectedFields)
                : "*";
            var whereQueryArguments = new Dictionary<string, object>();
            string whereQueryPart = null;
            string orderClause = null;

            if (whereClause != null)
            {
                // Unlike BuildSelectQuery, the arguments are added before the clause text is
                // built; the order makes no difference to the result.
                foreach (var pair in whereClause)
                    whereQueryArguments.Add("$" + pair.Key, pair.Value);
                whereQueryPart =
                    string.Join(" AND ",
                        whereClause.Select(pair => pair.Key + "=$" + pair.Key).ToList());
            }

            if (whereClauseIn != null)
            {
                if (whereClause != null) whereQueryPart += " AND ";
                whereQueryPart += whereClauseIn.Item1 + " IN (";
                for (var i = 0; i < whereClauseIn.Item2.Count; i++)
                {
                    whereQueryArguments.Add("$" + whereClauseIn.Item1 + i, whereClauseIn.Item2[i]);
                    whereQueryPart += "$" + whereClauseIn.Item1 + i;

                    if (i + 1 < whereClauseIn.Item2.Count)
                        whereQueryPart += " , ";
                }

                whereQueryPart += ") ";
            }

            if (orderByClause != null && orderByClause.Count > 0)
            {
                orderClause = string.Join(", ", orderByClause);
            }

            // WHERE is emitted only when a where part or a compound list follows it.
            var partialQuery = "SELECT " + fields + " FROM " + fromTableName +
                               (string.IsNullOrEmpty(whereQueryPart) && whereClauseCompound == null ? "" : " WHERE ") +
                               (string.IsNullOrEmpty(whereQueryPart) ? "" : whereQueryPart);

            // Each copy repeats the shared equality and IN conditions, which bind to the same
            // parameters, so only the compound column's value changes between copies.
            if (whereClauseCompound != null)
            {
                for (var i = 0; i < whereClauseCompound.Item2.Count; i++)
                {
                    whereQueryArguments.Add("$" + whereClauseCompound.Item1 + i, whereClauseCompound.Item2[i]);
                    var part = (string.IsNullOrEmpty(whereQueryPart) ? "" : " AND ") + whereClauseCompound.Item1 + " = $" +
                               whereClauseCompound.Item1 + i;
                    // ORDER BY is attached only after the last copy, so it orders the combined
                    // result. An empty compound list runs no iterations and leaves the query as
                    // just ";".
                    if (i + 1 < whereClauseCompound.Item2.Count)
                    {
                        part += unionClause ? " UNION " : " INTERSECT ";
                    }
                    else
                    {
                        part += (string.IsNullOrEmpty(orderClause) ? "" : " ORDER BY " + orderClause);
                    }

                    query += partialQuery + part;
                }
            }
            else
            {
                query = partialQuery + (string.IsNullOrEmpty(orderClause) ? "" : " ORDER BY " + orderClause);
            }

            query += ";";

            return new Tuple<string, Dictionary<string, object>>(query, whereQueryArguments);
        }


        /// <summary>
        /// Constructs the count query.
        /// </summary>
        /// <param name="tablename">Tablename.</param>
        protected string BuildCountQuery(string tablename)
        {
            // The count is returned under the column alias "total".
            return "SELECT COUNT(*) AS total FROM " + tablename + ";";
        }

        /// <summary>
        /// Constructs an insert query.
        /// </summary>
        /// <param name="tableName">Table name</param>
        /// <param name="orIgnore">Add 'OR IGNORE'</param>
        /// <returns>
        /// <see cref="BuildInsertQuery"/> returns a configured <see cref="Tuple{T1,T2}"/>
        /// holding a formatted insert query and a dictionary of query parameters.
        /// </returns>
        protected Tuple<string, Dictionary<string, object>> BuildInsertQuery(string tableName,
            Dictionary<string, object> fields, bool orIgnore = false)
        {
            var fieldsReplacing = string.Join(",", fields.Select(pair => pair.Key));
            var fieldsValues = string.Join(",", fields.Select(pair => "$" + pair.Key));
            // Parameter names mirror the column names, so {"Name": "a"} inserts $Name into the
            // Name column.
            var queryArguments = fields.ToDictionary(pair => "$" + pair.Key, pair => pair.Value);
            // With orIgnore, SQLite skips a row that would break a uniqueness or similar
            // constraint instead of raising an error.
            var query = "INSERT " + (orIgnore ? "OR IGNORE" : "") + " INTO " + tableName + " (" + fieldsReplacing + ") VALUES (" + fieldsValues + ");";

            return new Tuple<string, Dictionary<string, object>>(query, queryArguments);
        }

        /// <summary>
        /// SET and WHERE share the "$column" naming, so updating a column that is also in
        /// whereClause throws ArgumentException when the where argument is added.
        /// </summary>
        protected Tuple<string, Dictionary<string, object>> BuildUpdateQuery(string tableName,
            Dictionary<string, object> fields, Dictionary<string, object> whereClause = null)
        {
            var fieldsReplacing = string.Join(",",
                fields.Select(pair => pair.Key + "=$" + pair.Key).ToList());
            var queryArguments = fields.ToDictionary(pair => "$" + pair.Key, pair => pair.Value);
            string whereQueryPart = null;

            if (whereClause != null)
            {
                whereQueryPart =
                    string.Join(" AND ",
                        whereClause.Select(pair => pair.Key + "=$" + pair.Key).ToList());
                foreach (var pair in whereClause)
                    queryArguments.Add("$" + pair.Key, pair.Value);
            }

            var query = "UPDATE " + tableName + " SET " + fieldsReplacing +
                        (string.IsNullOrEmpty(whereQueryPart) ? "" : " WHERE " + whereQueryPart) + ";";
            return new Tuple<string, Dictionary<string, object>>(query, queryArguments);
        }

        /// <param name="whereClause">Where conditions (optional).
        /// All criteria will be AND-ed together.</param>
        protected Tuple<string, Dictionary<string, object>> BuildDeleteQuery(string tableName,
            Dictionary<string, object> whereClause = null)
        {
            // A null or empty whereClause produces no WHERE, so every row of the table is deleted.
            string whereQueryPart = null;
            var queryArguments = new Dictionary<string, object>();

            if (whereClause != null)
            {
                whereQueryPart =
                    string.Join(" AND ",
                        whereClause.Select(pair => pair.Key + "=$" + pair.Key).ToList());
                queryArguments = whereClause.ToDictionary(pair => "$" + pair.Key, pair => pair.Value);
            }

            var query = "DELETE FROM " + tableName + (string.IsNullOrEmpty(whereQueryPart) ? "" : " WHERE " + whereQueryPart) +
                        ";";
            return new Tuple<string, Dictionary<string, object>>(query, queryArguments);
        }

        protected static string FormatDateTime(DateTime date)
        {
            // MinValue and MaxValue become the empty string, which MakeDateTimeFromDb reads back
            // as MinValue. The "Z" is literal text, and the date is formatted as given without
            // conversion to UTC.
            return date == DateTime.MinValue || date == DateTime.MaxValue ? "" : date.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        protected static string FormatGuid(Guid guid)
        {
            // Guid.Empty maps to null, so an unset id is passed as a null parameter rather than as
            // the all-zero text.
            return guid == Guid.Empty ? null : guid.ToString();
        }

        protected static string FormatGuid(Guid? guid)
        {
            // The nullable overload treats null and Guid.Empty alike.
            return guid == null || guid == Guid.Empty ? null : guid.ToString();
        }



        /// <summary>
        /// True when the trimmed strings match or differ only by one trailing slash on the first,
        /// so "a/b/" and " a/b" compare equal. A null argument throws NullReferenceException.
        /// </summary>
        public static bool CompareUrls(string first, string second)
        {
            var secondTrimmed = second.Trim();
            var firstVariant = MakeUrlVariant(first);
            return secondTrimmed == first.Trim() || secondTrimmed == firstVariant;
        }

        private static string MakeUrlVariant(string url)
        {
            var urlTrimmed = url.Trim();
            // Toggles a single trailing slash: "x/" becomes "x" and "x" becomes "x/"; "x//" loses
            // only one slash.
            return urlTrimmed.EndsWith("/") ? urlTrimmed.Remove(urlTrimmed.Count() - 1) : urlTrimmed + "/";
        }


        /// <summary>
        /// Null and values whose text is empty, such as DBNull, map to DateTime.MinValue, the same
        /// sentinel that FormatDateTime writes as "".
        /// </summary>
        public static DateTime MakeDateTimeFromDb(object value)
        {
            if (value == null) return DateTime.MinValue;
            // DateTime values are converted with ToUniversalTime, so a value of unspecified kind
            // is treated as local time.
            if (value is DateTime dateTime) return dateTime.ToUniversalTime();

            // Parsed text is adjusted to UTC, so "…Z" text comes back with the same clock time and
            // Kind Utc; unparseable text throws FormatException.
            return string.IsNullOrEmpty(value.ToString()) ? DateTime.MinValue :
                DateTime.Parse(value.ToString(), null, DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>
        /// Returns Guid.Empty for null, empty or all-zero text, and for any value that fails the
        /// string cast or Guid.Parse, since those exceptions are caught. Only with
        /// validGuidRequired is the empty result turned into InvalidGuidException, which carries
        /// the input and context.
        /// </summary>
        protected static Guid MakeGuid(object urn, string context, bool validGuidRequired = false)
        {
            Guid urnGuid;
            try
            {
                urnGuid = urn == null ? Guid.Empty : (!string.IsNullOrEmpty(urn.ToString()) && ((string)urn != Guid.Empty.ToString()) ? Guid.Parse(urn.ToString()) : Guid.Empty);
            }
            catch (Exception)
            {
                urnGuid = Guid.Empty;
            }

            if (validGuidRequired && urnGuid == Guid.Empty) throw new InvalidGuidException(urn, context);

            return urnGuid;
        }
    }
}
