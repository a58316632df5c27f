// Stands in for SQL Server (the VSA database): listens on 127.0.0.1:<port>, speaks the TDS subset that
// System.Data.SqlClient uses (pre-login without encryption, login7, SQL batch, RPC sp_executesql, transaction
// manager requests, attention) and runs the statements in SQLite through the T-SQL translator in TSql.cs.
// Usage: dotnet SqlServerStandIn.dll <port> [<sqlite db file>]
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: SqlServerStandIn <port> [<sqlite db file>]");
            return 2;
        }
        string file = args.Length > 1 ? Path.GetFullPath(args[1]) : null, temp = null;
        if (file == null) file = temp = Path.Combine(Path.GetTempPath(), "sqlstandin_" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            Engine.Init(file);
            string root = FindRoot();
            foreach (string schema in new[] { "src/SOLMEZA.WebLib/Schema/solmeza.sql", "stubs/SqlServer/vsa.sql", "stubs/Hermes/hermes.sql", "src/SOLMEZA.WebLib/Schema/solmeza-data.sql" })
            {
                string path = root == null ? null : Path.Combine(root, schema);
                if (path != null && File.Exists(path)) Engine.LoadSchema(path);
                else if (!schema.Contains("Hermes")) Console.Error.WriteLine("schema file not found: " + schema);
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            foreach (var sig in new[] { System.Runtime.InteropServices.PosixSignal.SIGTERM, System.Runtime.InteropServices.PosixSignal.SIGINT })
                System.Runtime.InteropServices.PosixSignalRegistration.Create(sig, c => { if (temp != null) Engine.DeleteFiles(temp); Environment.Exit(0); });
            StopOnEof(temp);
            Console.WriteLine("listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new TdsConnection(client).Run()) { IsBackground = true }.Start();
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            if (temp != null) Engine.DeleteFiles(temp);
            return 1;
        }
    }

    /// <summary>With SQLSTANDIN_STOP_ON_EOF=1 (set by the test fixture), ends this program when its standard input closes,
    /// e.g. when the test process that started it ends.</summary>
    static void StopOnEof(string temp)
    {
        if (Environment.GetEnvironmentVariable("SQLSTANDIN_STOP_ON_EOF") != "1") return;
        new Thread(() =>
        {
            while (Console.In.ReadLine() != null) { }
            if (temp != null) Engine.DeleteFiles(temp);
            Environment.Exit(0);
        }) { IsBackground = true }.Start();
    }

    /// <summary>The repository root: the folder holding OnlineBackup.slnx, above this program or the working folder.</summary>
    static string FindRoot()
    {
        foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "OnlineBackup.slnx"))) return d.FullName;
        return null;
    }
}

/// <summary>One client connection: reads TDS messages, answers with token streams.</summary>
sealed class TdsConnection : IResultSink
{
    const byte Prelogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, TransMgr = 0x0E, Reply = 0x04;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    readonly TcpClient client;
    readonly NetworkStream net;
    readonly MemoryStream outBuf = new MemoryStream();
    readonly BinaryWriter w;
    int packetSize = 4096;
    long tranId;
    Session session;
    bool inRpc;

    public TdsConnection(TcpClient c)
    {
        client = c;
        c.NoDelay = true;
        net = c.GetStream();
        w = new BinaryWriter(outBuf, Encoding.Unicode);
    }

