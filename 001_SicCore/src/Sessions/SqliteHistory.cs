/*
 * Shared helpers for reading an agent's own SQLite history: opening it read-only without taking
 * it over, a table's column names, and a per-session fingerprint from an aggregate query.
 */
using Microsoft.Data.Sqlite;

namespace Sic.Core.Sessions;

public static class SqliteHistory
{
    /// <summary>An open, read-only connection that shares the file with the agent writing it.</summary>
    public static SqliteConnection OpenReadOnly(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("The history database does not exist.", path);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Shared,
            Pooling = false,
        }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>The table's column names; empty when the table does not exist.</summary>
    public static HashSet<string> Columns(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info($table)";
        command.Parameters.AddWithValue("$table", table);
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var reader = command.ExecuteReader();
        while (reader.Read()) columns.Add(reader.GetString(0));
        return columns;
    }

    /// <summary>
    /// Runs a query whose first column is the session id and maps each id to its other columns
    /// joined by commas, so any change in the aggregates changes the fingerprint.
    /// </summary>
    public static Dictionary<string, string> MessageFingerprints(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (reader.IsDBNull(0)) continue;
            var values = new string[reader.FieldCount - 1];
            for (var i = 1; i < reader.FieldCount; i++)
                values[i - 1] = reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture) ?? "";
            result[reader.GetString(0)] = string.Join(',', values);
        }
        return result;
    }
}
