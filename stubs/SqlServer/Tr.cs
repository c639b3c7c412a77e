// Stand-in for SQL Server (not the real engine): translates T-SQL, as parsed by ScriptDom, into
// SQLite SQL, and works out the SQL Server type of each result column.
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

sealed class NT { public string Name; public TType T; public NT(string n, TType t) { Name = n; T = t; } }
sealed class Src { public string Alias, Table; public List<NT> Cols = new(); public QuerySpecification Apply; public Scope Outer; public bool Busy, Nullable; }
sealed class Scope { public Scope Up; public List<Src> L = new(); }

sealed class Tr
{
    readonly Session S;
    public readonly Dictionary<string, List<NT>> Ctes = new(StringComparer.OrdinalIgnoreCase);
    public string OutputAlias; // "deleted" in DELETE ... OUTPUT
    public Tr(Session s) { S = s; }

    public static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";
    public static string Lit(string s) => "'" + s.Replace("'", "''") + "'";
    public static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    public static SqlError Unsupported(TSqlFragment f) => new(40000, $"The SQL Server stand-in does not carry '{f.GetType().Name}' yet.", 16);

    public static string TableName(SchemaObjectName n)
    {
        string b = n.BaseIdentifier.Value, sch = n.SchemaIdentifier?.Value;
        // Only the sys and INFORMATION_SCHEMA schemas are kept in the name. Any other schema is
        // dropped, so dbo.T and any other schema's T name the same table, where SQL Server keeps
        // them apart.
        return sch != null && (Eq(sch, "sys") || Eq(sch, "INFORMATION_SCHEMA")) ? sch + "." + b : b;
    }

    public string With(WithCtesAndXmlNamespaces w)
    {
        if (w == null) return "";
        var parts = new List<string>();
        foreach (var c in w.CommonTableExpressions)
        {
            var cols = new List<NT>();
            var sql = Query(c.QueryExpression, null, cols);
            for (int i = 0; i < cols.Count && i < c.Columns.Count; i++) cols[i].Name = c.Columns[i].Value;
            Ctes[c.ExpressionName.Value] = cols;
            parts.Add(Q(c.ExpressionName.Value) + (c.Columns.Count > 0 ? "(" + string.Join(", ", c.Columns.Select(x => Q(x.Value))) + ")" : "") + " AS (" + sql + ")");
        }
        return "WITH " + string.Join(", ", parts) + " ";
    }

    public string Query(QueryExpression q, Scope up, List<NT> cols)
    {
        switch (q)
        {
            case QuerySpecification s: return Spec(s, up, cols);
            case QueryParenthesisExpression p: return "SELECT * FROM (" + Query(p.QueryExpression, up, cols) + ")" + Tail(q, new Scope { Up = up }, null);
            case BinaryQueryExpression b:
                var op = b.BinaryQueryExpressionType switch { BinaryQueryExpressionType.Union => b.All ? "UNION ALL" : "UNION", BinaryQueryExpressionType.Except => "EXCEPT", _ => "INTERSECT" };
                var sql = Member(b.FirstQueryExpression, up, cols) + " " + op + " " + Member(b.SecondQueryExpression, up, null) + Tail(q, new Scope { Up = up }, null);
                cols?.ForEach(c => c.T = OrNull(c.T));
                return sql;
        }
        throw Unsupported(q);
    }

    string Member(QueryExpression q, Scope up, List<NT> cols)
    {
        var s = Query(q, up, cols);
        return q is QuerySpecification qs && qs.TopRowFilter == null && qs.OrderByClause == null && qs.OffsetClause == null ? s : "SELECT * FROM (" + s + ")";
    }

    string Tail(QueryExpression q, Scope sc, ScalarExpression top)
    {
        var s = "";
        if (q.OrderByClause != null) s += " ORDER BY " + string.Join(", ", q.OrderByClause.OrderByElements.Select(o => OrderItem(o, sc)));
        if (q.OffsetClause != null) s += " LIMIT " + (q.OffsetClause.FetchExpression != null ? Expr(q.OffsetClause.FetchExpression, sc) : "-1") + " OFFSET " + Expr(q.OffsetClause.OffsetExpression, sc);
        else if (top != null) s += " LIMIT " + Expr(top, sc);
        return s;
    }