    public void Run()
    {
        try
        {
            using (client)
            {
                while (true)
                {
                    var (type, msg) = ReadMessage();
                    if (msg == null) break;
                    switch (type)
                    {
                        case Prelogin: WritePrelogin(); break;
                        case Login7: DoLogin(msg); break;
                        case SqlBatch: DoBatch(msg); break;
                        case Rpc: DoRpc(msg); break;
                        case TransMgr: DoTransMgr(msg); break;
                        case Attention: Done(0xFD, 0x20, 0, 0); break;
                        // Message types other than those above, such as bulk load data or SSPI,
                        // get an error here, where SQL Server accepts them.
                        default: Error(50000, "unsupported TDS packet type " + type, 16); Done(0xFD, 0x02, 0, 0); break;
                    }
                    Flush();
                }
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally { session?.Dispose(); }
    }

    (byte, byte[]) ReadMessage()
    {
        var msg = new MemoryStream();
        byte type = 0;
        var head = new byte[8];
        while (true)
        {
            if (!ReadExact(head, 8)) return (0, null);
            type = head[0];
            int len = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2));
            var body = new byte[len - 8];
            if (!ReadExact(body, body.Length)) return (0, null);
            msg.Write(body);
            if ((head[1] & 0x01) != 0) return (type, msg.ToArray());
        }
    }

    bool ReadExact(byte[] buf, int n)
    {
        int got = 0;
        while (got < n)
        {
            int r = net.Read(buf, got, n - got);
            if (r <= 0) return false;
            got += r;
        }
        return true;
    }

    bool pendingAttention;

