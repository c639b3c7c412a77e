// Stand-in for SQL Server (not the real engine): runs T-SQL statements on the session's SQLite
// connection and writes their results as TDS tokens.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

sealed partial class Session
{
    public SqliteConnection Conn;
    public string Db;
    public bool NoCount, FmtOnly, InTran;
    bool inRpc;
    public long? ScopeIdentity;
    long rowCount;
    Dictionary<string, Prm> P = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> used = new();
    Dictionary<string, List<NT>> colCache = new(StringComparer.OrdinalIgnoreCase);
    Tr tr;
    string bulkTable;
    (string kind, string table)? dml; // the statement and table a constraint error is reported against
    sealed class ReturnSignal : Exception { }
    static string Q(string s) => Tr.Q(s);
    static string Lit(string s) => Tr.Lit(s);
    static bool Eq(string a, string b) => Tr.Eq(a, b);

    public void Attach(SqliteConnection c, string db) { Conn = c; Db = db; }
    void Open(string db) { var c = Dbs.Open(db); Close(); Conn = c; Db = db; }
    void Close()
    {
        try { if (InTran) Sql("ROLLBACK"); } catch (Exception) { }
        InTran = false; Conn?.Dispose(); Conn = null;
    }

    void ResetConnection()
    {
        if (InTran) { InTran = false; try { Sql("ROLLBACK"); } catch (Exception) { } }
        foreach (var t in Rows("SELECT name FROM temp.sqlite_master WHERE type = 'table'").Select(r => (string)r[0]).ToList()) Sql("DROP TABLE temp." + Q(t));
        NoCount = FmtOnly = false; ScopeIdentity = null;
        if (!Eq(Db, loginDb)) Open(loginDb);
        Env(18, Array.Empty<byte>(), Array.Empty<byte>());
    }

    public void RunScript(string sql) { inRpc = false; RunBatch(sql, new(StringComparer.OrdinalIgnoreCase)); }

    void RunBatch(string sql, Dictionary<string, Prm> prms)
    {
        P = prms; colCache = new(StringComparer.OrdinalIgnoreCase);
        var script = (TSqlScript)new TSql170Parser(true).Parse(new StringReader(sql), out var errs);
        // A parse error is reported as 102 with the parser's own message rather than SQL Server's
        // "Incorrect syntax near" wording, and no statement of the script runs.
        if (errs.Count > 0) { Error(102, $"{errs[0].Message} (line {errs[0].Line})", 15); return; }
        // The first error ends every remaining statement and batch of the script. SQL Server,
        // outside XACT_ABORT, goes on after a statement-level error such as a key violation.
        try { foreach (var b in script.Batches) foreach (var st in b.Statements) Stmt(st); }
        catch (ReturnSignal) { }
        catch (Exception e) { ReportError(e); }
    }