    public string OrderItem(ExpressionWithSortOrder o, Scope sc) => (o.Expression is IntegerLiteral ? Expr(o.Expression, sc) : Ci(o.Expression, sc)) + (o.SortOrder == SortOrder.Descending ? " DESC" : "");

    // text compares case-insensitively (the database's CI collation); numbers are left alone
    string Ci(ScalarExpression e, Scope sc) => Expr(e, sc) + (TypeOf(e, sc)?.IsNum ?? false ? "" : " COLLATE CI");

    public static string ElemName(SelectScalarExpression se) =>
        se.ColumnName?.Value ?? (se.Expression is ColumnReferenceExpression c && c.MultiPartIdentifier != null ? c.MultiPartIdentifier.Identifiers[^1].Value : "");

    public string Spec(QuerySpecification q, Scope up, List<NT> cols, int only = -1, string extra = null, bool limit1 = false)
    {
        var sc = new Scope { Up = up };
        string from = "";
        if (q.FromClause != null)
        {
            var parts = q.FromClause.TableReferences.Select(t => TableRef(t, sc)).ToList();
            from = " FROM " + string.Join(", ", parts);
        }
        var sels = new List<string>();
        for (int i = 0; i < q.SelectElements.Count; i++)
        {
            if (only >= 0 && i != only) continue;
            switch (q.SelectElements[i])
            {
                case SelectScalarExpression se:
                    var name = ElemName(se); var sql = Expr(se.Expression, sc);
                    sels.Add(se.ColumnName != null || se.Expression is not ColumnReferenceExpression ? sql + " AS " + Q(name == "" ? "_c" + i : name) : sql);
                    cols?.Add(new NT(name, se.Expression is ColumnReferenceExpression ? TypeOf(se.Expression, sc) : OrNull(TypeOf(se.Expression, sc))));
                    break;
                case SelectStarExpression st:
                    var qual = st.Qualifier?.Identifiers[^1].Value;
                    sels.Add(qual == null ? "*" : Q(qual) + ".*");
                    if (cols != null)
                        foreach (var s in sc.L)
                            if (s.Apply == null && (qual == null || Eq(s.Alias, qual))) cols.AddRange(s.Cols.Select(c => new NT(c.Name, s.Nullable ? OrNull(c.T) : c.T)));
                    break;
                default: throw Unsupported(q.SelectElements[i]);
            }
        }
        if (extra != null) sels.Add(extra);
        var where = q.WhereClause?.SearchCondition != null ? " WHERE " + Bool(q.WhereClause.SearchCondition, sc) : "";
        // Only plain expressions can be grouped here; ROLLUP, CUBE and GROUPING SETS throw,
        // although SQL Server takes them.
        var group = q.GroupByClause != null ? " GROUP BY " + string.Join(", ", q.GroupByClause.GroupingSpecifications.Select(g =>
            g is ExpressionGroupingSpecification eg ? Ci(eg.Expression, sc) : throw Unsupported(g))) : "";
        var having = q.HavingClause != null ? " HAVING " + Bool(q.HavingClause.SearchCondition, sc) : "";
        var tail = Tail(q, sc, q.TopRowFilter?.Expression);
        if (limit1 && q.TopRowFilter == null && q.OffsetClause == null) tail += " LIMIT 1";
        return "SELECT " + (q.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "") + string.Join(", ", sels) + from + where + group + having + tail;
    }