    void Flush()
    {
        if (pendingAttention) { Done(0xFD, 0x20, 0, 0); pendingAttention = false; }
        if (lastDone >= 0) outBuf.GetBuffer()[lastDone + 1] &= 0xFE; // the reply's last DONE has no MORE bit
        lastDone = -1;
        byte[] data = outBuf.ToArray();
        outBuf.SetLength(0);
        int max = packetSize - 8, off = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(max, data.Length - off);
            var packet = new byte[n + 8];
            packet[0] = Reply;
            packet[1] = (byte)(off + n >= data.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(n + 8));
            packet[6] = id++;
            Array.Copy(data, off, packet, 8, n);
            net.Write(packet);
            off += n;
        } while (off < data.Length);
        net.Flush();
    }

    // ---- pre-login and login ----

    void WritePrelogin()
    {
        // options: VERSION(6), ENCRYPTION(1) = NOT_SUP, INSTOPT(1), THREADID(0), MARS(1)
        byte[][] values = { new byte[] { 11, 0, 0x0B, 0xB8, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        // The client's pre-login options are not read and the reply always declares MARS off,
        // where SQL Server answers each option the client sends and can turn MARS on.
        int off = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            w.Write((byte)i);
            w.Write(BinaryPrimitives.ReverseEndianness((ushort)off));
            w.Write(BinaryPrimitives.ReverseEndianness((ushort)values[i].Length));
            off += values[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var v in values) w.Write(v);
    }

    void DoLogin(byte[] m)
    {
        // No user name or password is read or checked, so every login succeeds, where SQL Server
        // checks the credentials and answers a bad login with an error token; only the packet size
        // and database name are taken from the message.
        int requested = BitConverter.ToInt32(m, 8);
        string db = LoginString(m, 68);
        // An empty database name falls back to ksubscribers, where SQL Server opens the login's
        // default database; the database change below always reports master as the old value.
        if (string.IsNullOrEmpty(db)) db = "ksubscribers";
        session = new Session(this);
        EnvChange(1, db, "master");
        w.Write((byte)0xE3); w.Write((ushort)(3 + Collation.Length)); w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0);
        // LOGINACK: interface SQL, TDS 7.4, program name, version 11.0.3000
        string prog = "Microsoft SQL Server";
        w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + prog.Length * 2 + 4));
        w.Write((byte)1); w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarChar(prog); w.Write(new byte[] { 11, 0, 0x0B, 0xB8 });
        if (requested >= 512 && requested <= 32767) packetSize = requested;
        EnvChange(4, packetSize.ToString(), "4096");
        Done(0xFD, 0, 0, 0);
    }

    static string LoginString(byte[] m, int at)
    {
        int off = BitConverter.ToUInt16(m, at), len = BitConverter.ToUInt16(m, at + 2);
        return off + len * 2 <= m.Length ? Encoding.Unicode.GetString(m, off, len * 2) : "";
    }

    // ---- requests ----

    static int SkipHeaders(byte[] m) => m.Length >= 4 ? BitConverter.ToInt32(m, 0) : 0;

    void DoBatch(byte[] m)
    {
        int at = SkipHeaders(m);
        string sql = Encoding.Unicode.GetString(m, at, m.Length - at);
        inRpc = false;
        bool ok = Run(() => session.Execute(sql, null));
        Done(0xFD, ok ? (ushort)0 : (ushort)0x02, 0, 0);
    }

    void DoRpc(byte[] m)
    {
        var r = new TdsReader(m, SkipHeaders(m));
        ushort nameLen = r.U16();
        // A procedure given by number is only recognised as number 10 (sp_executesql); any other
        // number becomes "?" and goes to ExecProc, where SQL Server also runs its other numbered
        // procedures such as sp_prepare and sp_execute.
        string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.UStr(nameLen);
        r.U16(); // option flags
        var pars = new List<Param>();
        while (r.More) pars.Add(r.Param());
        inRpc = true;
        int status = 0;
        bool ok = Run(() =>
        {
            if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                session.Execute(pars.Count > 0 ? Convert.ToString(pars[0].Value) : "", pars.Skip(2).ToList());
            else
                status = Convert.ToInt32(session.ExecProc(proc, pars) ?? 0);
        });
        w.Write((byte)0x79); w.Write(status); // RETURNSTATUS
        Done(0xFE, ok ? (ushort)0 : (ushort)0x02, 0, 0);
    }

    void DoTransMgr(byte[] m)
    {
        var r = new TdsReader(m, SkipHeaders(m));
        ushort req = r.U16();
        bool ok = Run(() =>
        {
            // Only begin (5), commit (7) and rollback (8) are handled, and the isolation level and
            // transaction name sent with them are not read; SQL Server also takes save point and
            // distributed transaction requests.
            if (req == 5) session.Tran("BEGIN");
            else if (req == 7) session.Tran("COMMIT");
            else if (req == 8) session.Tran("ROLLBACK");
            else throw new SqlError(50000, "unsupported transaction manager request " + req);
        });
        Done(0xFD, ok ? (ushort)0 : (ushort)0x02, 0, 0);
    }

    /// <summary>Runs a request; an attention (cancel) that arrives meanwhile interrupts SQLite and is acknowledged.</summary>
    bool Run(Action a)
    {
        bool done = false, attention = false;
        var gate = new object();
        var watcher = new Thread(() =>
        {
            while (true)
            {
                bool readable;
                try { readable = client.Client?.Poll(50_000, SelectMode.SelectRead) ?? true; }
                catch (Exception) { readable = true; } // the client went away: treat as a cancel
                lock (gate)
                {
                    if (done) return;
                    if (!readable) continue;
                    var head = new byte[8];
                    try { if (ReadExact(head, 8) && head[0] == Attention) ReadExact(new byte[BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2)) - 8], BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2)) - 8); }
                    catch (Exception) { }
                    attention = true;
                    session.Interrupt();
                    return;
                }
            }
        }) { IsBackground = true };
        watcher.Start();
        bool ok = false;
        try { a(); ok = true; }
        catch (SqlError e) { if (!attention) Error(e.Number, e.Message, e.Class); }
        catch (Exception e) { var x = SqlError.From(e); if (!attention) Error(x.Number, x.Message, x.Class); }
        lock (gate) done = true; // the watcher reads nothing after this
        pendingAttention = attention;
        return ok;
    }

    // ---- IResultSink: what the interpreter reports ----

    public void Rows(IList<Column> cols, List<object[]> rows)
    {
        w.Write((byte)0x81); w.Write((ushort)cols.Count);
        foreach (var c in cols)
        {
            // Every column is described this way whatever its definition, where SQL Server sends
            // each column's own flags.
            w.Write(0u); w.Write((ushort)0x0009); // user type, flags: nullable | updateable-unknown
            TypeInfo(c);
            BVarChar(c.Name ?? "");
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < cols.Count; i++) Value(cols[i], row[i]);
        }
        Done(inRpc ? (byte)0xFF : (byte)0xFD, 0x11, 0xC1, rows.Count);
    }

    public void Count(int curCmd, long n) => Done(inRpc ? (byte)0xFF : (byte)0xFD, 0x11, (ushort)curCmd, n);

    public void TranChanged(string what)
    {
        if (what == "BEGIN")
        {
            tranId++;
            w.Write((byte)0xE3); w.Write((ushort)(1 + 1 + 8 + 1)); w.Write((byte)8); w.Write((byte)8); w.Write(tranId); w.Write((byte)0);
        }
        else
        {
            w.Write((byte)0xE3); w.Write((ushort)(1 + 1 + 1 + 8)); w.Write((byte)(what == "COMMIT" ? 9 : 10)); w.Write((byte)0); w.Write((byte)8); w.Write(tranId);
        }
    }

    // ---- token writing ----

    void Done(byte token, ushort status, ushort curCmd, long count)
    {
        lastDone = outBuf.Position;
        w.Write(token); w.Write((ushort)(status | 0x01)); w.Write(curCmd); w.Write(count);
    }
    long lastDone = -1;

    void Error(int number, string msg, byte cls)
    {
        string server = "SQLSTANDIN";
        int len = 4 + 1 + 1 + 2 + msg.Length * 2 + 1 + server.Length * 2 + 1 + 4;
        w.Write((byte)0xAA); w.Write((ushort)len);
        // The error always carries state 1, line number 1 and no procedure name, where SQL Server
        // sends the state and line of the failing statement.
        w.Write(number); w.Write((byte)1); w.Write(cls);
        w.Write((ushort)msg.Length); w.Write(Encoding.Unicode.GetBytes(msg));
        BVarChar(server); BVarChar(""); w.Write(1);
    }

    void EnvChange(byte type, string nv, string ov)
    {
        w.Write((byte)0xE3); w.Write((ushort)(1 + 1 + nv.Length * 2 + 1 + ov.Length * 2));
        w.Write(type); BVarChar(nv); BVarChar(ov);
    }

    void BVarChar(string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    void TypeInfo(Column c)
    {
        switch (c.Type)
        {
            case SqlT.TinyInt: w.Write((byte)0x26); w.Write((byte)1); break;
            case SqlT.SmallInt: w.Write((byte)0x26); w.Write((byte)2); break;
            case SqlT.Int: w.Write((byte)0x26); w.Write((byte)4); break;
            case SqlT.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
            case SqlT.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
            case SqlT.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
            // Decimal columns always declare precision 38 and a 17-byte length, whatever precision
            // they were defined with; SQL Server sends each column's own precision and length.
            case SqlT.Decimal: w.Write((byte)0x6A); w.Write((byte)17); w.Write((byte)38); w.Write((byte)c.Scale); break;
            case SqlT.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
            case SqlT.Guid: w.Write((byte)0x24); w.Write((byte)16); break;
            // Binary columns are always sent as varbinary(max) and every type not listed above as
            // nvarchar(max) with the fixed collation, where SQL Server describes each column by
            // its declared type and length.
            case SqlT.Binary: w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
            default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
        }
    }

    void Value(Column c, object v)
    {
        v = Values.ToClr(c, v);
        if (v == null)
        {
            if (c.Type == SqlT.String || c.Type == SqlT.Binary) w.Write(ulong.MaxValue);
            else w.Write((byte)0);
            return;
        }
        switch (c.Type)
        {
            case SqlT.TinyInt: w.Write((byte)1); w.Write((byte)(long)v); break;
            case SqlT.SmallInt: w.Write((byte)2); w.Write((short)(long)v); break;
            case SqlT.Int: w.Write((byte)4); w.Write((int)(long)v); break;
            case SqlT.BigInt: w.Write((byte)8); w.Write((long)v); break;
            case SqlT.Bit: w.Write((byte)1); w.Write((byte)((bool)v ? 1 : 0)); break;
            case SqlT.Float: w.Write((byte)8); w.Write((double)v); break;
            case SqlT.Decimal:
                {
                    var big = (System.Numerics.BigInteger)v;
                    w.Write((byte)17); w.Write((byte)(big.Sign < 0 ? 0 : 1));
                    var mag = System.Numerics.BigInteger.Abs(big).ToByteArray(isUnsigned: true);
                    var b16 = new byte[16];
                    Array.Copy(mag, b16, Math.Min(16, mag.Length));
                    w.Write(b16);
                    break;
                }
            case SqlT.DateTime:
                {
                    var d = (DateTime)v;
                    var days = (d.Date - new DateTime(1900, 1, 1)).Days;
                    w.Write((byte)8); w.Write(days); w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                }
            case SqlT.Guid: w.Write((byte)16); w.Write(((Guid)v).ToByteArray()); break;
            case SqlT.Binary: Plp((byte[])v); break;
            default: Plp(Encoding.Unicode.GetBytes((string)v)); break;
        }
    }

    void Plp(byte[] b)
    {
        w.Write((ulong)b.Length);
        if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
        w.Write(0);
    }
}

