// Stand-in for SQL Server (not the real engine): one client connection speaking TDS 7.4
// (pre-login without encryption, login, SQL batches, RPC sp_executesql, transaction requests,
// bulk load, attention).
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

sealed class Col { public string Name; public TType T; public bool Plp; public bool Ident; }
sealed class Prm { public TType T; public object V; }

sealed partial class Session
{
    static int spids = 50;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    readonly Stream net;
    readonly MemoryStream outBuf = new();
    readonly BinaryWriter W;
    readonly int spid = Interlocked.Increment(ref spids);
    int packetSize = 4096;
    byte packetId = 1;
    string loginDb;
    (byte tok, ushort status, ushort cmd, long count)? pending;

    public Session(Stream s) { net = s; W = new BinaryWriter(outBuf); }

    public void Run()
    {
        try
        {
            while (true)
            {
                var m = ReadMessage();
                if (m == null) break;
                var (type, status, data) = m.Value;
                if ((status & 0x08) != 0 && loginDb != null) ResetConnection();
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: if (!Login(data)) return; break;
                    case 0x01: Batch(data); break;
                    case 0x03: Rpc(data); break;
                    case 0x0E: TmRequest(data); break;
                    case 0x07: BulkLoad(data); break;
                    case 0x06: Done(0xFD, 0x0020, 0, 0); break;
                    default: Error(0, "Unsupported TDS message " + type); EndRequest(false); break;
                }
                Flush();
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine("session " + spid + ": " + e); }
        finally { Close(); }
    }

    (byte, byte, byte[])? ReadMessage()
    {
        var ms = new MemoryStream(); byte type = 0, status = 0; bool first = true;
        while (true)
        {
            var h = ReadExact(8);
            if (h == null) return null;
            var body = ReadExact((h[2] << 8 | h[3]) - 8);
            if (body == null) return null;
            if (first) { type = h[0]; status = h[1]; first = false; }
            ms.Write(body);
            if ((h[1] & 1) != 0) return (type, status, ms.ToArray());
        }
    }

    byte[] ReadExact(int n)
    {
        var b = new byte[n]; int o = 0;
        while (o < n) { int r = net.Read(b, o, n - o); if (r <= 0) return null; o += r; }
        return b;
    }

