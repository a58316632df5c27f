// Stands in for SQL Server (the VSA database): the SQLite side of the stand-in. Opens connections with the
// functions, collations and catalog views the translated T-SQL needs, loads the schema files, keeps the
// procedures and functions they define, and maps values between T-SQL types and SQLite.
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public enum SqlT { String, Int, BigInt, SmallInt, TinyInt, Bit, Float, Decimal, DateTime, Guid, Binary }

public sealed class Column
{
    public string Name;
    public SqlT Type;
    public int Scale;
}

public interface IResultSink
{
    void Rows(IList<Column> cols, List<object[]> rows);
    void Count(int curCmd, long n);
    void TranChanged(string what);
}

public sealed record Param(string Name, string Type, object Value);

public sealed class SqlError : Exception
{
    public int Number;
    public byte Class;
    public SqlError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }

    /// <summary>An SQLite failure as SQL Server would word it.</summary>
    public static SqlError From(Exception e)
    {
        if (e is SqlError s) return s;
        string m = e is SqliteException q ? q.Message.Replace("SQLite Error " + q.SqliteErrorCode + ": ", "").Trim('\'', ' ', '.') : e.Message;
        System.Text.RegularExpressions.Match r;
        if ((r = Rx(m, @"no such table: (?:main\.)?(\S+)")).Success) return new SqlError(208, $"Invalid object name '{r.Groups[1].Value}'.");
        if ((r = Rx(m, @"no such column: (\S+)")).Success) return new SqlError(207, $"Invalid column name '{r.Groups[1].Value.Split('.').Last()}'.");
        // UNIQUE failures are also worded as PRIMARY KEY violations and name no constraint. SQL
        // Server says UNIQUE KEY for unique constraints, uses error 2601 for unique indexes, and
        // names the constraint and the duplicate value.
        if ((r = Rx(m, @"(?:UNIQUE|PRIMARY KEY) constraint failed: (\S+)")).Success)
            return new SqlError(2627, $"Violation of PRIMARY KEY constraint. Cannot insert duplicate key in object '{r.Groups[1].Value.Split('.')[0]}'.", 14);
        if ((r = Rx(m, @"NOT NULL constraint failed: (.+)\.(\w+)$")).Success)
            return new SqlError(515, $"Cannot insert the value NULL into column '{r.Groups[2].Value}', table '{r.Groups[1].Value}'; column does not allow nulls. INSERT fails.");
        if ((r = Rx(m, @"table (\S+) already exists")).Success) return new SqlError(2714, $"There is already an object named '{r.Groups[1].Value.Trim('"')}' in the database.");
        if ((r = Rx(m, @"near ""([^""]*)"": syntax error")).Success) return new SqlError(102, $"Incorrect syntax near '{r.Groups[1].Value}'.", 15);
        if (m.Contains("incomplete input")) return new SqlError(102, "Incorrect syntax near the end of the statement.", 15);
        if (m.Contains("no tables specified")) return new SqlError(263, "Must specify table to select from.");
        if (m.Contains("database is locked")) return new SqlError(1222, "Lock request time out period exceeded.");
        return new SqlError(50000, m);
    }
    static System.Text.RegularExpressions.Match Rx(string s, string p) => System.Text.RegularExpressions.Regex.Match(s, p);
}

/// <summary>A procedure or function defined by CREATE PROCEDURE / CREATE FUNCTION.</summary>
public sealed class Routine
{
    public List<(string Name, string Type)> Params = new();
    public List<Tok> Body;      // procedure: statements; function: the RETURN expression (scalar) or query (table)
}

public static class Engine
{
    static string dbFile;
    public static readonly ConcurrentDictionary<string, Routine> Procs = new(StringComparer.OrdinalIgnoreCase);
    public static readonly ConcurrentDictionary<string, Routine> Funcs = new(StringComparer.OrdinalIgnoreCase);

    public static void Init(string file)
    {
        dbFile = file;
        using var c = Open();
        Exec(c, "PRAGMA journal_mode=WAL");
    }

    public static void DeleteFiles(string file)
    {
        foreach (var f in new[] { file, file + "-wal", file + "-shm" })
            try { File.Delete(f); } catch { }
    }