    public string TableRef(TableReference t, Scope sc)
    {
        switch (t)
        {
            case NamedTableReference n:
                {
                    string b = n.SchemaObject.BaseIdentifier.Value, alias = n.Alias?.Value ?? b;
                    if (n.SchemaObject.SchemaIdentifier == null && Ctes.TryGetValue(b, out var cc))
                    {
                        sc.L.Add(new Src { Alias = alias, Cols = cc });
                        return Q(b) + " AS " + Q(alias);
                    }
                    var name = TableName(n.SchemaObject);
                    if (Eq(name, "sys.databases"))
                    {
                        sc.L.Add(new Src { Alias = alias, Cols = new() { new("name", TType.Str(128)), new("database_id", TType.Int), new("state_desc", TType.Str(60)) } });
                        return "(" + S.DatabasesSql() + ") AS " + Q(alias);
                    }
                    sc.L.Add(new Src { Alias = alias, Table = name, Cols = S.TableCols(name) });
                    return Q(name) + " AS " + Q(alias);
                }
            case QueryDerivedTable d:
                {
                    var cols = new List<NT>(); var sql = Query(d.QueryExpression, sc.Up, cols);
                    for (int i = 0; i < cols.Count && i < d.Columns.Count; i++) cols[i].Name = d.Columns[i].Value;
                    sc.L.Add(new Src { Alias = d.Alias.Value, Cols = cols });
                    return "(" + sql + ") AS " + Q(d.Alias.Value);
                }
            case QualifiedJoin j:
                {
                    int k0 = sc.L.Count; var l = TableRef(j.FirstTableReference, sc); int k1 = sc.L.Count; var r = TableRef(j.SecondTableReference, sc);
                    var kind = j.QualifiedJoinType switch { QualifiedJoinType.Inner => "JOIN", QualifiedJoinType.LeftOuter => "LEFT JOIN", QualifiedJoinType.RightOuter => "RIGHT JOIN", _ => "FULL JOIN" };
                    // the sources on an outer join's optional side give nullable columns
                    for (int k = kind == "LEFT JOIN" ? k1 : k0; k < (kind == "RIGHT JOIN" ? k1 : kind == "JOIN" ? k0 : sc.L.Count); k++) sc.L[k].Nullable = true;
                    return l + " " + kind + " " + r + " ON " + Bool(j.SearchCondition, sc);
                }
            case UnqualifiedJoin u:
                {
                    var l = TableRef(u.FirstTableReference, sc);
                    if (u.UnqualifiedJoinType is UnqualifiedJoinType.CrossApply or UnqualifiedJoinType.OuterApply
                        && u.SecondTableReference is QueryDerivedTable { QueryExpression: QuerySpecification qs } d)
                    {
                        sc.L.Add(new Src { Alias = d.Alias.Value, Apply = qs, Outer = sc });
                        return u.UnqualifiedJoinType == UnqualifiedJoinType.OuterApply ? l : l + " JOIN (SELECT 1) ON " + ApplyExists(sc.L[^1]);
                    }
                    return l + " CROSS JOIN " + TableRef(u.SecondTableReference, sc);
                }
            case JoinParenthesisTableReference p: return "(" + TableRef(p.Join, sc) + ")";
        }
        throw Unsupported(t);
    }

    // CROSS APPLY keeps only the rows for which its query gives a row
    public string ApplyExists(Src src)
    {
        src.Busy = true;
        try { return "EXISTS (" + Spec(src.Apply, src.Outer, null) + ")"; }
        finally { src.Busy = false; }
    }

    static TType OrNull(TType t) => t is { NotNull: true } ? new TType(t.N, t.L, t.P, t.S) { Ident = t.Ident } : t;

    // ---- columns ----
    static int ApplyIndex(Src s, string col) => s.Apply.SelectElements.ToList().FindIndex(e => e is SelectScalarExpression se && Eq(ElemName(se), col));

    public static Src Find(Scope sc, string qual, string col)
    {
        for (var s = sc; s != null; s = s.Up)
            foreach (var src in s.L)
            {
                if (src.Busy) continue;
                if (qual != null ? Eq(src.Alias, qual) || (src.Table != null && Eq(src.Table, qual))
                    : src.Apply != null ? ApplyIndex(src, col) >= 0 : src.Cols.Any(c => Eq(c.Name, col))) return src;
            }
        return null;
    }

    string ColSql(ColumnReferenceExpression c, Scope sc)
    {
        if (c.ColumnType == ColumnType.Wildcard) return "*";
        if (c.MultiPartIdentifier == null) throw Unsupported(c);
        var ids = c.MultiPartIdentifier.Identifiers; string col = ids[^1].Value, qual = ids.Count > 1 ? ids[^2].Value : null;
        if (qual != null && OutputAlias != null && Eq(qual, OutputAlias)) return Q(col);
        var src = Find(sc, qual, col);
        if (src?.Apply != null)
        {
            src.Busy = true;
            // An APPLY column is read by a subquery cut to its first row. An applied query that
            // gives several rows therefore yields one joined row here, where SQL Server gives one
            // row for each applied row.
            try { return "(" + Spec(src.Apply, src.Outer, null, ApplyIndex(src, col), limit1: true) + ")"; }
            finally { src.Busy = false; }
        }
        return qual != null ? Q(qual) + "." + Q(col) : Q(col);
    }

