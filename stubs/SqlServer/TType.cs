// Stand-in for SQL Server (not the real engine): SQL Server data types, how they are kept in
// SQLite, and how their values are converted.
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

sealed class TType
{
    public string N; public int L, P, S; public bool NotNull, Ident;
    public TType(string n, int l = 0, int p = 0, int s = 0) { N = n; L = l; P = p; S = s; }
    public static TType Int => new("int");
    public static TType BigInt => new("bigint");
    public static TType Bit => new("bit");
    public static TType DateTime => new("datetime");
    public static TType Float => new("float");
    public static TType Str(int l = 4000) => new("nvarchar", l);
    public static TType Bin(int l = -1) => new("varbinary", l);
    public static TType Dec(int p, int s) => new("decimal", 0, Math.Clamp(p, 1, 38), Math.Clamp(s, 0, 38));

    public bool IsStr => N is "nvarchar" or "varchar" or "nchar" or "char" or "text" or "ntext" or "xml" or "uniqueidentifier" or "sysname" or "sql_variant";
    public bool IsInt => N is "int" or "bigint" or "smallint" or "tinyint";
    public bool IsDec => N is "decimal" or "numeric" or "money" or "smallmoney";
    public bool IsFloat => N is "float" or "real";
    public bool IsDate => N is "datetime" or "date" or "datetime2" or "smalldatetime" or "datetimeoffset" or "time";
    public bool IsBin => N is "varbinary" or "binary" or "image" or "timestamp" or "rowversion";
    public bool IsNum => IsInt || IsDec || IsFloat || N == "bit";

    public static TType Parse(string name, IList<string> a)
    {
        string n = name.ToLowerInvariant();
        int A(int i, int def) => a.Count > i ? (a[i].Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(a[i])) : def;
        switch (n)
        {
            // In SQL Server, integer is only a synonym of int. This stub also marks it as an
            // identity column.
            case "integer": return new TType("int") { Ident = true };
            case "decimal": case "numeric": return Dec(A(0, 18), A(1, 0));
            case "money": return Dec(19, 4);
            case "smallmoney": return Dec(10, 4);
            // In SQL Server, real is a four-byte float(24). This stub turns it into the same
            // eight-byte type as float.
            case "real": case "float": return Float;
            case "sysname": return Str(128);
        }
        var t = new TType(n);
        // A string or binary type without a length gets 30 here. SQL Server uses 30 only in CAST
        // and CONVERT, and 1 in declarations. uniqueidentifier is kept as 36-character text, not
        // as SQL Server's 16-byte GUID.
        if (t.IsStr || t.IsBin) t.L = n is "text" or "ntext" or "image" or "xml" ? -1 : n == "uniqueidentifier" ? 36 : A(0, 30);
        return t;
    }

    public static TType FromRef(DataTypeReference r) => r switch
    {
        SqlDataTypeReference s => Parse(s.Name.BaseIdentifier.Value, s.Parameters.Select(p => p.Value).ToList()),
        XmlDataTypeReference => Str(-1),
        _ => Parse(((ParameterizedDataTypeReference)r).Name.BaseIdentifier.Value, new List<string>()),
    };

    // The declared type as SQLite keeps it: decimals get REAL affinity, (max) becomes (-1).
    public static TType FromDecl(string decl)
    {
        if (string.IsNullOrWhiteSpace(decl)) return null;
        int i = decl.IndexOf('(');
        string name = (i < 0 ? decl : decl[..i]).Trim().Replace("_REAL", "");
        var args = i < 0 ? new List<string>() : decl[(i + 1)..decl.IndexOf(')')].Split(',').Select(x => x.Trim()).ToList();
        return Parse(name, args);
    }

    public string Decl() => N switch
    {
        _ when IsDec => $"DECIMAL_REAL({P},{S})",
        "float" or "real" => "FLOAT",
        _ when IsStr => $"{N.ToUpperInvariant()}({L}) COLLATE CI",
        _ when IsBin => $"{N.ToUpperInvariant()}({L})",
        _ => N.ToUpperInvariant(),
    };

    public int CharLen => IsStr || IsBin ? L : 0;

    // precedence for CASE/COALESCE/arithmetic results
    static readonly string[] Order = { "datetime", "date", "float", "decimal", "bigint", "int", "smallint", "tinyint", "bit", "nvarchar", "varbinary" };
    static int Rank(TType t) { int i = Array.IndexOf(Order, t.IsDec ? "decimal" : t.IsFloat ? "float" : t.IsStr ? "nvarchar" : t.IsBin ? "varbinary" : t.IsDate ? "datetime" : t.N); return i < 0 ? 99 : i; }
    public static TType Merge(IEnumerable<TType> ts)
    {
        TType best = null;
        foreach (var t in ts)
        {
            if (t == null) continue;
            if (best == null || Rank(t) < Rank(best)) best = t;
            else if (best.IsDec && t.IsDec) best = Dec(Math.Max(best.P, t.P), Math.Max(best.S, t.S));
            else if (best.IsStr && t.IsStr && (t.L == -1 || (best.L != -1 && t.L > best.L))) best = t;
        }
        return best;
    }

