/*
 * Runs SQL statements at once on one shared SQLite connection. Each call locks the connection
 * object, so these calls take turns with each other and with SqliteTransaction.Execute, which
 * locks the same object. Add executes a statement without results. AddWithResult reads every row
 * into a dictionary keyed by column name and turns each column into a CLR value by its reported
 * type. Parameters are added to the command under their given names, so those names must match the
 * placeholders in the query text.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using Common.Persistence.Interfaces;

namespace Common.Persistence.Sqlite
{
    public class SqliteQueryExecutor : IQueryExecutor
    {
        private readonly SQLiteConnection _connection;

        public SqliteQueryExecutor(SQLiteConnection connection)
        {
            _connection = connection;
        }

        public void Add(string query, Dictionary<string, object> parameters = null)
        {
            // Wraps the pair so both overloads share one execution path; null parameters run the
            // query without any.
            Add(new Tuple<string, Dictionary<string, object>>(query, parameters));
        }

        public void Add(Tuple<string, Dictionary<string, object>> queryAndParameters)
        {
            lock (_connection)
            {
                using (SQLiteCommand command = new SQLiteCommand(queryAndParameters.Item1, _connection))
                {
                    if (queryAndParameters.Item2 != null)
                        foreach (var queryParameter in queryAndParameters.Item2)
                            command.Parameters.AddWithValue(queryParameter.Key, queryParameter.Value);
                    // SQLite errors reach the caller, and the using block still disposes the
                    // command.
                    command.ExecuteNonQuery();
                }
            }
        }

        public List<Dictionary<string, object>> AddWithResult(string query, Dictionary<string, object> parameters)
        {
            return AddWithResult(new Tuple<string, Dictionary<string, object>>(query, parameters));
        }

        public List<Dictionary<string, object>> AddWithResult(
            Tuple<string, Dictionary<string, object>> queryAndParameters)
        {
            // A query with no rows returns an empty list, never null.
            List<Dictionary<string, object>> resultSet = new List<Dictionary<string, object>>();
            List<string> resultFields = new List<string>();

            lock (_connection)
            {
                using (SQLiteCommand command = new SQLiteCommand(queryAndParameters.Item1, _connection))
                {
                    if (queryAndParameters.Item2 != null)
                        foreach (var queryParameter in queryAndParameters.Item2)
                            command.Parameters.AddWithValue(queryParameter.Key, queryParameter.Value);

                    // The reader stays open, and the connection stays locked, until every row has
                    // been read.
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Column names are read once, on the first row; with no rows they are
                            // never read.
                            if (resultFields.Count == 0)
                                for (int i = 0; i < reader.FieldCount; i++)
                                    resultFields.Add(reader.GetName(i));

                            Dictionary<string, object> row = GetDictionaryFromRow(reader);
                            // Rebuilds each row in column order from the names captured on the
                            // first row; a name repeated by a join keeps its first column.
                            resultSet.Add(resultFields.Distinct().ToDictionary(item => item, item => row[item]));
                        }
                    }
                }
            }

            return resultSet;
        }

        private Dictionary<string, object> GetDictionaryFromRow(SQLiteDataReader reader)
        {
            Dictionary<string, object> row = new Dictionary<string, object>();

            for (int i = 0; i < reader.FieldCount; i++)
            {
                // SQL NULL and a column whose field type is unknown both yield a null value.
                object value = null;
                if (!reader.IsDBNull(i))
                {
                    Type fieldType = reader.GetFieldType(i);

                    // Types are matched by their short CLR name, so only the six names listed get
                    // a typed value.
                    if (fieldType != null)
                        switch (fieldType.Name)
                        {
                            case "Byte[]":
                                try
                                {
                                    // Passing a null buffer makes GetBytes return the blob length,
                                    // which sizes the array before the second call copies the
                                    // bytes.
                                    byte[] data = new byte[reader.GetBytes(i, 0, null, 0, int.MaxValue)];
                                    reader.GetBytes(i, 0, data, 0, data.Length);
                                    value = data;
                                }
                                catch (Exception)
                                {
                                    // If the blob cannot be read as bytes, the column is returned
                                    // as text instead.
                                    value = reader.GetString(i);
                                }

                                break;
                            case "Byte":
                                value = reader.GetByte(i);
                                break;
                            case "Int64":
                                value = reader.GetInt64(i);
                                break;
                            case "Int32":
                                value = reader.GetInt32(i);
                                break;
                            case "Boolean":
                                value = reader.GetBoolean(i);
                                break;
                            case "DateTime":
                                if (string.IsNullOrEmpty(reader.GetString(i)))
                                    value = BaseSqlitePersister.MakeDateTimeFromDb(reader.GetString(i));
                                else
                                    value = reader.GetDateTime(i);
                                break;
                            // For example, a REAL column holding 2.5 comes back as the string 2.5
                            // in every culture, never 2,5.
                            default:
                                // Any type not listed above, including doubles and decimals, is
                                // returned as its invariant string form.
                                value = Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                                break;
                        }
                }

                if (!row.ContainsKey(reader.GetName(i)))
                    row.Add(reader.GetName(i), value);
            }

            return row;
        }
    }
}