    TType ColType(ColumnReferenceExpression c, Scope sc)
    {
        if (c.MultiPartIdentifier == null) return null;
        var ids = c.MultiPartIdentifier.Identifiers; string col = ids[^1].Value, qual = ids.Count > 1 ? ids[^2].Value : null;
        if (qual != null && OutputAlias != null && Eq(qual, OutputAlias)) qual = null;
        var src = Find(sc, qual, col);
        if (src == null) return null;
        if (src.Apply != null)
        {
            int i = ApplyIndex(src, col);
            if (i < 0 || src.Busy) return null;
            src.Busy = true;
            try
            {
                var cols = new List<NT>(); Spec(src.Apply, src.Outer, cols, i);
                return cols.Count > 0 ? OrNull(cols[0].T) : null;
            }
            finally { src.Busy = false; }
        }
        var t = src.Cols.FirstOrDefault(x => Eq(x.Name, col))?.T;
        return src.Nullable ? OrNull(t) : t;
    }

    // ---- scalar expressions ----
    public string Expr(ScalarExpression e, Scope sc)
    {
        switch (e)
        {
            case ColumnReferenceExpression c: return ColSql(c, sc);
            case IntegerLiteral l: return l.Value;
            case NumericLiteral l: return l.Value;
            case RealLiteral l: return l.Value;
            case MoneyLiteral l: return l.Value;
            case StringLiteral l: return Lit(l.Value);
            case NullLiteral: return "NULL";
            case BinaryLiteral b: { var h = b.Value[2..]; return "X'" + (h.Length % 2 == 1 ? "0" : "") + h + "'"; }
            case VariableReference v: return S.UseParam(v.Name);
            case GlobalVariableExpression g: return S.Global(g.Name);
            case ParenthesisExpression p: return "(" + Expr(p.Expression, sc) + ")";
            case UnaryExpression u: return (u.UnaryExpressionType == UnaryExpressionType.Negative ? "-" : u.UnaryExpressionType == UnaryExpressionType.Positive ? "+" : "~") + Expr(u.Expression, sc);
            case BinaryExpression b:
                {
                    string l = Expr(b.FirstExpression, sc), r = Expr(b.SecondExpression, sc);
                    var dop = b.BinaryExpressionType switch { BinaryExpressionType.Add => "+", BinaryExpressionType.Subtract => "-", BinaryExpressionType.Multiply => "*", _ => null };
                    if (dop != null && TypeOf(e, sc) is { IsDec: true }) return "tdop('" + dop + "', " + l + ", " + r + ")";
                    if (b.BinaryExpressionType == BinaryExpressionType.Add)
                    {
                        TType t1 = TypeOf(b.FirstExpression, sc), t2 = TypeOf(b.SecondExpression, sc);
                        if (t1 != null && t2 != null && t1.IsNum && t2.IsNum) return "(" + l + " + " + r + ")";
                        if (t1 != null && t2 != null && t1.IsStr && t2.IsStr) return "(" + l + " || " + r + ")";
                        return "tadd(" + l + ", " + r + ")";
                    }
                    var op = b.BinaryExpressionType switch
                    {
                        BinaryExpressionType.Subtract => "-", BinaryExpressionType.Multiply => "*", BinaryExpressionType.Divide => "/",
                        BinaryExpressionType.Modulo => "%", BinaryExpressionType.BitwiseAnd => "&", BinaryExpressionType.BitwiseOr => "|", _ => throw Unsupported(e),
                    };
                    // Division with a decimal side runs in SQLite REAL, which is binary floating
                    // point. The last digits can then differ from SQL Server, which divides
                    // decimals exactly at a computed scale.
                    if (op == "/" && (TypeOf(b.FirstExpression, sc) is { IsDec: true } or { IsFloat: true } || TypeOf(b.SecondExpression, sc) is { IsDec: true } or { IsFloat: true })) l = "CAST(" + l + " AS REAL)";
                    return "(" + l + " " + op + " " + r + ")";
                }
            case FunctionCall f: return Func(f, sc);
            case LeftFunctionCall lf: return "substr(" + Expr(lf.Parameters[0], sc) + ", 1, " + Expr(lf.Parameters[1], sc) + ")";
            case RightFunctionCall rf: return "tright(" + Expr(rf.Parameters[0], sc) + ", " + Expr(rf.Parameters[1], sc) + ")";
            case CastCall c: return Conv(c.Parameter, c.DataType, null, false, sc);
            case ConvertCall c: return Conv(c.Parameter, c.DataType, c.Style, false, sc);
            case TryCastCall c: return Conv(c.Parameter, c.DataType, null, true, sc);
            case TryConvertCall c: return Conv(c.Parameter, c.DataType, c.Style, true, sc);
            case SearchedCaseExpression s:
                return "CASE" + string.Concat(s.WhenClauses.Select(w => " WHEN " + Bool(w.WhenExpression, sc) + " THEN " + Expr(w.ThenExpression, sc)))
                    + (s.ElseExpression != null ? " ELSE " + Expr(s.ElseExpression, sc) : "") + " END";
            case SimpleCaseExpression s:
                return "CASE " + Expr(s.InputExpression, sc) + " COLLATE CI" + string.Concat(s.WhenClauses.Select(w => " WHEN " + Expr(w.WhenExpression, sc) + " THEN " + Expr(w.ThenExpression, sc)))
                    + (s.ElseExpression != null ? " ELSE " + Expr(s.ElseExpression, sc) : "") + " END";
            case CoalesceExpression c: return "coalesce(" + string.Join(", ", c.Expressions.Select(x => Expr(x, sc))) + ")";
            case NullIfExpression n: return "nullif(" + Expr(n.FirstExpression, sc) + ", " + Expr(n.SecondExpression, sc) + ")";
            case IIfCall i: return "(CASE WHEN " + Bool(i.Predicate, sc) + " THEN " + Expr(i.ThenExpression, sc) + " ELSE " + Expr(i.ElseExpression, sc) + " END)";
            case ScalarSubquery q: return "(" + Query(q.QueryExpression, sc, null) + ")";
            case ParameterlessCall p: return p.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp ? "getdate()" : Lit(Dbs.User);
        }
        throw Unsupported(e);
    }