/// <summary>Reads RPC parameters (name, status, TYPE_INFO, value) into CLR values with their T-SQL type names.</summary>
sealed class TdsReader
{
    readonly byte[] m;
    int p;
    public TdsReader(byte[] m, int p) { this.m = m; this.p = p; }
    /// <summary>
    /// Parameters end at a 0xFF or 0x80 batch separator, so DoRpc runs only the first call of a
    /// batched RPC request, where SQL Server runs each call in turn.
    /// </summary>
    public bool More => p < m.Length && m[p] != 0x80 && m[p] != 0xFF;
    public byte U8() => m[p++];
    public ushort U16() { var v = BitConverter.ToUInt16(m, p); p += 2; return v; }
    public int I32() { var v = BitConverter.ToInt32(m, p); p += 4; return v; }
    public byte[] Bytes(int n) { var b = m.AsSpan(p, n).ToArray(); p += n; return b; }
    public string UStr(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    public Param Param()
    {
        string name = UStr(U8());
        U8(); // status
        byte t = U8();
        object v;
        string type;
        switch (t)
        {
            case 0x30: type = "tinyint"; v = (long)U8(); break;
            case 0x32: type = "bit"; v = U8() != 0; break;
            case 0x34: type = "smallint"; v = (long)BitConverter.ToInt16(Bytes(2)); break;
            case 0x38: type = "int"; v = (long)I32(); break;
            case 0x7F: type = "bigint"; v = BitConverter.ToInt64(Bytes(8)); break;
            case 0x3E: type = "float"; v = BitConverter.ToDouble(Bytes(8)); break;
            case 0x3D: type = "datetime"; v = DateTimeOf(Bytes(8)); break;
            case 0x26: // INTN
                {
                    U8(); int n = U8();
                    type = n == 8 ? "bigint" : n == 2 ? "smallint" : n == 1 ? "tinyint" : "int";
                    v = n == 0 ? null : n == 1 ? m[p] : n == 2 ? BitConverter.ToInt16(m, p) : n == 4 ? BitConverter.ToInt32(m, p) : (object)BitConverter.ToInt64(m, p);
                    if (v != null) v = Convert.ToInt64(v);
                    p += n; break;
                }
            case 0x68: U8(); { int n = U8(); type = "bit"; v = n == 0 ? null : m[p] != 0; p += n; } break;
            case 0x6D: U8(); { int n = U8(); type = "float"; v = n == 0 ? null : n == 4 ? BitConverter.ToSingle(m, p) : (object)BitConverter.ToDouble(m, p); p += n; } break;
            case 0x6E: // MONEYN
                {
                    U8(); int n = U8(); type = "money";
                    v = n == 0 ? null : n == 4 ? BitConverter.ToInt32(m, p) / 10000m : (((long)BitConverter.ToInt32(m, p) << 32) | BitConverter.ToUInt32(m, p + 4)) / 10000m;
                    p += n; break;
                }
            case 0x6F: U8(); { int n = U8(); type = "datetime"; v = n == 0 ? null : n == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(m, p)).AddMinutes(BitConverter.ToUInt16(m, p + 2)) : DateTimeOf(m.AsSpan(p, 8).ToArray()); p += n; } break;
            case 0x6A: case 0x6C:
                {
                    U8(); int prec = U8(), scale = U8(), n = U8();
                    type = "decimal(" + prec + "," + scale + ")";
                    if (n == 0) v = null;
                    else
                    {
                        bool pos = m[p] == 1;
                        var mag = new System.Numerics.BigInteger(m.AsSpan(p + 1, n - 1), isUnsigned: true);
                        v = decimal.Parse((pos ? "" : "-") + mag.ToString(), System.Globalization.CultureInfo.InvariantCulture) / (decimal)Math.Pow(10, scale);
                    }
                    p += n; break;
                }
            case 0x24: U8(); { int n = U8(); type = "uniqueidentifier"; v = n == 0 ? null : new Guid(m.AsSpan(p, 16)); p += n; } break;
            case 0x28: { int n = U8(); type = "date"; v = n == 0 ? null : new DateTime(1, 1, 1).AddDays(m[p] | m[p + 1] << 8 | m[p + 2] << 16); p += n; } break;
            case 0x29: case 0x2A: case 0x2B:
                {
                    int scale = U8(), n = U8(); type = t == 0x29 ? "time" : "datetime2";
                    if (n == 0) { v = null; break; }
                    int tl = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                    long units = 0;
                    for (int i = tl - 1; i >= 0; i--) units = units << 8 | m[p + i];
                    var time = TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
                    if (t == 0x29) v = time;
                    else v = new DateTime(1, 1, 1).AddDays(m[p + tl] | m[p + tl + 1] << 8 | m[p + tl + 2] << 16).Add(time);
                    p += n; break;
                }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                {
                    int max = U16();
                    bool text = t != 0xA5 && t != 0xAD, uni = t == 0xE7 || t == 0xEF;
                    if (text) p += 5;
                    type = uni ? "nvarchar" : text ? "varchar" : "varbinary";
                    byte[] b;
                    if (max == 0xFFFF) b = PlpBytes();
                    else { int n = U16(); b = n == 0xFFFF ? null : Bytes(n); }
                    // Single-byte text is decoded as Latin-1 whatever collation the parameter
                    // carries, since those five bytes are skipped, where SQL Server uses that
                    // collation's code page.
                    v = b == null ? null : uni ? Encoding.Unicode.GetString(b) : text ? Encoding.Latin1.GetString(b) : (object)b;
                    break;
                }
            case 0x63: case 0x23: case 0x22:
                {
                    I32();
                    if (t != 0x22) p += 5;
                    type = t == 0x63 ? "ntext" : t == 0x23 ? "text" : "image";
                    int n = I32();
                    byte[] b = n == -1 ? null : Bytes(n);
                    v = b == null ? null : t == 0x63 ? Encoding.Unicode.GetString(b) : t == 0x23 ? Encoding.Latin1.GetString(b) : (object)b;
                    break;
                }
            // Other parameter types, such as xml, sql_variant or table-valued, are refused here,
            // where SQL Server accepts them.
            default: throw new SqlError(50000, "unsupported parameter type 0x" + t.ToString("X2") + " for " + name);
        }
        return new Param(name, type, v);
    }

    byte[] PlpBytes()
    {
        ulong total = BitConverter.ToUInt64(m, p); p += 8;
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        while (true)
        {
            int n = I32();
            if (n == 0) break;
            ms.Write(m, p, n); p += n;
        }
        return ms.ToArray();
    }

    static DateTime DateTimeOf(byte[] b) =>
        new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
}
