/*
 * All database access goes through Query. Each call opens a fresh connection from the "Helpdesk"
 * connection string, binds the values by position, and reads every result set into memory before
 * it commits. Callers index the result by set and then by row, so statements that return no
 * columns take no slot.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using MySqlConnector;

namespace Helpdesk.Models
{
    public static class Db
    {
        // Runs one SQL text (values bound as @p0, @p1, ...) in one transaction and returns
        // one list per result set, each row a dictionary of column name to value.
        public static List<List<Dictionary<string, object>>> Query(string sql, params object[] values)
        {
            var sets = new List<List<Dictionary<string, object>>>();
            using (var conn = new MySqlConnection(ConfigurationManager.ConnectionStrings["Helpdesk"].ConnectionString))
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                using (var cmd = new MySqlCommand(sql, conn, tx))
                {
                    // Value i binds as @pi, so Query(sql, 5, "x") sets @p0 to 5 and @p1 to "x".
                    for (int i = 0; i < values.Length; i++)
                        cmd.Parameters.AddWithValue("@p" + i, values[i]);
                    using (var reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            var rows = new List<Dictionary<string, object>>();
                            while (reader.Read())
                            {
                                var row = new Dictionary<string, object>();
                                for (int c = 0; c < reader.FieldCount; c++)
                                {
                                    var value = reader.GetValue(c);
                                    // Dates become text as day, short month name, year, hours and
                                    // minutes, so JSON callers and views get that text. DBNull
                                    // becomes null.
                                    row[reader.GetName(c)] = value is DateTime date ? date.ToString("dd MMM yyyy HH:mm")
                                        : value is DBNull ? null : value;
                                }
                                rows.Add(row);
                            }
                            // An empty SELECT still has columns and adds an empty list. INSERT,
                            // UPDATE and SET add nothing.
                            if (reader.FieldCount > 0)
                                sets.Add(rows);
                        } while (reader.NextResult());
                    }
                    // The commit comes only after every set is read. If an exception is thrown
                    // first, the transaction is disposed without a commit and rolls back.
                    tx.Commit();
                }
            }
            return sets;
        }
    }
}