    string Conv(ScalarExpression p, DataTypeReference dt, ScalarExpression style, bool tryIt, Scope sc)
    {
        var t = TType.FromRef(dt); var st = TypeOf(p, sc);
        if ((t.IsStr || t.IsBin) && dt is SqlDataTypeReference { Parameters.Count: 0 }) t.L = 30;
        string src = st == null ? "" : st.IsDec ? "decimal:" + st.S : st.N;
        return $"tconv({Expr(p, sc)}, '{t.N}', {t.L}, {t.S}, {(style != null ? Expr(style, sc) : "-1")}, '{src}', {(tryIt ? 1 : 0)})";
    }

    string Func(FunctionCall f, Scope sc)
    {
        var n = f.FunctionName.Value.ToUpperInvariant(); var a = f.Parameters;
        string A(int i) => Expr(a[i], sc);
        string Args() => string.Join(", ", a.Select(x => Expr(x, sc)));
        string Part() => a[0] is ColumnReferenceExpression c ? Lit(c.MultiPartIdentifier.Identifiers[^1].Value) : A(0);
        string over = f.OverClause == null ? "" : " OVER (" +
            (f.OverClause.Partitions.Count > 0 ? "PARTITION BY " + string.Join(", ", f.OverClause.Partitions.Select(x => Ci(x, sc))) : "") +
            (f.OverClause.OrderByClause != null ? " ORDER BY " + string.Join(", ", f.OverClause.OrderByClause.OrderByElements.Select(o => OrderItem(o, sc))) : "") + ")";
        string distinct = f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
        switch (n)
        {
            case "ISNULL": return "ifnull(" + Args() + ")";
            // SYSDATETIME and SYSUTCDATETIME share the translation of GETDATE and GETUTCDATE, and
            // in FuncType their datetime type. SQL Server returns datetime2(7) for both.
            case "GETDATE": case "SYSDATETIME": case "CURRENT_TIMESTAMP": return "getdate()";
            case "GETUTCDATE": case "SYSUTCDATETIME": return "getutcdate()";
            case "LEN": return "tlen(" + A(0) + ")";
            case "DATALENGTH": return "tdatalength(" + A(0) + ")";
            case "LEFT": return "substr(" + A(0) + ", 1, " + A(1) + ")";
            case "RIGHT": return "tright(" + Args() + ")";
            case "SUBSTRING": return "substr(" + Args() + ")";
            case "CHARINDEX": return "tcharindex(" + Args() + ")";
            case "UPPER": return "tupper(" + A(0) + ")";
            case "LOWER": return "tlower(" + A(0) + ")";
            case "ROUND": return "tround(" + Args() + ")";
            case "FLOOR": return "tfloor(" + A(0) + ")";
            case "CEILING": return "tceiling(" + A(0) + ")";
            case "ISNUMERIC": return "tisnumeric(" + A(0) + ")";
            case "NEWID": return "newid()";
            case "YEAR": case "MONTH": case "DAY": return "tdatepart('" + n + "', " + A(0) + ")";
            case "DATEPART": return "tdatepart(" + Part() + ", " + A(1) + ")";
            case "DATEADD": return "tdateadd(" + Part() + ", " + A(1) + ", " + A(2) + ")";
            case "DATEDIFF": return "tdatediff(" + Part() + ", " + A(1) + ", " + A(2) + ")";
            // The table argument of IDENT_CURRENT is ignored. Both names give this session's last
            // identity, written into the SQL text as a constant. SQL Server's IDENT_CURRENT gives
            // the last identity of the named table from any session.
            case "SCOPE_IDENTITY": case "IDENT_CURRENT": return S.ScopeIdentity?.ToString() ?? "NULL";
            case "DB_NAME": return Lit(S.Db);
            case "OBJECT_ID": { var nm = ConstStr(a[0]); return S.ObjectExists(nm, a.Count > 1 ? ConstStr(a[1]) : null) ? Dbs.ObjId(Session.BareName(nm)).ToString() : "NULL"; }
            case "COL_LENGTH": return S.ColLength(ConstStr(a[0]), ConstStr(a[1]))?.ToString() ?? "NULL";
            case "OBJECTPROPERTY":
                {
                    var prop = ConstStr(a[1]);
                    string tbl = a[0] is FunctionCall inner && Eq(inner.FunctionName.Value, "OBJECT_ID") ? ConstStr(inner.Parameters[0]) : S.NameOfId(a[0]);
                    if (tbl == null || !S.ObjectExists(tbl, null)) return "NULL";
                    // Every existing object counts as a user table, and every property other than
                    // TableHasIdentity and IsUserTable gives 0. SQL Server answers each property
                    // for the object itself.
                    return Eq(prop, "TableHasIdentity") ? (S.HasIdentity(Session.BareName(tbl)) ? "1" : "0") : Eq(prop, "IsUserTable") ? "1" : "0";
                }
            // These are fixed answers. SQL Server reports the actual server's values and gives
            // NULL for a property name it does not know.
            case "SERVERPROPERTY": return Lit(Eq(ConstStr(a[0]), "ProductVersion") ? "16.0.2000.0" : Eq(ConstStr(a[0]), "Edition") ? "Developer Edition (64-bit)" : "STANDIN");
            case "COUNT": case "COUNT_BIG": return "count(" + distinct + Args() + ")" + over;
            case "SUM" when over == "" && TypeOf(a[0], sc) is { IsDec: true }: return "tsum(" + distinct + Args() + ")";
            case "SUM": case "AVG": case "MIN": case "MAX": return n.ToLowerInvariant() + "(" + distinct + Args() + ")" + over;
            case "ROW_NUMBER": case "RANK": case "DENSE_RANK": return n.ToLowerInvariant() + "()" + over;
            case "ABS": case "REPLACE": case "LTRIM": case "RTRIM": case "TRIM": case "CHAR": case "NCHAR": case "COALESCE": case "NULLIF": case "CONCAT": case "SIGN": case "UNICODE": case "REVERSE":
                return (n == "NCHAR" ? "char" : n.ToLowerInvariant()) + "(" + Args() + ")";
        }
        throw new SqlError(195, $"'{f.FunctionName.Value}' is not a recognized built-in function name.", 15);
    }