    void ReportError(Exception e)
    {
        if (e is SqlError s) { Error(s.Number, s.Message, s.Class); return; }
        var m = e is SqliteException ? Regex.Match(e.Message, @"'(.*)'\.?$", RegexOptions.Singleline).Groups[1].Value : e.Message;
        if (m == "") m = e.Message;
        Match x;
        // Every UNIQUE failure is reported as 2627 on a primary key named PK_ plus the table name.
        // SQL Server names the real constraint, says UNIQUE KEY for unique constraints and gives
        // 2601 for unique indexes.
        if ((x = Regex.Match(m, @"UNIQUE constraint failed: (\w+)\.")).Success)
            Error(2627, $"Violation of PRIMARY KEY constraint 'PK_{x.Groups[1].Value}'. Cannot insert duplicate key in object 'dbo.{x.Groups[1].Value}'.", 14);
        else if ((x = Regex.Match(m, @"NOT NULL constraint failed: ([\w#]+)\.(\w+)")).Success)
            Error(515, $"Cannot insert the value NULL into column '{x.Groups[2].Value}', table '{Db}.dbo.{x.Groups[1].Value}'; column does not allow nulls. INSERT fails.");
        else if ((x = Regex.Match(m, @"no such table: (?:\w+\.)?(.+)")).Success) Error(208, $"Invalid object name '{x.Groups[1].Value}'.");
        else if ((x = Regex.Match(m, @"(?:no such column: (?:.+\.)?|has no column named )(.+)")).Success) Error(207, $"Invalid column name '{x.Groups[1].Value}'.");
        else if ((x = Regex.Match(m, @"table (\S+) already exists")).Success) Error(2714, $"There is already an object named '{x.Groups[1].Value.Trim('"')}' in the database.");
        else if ((x = Regex.Match(m, @"duplicate column name: (\S+)")).Success) Error(2705, $"Column names in each table must be unique. Column name '{x.Groups[1].Value}' is specified more than once.");
        else if (m.Contains("FOREIGN KEY constraint failed")) Error(547, FkMessage());
        else if (m.Contains("Conversion failed")) Error(245, m);
        else if (m.Contains("was not in a correct format")) Error(8114, "Error converting data type nvarchar to numeric.");
        else if (m.Contains("database is locked")) Error(1222, "Lock request time out period exceeded.");
        else { Console.Error.WriteLine("stand-in error: " + e); Error(50000, m); }
    }

    // SQLite names no constraint: the one named is a foreign key of the failed statement's table
    // (INSERT, UPDATE) or one that points at it (DELETE), preferring one that has referencing rows
    string FkMessage()
    {
        var (kind, table) = dml ?? ("DELETE", "");
        var fks = Rows("SELECT m.name, p.\"from\", p.\"table\", p.\"to\", m.sql FROM main.sqlite_master m JOIN pragma_foreign_key_list(m.name) p WHERE m.type = 'table' AND p.seq = 0");
        bool child = kind != "DELETE" && fks.Any(f => Eq((string)f[0], table));
        var fk = fks.Where(f => Eq((string)f[child ? 0 : 2], table))
            .OrderBy(f => child || Scalar($"SELECT 1 FROM {Q((string)f[0])} WHERE {Q((string)f[1])} IS NOT NULL LIMIT 1") != null ? 0 : 1).FirstOrDefault();
        if (fk == null) return $"The {kind} statement conflicted with a FOREIGN KEY constraint.";
        string c = Regex.Escape(Q((string)fk[1])), to = (string)fk[3] ?? (string)Scalar($"SELECT name FROM pragma_table_info({Lit((string)fk[2])}) WHERE pk = 1");
        var x = Regex.Match((string)fk[4], c + @"[^,]*? CONSTRAINT ""([^""]+)"" REFERENCES|CONSTRAINT ""([^""]+)"" FOREIGN KEY \(" + c, RegexOptions.IgnoreCase);
        var name = x.Groups[1].Success ? x.Groups[1].Value : x.Groups[2].Value;
        return child ? $"The {kind} statement conflicted with the FOREIGN KEY constraint \"{name}\". The conflict occurred in database \"{Db}\", table \"dbo.{fk[2]}\", column '{to}'."
            : $"The {kind} statement conflicted with the REFERENCE constraint \"{name}\". The conflict occurred in database \"{Db}\", table \"dbo.{fk[0]}\", column '{fk[1]}'.";
    }

    // ---- SQLite helpers ----
    SqliteCommand Cmd(string sql)
    {
        var c = Conn.CreateCommand(); c.CommandText = sql; c.CommandTimeout = 60;
        foreach (var n in used) c.Parameters.AddWithValue(n, P[n].V ?? DBNull.Value);
        return c;
    }
    long Sql(string sql) { using var c = Cmd(sql); return c.ExecuteNonQuery(); }
    object Scalar(string sql) { using var c = Cmd(sql); var v = c.ExecuteScalar(); return v is DBNull ? null : v; }
    List<object[]> Rows(string sql)
    {
        using var c = Cmd(sql); using var r = c.ExecuteReader(); var l = new List<object[]>();
        while (r.Read()) { var v = new object[r.FieldCount]; for (int i = 0; i < v.Length; i++) v[i] = r.IsDBNull(i) ? null : r.GetValue(i); l.Add(v); }
        return l;
    }

    public string UseParam(string name)
    {
        if (!P.ContainsKey(name)) throw new SqlError(137, $"Must declare the scalar variable \"{name}\".", 15);
        var n = name.ToLowerInvariant(); used.Add(n); return n;
    }
    public object ParamValue(string name) => P.TryGetValue(name, out var p) ? p.V : throw new SqlError(137, $"Must declare the scalar variable \"{name}\".", 15);
    public TType ParamType(string name) => P.TryGetValue(name, out var p) ? p.T : null;
    public string Global(string n) => n.ToUpperInvariant() switch
    {
        "@@VERSION" => Lit(Dbs.Version),
        "@@TRANCOUNT" => InTran ? "1" : "0",
        "@@ROWCOUNT" => rowCount.ToString(CultureInfo.InvariantCulture),
        "@@IDENTITY" => ScopeIdentity?.ToString(CultureInfo.InvariantCulture) ?? "NULL",
        "@@SPID" => spid.ToString(CultureInfo.InvariantCulture),
        "@@ERROR" => "0",
        "@@SERVERNAME" => "'STANDIN'",
        _ => throw new SqlError(137, $"Must declare the scalar variable \"{n}\".", 15),
    };

    public static string BareName(string s)
    {
        s = s.Trim();
        var parts = Regex.Matches(s, @"\[([^\]]*)\]|([^.\[\]]+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value.Trim()).ToList();
        return parts.Count == 0 ? s : parts[^1];
    }

    public List<NT> TableCols(string name)
    {
        if (colCache.TryGetValue(name, out var l)) return l;
        l = new List<NT>();
        var sql = (string)Scalar($"SELECT sql FROM temp.sqlite_master WHERE name = {Lit(name)} COLLATE NOCASE UNION ALL SELECT sql FROM main.sqlite_master WHERE name = {Lit(name)} COLLATE NOCASE") ?? "";
        foreach (var r in Rows($"SELECT name, type, \"notnull\", pk FROM pragma_table_info({Lit(name)})"))
        {
            var t = TType.FromDecl((string)r[1]);
            if (t is { Ident: true } && sql.Contains("AUTOINCREMENT /*bigint*/")) t.N = "bigint";
            if (t != null) t.NotNull = (long)r[2] != 0 || t.Ident;
            l.Add(new NT((string)r[0], t));
        }
        return colCache[name] = l;
    }

    string RealName(string table) => (string)Scalar($"SELECT name FROM {(table.StartsWith('#') ? "temp" : "main")}.sqlite_master WHERE type IN ('table','view') AND name = {Lit(table)} COLLATE NOCASE");
    public bool ObjectExists(string name, string type)
    {
        var b = BareName(name);
        var kind = type == null ? "'table','view'" : Eq(type.Trim(), "V") ? "'view'" : "'table'";
        return Scalar($"SELECT 1 FROM {(b.StartsWith('#') ? "temp" : "main")}.sqlite_master WHERE type IN ({kind}) AND name = {Lit(b)} COLLATE NOCASE") != null;
    }
    public int? ColLength(string table, string col)
    {
        var t = TableCols(BareName(table)).FirstOrDefault(c => Eq(c.Name, col))?.T;
        if (t == null) return null;
        return t.CharLen == -1 ? -1 : t.IsStr && t.N.StartsWith('n') ? t.L * 2 : t.CharLen != 0 ? t.L : t.IsDec ? (t.P <= 9 ? 5 : t.P <= 19 ? 9 : 13) : t.IsDate ? 8 : t.N == "bigint" ? 8 : t.N == "bit" || t.N == "tinyint" ? 1 : t.N == "smallint" ? 2 : 4;
    }
    public bool HasIdentity(string table) => TableCols(table).Any(c => c.T?.Ident == true);
    public string NameOfId(ScalarExpression e) =>
        e is IntegerLiteral i ? Rows("SELECT name FROM main.sqlite_master").Select(r => (string)r[0]).FirstOrDefault(n => Dbs.ObjId(n).ToString() == i.Value) : null;
    public string DatabasesSql() => string.Join(" UNION ALL ", Dbs.Names().Select((n, i) => $"SELECT {Lit(n)} AS name, {i + 1} AS database_id, 'ONLINE' AS state_desc"));

    object Eval(ScalarExpression e, TType t)
    {
        var v = Scalar("SELECT " + tr.Expr(e, null));
        return t == null ? v : TType.Store(t.Clr(v));
    }
    bool Cond(BooleanExpression b) => Convert.ToInt64(Scalar("SELECT CASE WHEN " + tr.Bool(b, null) + " THEN 1 ELSE 0 END")) == 1;
    string Where(WhereClause w, Scope sc) => w?.SearchCondition != null ? " WHERE " + tr.Bool(w.SearchCondition, sc) : "";

    // ---- statements ----
    void Stmt(TSqlStatement st)
    {
        tr = new Tr(this); used.Clear(); dml = null;
        switch (st)
        {
            case SelectStatement s: Select(s); return;
            case InsertStatement i: Insert(i); return;
            case UpdateStatement u: Update(u); return;
            case DeleteStatement d: Delete(d); return;
            case ExecuteStatement e: Exec(e); return;
            case IfStatement f:
                if (Cond(f.Predicate)) Stmt(f.ThenStatement); else if (f.ElseStatement != null) Stmt(f.ElseStatement);
                return;
            case BeginEndBlockStatement b: foreach (var x in b.StatementList.Statements) Stmt(x); return;
            case DeclareVariableStatement d:
                foreach (var v in d.Declarations) { var t = TType.FromRef(v.DataType); P[v.VariableName.Value] = new Prm { T = t, V = v.Value == null ? null : Eval(v.Value, t) }; }
                break;
            case SetVariableStatement s:
                {
                    if (!P.TryGetValue(s.Variable.Name, out var p)) throw new SqlError(137, $"Must declare the scalar variable \"{s.Variable.Name}\".", 15);
                    p.V = Eval(s.Expression, p.T); break;
                }
            case PredicateSetStatement p:
                if (p.Options.HasFlag(SetOptions.NoCount)) NoCount = p.IsOn;
                if (p.Options.HasFlag(SetOptions.FmtOnly)) FmtOnly = p.IsOn;
                break;
            // These statements are accepted and ignored. IDENTITY_INSERT is never needed for an
            // explicit identity value, which SQL Server rejects with error 544 when it is off, and
            // PRINT sends no message.
            case SetIdentityInsertStatement: case SetTransactionIsolationLevelStatement: case SetCommandStatement: case SetOnOffStatement:
            case AlterDatabaseSetStatement: case PrintStatement: break;
            case CreateTableStatement c: CreateTable(c); break;
            case AlterTableAddTableElementStatement a: AlterAdd(a); break;
            case DropTableStatement d: foreach (var o in d.Objects) Sql("DROP TABLE " + (d.IsIfExists ? "IF EXISTS " : "") + Q(Tr.TableName(o))); break;
            // TRUNCATE runs as a plain DELETE, so the identity counter keeps its value, where SQL
            // Server reseeds it. SQL Server also refuses to truncate a table that a foreign key
            // references.
            case TruncateTableStatement t: Sql("DELETE FROM " + Q(Tr.TableName(t.TableName))); break;
            case CreateIndexStatement ci:
                Sql($"CREATE {(ci.Unique ? "UNIQUE " : "")}INDEX IF NOT EXISTS {Q(ci.Name.Value)} ON {Q(Tr.TableName(ci.OnName))} ({string.Join(", ", ci.Columns.Select(c => Q(c.Column.MultiPartIdentifier.Identifiers[^1].Value) + (c.SortOrder == SortOrder.Descending ? " DESC" : "")))})");
                break;
            case DbccStatement d: Dbcc(d); break;
            case BackupDatabaseStatement b: Backup(b); break;
            case RestoreStatement r: Restore(r); break;
            // An existing database is just opened and closed again, where SQL Server fails CREATE
            // DATABASE on a name that exists with error 1801.
            case CreateDatabaseStatement c: Dbs.Open(c.DatabaseName.Value, true, false).Dispose(); break;
            // USE on a database that does not exist creates it through Open, instead of failing
            // with error 911 as SQL Server does.
            case UseStatement u: { var old = Db; Open(u.DatabaseName.Value); EnvStr(1, Db, old); break; }
            case InsertBulkStatement ib: bulkTable = Tr.TableName(ib.To); break;
            case BeginTransactionStatement: BeginTran(); break;
            case CommitTransactionStatement: CommitTran(); break;
            case RollbackTransactionStatement: RollbackTran(); break;
            case RaiseErrorStatement r:
                {
                    int sev = Convert.ToInt32(Eval(r.SecondParameter, TType.Int));
                    // Severity 10 or below sends nothing, though SQL Server returns it as an
                    // informational message. The message is sent without substituting the
                    // RAISERROR arguments, and the state is ignored.
                    if (sev > 10) throw new SqlError(50000, Convert.ToString(Eval(r.FirstParameter, TType.Str(-1))), sev);
                    break;
                }
            case ThrowStatement t: throw new SqlError(Convert.ToInt32(Eval(t.ErrorNumber, TType.Int)), Convert.ToString(Eval(t.Message, TType.Str(-1))));
            // RunBatch catches this outside its loop over batches, so RETURN also ends every later
            // batch of the script. In SQL Server it leaves only the current batch.
            case ReturnStatement: throw new ReturnSignal();
            default: throw Tr.Unsupported(st);
        }
        StmtDone(0, 0, false);
    }

    void Select(SelectStatement s)
    {
        var cols = new List<NT>();
        var sql = tr.With(s.WithCtesAndXmlNamespaces) + tr.Query(s.QueryExpression, null, cols);
        if (s.Into != null) { SelectInto(Tr.TableName(s.Into), sql, cols); return; }
        SendQuery(sql, cols);
        StmtDone(0xC1, rowCount);
    }

    void SendQuery(string sql, List<NT> cols)
    {
        using var cmd = Cmd(sql);
        using var r = cmd.ExecuteReader();
        var meta = Meta(r, cols);
        var rows = new List<object[]>();
        if (!FmtOnly)
            while (r.Read()) { var v = new object[r.FieldCount]; for (int i = 0; i < v.Length; i++) v[i] = r.IsDBNull(i) ? null : r.GetValue(i); rows.Add(v); }
        for (int i = 0; i < meta.Count; i++)
        {
            var c = meta[i];
            c.T ??= FromValues(rows, i);
            if (c.T.NotNull && rows.Any(x => x[i] == null)) c.T.NotNull = false;
            foreach (var row in rows) row[i] = c.T.Clr(row[i]);
            int lim = c.T.IsStr ? 4000 : 8000;
            c.Plp = (c.T.IsStr || c.T.IsBin) && (c.T.L == -1 || c.T.L > lim || rows.Any(x => x[i] != null && (x[i] is byte[] b ? b.Length : ((string)x[i]).Length) > lim));
            if (c.T.IsStr && !c.Plp && rows.Any(x => x[i] is string sv && sv.Length > c.T.L)) c.T = TType.Str(4000);
        }
        ColMeta(meta);
        foreach (var row in rows) Row(meta, row);
        rowCount = rows.Count;
    }

    List<Col> Meta(SqliteDataReader r, List<NT> cols)
    {
        var res = new List<Col>();
        bool aligned = cols != null && cols.Count == r.FieldCount;
        System.Data.DataTable schema = null;
        for (int i = 0; i < r.FieldCount; i++)
        {
            var t = aligned ? cols[i].T : null;
            if (t == null)
            {
                try
                {
                    schema ??= r.GetSchemaTable();
                    if (schema.Rows[i]["BaseTableName"] is string bt && schema.Rows[i]["BaseColumnName"] is string bc)
                        t = TableCols(bt).FirstOrDefault(c => Eq(c.Name, bc))?.T;
                }
                catch (Exception) { }
            }
            var name = aligned ? cols[i].Name : r.GetName(i);
            res.Add(new Col { Name = name.StartsWith("_c") && !aligned ? "" : name, T = t == null ? null : new TType(t.N, t.L, t.P, t.S) { NotNull = t.NotNull && aligned, Ident = t.Ident }, Ident = t?.Ident ?? false });
        }
        return res;
    }

    static TType FromValues(List<object[]> rows, int i)
    {
        var vals = rows.Select(r => r[i]).Where(v => v != null).ToList();
        if (vals.Count == 0) return TType.Str();
        if (vals.Any(v => v is string)) return TType.Str(vals.Any(v => v is string s && s.Length > 4000) ? -1 : 4000);
        if (vals.Any(v => v is byte[])) return TType.Bin();
        if (vals.Any(v => v is double))
            return TType.Dec(38, Math.Min(10, vals.Max(v => (int)((decimal.GetBits(TType.ToDec(v))[3] >> 16) & 0xFF))));
        return vals.All(v => v is long l && l is >= int.MinValue and <= int.MaxValue) ? TType.Int : TType.BigInt;
    }

    void SelectInto(string table, string sql, List<NT> cols)
    {
        using (var cmd = Cmd("SELECT * FROM (" + sql + ") LIMIT 0"))
        using (var r = cmd.ExecuteReader())
        {
            var meta = Meta(r, cols);
            var defs = meta.Select((c, i) => Q(c.Name == "" ? "_c" + i : c.Name) + " " + (c.T ?? TType.Str(-1)) switch { { Ident: true } => "INT", var t => t.Decl() });
            Sql($"CREATE {(table.StartsWith('#') ? "TEMP " : "")}TABLE {Q(table)} ({string.Join(", ", defs)})");
        }
        colCache.Remove(table);
        DecTriggers(table);
        rowCount = Sql($"INSERT INTO {Q(table)} {sql}");
        StmtDone(0, rowCount);
    }

    void Insert(InsertStatement s)
    {
        var ins = s.InsertSpecification;
        if (ins.Target is not NamedTableReference tgt || ins.OutputClause != null || ins.OutputIntoClause != null) throw Tr.Unsupported(s);
        var table = Tr.TableName(tgt.SchemaObject);
        var with = tr.With(s.WithCtesAndXmlNamespaces);
        var names = ins.Columns.Select(c => c.MultiPartIdentifier.Identifiers[^1].Value).ToList();
        if (names.Count == 0 && HasIdentity(table)) names = TableCols(table).Where(c => c.T?.Ident != true).Select(c => c.Name).ToList();
        var cols = names.Count > 0 ? " (" + string.Join(", ", names.Select(Q)) + ")" : "";
        string src = ins.InsertSource switch
        {
            ValuesInsertSource { IsDefaultValues: true } => " DEFAULT VALUES",
            ValuesInsertSource v => " VALUES " + string.Join(", ", v.RowValues.Select(rv => "(" + string.Join(", ", rv.ColumnValues.Select(x => tr.Expr(x, null))) + ")")),
            SelectInsertSource q => " " + tr.Query(q.Select, null, null),
            _ => throw Tr.Unsupported(ins.InsertSource),
        };
        long n = 0;
        dml = ("INSERT", table);
        if (!FmtOnly)
        {
            n = Sql(with + "INSERT INTO " + Q(table) + cols + src);
            if (n > 0 && HasIdentity(table)) ScopeIdentity = (long)Scalar("SELECT last_insert_rowid()");
        }
        rowCount = n; StmtDone(0xC3, n);
    }

    string Sets(IList<SetClause> sets, Scope sc) => string.Join(", ", sets.Select(c =>
    {
        if (c is not AssignmentSetClause { Column: not null } a) throw Tr.Unsupported(c);
        var col = Q(a.Column.MultiPartIdentifier.Identifiers[^1].Value); var v = tr.Expr(a.NewValue, sc);
        return col + " = " + a.AssignmentKind switch
        {
            AssignmentKind.Equals => v,
            AssignmentKind.AddEquals => "tadd(" + col + ", " + v + ")",
            AssignmentKind.SubtractEquals => col + " - " + v,
            AssignmentKind.MultiplyEquals => col + " * " + v,
            _ => throw Tr.Unsupported(a),
        };
    }));

    // inner joins, cross joins and APPLYs become a flat list of sources plus conditions; an outer join gives false
    bool Flat(TableReference t, Scope sc, List<(string sql, Src src)> leaves, List<string> conds)
    {
        switch (t)
        {
            case QualifiedJoin j:
                if (j.QualifiedJoinType != QualifiedJoinType.Inner || !Flat(j.FirstTableReference, sc, leaves, conds) || !Flat(j.SecondTableReference, sc, leaves, conds)) return false;
                conds.Add(tr.Bool(j.SearchCondition, sc)); return true;
            case UnqualifiedJoin u when u.UnqualifiedJoinType is UnqualifiedJoinType.CrossApply or UnqualifiedJoinType.OuterApply:
                if (!Flat(u.FirstTableReference, sc, leaves, conds)) return false;
                var d = (QueryDerivedTable)u.SecondTableReference;
                sc.L.Add(new Src { Alias = d.Alias.Value, Apply = (QuerySpecification)d.QueryExpression, Outer = sc });
                if (u.UnqualifiedJoinType == UnqualifiedJoinType.CrossApply) conds.Add(tr.ApplyExists(sc.L[^1]));
                return true;
            case UnqualifiedJoin u: return Flat(u.FirstTableReference, sc, leaves, conds) && Flat(u.SecondTableReference, sc, leaves, conds);
            case JoinParenthesisTableReference p: return Flat(p.Join, sc, leaves, conds);
            default: { int k = sc.L.Count; var sql = tr.TableRef(t, sc); leaves.Add((sql, sc.L[k])); return true; }
        }
    }

    static Src Target(Scope sc, string name) =>
        sc.L.FirstOrDefault(x => Eq(x.Alias, name)) ?? sc.L.FirstOrDefault(x => x.Table != null && Eq(x.Table, name))
        ?? throw new SqlError(4104, $"The multi-part identifier \"{name}\" could not be bound.");

    void Update(UpdateStatement s)
    {
        var u = s.UpdateSpecification;
        if (u.Target is not NamedTableReference tgt || u.OutputClause != null) throw Tr.Unsupported(s);
        var with = tr.With(s.WithCtesAndXmlNamespaces);
        string tname = tgt.SchemaObject.BaseIdentifier.Value, sql;
        var sc = new Scope();
        if (u.FromClause == null && u.TopRowFilter == null)
        {
            var table = Tr.TableName(tgt.SchemaObject); var alias = tgt.Alias?.Value ?? tname;
            sc.L.Add(new Src { Alias = alias, Table = table, Cols = TableCols(table) });
            sql = with + "UPDATE " + Q(table) + " AS " + Q(alias) + " SET " + Sets(u.SetClauses, sc) + Where(u.WhereClause, sc);
        }
        else
        {
            var leaves = new List<(string sql, Src src)>(); var conds = new List<string>();
            if (u.FromClause == null) { leaves.Add((tr.TableRef(tgt, sc), sc.L[0])); }
            bool flat = u.FromClause == null || u.FromClause.TableReferences.All(t => Flat(t, sc, leaves, conds));
            Src target;
            if (flat && u.TopRowFilter == null)
            {
                target = Target(sc, tname);
                var others = leaves.Where(l => l.src != target).Select(l => l.sql).ToList();
                if (u.WhereClause?.SearchCondition != null) conds.Add(tr.Bool(u.WhereClause.SearchCondition, sc));
                sql = with + "UPDATE " + Q(target.Table) + " AS " + Q(target.Alias) + " SET " + Sets(u.SetClauses, sc)
                    + (others.Count > 0 ? " FROM " + string.Join(", ", others) : "") + (conds.Count > 0 ? " WHERE " + string.Join(" AND ", conds) : "");
            }
            else
            {
                // general form: each row of the target is matched through its rowid
                sc = new Scope();
                var from = u.FromClause == null ? tr.TableRef(tgt, sc) : string.Join(", ", u.FromClause.TableReferences.Select(t => tr.TableRef(t, sc)));
                target = Target(sc, tname);
                var where = Where(u.WhereClause, sc);
                var match = $" FROM {from} WHERE {Q(target.Alias)}.rowid = \"__t\".rowid" + (where == "" ? "" : " AND (" + where[7..] + ")");
                var sets = string.Join(", ", u.SetClauses.Cast<AssignmentSetClause>().Select(a => Q(a.Column.MultiPartIdentifier.Identifiers[^1].Value) + " = (SELECT " + tr.Expr(a.NewValue, sc) + match + ")"));
                var top = u.TopRowFilter != null ? " LIMIT " + tr.Expr(u.TopRowFilter.Expression, sc) : "";
                sql = with + "UPDATE " + Q(target.Table) + " AS \"__t\" SET " + sets + $" WHERE rowid IN (SELECT {Q(target.Alias)}.rowid FROM {from}{where}{top})";
            }
        }
        dml = ("UPDATE", sc.L.Count > 0 ? Target(sc, tname).Table : tname);
        long n = FmtOnly ? 0 : Sql(sql);
        rowCount = n; StmtDone(0xC5, n);
    }

    void Delete(DeleteStatement s)
    {
        var d = s.DeleteSpecification;
        if (d.Target is not NamedTableReference tgt) throw Tr.Unsupported(s);
        var with = tr.With(s.WithCtesAndXmlNamespaces);
        string tname = tgt.SchemaObject.BaseIdentifier.Value, table, ridSql;
        bool cte = tgt.SchemaObject.SchemaIdentifier == null && tr.Ctes.ContainsKey(tname);
        var sc = new Scope();
        long n = 0;
        if (d.FromClause == null && d.OutputClause == null && d.TopRowFilter == null && !cte)
        {
            table = Tr.TableName(tgt.SchemaObject);
            sc.L.Add(new Src { Alias = tgt.Alias?.Value ?? tname, Table = table, Cols = TableCols(table) });
            dml = ("DELETE", table);
            if (!FmtOnly) n = Sql(with + "DELETE FROM " + Q(table) + Where(d.WhereClause, sc));
            rowCount = n; StmtDone(0xC4, n); return;
        }
        if (cte && d.FromClause == null)
        {
            var def = s.WithCtesAndXmlNamespaces.CommonTableExpressions.First(c => Eq(c.ExpressionName.Value, tname));
            if (def.QueryExpression is not QuerySpecification { FromClause.TableReferences: [NamedTableReference nt] } qs) throw Tr.Unsupported(def);
            table = Tr.TableName(nt.SchemaObject);
            sc.L.Add(new Src { Alias = tname, Cols = tr.Ctes[tname] });
            ridSql = with + "SELECT \"__rid\" FROM (" + tr.Spec(qs, null, null, extra: Q(nt.Alias?.Value ?? nt.SchemaObject.BaseIdentifier.Value) + ".rowid AS \"__rid\"") + ") AS " + Q(tname) + Where(d.WhereClause, sc);
        }
        else
        {
            var from = d.FromClause == null ? tr.TableRef(tgt, sc) : string.Join(", ", d.FromClause.TableReferences.Select(t => tr.TableRef(t, sc)));
            var target = Target(sc, tname);
            table = target.Table ?? throw Tr.Unsupported(d);
            ridSql = with + $"SELECT {Q(target.Alias)}.rowid FROM {from}{Where(d.WhereClause, sc)}" + (d.TopRowFilter != null ? " LIMIT " + tr.Expr(d.TopRowFilter.Expression, sc) : "");
        }
        var ids = string.Join(",", Rows(ridSql).Select(r => Convert.ToInt64(r[0])));
        if (d.OutputClause != null)
        {
            tr.OutputAlias = "deleted";
            var osc = new Scope(); osc.L.Add(new Src { Alias = "deleted", Table = table, Cols = TableCols(table) });
            var cols = new List<NT>();
            var q = new QuerySpecification();
            foreach (var e in d.OutputClause.SelectColumns) q.SelectElements.Add(e);
            var sels = tr.Spec(q, osc, cols);
            SendQuery(sels + $" FROM {Q(table)} AS \"deleted\" WHERE rowid IN ({ids}) ORDER BY rowid", cols);
        }
        dml = ("DELETE", table);
        if (!FmtOnly && ids != "") n = Sql($"DELETE FROM {Q(table)} WHERE rowid IN ({ids})");
        rowCount = n; StmtDone(0xC4, n);
    }

    void CreateTable(CreateTableStatement c)
    {
        var name = Tr.TableName(c.SchemaObjectName);
        var identCol = c.Definition.ColumnDefinitions.FirstOrDefault(x => x.IdentityOptions != null);
        var defs = c.Definition.ColumnDefinitions.Select(x => ColDef(x, identCol != null, name)).ToList();
        foreach (var u in c.Definition.TableConstraints.OfType<UniqueConstraintDefinition>())
        {
            var cols = u.Columns.Select(x => x.Column.MultiPartIdentifier.Identifiers[^1].Value).ToList();
            if (u.IsPrimaryKey && identCol != null && cols.Count == 1 && Eq(cols[0], identCol.ColumnIdentifier.Value)) continue;
            defs.Add((u.IsPrimaryKey && identCol == null ? "PRIMARY KEY (" : "UNIQUE (") + string.Join(", ", cols.Select(Q)) + ")");
        }
        if (!name.StartsWith('#')) defs.AddRange(c.Definition.TableConstraints.OfType<ForeignKeyConstraintDefinition>().Select(f => Fk(f, name, f.Columns)));
        Sql($"CREATE {(name.StartsWith('#') ? "TEMP " : "")}TABLE {Q(name)} ({string.Join(", ", defs)})");
        if (identCol?.IdentityOptions.IdentitySeed is IntegerLiteral seed && seed.Value != "1")
            Sql($"INSERT INTO {(name.StartsWith('#') ? "temp" : "main")}.sqlite_sequence (name, seq) VALUES ({Lit(name)}, {long.Parse(seed.Value) - 1})");
        colCache.Remove(name);
        DecTriggers(name);
    }

    // a foreign key, enforced by SQLite (PRAGMA foreign_keys); SQL Server ignores those of #temp tables
    static string Fk(ForeignKeyConstraintDefinition f, string table, IList<Identifier> cols)
    {
        string Act(string on, DeleteUpdateAction a) => a switch { DeleteUpdateAction.Cascade => " ON " + on + " CASCADE", DeleteUpdateAction.SetNull => " ON " + on + " SET NULL", DeleteUpdateAction.SetDefault => " ON " + on + " SET DEFAULT", _ => "" };
        var name = f.ConstraintIdentifier?.Value ?? $"FK__{table}__{cols[0].Value}";
        var refs = f.ReferencedTableColumns.Count > 0 ? " (" + string.Join(", ", f.ReferencedTableColumns.Select(x => Q(x.Value))) + ")" : "";
        return $"CONSTRAINT {Q(name)} " + (f.Columns.Count > 0 ? "FOREIGN KEY (" + string.Join(", ", cols.Select(x => Q(x.Value))) + ") " : "")
            + "REFERENCES " + Q(Tr.TableName(f.ReferenceTableName)) + refs + Act("DELETE", f.DeleteAction) + Act("UPDATE", f.UpdateAction);
    }

    // a decimal column keeps its declared scale: a value stored into it is rounded as SQL Server rounds it
    void DecTriggers(string table)
    {
        var decs = TableCols(table).Where(c => c.T is { IsDec: true }).ToList();
        foreach (var k in new[] { "__dec_i", "__dec_u" }) Sql($"DROP TRIGGER IF EXISTS {Q(table + k)}");
        if (decs.Count == 0) return;
        var body = $" ON {Q(table)} WHEN {string.Join(" OR ", decs.Select(c => $"NEW.{Q(c.Name)} IS NOT tdec(NEW.{Q(c.Name)}, {c.T.S})"))} BEGIN UPDATE {Q(table)} SET "
            + string.Join(", ", decs.Select(c => $"{Q(c.Name)} = tdec({Q(c.Name)}, {c.T.S})")) + " WHERE rowid = NEW.rowid; END";
        Sql($"CREATE TRIGGER {Q(table + "__dec_i")} AFTER INSERT{body}");
        Sql($"CREATE TRIGGER {Q(table + "__dec_u")} AFTER UPDATE OF {string.Join(", ", decs.Select(c => Q(c.Name)))}{body}");
    }

    string ColDef(ColumnDefinition col, bool hasIdent, string table)
    {
        var name = Q(col.ColumnIdentifier.Value);
        // Every identity column becomes the rowid key, unique and never null, and its increment is
        // ignored, so IDENTITY(1,5) still counts by one. A PRIMARY KEY on other columns is then
        // kept only as UNIQUE.
        if (col.IdentityOptions != null) return name + " INTEGER PRIMARY KEY AUTOINCREMENT" + (TType.FromRef(col.DataType).N == "bigint" ? " /*bigint*/" : "");
        if (col.DataType == null) throw Tr.Unsupported(col);
        var sb = name + " " + TType.FromRef(col.DataType).Decl();
        // Only NOT NULL, PRIMARY KEY, UNIQUE and FOREIGN KEY column constraints are carried over.
        // CHECK constraints are dropped, so values that SQL Server would reject are stored.
        foreach (var k in col.Constraints)
        {
            if (k is NullableConstraintDefinition { Nullable: false }) sb += " NOT NULL";
            else if (k is UniqueConstraintDefinition u) sb += u.IsPrimaryKey && !hasIdent ? " PRIMARY KEY" : " UNIQUE";
            else if (k is ForeignKeyConstraintDefinition f && !table.StartsWith('#')) sb += " " + Fk(f, table, new[] { col.ColumnIdentifier });
        }
        if (col.DefaultConstraint != null) sb += " DEFAULT (" + tr.Expr(col.DefaultConstraint.Expression, null) + ")";
        return sb;
    }

    static bool IsConst(ScalarExpression e) => e is Literal || e is ParenthesisExpression p && IsConst(p.Expression) || e is UnaryExpression u && IsConst(u.Expression);

    void AlterAdd(AlterTableAddTableElementStatement a)
    {
        var table = Tr.TableName(a.SchemaObjectName);
        var real = RealName(table) ?? throw new SqlError(4902, $"Cannot find the object \"{table}\" because it does not exist or you do not have permissions.");
        foreach (var col in a.Definition.ColumnDefinitions)
        {
            var def = ColDef(col, true, real);
            var dflt = col.DefaultConstraint?.Expression;
            if ((dflt == null || IsConst(dflt)) && !(def.Contains(" NOT NULL") && dflt == null)) { Sql($"ALTER TABLE {Q(real)} ADD COLUMN {def}"); continue; }
            // SQLite adds no column with a computed default or NOT NULL without default: rebuild the table
            string schema = real.StartsWith('#') ? "temp" : "main", tmp = real + "__rebuild";
            var sql = (string)Scalar($"SELECT sql FROM {schema}.sqlite_master WHERE type = 'table' AND name = {Lit(real)}");
            var old = string.Join(", ", TableCols(real).Select(c => Q(c.Name)));
            Sql($"CREATE {(schema == "temp" ? "TEMP " : "")}TABLE {Q(tmp)} {sql[sql.IndexOf('(')..sql.LastIndexOf(')')]}, {def})");
            Sql($"INSERT INTO {Q(tmp)} ({old}) SELECT {old} FROM {Q(real)}");
            if (sql.Contains("AUTOINCREMENT"))
                Sql($"UPDATE {schema}.sqlite_sequence SET seq = (SELECT max(seq) FROM {schema}.sqlite_sequence WHERE name IN ({Lit(real)}, {Lit(tmp)})) WHERE name = {Lit(tmp)}");
            // dropping a table that other rows reference fails while foreign keys are on; SQLite
            // turns them off only outside a transaction
            if (!InTran) Sql("PRAGMA foreign_keys=OFF");
            try { Sql($"DROP TABLE {Q(real)}"); Sql($"ALTER TABLE {Q(tmp)} RENAME TO {Q(real)}"); }
            finally { if (!InTran) Sql("PRAGMA foreign_keys=ON"); }
            colCache.Remove(real);
        }
        colCache.Remove(table);
        DecTriggers(real);
    }

    static string LitText(ScalarExpression e) => e switch
    {
        StringLiteral s => s.Value,
        Literal l => l.Value,
        ColumnReferenceExpression c => c.MultiPartIdentifier.Identifiers[^1].Value,
        UnaryExpression { UnaryExpressionType: UnaryExpressionType.Negative } u => "-" + LitText(u.Expression),
        _ => throw Tr.Unsupported(e),
    };

    void Dbcc(DbccStatement d)
    {
        // Every DBCC command except CHECKIDENT does nothing and returns no output.
        if (d.Command != DbccCommand.CheckIdent) return;
        var table = RealName(BareName(LitText(d.Literals[0].Value)));
        if (table == null || !HasIdentity(table)) throw new SqlError(7997, $"'{LitText(d.Literals[0].Value)}' does not contain an identity column.");
        if (d.Literals.Count >= 3 && Eq(LitText(d.Literals[1].Value), "RESEED"))
        {
            var seq = (table.StartsWith('#') ? "temp" : "main") + ".sqlite_sequence"; var n = long.Parse(LitText(d.Literals[2].Value));
            if (Sql($"UPDATE {seq} SET seq = {n} WHERE name = {Lit(table)}") == 0) Sql($"INSERT INTO {seq} (name, seq) VALUES ({Lit(table)}, {n})");
        }
    }

    string ConstOf(ScalarExpression e) => e is VariableReference v ? Convert.ToString(ParamValue(v.Name)) : LitText(e);

    void Backup(BackupDatabaseStatement b)
    {
        var db = b.DatabaseName.Value; var path = ConstOf(b.Devices[0].PhysicalDevice);
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!Directory.Exists(dir)) throw new SqlError(3201, $"Cannot open backup device '{path}'. Operating system error 3(The system cannot find the path specified.).");
        // An existing backup file is replaced, and WITH options are not read. SQL Server appends
        // to an existing media set unless INIT is given.
        if (File.Exists(path)) File.Delete(path);
        using var c = Eq(db, Db) ? null : Dbs.Open(db, false);
        using var cmd = (c ?? Conn).CreateCommand();
        cmd.CommandText = "VACUUM INTO " + Lit(path);
        cmd.ExecuteNonQuery();
    }

    void Restore(RestoreStatement r)
    {
        // WITH options such as MOVE or REPLACE are not read; the backup file's content is copied
        // over the target database.
        var db = r.DatabaseName.Value; var path = ConstOf(r.Devices[0].PhysicalDevice);
        if (!File.Exists(path)) throw new SqlError(3201, $"Cannot open backup device '{path}'. Operating system error 2(The system cannot find the file specified.).");
        if (Eq(db, Db)) throw new SqlError(3102, $"RESTORE cannot process database '{db}' because it is in use by this session.");
        using var src = new SqliteConnection($"Data Source={path};Mode=ReadOnly;Pooling=False");
        src.Open();
        using var dst = Dbs.Open(db, true, false);
        src.BackupDatabase(dst);
    }

    void Exec(ExecuteStatement e)
    {
        if (e.ExecuteSpecification.ExecutableEntity is not ExecutableProcedureReference p || p.ProcedureReference?.ProcedureReference == null) throw Tr.Unsupported(e);
        var name = p.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
        // Only sp_tablecollations and names that begin with it run. Every other procedure fails
        // with 2812, as if it did not exist.
        if (!name.StartsWith("sp_tablecollations", StringComparison.OrdinalIgnoreCase)) throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        var cols = TableCols(BareName(ConstOf(p.Parameters[0].ParameterValue)));
        var meta = new List<Col> { new() { Name = "colid", T = TType.Int }, new() { Name = "name", T = TType.Str(128) }, new() { Name = "tds_collation", T = TType.Bin(5) }, new() { Name = "collation", T = TType.Str(128) } };
        ColMeta(meta);
        for (int i = 0; i < cols.Count; i++)
        {
            bool s = cols[i].T?.IsStr ?? false;
            // Each string column reports SQL_Latin1_General_CP1_CI_AS, whatever collation it was
            // declared with.
            Row(meta, new object[] { i + 1, cols[i].Name, s ? Collation : null, s ? "SQL_Latin1_General_CP1_CI_AS" : null });
        }
        StmtDone(0xC1, cols.Count);
    }

    void BulkInsert(List<string> names, List<object[]> rows)
    {
        bool own = !InTran;
        dml = ("INSERT", bulkTable);
        if (own) Sql("BEGIN IMMEDIATE");
        try
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = $"INSERT INTO {Q(bulkTable)} ({string.Join(", ", names.Select(Q))}) VALUES ({string.Join(", ", names.Select((_, i) => "@p" + i))})";
            var ps = names.Select((_, i) => cmd.Parameters.Add("@p" + i, SqliteType.Text)).ToList();
            foreach (var row in rows)
            {
                for (int i = 0; i < ps.Count; i++) { ps[i].SqliteType = row[i] switch { long => SqliteType.Integer, double => SqliteType.Real, byte[] => SqliteType.Blob, _ => SqliteType.Text }; ps[i].Value = row[i] ?? DBNull.Value; }
                cmd.ExecuteNonQuery();
            }
            if (own) Sql("COMMIT");
        }
        catch (Exception) { if (own) Sql("ROLLBACK"); throw; }
    }
}
