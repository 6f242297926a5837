using Microsoft.Data.Sqlite;
using System.Data;

namespace TellaLor.Shop;

/// <summary>
/// The small amount of Sqlite that is not the shop's own vocabulary.
/// Keeping it here keeps the repositories about the shop.
/// </summary>
internal static class Sql
{
    /// <summary>Parameter lists are chunked so a large catalogue never exceeds SQLite's bind limit.</summary>
    private const int Chunk = 400;

    public static SqliteCommand Command(this SqliteConnection connection, string sql)
    {
        var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        return cmd;
    }

    public static SqliteCommand Bind(this SqliteCommand cmd, string name, object? value)
    {
        cmd.Parameters.AddWithValue(name, Normalise(value));
        return cmd;
    }

    public static void Execute(this SqliteConnection connection, string sql)
    {
        using var cmd = connection.Command(sql);
        cmd.ExecuteNonQuery();
    }

    public static int Count(this SqliteConnection connection, string table)
    {
        // The table name is concatenated into the SQL, not bound, so it must come from code.
        using var cmd = connection.Command("SELECT COUNT(*) FROM " + table);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Booleans are stored as 0/1 and null is DBNull — none of which ADO.NET infers from a CLR bool or null.</summary>
    internal static object Normalise(object? value) => value switch
    {
        null => DBNull.Value,
        bool b => b ? 1L : 0L,
        _ => value,
    };

    /// <summary>Money is rounded to cents before it is bound: 19.994999999999997 must not reach a Score or a receipt.</summary>
    public static double Money(double value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    public static string Str(this SqliteDataReader r, string column)
    {
        int i = r.GetOrdinal(column);
        // A null column reads as an empty string here; StrOrNull keeps the difference.
        return r.IsDBNull(i) ? "" : r.GetString(i);
    }

    public static string? StrOrNull(this SqliteDataReader r, string column)
    {
        int i = r.GetOrdinal(column);
        return r.IsDBNull(i) ? null : r.GetString(i);
    }

    public static double Num(this SqliteDataReader r, string column)
    {
        int i = r.GetOrdinal(column);
        return r.IsDBNull(i) ? 0 : r.GetDouble(i);
    }

    public static int Int(this SqliteDataReader r, string column)
    {
        int i = r.GetOrdinal(column);
        // The value is read as 64-bit and cast down, so a stored number beyond int range wraps
        // instead of throwing.
        return r.IsDBNull(i) ? 0 : (int)r.GetInt64(i);
    }

    public static long Long(this SqliteDataReader r, string column)
    {
        int i = r.GetOrdinal(column);
        return r.IsDBNull(i) ? 0 : r.GetInt64(i);
    }

    /// <summary>
    /// Null reads as false because Int maps null to 0; BoolOrNull keeps null apart.
    /// </summary>
    public static bool Bool(this SqliteDataReader r, string column) => r.Int(column) != 0;

    public static bool? BoolOrNull(this SqliteDataReader r, string column)
    {
        int i = r.GetOrdinal(column);
        return r.IsDBNull(i) ? null : r.GetInt64(i) != 0;
    }

    /// <summary>
    /// Deletes the rows whose <paramref name="column"/> is one of <paramref name="keys"/>, in chunks that
    /// stay inside the parameter limit. Returns the number of rows removed.
    /// </summary>
    public static int DeleteIn(this SqliteConnection connection, string table, string column, IReadOnlyList<string> keys)
    {
        int removed = 0;
        // With 1000 keys this runs three statements of 400, 400 and 200 parameters; an empty list
        // runs none and returns 0.
        foreach (var batch in keys.Chunk(Chunk))
        {
            // Names restart at $k0 in every batch because each batch gets its own command.
            var names = batch.Select((_, i) => "$k" + i).ToArray();
            using var cmd = connection.Command($"DELETE FROM {table} WHERE {column} IN ({string.Join(", ", names)})");
            for (int i = 0; i < batch.Length; i++) cmd.Bind(names[i], batch[i]);
            removed += cmd.ExecuteNonQuery();
        }
        return removed;
    }

    public static IReadOnlyList<string> ReadStrings(this SqliteConnection connection, string sql)
    {
        var list = new List<string>();
        using var cmd = connection.Command(sql);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.IsDBNull(0) ? "" : r.GetString(0));
        return list;
    }
}

/// <summary>
/// Writes rows one by one through a single prepared command; which columns are written
/// is decided by the mapper that builds each row.
/// </summary>
internal sealed class RowWriter : IDisposable
{
    private readonly SqliteCommand _cmd;
    private readonly string[] _columns;

    private RowWriter(SqliteConnection connection, string sql, string[] columns)
    {
        _columns = columns;
        _cmd = connection.Command(sql);
        // Parameters are added in column order, so Write can address them by index i and must keep
        // _columns in the same order.
        foreach (var c in columns) _cmd.Parameters.AddWithValue("$" + c, DBNull.Value);
        // Preparing once lets every Write reuse the compiled statement; only parameter values
        // change between rows, never the parameter list.
        _cmd.Prepare();
    }

    /// <summary>An INSERT with an ON CONFLICT clause over the given key columns.</summary>
    public static RowWriter Upserting(SqliteConnection connection, string table, string[] keys, string[] columns)
    {
        var placeholders = string.Join(", ", columns.Select(c => "$" + c));
        // Key columns are left out of the SET list; when every column is a key, nothing is left to
        // update and the conflict is ignored.
        var update = columns.Where(c => !keys.Contains(c)).Select(c => c + " = excluded." + c).ToArray();
        var conflict = update.Length > 0 ? "DO UPDATE SET " + string.Join(", ", update) : "DO NOTHING";
        return new RowWriter(connection,
            $"INSERT INTO {table} ({string.Join(", ", columns)}) VALUES ({placeholders}) " +
            $"ON CONFLICT ({string.Join(", ", keys)}) {conflict}", columns);
    }

    /// <summary>A plain INSERT, for tables with no natural key.</summary>
    public static RowWriter Inserting(SqliteConnection connection, string table, string[] columns)
    {
        var placeholders = string.Join(", ", columns.Select(c => "$" + c));
        return new RowWriter(connection, $"INSERT INTO {table} ({string.Join(", ", columns)}) VALUES ({placeholders})", columns);
    }

    public int Write(IReadOnlyDictionary<string, object?> row)
    {
        for (int i = 0; i < _columns.Length; i++)
        {
            // A missing key throws rather than binding DBNull, so a column forgotten by the mapper
            // is never written as null.
            if (!row.TryGetValue(_columns[i], out var value))
                throw new InvalidOperationException("The mapper produced no value for column '" + _columns[i] +
                    "'. Its column list and the row it builds have to agree.");
            // Values go through Normalise, so a bool binds as 0 or 1 and a null binds as DBNull,
            // matching the reader helpers.
            _cmd.Parameters[i].Value = Sql.Normalise(value);
        }
        return _cmd.ExecuteNonQuery();
    }

    public int WriteAll(IEnumerable<IReadOnlyDictionary<string, object?>> rows)
    {
        int n = 0;
        foreach (var row in rows) n += Write(row);
        return n;
    }

    public void Dispose() => _cmd.Dispose();
}