    string ConstStr(ScalarExpression e) => e switch
    {
        StringLiteral s => s.Value,
        VariableReference v => Convert.ToString(S.ParamValue(v.Name)),
        ParenthesisExpression p => ConstStr(p.Expression),
        _ => throw Unsupported(e),
    };

    // ---- predicates ----
    public string Bool(BooleanExpression b, Scope sc)
    {
        switch (b)
        {
            case BooleanComparisonExpression c:
                {
                    var op = c.ComparisonType switch
                    {
                        BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
                        BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => ">=",
                        BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => "<=", _ => "<>",
                    };
                    return "(" + Expr(c.FirstExpression, sc) + " " + op + " " + Expr(c.SecondExpression, sc) + " COLLATE CI)";
                }
            case BooleanBinaryExpression bb:
                return "(" + Bool(bb.FirstExpression, sc) + (bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? " AND " : " OR ") + Bool(bb.SecondExpression, sc) + ")";
            case BooleanNotExpression n: return "(NOT " + Bool(n.Expression, sc) + ")";
            case BooleanParenthesisExpression p: return "(" + Bool(p.Expression, sc) + ")";
            case BooleanIsNullExpression i: return "(" + Expr(i.Expression, sc) + (i.IsNot ? " IS NOT NULL)" : " IS NULL)");
            case LikePredicate l:
                // SQLite's built-in LIKE has no [ ] character sets, which SQL Server's LIKE
                // supports. By default it also ignores case only for ASCII letters and does not
                // use COLLATE CI.
                return "(" + Expr(l.FirstExpression, sc) + (l.NotDefined ? " NOT" : "") + " LIKE " + Expr(l.SecondExpression, sc) + (l.EscapeExpression != null ? " ESCAPE " + Expr(l.EscapeExpression, sc) : "") + ")";
            case InPredicate i:
                return "(" + Expr(i.Expression, sc) + " COLLATE CI" + (i.NotDefined ? " NOT" : "") + " IN (" +
                    (i.Subquery != null ? Query(i.Subquery.QueryExpression, sc, null) : string.Join(", ", i.Values.Select(v => Expr(v, sc)))) + "))";
            case ExistsPredicate e: return "EXISTS (" + Query(e.Subquery.QueryExpression, sc, null) + ")";
            case BooleanTernaryExpression t:
                return "(" + Expr(t.FirstExpression, sc) + (t.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? " NOT" : "") + " BETWEEN " + Expr(t.SecondExpression, sc) + " AND " + Expr(t.ThirdExpression, sc) + ")";
        }
        throw Unsupported(b);
    }