    public static SqliteConnection Open()
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbFile, Pooling = false, DefaultTimeout = 60 }.ToString());
        c.Open();
        Exec(c, "PRAGMA busy_timeout=60000; PRAGMA synchronous=OFF");
        Register(c);
        Exec(c, @"CREATE TEMP VIEW sysobjects AS SELECT lower(name) AS id, name COLLATE NOCASE AS name
                  FROM (SELECT name, type FROM main.sqlite_master UNION ALL SELECT name, type FROM temp.sqlite_master WHERE name NOT IN ('sysobjects','syscolumns'))
                  WHERE type IN ('table','view') AND name NOT LIKE 'sqlite%';
                  CREATE TEMP VIEW syscolumns AS SELECT lower(m.name) AS id, p.name COLLATE NOCASE AS name
                  FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table','view')");
        return c;
    }

    static void Exec(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>The T-SQL built-ins that SQLite lacks, as SQLite functions.</summary>
    static void Register(SqliteConnection c)
    {
        // This returns text with exact milliseconds, whereas SQL Server's datetime rounds to .000,
        // .003 or .007 seconds.
        c.CreateFunction("getdate", () => Values.FormatDate(DateTime.Now));
        c.CreateFunction("getutcdate", () => Values.FormatDate(DateTime.UtcNow));
        c.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
        c.CreateFunction("dateadd", (string part, object n, object d) =>
        {
            var t = Values.ParseDate(d);
            if (t == null || n == null) return null;
            return Values.FormatDate(t.Value.AddTicks((long)Convert.ToDouble(n, CultureInfo.InvariantCulture) * Unit(part)));
        });
        // the number of unit boundaries crossed from a to b
        c.CreateFunction("datediff", (string part, object a, object b) =>
        {
            var x = Values.ParseDate(a);
            var y = Values.ParseDate(b);
            if (x == null || y == null) return (long?)null;
            // DATEADD and DATEDIFF know only day, hour, minute, second and ms here; Unit throws
            // error 155 for any other datepart. SQL Server also accepts year, month, week and
            // more.
            long u = Unit(part);
            return y.Value.Ticks / u - x.Value.Ticks / u;
        });
        c.CreateFunction("convert", (string type, object v) => Values.Coerce(type, v));
        c.CreateFunction("convert", (string type, object v, object style) => Values.Coerce(type, v, style));
        // This gives the lowered name as text, matching the id column of the sysobjects view, not
        // an integer object id as SQL Server does. Only tables and views resolve; procedures and
        // functions give null here.
        c.CreateFunction("object_id", (string n) => n == null ? null : ObjectType(c, Names.Normalize(n)) == null ? null : Names.Normalize(n).ToLowerInvariant());
        // Only IsUserTable is answered, and any other property gives 0. SQL Server knows many more
        // properties and gives NULL for names it does not know.
        c.CreateFunction("objectproperty", (string id, string p) =>
            id == null ? (long?)null : ObjectType(c, id) == "table" && p.Equals("IsUserTable", StringComparison.OrdinalIgnoreCase) ? 1L : 0L);
        c.CreateFunction("len", (string s) => s == null ? (long?)null : s.TrimEnd(' ').Length);
        c.CreateCollation("GUIDCMP", (a, b) => Values.CompareGuids(a, b));
    }

    static string ObjectType(SqliteConnection c, string name)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT type FROM (SELECT name, type FROM main.sqlite_master UNION ALL SELECT name, type FROM temp.sqlite_master) WHERE lower(name) = lower($n) AND type IN ('table','view')";
        cmd.Parameters.AddWithValue("$n", name);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>A DATEADD/DATEDIFF datepart (the ones the project's statements use) in ticks.</summary>
    static long Unit(string p) => p.ToLowerInvariant() switch
    {
        "day" => TimeSpan.TicksPerDay, "hour" => TimeSpan.TicksPerHour, "minute" => TimeSpan.TicksPerMinute,
        "second" => TimeSpan.TicksPerSecond, "ms" => TimeSpan.TicksPerMillisecond,
        _ => throw new SqlError(155, $"'{p}' is not a recognized datepart option.", 15),
    };

    /// <summary>Runs a T-SQL file, batch by batch (split at GO lines); tables that already exist are kept.</summary>
    public static void LoadSchema(string path)
    {
        using var s = new Session(null) { Loading = true };
        var batch = new System.Text.StringBuilder();
        foreach (string line in File.ReadAllLines(path).Append("GO"))
        {
            if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
            {
                try { s.Execute(batch.ToString(), null); }
                catch (Exception e) { throw new Exception(path + ": " + SqlError.From(e).Message + "\n" + batch, e); }
                batch.Clear();
            }
            else batch.AppendLine(line);
        }
    }
}

/// <summary>Values between CLR (TDS), SQLite storage and T-SQL types. Dates are stored as 'yyyy-MM-dd HH:mm:ss.fff' text.</summary>
public static class Values
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string FormatDate(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);

    public static DateTime? ParseDate(object v)
    {
        if (v == null || v is DBNull) return null;
        if (v is DateTime d) return d;
        if (v is long || v is double) return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v, Inv));
        string s = Convert.ToString(v, Inv).Trim();
        if (DateTime.TryParse(s, Inv, DateTimeStyles.None, out var r)) return r;
        if (DateTime.TryParseExact(s, new[] { "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyyMMdd HH:mm:ss.fff" }, Inv, DateTimeStyles.None, out r)) return r;
        throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
    }

    /// <summary>A CLR value (from a parameter) as SQLite stores it.</summary>
    public static object ToDb(object v) => v switch
    {
        null or DBNull => null,
        string or byte[] or long or double => v,
        Guid g => g.ToString().ToUpperInvariant(),
        DateTime d => FormatDate(d),
        bool b => b ? 1L : 0L,
        decimal m => m != Math.Truncate(m) ? (double)m : Math.Abs(m) <= long.MaxValue ? (long)m : (object)Math.Truncate(m).ToString(Inv),
        float f => (double)f,
        TimeSpan t => t.ToString(),
        IConvertible x when x.GetTypeCode() is >= TypeCode.SByte and <= TypeCode.UInt64 => Convert.ToInt64(x, Inv),
        _ => Convert.ToString(v, Inv),
    };

    /// <summary>T-SQL type name → the wire type (and scale for decimals; -1 = from the values).</summary>
    public static SqlT? TypeOf(string t, out int scale)
    {
        scale = -1;
        if (string.IsNullOrEmpty(t)) return null;
        t = t.Trim().ToLowerInvariant();
        string args = "";
        int p = t.IndexOf('(');
        if (p >= 0) { args = t.Substring(p + 1).TrimEnd(')'); t = t.Substring(0, p).Trim(); }
        if (t.EndsWith(" text")) t = t.Substring(0, t.Length - 5);
        switch (t)
        {
            case "int": return SqlT.Int;
            case "bigint": return SqlT.BigInt;
            case "smallint": return SqlT.SmallInt;
            case "tinyint": return SqlT.TinyInt;
            case "bit": return SqlT.Bit;
            case "float": return SqlT.Float;
            case "money": scale = 4; return SqlT.Decimal;
            case "decimal": case "numeric":
                var a = args.Split(',');
                scale = a.Length > 1 && int.TryParse(a[1], out int s) ? s : args.Length > 0 ? 0 : -1;
                return SqlT.Decimal;
            case "datetime": case "datetime2": case "date": return SqlT.DateTime;
            case "uniqueidentifier": return SqlT.Guid;
            case "varbinary": case "image": return SqlT.Binary;
            case "integer": return null; // SQLite's own name (an IDENTITY column): typed from the values
            default: return SqlT.String;
        }
    }

    /// <summary>A SQLite value as the CLR value the wire type carries (null for NULL).</summary>
    public static object ToClr(Column c, object v)
    {
        if (v == null || v is DBNull) return null;
        try
        {
            switch (c.Type)
            {
                case SqlT.Int: case SqlT.BigInt: case SqlT.SmallInt: case SqlT.TinyInt:
                    return v is string s ? (long)decimal.Parse(s, NumberStyles.Float, Inv) : Convert.ToInt64(v is double d ? Math.Truncate(d) : v, Inv);
                case SqlT.Bit:
                    return v is string b ? (b.Equals("true", StringComparison.OrdinalIgnoreCase) || b == "1") : Convert.ToDouble(v, Inv) != 0;
                case SqlT.Float: return Convert.ToDouble(v, Inv);
                case SqlT.Decimal:
                    {
                        decimal m = v is string t ? decimal.Parse(t, NumberStyles.Float, Inv) : Convert.ToDecimal(v, Inv);
                        return new BigInteger(Math.Round(m * Pow10(c.Scale)));
                    }
                case SqlT.DateTime: return ParseDate(v).Value;
                case SqlT.Guid: return v is byte[] g && g.Length == 16 ? new Guid(g) : Guid.Parse(Convert.ToString(v, Inv));
                case SqlT.Binary: return v is byte[] x ? x : System.Text.Encoding.UTF8.GetBytes(Convert.ToString(v, Inv));
                default: return Text(v);
            }
        }
        catch (SqlError) { throw; }
        catch (Exception)
        {
            if (c.Type == SqlT.Decimal && v is string big && BigInteger.TryParse(big, NumberStyles.Integer, Inv, out var bi) && c.Scale == 0) return bi;
            throw new SqlError(245, $"Conversion failed when converting the value '{Text(v)}' to data type {c.Type.ToString().ToLowerInvariant()}.");
        }
    }

    static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }

    static string Text(object v) => v switch
    {
        double d => d.ToString("R", Inv),
        byte[] b => "0x" + Convert.ToHexString(b),
        _ => Convert.ToString(v, Inv),
    };

    /// <summary>CONVERT/CAST and variable assignment: a SQLite value as the given T-SQL type, in SQLite storage form.</summary>
    public static object Coerce(string type, object v, object style = null)
    {
        if (v == null || v is DBNull) return null;
        var t = TypeOf(type, out int scale) ?? SqlT.String;
        try
        {
            switch (t)
            {
                case SqlT.String:
                    // Only style 120 changes the output. Every other style gives the stored form
                    // with milliseconds, unlike SQL Server's many date styles.
                    if (v is string && style != null && ParseDateOrNull(v) is DateTime sd) return FormatStyle(sd, Convert.ToInt32(style, Inv));
                    return Text(v);
                case SqlT.Int: case SqlT.BigInt: case SqlT.SmallInt: case SqlT.TinyInt:
                    // A string such as '1.5' is truncated to 1 here. SQL Server fails when
                    // converting such text to an integer type.
                    return v is string s ? (long)decimal.Parse(s.Trim(), NumberStyles.Float, Inv) : v is double d ? (long)Math.Truncate(d) : Convert.ToInt64(v, Inv);
                // Any string other than true or 1, such as 'abc', gives 0 here. SQL Server fails
                // that conversion.
                case SqlT.Bit: return ToClr(new Column { Type = SqlT.Bit }, v) is true ? 1L : 0L;
                case SqlT.Float: return Convert.ToDouble(v, Inv);
                case SqlT.Decimal:
                    {
                        if (v is string s2 && BigInteger.TryParse(s2.Trim(), NumberStyles.Integer, Inv, out var bi))
                            return bi >= long.MinValue && bi <= long.MaxValue ? (long)bi : s2.Trim();
                        decimal m = v is string s3 ? decimal.Parse(s3, NumberStyles.Float, Inv) : Convert.ToDecimal(v, Inv);
                        if (scale >= 0) m = Math.Round(m, scale);
                        return m == Math.Truncate(m) ? (long)m : (double)m;
                    }
                case SqlT.DateTime: return FormatDate(ParseDate(v).Value);
                case SqlT.Guid: return (v is byte[] g ? new Guid(g) : Guid.Parse(Convert.ToString(v, Inv))).ToString().ToUpperInvariant();
                case SqlT.Binary: return v is byte[] ? v : v is string str ? System.Text.Encoding.Unicode.GetBytes(str) : BitConverter.GetBytes(Convert.ToInt64(v, Inv));
            }
        }
        catch (SqlError) { throw; }
        catch (Exception) { }
        throw new SqlError(245, $"Conversion failed when converting the value '{Text(v)}' to data type {type}.");
    }

    static DateTime? ParseDateOrNull(object v) { try { return v is string s && s.Length >= 8 && char.IsDigit(s[0]) && s.Contains('-') ? ParseDate(v) : null; } catch { return null; } }

    static string FormatStyle(DateTime d, int style) => style == 120 ? d.ToString("yyyy-MM-dd HH:mm:ss", Inv) : FormatDate(d);

    /// <summary>uniqueidentifier order as SQL Server sorts it (last group first), case-insensitive.</summary>
    public static int CompareGuids(string a, string b)
    {
        if (!Guid.TryParse(a, out var x) || !Guid.TryParse(b, out var y)) return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        byte[] p = x.ToByteArray(), q = y.ToByteArray();
        foreach (int i in new[] { 10, 11, 12, 13, 14, 15, 8, 9, 6, 7, 4, 5, 0, 1, 2, 3 })
            if (p[i] != q[i]) return p[i].CompareTo(q[i]);
        return 0;
    }
}