    // ---- values: SQLite storage <-> .NET ----
    public const string DtFmt = "yyyy-MM-dd HH:mm:ss.fff";
    static readonly string[] DtIn = { DtFmt, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyyMMdd", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyyMMdd HH:mm:ss" };
    public static DateTime ParseDate(string s)
    {
        s = s.Trim();
        if (System.DateTime.TryParseExact(s, DtIn, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        return System.DateTime.Parse(s, CultureInfo.InvariantCulture);
    }
    public static decimal ToDec(object v) => v switch
    {
        long l => l,
        double d => (decimal)d,
        string s => decimal.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture),
        bool b => b ? 1 : 0,
        decimal m => m,
        _ => Convert.ToDecimal(v, CultureInfo.InvariantCulture),
    };

    // A SQLite value converted to the .NET value of this type (null for NULL).
    public object Clr(object v)
    {
        if (v == null || v is DBNull) return null;
        if (IsInt)
        {
            long x = v switch { long l => l, double d => (long)Math.Truncate(d), string s => (long)decimal.Truncate(ToDec(s)), _ => Convert.ToInt64(v) };
            return N switch { "int" => (object)checked((int)x), "smallint" => checked((short)x), "tinyint" => checked((byte)x), _ => x };
        }
        if (N == "bit") return v switch { string s => s.Trim() is "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase), byte[] => true, _ => ToDec(v) != 0 };
        if (IsDec) return Math.Round(ToDec(v), S, MidpointRounding.AwayFromZero);
        if (IsFloat) return v is string fs ? double.Parse(fs, CultureInfo.InvariantCulture) : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        if (IsDate) return v is string ds ? ParseDate(ds) : v is double jd ? new DateTime(1900, 1, 1).AddDays(jd) : new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v));
        if (IsBin) return v is string bs ? Encoding.Unicode.GetBytes(bs) : v is byte[] ? v : BitConverter.GetBytes(Convert.ToInt64(v)).Reverse().ToArray();
        return v switch
        {
            string s => s,
            byte[] b => Encoding.Unicode.GetString(b),
            double d => ((decimal)d).ToString(CultureInfo.InvariantCulture),
            _ => Convert.ToString(v, CultureInfo.InvariantCulture),
        };
    }

    // A .NET value as SQLite keeps it.
    public static object Store(object v) => v switch
    {
        null or DBNull => null,
        bool b => b ? 1L : 0L,
        byte or short or int or long or sbyte or ushort or uint => Convert.ToInt64(v),
        decimal m => (double)m,
        float f => (double)f,
        DateTime d => d.ToString(DtFmt, CultureInfo.InvariantCulture),
        DateTimeOffset o => o.DateTime.ToString(DtFmt, CultureInfo.InvariantCulture),
        TimeSpan t => t.ToString(),
        Guid g => g.ToString().ToUpperInvariant(),
        _ => v,
    };

    // CAST / CONVERT / TRY_CONVERT on a SQLite value; src describes the source type ("decimal:2", "datetime", "").
    public object Convert2(object v, string src, int style, bool tryIt)
    {
        if (v == null) return null;
        try
        {
            if (IsStr)
            {
                string s;
                if (src.StartsWith("date") && v is string dv)
                {
                    var d = ParseDate(dv);
                    // Styles not listed here, such as 101, give the default text, which zero-pads
                    // day and hour. SQL Server gives each style its own layout and pads the
                    // default with spaces.
                    s = style switch
                    {
                        120 or 20 => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        23 => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        112 => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                        108 or 8 => d.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                        103 => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                        121 or 21 or 126 => d.ToString(style == 126 ? "yyyy-MM-ddTHH:mm:ss.fff" : DtFmt, CultureInfo.InvariantCulture),
                        _ => src == "date" ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : d.ToString("MMM dd yyyy h:mmtt", CultureInfo.InvariantCulture),
                    };
                }
                else if (v is double dd && src.StartsWith("decimal:")) s = ((decimal)dd).ToString("F" + src[8..], CultureInfo.InvariantCulture);
                else if (v is byte[] b) s = N is "varchar" or "char" ? Encoding.Latin1.GetString(b) : Encoding.Unicode.GetString(b);
                else s = (string)new TType("nvarchar").Clr(v);
                return L > 0 && s.Length > L ? s[..L] : s;
            }
            if (IsBin && v is string bs) return N is "varbinary" or "binary" && src.StartsWith("varchar") ? Encoding.Latin1.GetBytes(bs) : Encoding.Unicode.GetBytes(bs);
            if (IsDate && v is string ds)
            {
                var d = ParseDate(ds);
                // Milliseconds are kept exactly. SQL Server's datetime rounds them to steps of
                // .000, .003 or .007 seconds.
                return N == "date" ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : d.ToString(DtFmt, CultureInfo.InvariantCulture);
            }
            if ((IsInt || IsDec) && v is string ns && tryIt && !decimal.TryParse(ns.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return null;
            if (IsInt && v is string ins && ins.Trim().Contains('.')) { if (tryIt) return null; throw new FormatException(); }
            return Store(Clr(v));
        }
        catch (Exception) when (tryIt) { return null; }
        catch (Exception)
        {
            // Every failed conversion gets number 245 here. SQL Server uses other numbers for some
            // targets, such as 241 for dates from text.
            throw new SqlError(245, $"Conversion failed when converting the value '{v}' to data type {N}.");
        }
    }
}

sealed class SqlError : Exception
{
    public int Number, Class;
    public SqlError(int number, string msg, int cls = 16) : base(msg) { Number = number; Class = cls; }
}