    // ---- types ----
    public TType TypeOf(ScalarExpression e, Scope sc)
    {
        switch (e)
        {
            case ColumnReferenceExpression c: return ColType(c, sc);
            case IntegerLiteral l: return long.TryParse(l.Value, out var iv) && iv is >= int.MinValue and <= int.MaxValue ? TType.Int : TType.Dec(l.Value.Length, 0);
            case NumericLiteral l: { var i = l.Value.IndexOf('.'); return TType.Dec(l.Value.Length - 1, i < 0 ? 0 : l.Value.Length - i - 1); }
            case RealLiteral: return TType.Float;
            case MoneyLiteral: return TType.Dec(19, 4);
            case StringLiteral s: return TType.Str(Math.Max(1, s.Value.Length));
            case BinaryLiteral: return TType.Bin();
            case VariableReference v: return S.ParamType(v.Name);
            case GlobalVariableExpression g: return Eq(g.Name, "@@VERSION") || Eq(g.Name, "@@SERVERNAME") ? TType.Str(300) : Eq(g.Name, "@@IDENTITY") ? TType.Dec(38, 0) : TType.Int;
            case ParenthesisExpression p: return TypeOf(p.Expression, sc);
            case UnaryExpression u: return TypeOf(u.Expression, sc);
            case BinaryExpression b:
                {
                    TType t1 = TypeOf(b.FirstExpression, sc), t2 = TypeOf(b.SecondExpression, sc);
                    if (t1 == null || t2 == null) return null;
                    if (t1.IsStr && t2.IsStr) return TType.Str(t1.L == -1 || t2.L == -1 ? -1 : Math.Min(4000, t1.L + t2.L));
                    if (t1.IsDate || t2.IsDate) return TType.DateTime;
                    if (t1.IsFloat || t2.IsFloat) return TType.Float;
                    if (t1.IsDec || t2.IsDec)
                    {
                        int s1 = t1.IsDec ? t1.S : 0, s2 = t2.IsDec ? t2.S : 0, p2 = t2.IsDec ? t2.P : 10;
                        int s = b.BinaryExpressionType switch { BinaryExpressionType.Multiply => s1 + s2, BinaryExpressionType.Divide => Math.Max(6, s1 + p2 + 1), _ => Math.Max(s1, s2) };
                        // Precision is always 38 here and scale is at most 12. SQL Server works
                        // out both from the operands: for example, decimal(5,2) + decimal(5,2)
                        // gives decimal(6,2).
                        return TType.Dec(38, Math.Min(s, 12));
                    }
                    return TType.Merge(new[] { t1, t2 });
                }
            case CastCall c: return TType.FromRef(c.DataType);
            case ConvertCall c: return TType.FromRef(c.DataType);
            case TryCastCall c: return TType.FromRef(c.DataType);
            case TryConvertCall c: return TType.FromRef(c.DataType);
            case SearchedCaseExpression s: return TType.Merge(s.WhenClauses.Select(w => TypeOf(w.ThenExpression, sc)).Append(s.ElseExpression == null ? null : TypeOf(s.ElseExpression, sc)));
            case SimpleCaseExpression s: return TType.Merge(s.WhenClauses.Select(w => TypeOf(w.ThenExpression, sc)).Append(s.ElseExpression == null ? null : TypeOf(s.ElseExpression, sc)));
            case CoalesceExpression c: return TType.Merge(c.Expressions.Select(x => TypeOf(x, sc)));
            case NullIfExpression n: return TypeOf(n.FirstExpression, sc);
            case IIfCall i: return TType.Merge(new[] { TypeOf(i.ThenExpression, sc), TypeOf(i.ElseExpression, sc) });
            case ScalarSubquery q:
                {
                    var cols = new List<NT>();
                    try { Query(q.QueryExpression, sc, cols); } catch (SqlError) { return null; }
                    return cols.Count > 0 ? cols[0].T : null;
                }
            case LeftFunctionCall: case RightFunctionCall: return TType.Str();
            case ParameterlessCall p: return p.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp ? TType.DateTime : TType.Str(128);
            case FunctionCall f: return FuncType(f, sc);
        }
        return null;
    }

