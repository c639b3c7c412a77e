// Stand-in for SQL Server (not the real engine): database files (one SQLite file per database),
// and the T-SQL functions, collation and catalog views that each SQLite connection gets.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

static class Dbs
{
    public static string Dir, User, Password, SchemaFile;
    static readonly object Gate = new();
    public const string Version = "Microsoft SQL Server 2022 (stand-in on SQLite) - 16.0.2000.0";

    public static string PathOf(string db) => Path.Combine(Dir, db.ToLowerInvariant() + ".db");
    public static bool Exists(string db) => File.Exists(PathOf(db));
    public static IEnumerable<string> Names() => new[] { "master", "tempdb" }.Concat(Directory.GetFiles(Dir, "*.db")
        .Select(f => Path.GetFileNameWithoutExtension(f)).Where(n => n is not ("master" or "tempdb"))).Distinct();

    // Opens a database; one that does not exist yet is created (with the schema script unless asked empty).
    public static SqliteConnection Open(string db, bool create = true, bool withSchema = true)
    {
        // Database names are limited to letters, digits, underscores, hyphens and spaces. SQL
        // Server accepts any delimited identifier as a database name, but here any other name
        // fails with 911 as if the database did not exist.
        if (!Regex.IsMatch(db, @"^[\w\- ]+$")) throw new SqlError(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
        lock (Gate)
        {
            bool isNew = !Exists(db);
            if (isNew && !create) throw new SqlError(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
            var c = Connect(PathOf(db), db);
            if (isNew && withSchema && SchemaFile != null && db is not ("master" or "tempdb"))
            {
                var s = new Session(Stream.Null);
                s.Attach(c, db);
                s.RunScript(File.ReadAllText(SchemaFile));
                if (s.LastError != null) Console.Error.WriteLine($"schema on {db}: {s.LastError}");
            }
            return c;
        }
    }

    public static SqliteConnection Connect(string file, string db)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false, DefaultTimeout = 60 }.ToString());
        c.Open();
        Setup(c, db);
        using (var cmd = c.CreateCommand()) { cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=60000; PRAGMA foreign_keys=ON;"; cmd.ExecuteNonQuery(); }
        return c;
    }