    void Flush()
    {
        var data = outBuf.ToArray(); outBuf.SetLength(0);
        if (data.Length == 0) return;
        int off = 0, max = packetSize - 8;
        do
        {
            int n = Math.Min(max, data.Length - off);
            bool last = off + n >= data.Length;
            net.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, (byte)spid, packetId++, 0 });
            net.Write(data, off, n); off += n;
        } while (off < data.Length);
        net.Flush();
    }

    // ---- token writers ----
    void B(int b) => W.Write((byte)b);
    void U16(int v) => W.Write((ushort)v);
    void BVar(string s) { B(s.Length); W.Write(Encoding.Unicode.GetBytes(s)); }
    void Env(int type, byte[] nv, byte[] ov, bool chars = false)
    {
        B(0xE3); U16(3 + nv.Length + ov.Length); B(type);
        B(chars ? nv.Length / 2 : nv.Length); W.Write(nv); B(chars ? ov.Length / 2 : ov.Length); W.Write(ov);
    }
    void EnvStr(int type, string nv, string ov) => Env(type, Encoding.Unicode.GetBytes(nv), Encoding.Unicode.GetBytes(ov), true);
    void Done(int tok, int status, int cmd, long count) { B(tok); U16(status); U16(cmd); W.Write(count); }

    void FlushPending()
    {
        if (pending is { } p) Done(inRpc ? 0xFF : 0xFD, p.status | 1, p.cmd, p.count);
        pending = null;
    }
    void StmtDone(int cmd, long count, bool withCount = true, int extra = 0)
    {
        FlushPending();
        pending = (0xFD, (ushort)((withCount && !NoCount ? 0x10 : 0) | extra), (ushort)cmd, count);
    }
    void EndRequest(bool rpc)
    {
        if (rpc)
        {
            bool err = pending is { } p0 && (p0.status & 2) != 0;
            FlushPending();
            B(0x79); W.Write(0);
            Done(0xFE, err ? 2 : 0, 0, 0);
        }
        else if (pending is { } p) { Done(0xFD, p.status, p.cmd, p.count); pending = null; }
        else Done(0xFD, 0, 0, 0);
    }

    public string LastError;
    void Error(int number, string msg, int cls = 16)
    {
        LastError = msg;
        FlushPending();
        Msg(0xAA, number, msg, cls);
        // a constraint conflict ends the statement, which SQL Server reports as message 3621
        if (number == 547) Msg(0xAB, 3621, "The statement has been terminated.", 0);
        pending = (0xFD, 2, 0, 0);
    }
    void Msg(int tok, int number, string msg, int cls)
    {
        var m = Encoding.Unicode.GetBytes(msg); var srv = Encoding.Unicode.GetBytes("STANDIN");
        B(tok); U16(4 + 1 + 1 + 2 + m.Length + 1 + srv.Length + 1 + 4);
        // The line number is always 1 and the procedure name always empty in this stub. SQL Server
        // reports the line in the batch where the error was raised.
        W.Write(number); B(1); B(cls); U16(msg.Length); W.Write(m); B(srv.Length / 2); W.Write(srv); B(0); W.Write(1);
    }

    void ColMeta(List<Col> cols)
    {
        FlushPending();
        B(0x81); U16(cols.Count);
        foreach (var c in cols)
        {
            var t = c.T;
            // a NOT NULL int, bit, float or datetime goes as the fixed-length type: the clients read
            // such a column's values without a length byte
            bool fix = t.NotNull;
            W.Write(0); U16((fix ? 0 : 1) | (c.Ident ? 0x10 : 0x08));
            if (t.IsInt) { if (fix) B(IntSize(t) switch { 1 => 0x30, 2 => 0x34, 4 => 0x38, _ => 0x7F }); else { B(0x26); B(IntSize(t)); } }
            else if (t.N == "bit") { if (fix) B(0x32); else { B(0x68); B(1); } }
            else if (t.IsDec) { B(0x6A); B(17); B(Math.Max(t.P, 1)); B(t.S); }
            else if (t.IsFloat) { if (fix) B(0x3E); else { B(0x6D); B(8); } }
            else if (t.IsDate) { if (fix) B(0x3D); else { B(0x6F); B(8); } }
            else if (t.IsBin) { B(0xA5); U16(c.Plp ? 0xFFFF : 8000); }
            else { B(0xE7); U16(c.Plp ? 0xFFFF : t.L > 0 && t.L <= 4000 ? t.L * 2 : 8000); W.Write(Collation); }
            BVar(c.Name ?? "");
        }
    }
    static int IntSize(TType t) => t.N switch { "tinyint" => 1, "smallint" => 2, "bigint" => 8, _ => 4 };

    void Row(List<Col> cols, object[] vals)
    {
        B(0xD1);
        for (int i = 0; i < cols.Count; i++)
        {
            var t = cols[i].T; var v = vals[i]; bool fix = t.NotNull;
            if (t.IsInt)
            {
                if (v == null) { B(0); continue; }
                int n = IntSize(t); if (!fix) B(n); long x = Convert.ToInt64(v);
                for (int k = 0; k < n; k++) B((int)(x >> (8 * k)));
            }
            else if (t.N == "bit") { if (v == null) B(0); else { if (!fix) B(1); B((bool)v ? 1 : 0); } }
            else if (t.IsDec)
            {
                if (v == null) { B(0); continue; }
                var d = (decimal)v; B(17); B(d < 0 ? 0 : 1);
                var bits = decimal.GetBits(d); int sc = (bits[3] >> 16) & 0xFF;
                var mant = (BigInteger)(uint)bits[0] | (BigInteger)(uint)bits[1] << 32 | (BigInteger)(uint)bits[2] << 64;
                mant = sc <= t.S ? mant * BigInteger.Pow(10, t.S - sc) : mant / BigInteger.Pow(10, sc - t.S);
                var mb = mant.ToByteArray(true, false); W.Write(mb); W.Write(new byte[16 - mb.Length]);
            }
            else if (t.IsFloat) { if (v == null) B(0); else { if (!fix) B(8); W.Write((double)v); } }
            else if (t.IsDate)
            {
                if (v == null) { B(0); continue; }
                var d = (DateTime)v; int days = (d.Date - new DateTime(1900, 1, 1)).Days;
                long ticks = (long)Math.Round((d - d.Date).Ticks / 10000.0 * 0.3);
                if (ticks >= 25920000) { days++; ticks = 0; }
                if (!fix) B(8); W.Write(days); W.Write((uint)ticks);
            }
            else
            {
                byte[] b = v == null ? null : v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
                if (cols[i].Plp)
                {
                    if (b == null) { W.Write(ulong.MaxValue); continue; }
                    W.Write((ulong)b.Length); if (b.Length > 0) { W.Write(b.Length); W.Write(b); }
                    W.Write(0);
                }
                else if (b == null) U16(0xFFFF);
                else { U16(b.Length); W.Write(b); }
            }
        }
    }

    // ---- pre-login and login ----
    void PreLogin()
    {
        byte[][] opts = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        int off = opts.Length * 5 + 1;
        for (int i = 0; i < opts.Length; i++) { B(i); B(off >> 8); B(off); B(0); B(opts[i].Length); off += opts[i].Length; }
        B(0xFF);
        foreach (var o in opts) W.Write(o);
    }

    bool Login(byte[] d)
    {
        string S(int at) { int o = BitConverter.ToUInt16(d, at), l = BitConverter.ToUInt16(d, at + 2); return Encoding.Unicode.GetString(d, o, l * 2); }
        int po = BitConverter.ToUInt16(d, 44), pl = BitConverter.ToUInt16(d, 46);
        var pw = new byte[pl * 2];
        for (int i = 0; i < pw.Length; i++) { int x = d[po + i] ^ 0xA5; pw[i] = (byte)((x << 4 | x >> 4) & 0xFF); }
        string user = S(40), pass = Encoding.Unicode.GetString(pw), db = S(68);
        if (db == "") db = "master";
        int size = BitConverter.ToInt32(d, 8);
        if (user != Dbs.User || pass != Dbs.Password)
        {
            Error(18456, $"Login failed for user '{user}'.", 14); EndRequest(false); Flush(); return false;
        }
        try { Open(db); }
        catch (Exception e) { Error(4060, $"Cannot open database \"{db}\" requested by the login. The login failed. ({e.Message})", 11); EndRequest(false); Flush(); return false; }
        loginDb = db;
        EnvStr(1, db, "master");
        Env(7, Collation, Array.Empty<byte>());
        EnvStr(2, "us_english", "");
        if (size >= 512 && size <= 32767) { EnvStr(4, size.ToString(CultureInfo.InvariantCulture), "4096"); }
        var prog = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        B(0xAD); U16(1 + 4 + 1 + prog.Length + 4); B(1); W.Write(new byte[] { 0x74, 0, 0, 4 });
        B(prog.Length / 2); W.Write(prog); W.Write(new byte[] { 16, 0, 0x07, 0xD0 });
        Done(0xFD, 0, 0, 0);
        Flush();
        if (size >= 512 && size <= 32767) packetSize = size;
        return true;
    }

    // ---- requests ----
    static int SkipHeaders(byte[] d) => BitConverter.ToInt32(d, 0);

    void Batch(byte[] d)
    {
        int o = SkipHeaders(d);
        inRpc = false;
        RunBatch(Encoding.Unicode.GetString(d, o, d.Length - o), new Dictionary<string, Prm>(StringComparer.OrdinalIgnoreCase));
        EndRequest(false);
    }

    void Rpc(byte[] d)
    {
        var r = new BinaryReader(new MemoryStream(d)); r.BaseStream.Position = SkipHeaders(d);
        inRpc = true;
        while (r.BaseStream.Position < d.Length)
        {
            int nl = r.ReadUInt16(); string proc;
            // Only sp_executesql is run here. Any other procedure, whether given by name or by
            // special id, gets error 2812, whereas SQL Server runs them.
            if (nl == 0xFFFF) proc = r.ReadUInt16() == 10 ? "sp_executesql" : "proc#";
            else proc = Encoding.Unicode.GetString(r.ReadBytes(nl * 2));
            r.ReadUInt16();
            var ps = new List<(string, Prm)>();
            while (r.BaseStream.Position < d.Length && d[r.BaseStream.Position] is not (0x80 or 0xFF))
            {
                // The parameter status byte is skipped here, so output parameters never send a
                // value back. SQL Server returns them after the call.
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)); r.ReadByte();
                var (tds, t) = ReadTypeInfo(r, false);
                ps.Add((name, new Prm { T = t, V = TType.Store(ReadValue(r, tds, t)) }));
            }
            if (r.BaseStream.Position < d.Length) r.ReadByte();
            if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && ps.Count > 0)
            {
                var prms = new Dictionary<string, Prm>(StringComparer.OrdinalIgnoreCase);
                foreach (var (n, p) in ps.Skip(2)) prms[n.StartsWith('@') ? n : "@" + n] = p;
                RunBatch((string)ps[0].Item2.V, prms);
            }
            else Error(2812, $"Could not find stored procedure '{proc}'.");
        }
        EndRequest(true);
        inRpc = false;
    }

    long tranId;
    byte[] TranBytes => BitConverter.GetBytes(tranId);

    void TmRequest(byte[] d)
    {
        var r = new BinaryReader(new MemoryStream(d)); r.BaseStream.Position = SkipHeaders(d);
        int type = r.ReadUInt16();
        inRpc = false;
        try
        {
            // Request types other than begin, commit and rollback, such as a savepoint, succeed
            // here without doing anything. SQL Server acts on them.
            if (type == 5) BeginTran();
            else if (type == 7 || type == 8)
            {
                if (type == 7) CommitTran(); else RollbackTran();
                // The transaction name is read and then ignored, so a rollback always undoes the
                // whole transaction. SQL Server uses the name to roll back only to that savepoint.
                r.ReadBytes(r.ReadByte() * 2);
                if (r.BaseStream.Position < d.Length && (r.ReadByte() & 1) != 0) BeginTran();
            }
            StmtDone(0, 0, false);
        }
        catch (Exception e) { ReportError(e); }
        EndRequest(false);
    }

    public void BeginTran()
    {
        // A nested begin does nothing here, so a single commit ends everything. SQL Server counts
        // nested begins in @@TRANCOUNT and commits only at the outermost.
        if (InTran) return;
        Sql("BEGIN IMMEDIATE");
        InTran = true; tranId++;
        Env(8, TranBytes, Array.Empty<byte>());
    }
    public void CommitTran()
    {
        if (!InTran) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        InTran = false; Sql("COMMIT");
        Env(9, Array.Empty<byte>(), TranBytes);
    }
    public void RollbackTran()
    {
        if (!InTran) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        InTran = false;
        try { Sql("ROLLBACK"); } catch (Exception) { }
        Env(10, Array.Empty<byte>(), TranBytes);
    }

    // ---- incoming typed values (RPC parameters, bulk rows) ----
    static (int, TType) ReadTypeInfo(BinaryReader r, bool bulk)
    {
        int x = r.ReadByte();
        TType Fix(string n) => n == "money" ? TType.Dec(19, 4) : n == "smallmoney" ? TType.Dec(10, 4) : n == "real" ? TType.Float : new TType(n);
        switch (x)
        {
            case 0x30: return (x, Fix("tinyint"));
            case 0x34: return (x, Fix("smallint"));
            case 0x38: return (x, Fix("int"));
            case 0x7F: return (x, Fix("bigint"));
            case 0x32: return (x, Fix("bit"));
            case 0x3B: case 0x3E: return (x, TType.Float);
            case 0x3D: case 0x3A: return (x, TType.DateTime);
            case 0x3C: case 0x7A: return (x, TType.Dec(19, 4));
            case 0x26: { int l = r.ReadByte(); return (x, new TType(l == 1 ? "tinyint" : l == 2 ? "smallint" : l == 4 ? "int" : "bigint")); }
            case 0x68: r.ReadByte(); return (x, TType.Bit);
            case 0x6D: r.ReadByte(); return (x, TType.Float);
            case 0x6E: r.ReadByte(); return (x, TType.Dec(19, 4));
            case 0x6F: r.ReadByte(); return (x, TType.DateTime);
            case 0x24: r.ReadByte(); return (x, new TType("uniqueidentifier", 36));
            case 0x6A: case 0x6C: case 0x37: case 0x3F: { r.ReadByte(); int p = r.ReadByte(), s = r.ReadByte(); return (x, TType.Dec(p, s)); }
            case 0x28: return (x, new TType("date"));
            case 0x29: r.ReadByte(); return (x, new TType("time"));
            case 0x2A: r.ReadByte(); return (x, new TType("datetime2"));
            case 0x2B: r.ReadByte(); return (x, new TType("datetimeoffset"));
            case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                {
                    int l = r.ReadUInt16(); r.ReadBytes(5); bool wide = x is 0xE7 or 0xEF;
                    return (x, new TType(wide ? "nvarchar" : "varchar", l == 0xFFFF ? -1 : wide ? l / 2 : l));
                }
            case 0xA5: case 0xAD: { int l = r.ReadUInt16(); return (x, TType.Bin(l == 0xFFFF ? -1 : l)); }
            case 0x23: case 0x63: case 0x22:
                {
                    r.ReadInt32(); if (x != 0x22) r.ReadBytes(5);
                    if (bulk) { int parts = r.ReadByte(); for (int i = 0; i < parts; i++) r.ReadBytes(r.ReadUInt16() * 2); }
                    return (x, x == 0x22 ? TType.Bin() : new TType(x == 0x63 ? "nvarchar" : "varchar", -1));
                }
            case 0xF1: if (r.ReadByte() == 1) { r.ReadBytes(r.ReadByte() * 2); r.ReadBytes(r.ReadByte() * 2); r.ReadBytes(r.ReadUInt16() * 2); } return (x, TType.Str(-1));
        }
        throw new SqlError(8009, $"The incoming TDS type 0x{x:X2} is not supported by the stand-in.");
    }

    static object ReadValue(BinaryReader r, int x, TType t)
    {
        int len;
        switch (x)
        {
            case 0x30: return r.ReadByte();
            case 0x34: return r.ReadInt16();
            case 0x38: return r.ReadInt32();
            case 0x7F: return r.ReadInt64();
            case 0x32: return r.ReadByte() != 0;
            case 0x3B: return (double)r.ReadSingle();
            case 0x3E: return r.ReadDouble();
            case 0x3D: return Dt(r.ReadInt32(), r.ReadUInt32());
            case 0x3A: return new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16());
            case 0x3C: { long hi = r.ReadInt32(); uint lo = r.ReadUInt32(); return (hi << 32 | lo) / 10000m; }
            case 0x7A: return r.ReadInt32() / 10000m;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD: case 0xF1:
                {
                    byte[] b;
                    if (t.L == -1) b = ReadPlp(r);
                    else { len = r.ReadUInt16(); b = len == 0xFFFF ? null : r.ReadBytes(len); }
                    if (b == null || t.IsBin) return b;
                    return t.N == "varchar" ? Encoding.Latin1.GetString(b) : Encoding.Unicode.GetString(b);
                }
            case 0x23: case 0x63: case 0x22:
                {
                    len = r.ReadInt32(); if (len < 0) return null;
                    var b = r.ReadBytes(len);
                    return x == 0x22 ? b : x == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
                }
        }
        len = r.ReadByte();
        if (len == 0) return null;
        switch (x)
        {
            case 0x26: return len == 1 ? r.ReadByte() : len == 2 ? r.ReadInt16() : len == 4 ? r.ReadInt32() : r.ReadInt64();
            case 0x68: return r.ReadByte() != 0;
            case 0x6D: return len == 4 ? r.ReadSingle() : r.ReadDouble();
            case 0x6E: if (len == 4) return r.ReadInt32() / 10000m; { long hi = r.ReadInt32(); uint lo = r.ReadUInt32(); return (hi << 32 | lo) / 10000m; }
            case 0x6F: if (len == 4) return new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16()); return Dt(r.ReadInt32(), r.ReadUInt32());
            case 0x24: return new Guid(r.ReadBytes(16));
            case 0x6A: case 0x6C: case 0x37: case 0x3F:
                {
                    bool pos = r.ReadByte() == 1; var m = new BigInteger(r.ReadBytes(len - 1), true, false);
                    var v = (decimal)m / (decimal)BigInteger.Pow(10, t.S);
                    return pos ? v : -v;
                }
            case 0x28: return Date3(r.ReadBytes(3));
            case 0x29: return new DateTime(1900, 1, 1) + Time(r.ReadBytes(len));
            case 0x2A: { var tb = r.ReadBytes(len - 3); return Date3(r.ReadBytes(3)) + Time(tb); }
            case 0x2B: { var tb = r.ReadBytes(len - 5); var dd = Date3(r.ReadBytes(3)) + Time(tb); return dd.AddMinutes(r.ReadInt16()); }
        }
        throw new SqlError(8009, "Unsupported value type.");
    }

    static DateTime Dt(int days, uint ticks) => new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * (10000000 / 300.0)));
    static DateTime Date3(byte[] b) => new DateTime(1, 1, 1).AddDays(b[0] | b[1] << 8 | b[2] << 16);
    static TimeSpan Time(byte[] b)
    {
        long v = 0; for (int i = b.Length - 1; i >= 0; i--) v = v << 8 | b[i];
        int scale = b.Length == 3 ? 2 : b.Length == 4 ? 4 : 7;
        return TimeSpan.FromTicks(v * (long)Math.Pow(10, 7 - scale));
    }

    static byte[] ReadPlp(BinaryReader r)
    {
        ulong total = r.ReadUInt64();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (int n; (n = r.ReadInt32()) != 0;) ms.Write(r.ReadBytes(n));
        return ms.ToArray();
    }

    // ---- bulk load (after INSERT BULK) ----
    void BulkLoad(byte[] d)
    {
        var r = new BinaryReader(new MemoryStream(d));
        var cols = new List<(string name, int tds, TType t)>();
        long rows = 0;
        var list = new List<object[]>();
        inRpc = false;
        try
        {
            if (bulkTable == null) throw new SqlError(4861, "No INSERT BULK is pending.");
            while (r.BaseStream.Position < d.Length)
            {
                int tok = r.ReadByte();
                if (tok == 0x81)
                {
                    int n = r.ReadUInt16();
                    for (int i = 0; i < n; i++)
                    {
                        r.ReadInt32(); r.ReadUInt16();
                        var (tds, t) = ReadTypeInfo(r, true);
                        cols.Add((Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)), tds, t));
                    }
                }
                else if (tok == 0xD1)
                {
                    list.Add(cols.Select(c => TType.Store(ReadValue(r, c.tds, c.t))).ToArray());
                }
                else break;
            }
            BulkInsert(cols.Select(c => c.name).ToList(), list);
            rows = list.Count;
            StmtDone(0xC3, rows);
        }
        catch (Exception e) { ReportError(e); }
        bulkTable = null;
        EndRequest(false);
    }
}