    TType FuncType(FunctionCall f, Scope sc)
    {
        var a = f.Parameters;
        TType A0() => a.Count > 0 ? TypeOf(a[0], sc) : null;
        switch (f.FunctionName.Value.ToUpperInvariant())
        {
            case "ISNULL": return A0() ?? (a.Count > 1 ? TypeOf(a[1], sc) : null);
            case "COALESCE": return TType.Merge(a.Select(x => TypeOf(x, sc)));
            case "NULLIF": case "MIN": case "MAX": case "ABS": case "FLOOR": case "CEILING": case "ROUND": return A0();
            case "SUM": { var t = A0(); return t == null ? null : t.IsDec ? TType.Dec(38, t.S) : t.N == "bigint" ? TType.BigInt : t.IsInt ? TType.Int : t; }
            case "AVG": { var t = A0(); return t == null ? null : t.IsDec ? TType.Dec(38, Math.Max(6, t.S)) : t; }
            case "COUNT": case "LEN": case "CHARINDEX": case "DATALENGTH": case "OBJECT_ID": case "COL_LENGTH": case "OBJECTPROPERTY":
            // SIGN is typed int here. In SQL Server it keeps the type of its argument, for example
            // float for a float.
            case "YEAR": case "MONTH": case "DAY": case "DATEPART": case "DATEDIFF": case "ISNUMERIC": case "SIGN": case "UNICODE": return TType.Int;
            case "COUNT_BIG": case "ROW_NUMBER": case "RANK": case "DENSE_RANK": return TType.BigInt;
            case "GETDATE": case "SYSDATETIME": case "GETUTCDATE": case "SYSUTCDATETIME": case "CURRENT_TIMESTAMP": case "DATEADD": return TType.DateTime;
            case "SCOPE_IDENTITY": case "IDENT_CURRENT": return TType.Dec(38, 0);
            case "UPPER": case "LOWER": case "LTRIM": case "RTRIM": case "TRIM": case "SUBSTRING": case "LEFT": case "RIGHT": case "REPLACE": case "REVERSE":
                { var t = A0(); return t != null && t.IsStr ? TType.Str(t.L) : TType.Str(); }
            case "CHAR": case "NCHAR": return TType.Str(1);
            case "CONCAT": case "DB_NAME": case "SERVERPROPERTY": return TType.Str();
            case "NEWID": return TType.Str(36);
        }
        return null;
    }
}