    static string Fmt(object v) => v is double d ? ((decimal)d).ToString(CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
    static bool IsNum(object v) => v is long or double;

    static void Setup(SqliteConnection c, string db)
    {
        var ci = CultureInfo.InvariantCulture.CompareInfo;
        c.CreateCollation("CI", (a, b) => ci.Compare(a.TrimEnd(' '), b.TrimEnd(' '), CompareOptions.IgnoreCase));
        // GETDATE and GETUTCDATE return text in the DtFmt layout, and NEWID returns an upper-case
        // string. SQL Server returns datetime and uniqueidentifier values.
        c.CreateFunction("getdate", () => DateTime.Now.ToString(TType.DtFmt, CultureInfo.InvariantCulture), false);
        c.CreateFunction("getutcdate", () => DateTime.UtcNow.ToString(TType.DtFmt, CultureInfo.InvariantCulture), false);
        c.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
        c.CreateFunction("dbname", () => db);
        c.CreateFunction("tadd", (object a, object b) =>
        {
            if (a == null || b == null) return null;
            if (a is string sa && b is string sb) return sa + sb;
            if (a is byte[] ba && b is byte[] bb) return ba.Concat(bb).ToArray();
            if (a is string || b is string)
            {
                var n = IsNum(a) ? a : b; var s = (string)(a is string ? a : b);
                if (!decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var sv))
                    throw new SqlError(245, $"Conversion failed when converting the varchar value '{s}' to data type {(n is long ? "int" : "decimal")}.");
                // SQL Server converts the string to int, so '1.5' + 1 fails there. Here a string
                // holding a point, added to an integer, gives the decimal sum 2.5.
                if (n is long nl && !s.Contains('.')) return nl + (long)sv;
                return (double)(TType.ToDec(n) + sv);
            }
            if (a is long la && b is long lb) return la + lb;
            return (object)(Convert.ToDouble(a, CultureInfo.InvariantCulture) + Convert.ToDouble(b, CultureInfo.InvariantCulture));
        });
        // decimals are kept as SQLite REAL; each stored value and each result of decimal arithmetic
        // or SUM is worked out in System.Decimal and is exact to 15 significant digits
        c.CreateFunction("tdec", (object v, long s) => v == null ? null : (object)(double)Math.Round(TType.ToDec(v), (int)s, MidpointRounding.AwayFromZero));
        c.CreateFunction("tdop", (string op, object a, object b) =>
        {
            if (a == null || b == null) return null;
            decimal x = TType.ToDec(a), y = TType.ToDec(b);
            return (object)(double)(op == "+" ? x + y : op == "-" ? x - y : x * y);
        });
        c.CreateAggregate("tsum", (decimal?)null, (decimal? acc, object v) => v == null ? acc : (acc ?? 0) + TType.ToDec(v), acc => acc == null ? null : (object)(double)acc.Value);
        c.CreateFunction("tident", (string type, string sql) => type == "INTEGER" && sql.Contains("AUTOINCREMENT /*bigint*/") ? "BIGINT" : type);
        c.CreateFunction("like", (object p, object v) => Like(p as string ?? Fmt(p), v, null));
        c.CreateFunction("like", (object p, object v, object e) => Like(p as string ?? Fmt(p), v, e as string));
        c.CreateFunction("tconv", (object v, string n, long l, long s, long style, string src, long tryIt) =>
            new TType(n, (int)l, 38, (int)s).Convert2(v, src ?? "", (int)style, tryIt != 0));
        c.CreateFunction("tlen", (object v) => v == null ? null : (object)(long)(v is string s ? s.TrimEnd(' ') : Fmt(v)).Length);
        // Every string counts two bytes per character, even varchar, and every integer counts four
        // bytes, even bigint. SQL Server gives one byte per varchar character and eight bytes for
        // a bigint.
        c.CreateFunction("tdatalength", (object v) => v switch { null => null, string s => (object)(long)(s.Length * 2), byte[] b => (long)b.Length, long => 4L, _ => 8L });
        c.CreateFunction("tright", (object v, long n) => v == null ? null : (v is string s ? s : Fmt(v)) is var t && t.Length > n ? t[^(int)n..] : (v is string s2 ? s2 : Fmt(v)));
        c.CreateFunction("tcharindex", (object a0, object b0) => a0 is not string a || b0 is not string b || b == null ? null : (object)(long)(b.IndexOf(a, StringComparison.OrdinalIgnoreCase) + 1));
        c.CreateFunction("tcharindex", (object a0, object b0, long st) => a0 is not string a || b0 is not string b || b == null ? null : (object)(long)(b.IndexOf(a, (int)Math.Clamp(st - 1, 0, b.Length), StringComparison.OrdinalIgnoreCase) + 1));
        c.CreateFunction("tupper", (object s) => s is string t ? t.ToUpperInvariant() : s);
        c.CreateFunction("tlower", (object s) => s is string t ? t.ToLowerInvariant() : s);
        c.CreateFunction("tround", (object v, long n) => Round(v, n, false));
        c.CreateFunction("tround", (object v, long n, long f) => Round(v, n, f != 0));
        c.CreateFunction("tfloor", (object v) => v is long ? v : v == null ? null : (object)Math.Floor(Convert.ToDouble(v, CultureInfo.InvariantCulture)));
        c.CreateFunction("tceiling", (object v) => v is long ? v : v == null ? null : (object)Math.Ceiling(Convert.ToDouble(v, CultureInfo.InvariantCulture)));
        // Only text that System.Decimal parses counts as numeric, so '$' gives 0 here, while SQL
        // Server's ISNUMERIC gives 1.
        c.CreateFunction("tisnumeric", (object v) => v is long or double ? 1L : v is string s && decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? 1L : 0L);
        c.CreateFunction("tdateadd", (string part, long n, object d0) => d0 is not string d ? null : DateAdd(part, n, TType.ParseDate(d)).ToString(TType.DtFmt, CultureInfo.InvariantCulture));
        c.CreateFunction("tdatediff", (string part, object a0, object b0) => a0 is not string a || b0 is not string b ? null : (object)DateDiff(part, TType.ParseDate(a), TType.ParseDate(b)));
        c.CreateFunction("tdatepart", (string part, object d0) => d0 is not string d ? null : (object)DatePart(part, TType.ParseDate(d)));
        c.CreateFunction("objid", (string n) => (long)ObjId(n));
        c.CreateFunction("tsqltype", (string d) => TType.FromDecl(d)?.N ?? "sql_variant");
        c.CreateFunction("tsqllen", (string d) => TType.FromDecl(d) is { } t && t.CharLen != 0 ? (object)(long)t.CharLen : null);
        c.CreateFunction("tsqlprec", (string d) => TType.FromDecl(d) is { } t && t.IsNum ? (object)(long)(t.IsDec ? t.P : t.N switch { "bigint" => 19, "int" => 10, "smallint" => 5, "tinyint" => 3, "float" => 53, _ => 1 }) : null);
        c.CreateFunction("tsqlscale", (string d) => TType.FromDecl(d) is { } t && (t.IsInt || t.IsDec) ? (object)(long)t.S : null);
        c.CreateFunction("tsqlmax", (string d) => TType.FromDecl(d) is { } t ? (long)(t.CharLen == -1 ? -1 : t.IsStr && t.N.StartsWith('n') ? t.L * 2 : t.CharLen != 0 ? t.L : t.IsDec ? 9 : t.IsDate ? 8 : t.N == "bigint" ? 8 : t.N == "bit" ? 1 : 4) : 0L);
        const string Tables = "FROM main.sqlite_master m WHERE m.type IN ('table','view') AND m.name NOT LIKE 'sqlite%'";
        const string Cols = "FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table','view') AND m.name NOT LIKE 'sqlite%'";
        using var cmd = c.CreateCommand();
        cmd.CommandText = ($@"
CREATE TEMP VIEW ""sys.objects"" AS SELECT objid(m.name) AS object_id, m.name COLLATE CI AS name, 1 AS schema_id, CASE m.type WHEN 'table' THEN 'U' ELSE 'V' END AS type, CASE m.type WHEN 'table' THEN 'USER_TABLE' ELSE 'VIEW' END AS type_desc {Tables};
CREATE TEMP VIEW ""sys.tables"" AS SELECT * FROM ""sys.objects"" WHERE type = 'U';
CREATE TEMP VIEW ""sys.columns"" AS SELECT objid(m.name) AS object_id, p.name COLLATE CI AS name, p.cid + 1 AS column_id, tsqlmax(p.type) AS max_length, tsqlprec(p.type) AS precision, tsqlscale(p.type) AS scale, CASE WHEN p.""notnull"" THEN 0 ELSE 1 END AS is_nullable, CASE WHEN p.pk = 1 AND p.type = 'INTEGER' THEN 1 ELSE 0 END AS is_identity, tsqltype(p.type) AS type_name {Cols};
CREATE TEMP VIEW ""INFORMATION_SCHEMA.TABLES"" AS SELECT dbname() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name COLLATE CI AS TABLE_NAME, CASE m.type WHEN 'table' THEN 'BASE TABLE' ELSE 'VIEW' END COLLATE CI AS TABLE_TYPE {Tables};
CREATE TEMP VIEW ""INFORMATION_SCHEMA.COLUMNS"" AS SELECT dbname() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name COLLATE CI AS TABLE_NAME, p.name COLLATE CI AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, p.dflt_value AS COLUMN_DEFAULT, CASE WHEN p.""notnull"" THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, tsqltype(p.type) COLLATE CI AS DATA_TYPE, tsqllen(p.type) AS CHARACTER_MAXIMUM_LENGTH, tsqlprec(p.type) AS NUMERIC_PRECISION, tsqlscale(p.type) AS NUMERIC_SCALE {Cols};").Replace("(p.type)", "(tident(p.type, m.sql))");
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The id is a hash of the lower-cased name. A table that is dropped and created again, or one
    /// with the same name in another database, gets the same object_id, where SQL Server assigns a
    /// new id.
    /// </summary>
    public static int ObjId(string name)
    {
        uint h = 2166136261;
        foreach (char ch in name.ToLowerInvariant()) h = (h ^ ch) * 16777619;
        return (int)(h & 0x3FFFFFFF) + 1000;
    }

    static readonly Dictionary<string, Regex> likeCache = new();
    static object Like(string p, object v, string esc)
    {
        if (p == null || v == null) return null;
        string s = v is string sv ? sv : Fmt(v);
        Regex re;
        lock (likeCache)
        {
            if (!likeCache.TryGetValue(p + "\0" + esc, out re))
            {
                var sb = new StringBuilder("^");
                for (int i = 0; i < p.Length; i++)
                {
                    char ch = p[i];
                    if (esc != null && esc.Length > 0 && ch == esc[0] && i + 1 < p.Length) { sb.Append(Regex.Escape(p[++i].ToString())); continue; }
                    if (ch == '%') sb.Append(".*");
                    else if (ch == '_') sb.Append('.');
                    else if (ch == '[')
                    {
                        int j = p.IndexOf(']', i + 1);
                        if (j < 0) { sb.Append(@"\["); continue; }
                        string cls = p.Substring(i + 1, j - i - 1); i = j;
                        bool neg = cls.StartsWith('^'); if (neg) cls = cls[1..];
                        sb.Append('[').Append(neg ? "^" : "").Append(cls.Replace(@"\", @"\\").Replace("[", @"\[")).Append(']');
                    }
                    else sb.Append(Regex.Escape(ch.ToString()));
                }
                re = new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
                likeCache[p + "\0" + esc] = re;
            }
        }
        return re.IsMatch(s.TrimEnd(' ')) || re.IsMatch(s) ? 1L : 0L;
    }

    static object Round(object v, long n, bool trunc)
    {
        if (v == null) return null;
        var d = TType.ToDec(v); var f = (decimal)Math.Pow(10, Math.Abs(n));
        decimal r = n >= 0 ? (trunc ? Math.Truncate(d * f) / f : Math.Round(d, (int)Math.Min(n, 28), MidpointRounding.AwayFromZero))
            : (trunc ? Math.Truncate(d / f) : Math.Round(d / f, MidpointRounding.AwayFromZero)) * f;
        return v is long ? (object)(long)r : (double)r;
    }

    /// <summary>
    /// Quarter and any unknown datepart fall through to milliseconds. SQL Server supports quarter
    /// and rejects unknown dateparts.
    /// </summary>
    static DateTime DateAdd(string part, long n, DateTime d) => part.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => d.AddYears((int)n),
        "month" or "mm" or "m" => d.AddMonths((int)n),
        "day" or "dd" or "d" or "dayofyear" or "dy" or "weekday" or "dw" => d.AddDays(n),
        "week" or "wk" or "ww" => d.AddDays(7 * n),
        "hour" or "hh" => d.AddHours(n),
        "minute" or "mi" or "n" => d.AddMinutes(n),
        "second" or "ss" or "s" => d.AddSeconds(n),
        _ => d.AddMilliseconds(n),
    };
    /// <summary>
    /// Hours, minutes and seconds count elapsed time, truncated, rather than boundaries crossed as
    /// SQL Server counts them. From 10:59 to 11:01 gives 0 hours here and 1 in SQL Server, and
    /// weeks are whole days divided by seven rather than Sundays crossed.
    /// </summary>
    static long DateDiff(string part, DateTime a, DateTime b) => part.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => b.Year - a.Year,
        "month" or "mm" or "m" => (b.Year - a.Year) * 12 + b.Month - a.Month,
        "day" or "dd" or "d" => (long)(b.Date - a.Date).TotalDays,
        "week" or "wk" or "ww" => (long)(b.Date - a.Date).TotalDays / 7,
        "hour" or "hh" => (long)(b - a).TotalHours,
        "minute" or "mi" or "n" => (long)(b - a).TotalMinutes,
        "second" or "ss" or "s" => (long)(b - a).TotalSeconds,
        _ => (long)(b - a).TotalMilliseconds,
    };
    static long DatePart(string part, DateTime d) => part.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => d.Year,
        "month" or "mm" or "m" => d.Month,
        "day" or "dd" or "d" => d.Day,
        "hour" or "hh" => d.Hour,
        "minute" or "mi" or "n" => d.Minute,
        "second" or "ss" or "s" => d.Second,
        "weekday" or "dw" => (int)d.DayOfWeek + 1,
        "dayofyear" or "dy" => d.DayOfYear,
        _ => d.Millisecond,
    };
}
