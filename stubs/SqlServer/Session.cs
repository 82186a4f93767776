// A stand-in for SQL Server, for running the program and its tests on machines without SQL Server:
// one client connection. Answers PRELOGIN (no encryption) and LOGIN7 (SQL login), then runs SQL
// batches, RPC calls to sp_executesql and transaction requests on a PostgreSQL connection to the
// database the login names, and sends the results back as SQL Server's tokens.
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using Npgsql;

namespace SqlServerStandIn;

sealed class Session
{
    readonly Server server;
    readonly TdsStream tds;
    NpgsqlConnection conn;
    NpgsqlTransaction tx;
    long txDescriptor;
    volatile bool cancelled;
    volatile NpgsqlCommand running;
    public string Database = "master";
    string loginDatabase = "master";
    public int RowCount;
    public bool NoCount;   // SET NOCOUNT ON: no row counts in DONE tokens
    public bool InTransaction => tx != null;
    readonly Dictionary<string, string> identities = new Dictionary<string, string>();

    public Session(Server server, NetworkStream stream) { this.server = server; tds = new TdsStream(stream); }

    /// <summary>For running a script straight from the command line, without a client.</summary>
    public Session(Server server, string database) { this.server = server; Database = database; conn = server.Open(database); }

    public void Serve()
    {
        var queue = new BlockingCollection<(byte type, byte status, byte[] data)>();
        var reader = new Thread(() =>
        {
            void Cancel() { cancelled = true; try { running?.Cancel(); } catch (Exception) { } }
            try
            {
                while (true)
                {
                    var m = tds.ReadMessage();
                    if (m == null) break;
                    if (m.Value.type == 0x06) Cancel();
                    queue.Add(m.Value);
                }
            }
            catch (Exception) { }
            // The client has gone: what it asked for last is stopped.
            Cancel();
            queue.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();
        try
        {
            foreach (var (type, status, data) in queue.GetConsumingEnumerable())
            {
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: if (!Login(data)) return; break;
                    case 0x06:
                        cancelled = false;
                        var w = new TdsWriter(); w.Done(0xFD, 0x20, 0, 0); tds.Send(0x04, w.ToArray());
                        break;
                    default:
                        if ((status & 0x18) != 0) Reset((status & 0x10) != 0);
                        Request(type, data);
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
        finally
        {
            try { tx?.Rollback(); } catch (Exception) { }
            conn?.Dispose();
        }
    }

    void PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off)
        var opts = new (byte token, byte[] data)[]
        {
            (0x00, new byte[] { 16, 0, 0x10, 0x00, 0, 0 }),
            (0x01, new byte[] { 2 }),
            (0x02, new byte[] { 0 }),
            (0x03, new byte[0]),
            (0x04, new byte[] { 0 }),
        };
        var w = new TdsWriter();
        int offset = opts.Length * 5 + 1;
        foreach (var (token, data) in opts)
        {
            w.B(token); w.B((byte)(offset >> 8)); w.B((byte)offset); w.B((byte)(data.Length >> 8)); w.B((byte)data.Length);
            offset += data.Length;
        }
        w.B(0xFF);
        foreach (var (_, data) in opts) w.Bytes(data);
        tds.Send(0x04, w.ToArray());
    }

    bool Login(byte[] d)
    {
        var r = new TdsReader(d);
        string Field(int at)
        {
            r.Pos = at; int off = r.U16(); int len = r.U16();
            r.Pos = off; return r.Unicode(len);
        }
        r.Pos = 8; int packetSize = (int)r.U32();
        string user = Field(40);
        r.Pos = 44; int poff = r.U16(); int plen = r.U16();
        var pw = new char[plen];
        for (int i = 0; i < plen * 2; i += 2)
        {
            int lo = Unscramble(d[poff + i]), hi = Unscramble(d[poff + i + 1]);
            pw[i / 2] = (char)(lo | hi << 8);
        }
        string database = Field(68);
        var w = new TdsWriter();
        bool Refused()
        {
            w.Error(18456, 14, "Login failed for user '" + user + "'.");
            w.Done(0xFD, 0x02, 0, 0);
            tds.Send(0x04, w.ToArray());
            return false;
        }
        if (!server.CheckLogin(user, new string(pw))) return Refused();
        // An empty database in the login gives master here; SQL Server would open the login's
        // default database instead.
        if (string.IsNullOrEmpty(database)) database = "master";
        try { conn = server.Open(database); Database = loginDatabase = database; }
        catch (SqlError)
        {
            w.Error(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
            return Refused();
        }
        if (packetSize >= 512 && packetSize <= 32767) tds.PacketSize = packetSize;
        w.EnvChange(1, Encoding.Unicode.GetBytes(database), Encoding.Unicode.GetBytes("master"), true);
        w.EnvChange(7, TdsWriter.Collation, new byte[0], false);
        w.EnvChange(2, Encoding.Unicode.GetBytes("us_english"), new byte[0], true);
        var ack = new TdsWriter();
        ack.B(1); ack.B(0x74); ack.B(0); ack.B(0); ack.B(4);
        ack.BVarChar("Microsoft SQL Server");
        ack.B(16); ack.B(0); ack.B(0x10); ack.B(0);
        w.B(0xAD); w.U16(ack.Length); w.Bytes(ack.ToArray());
        string size = tds.PacketSize.ToString();
        w.EnvChange(4, Encoding.Unicode.GetBytes(size), Encoding.Unicode.GetBytes(size), true);
        w.Done(0xFD, 0, 0, 0);
        tds.Send(0x04, w.ToArray());
        return true;
    }

    static int Unscramble(byte b) { b ^= 0xA5; return (b >> 4 | b << 4) & 0xFF; }

    /// <summary>A pooled connection handed to a new user: its transaction and temporary tables go.</summary>
    void Reset(bool keepTransaction)
    {
        if (tx != null && !keepTransaction) { try { tx.Rollback(); } catch (Exception) { } tx = null; }
        if (Database != loginDatabase) Use(loginDatabase);
        NoCount = false;
        if (tx == null) NonQuery("DISCARD TEMP", null);
    }

    void Request(byte type, byte[] data)
    {
        var results = new List<Result>();
        var w = new TdsWriter();
        bool rpc = type == 0x03;
        try
        {
            var r = new TdsReader(data);
            r.SkipAllHeaders();
            switch (type)
            {
                case 0x01:
                    {
                        string sql = Encoding.Unicode.GetString(data, r.Pos, data.Length - r.Pos);
                        new Interpreter(this, results).RunText(sql);
                        break;
                    }
                case 0x03: Rpc(r, results); break;
                case 0x0E: Transaction(r, w); break;
                // Only SQL batches, RPC calls and transaction manager requests are taken; other
                // message types SQL Server accepts, such as bulk load, end in error 4014 here.
                default: throw new SqlError(4014, "The stand-in does not take TDS messages of type " + type + ".", 20);
            }
        }
        catch (SqlError e) { results.Add(new Result { ErrorNumber = e.Number, ErrorClass = e.Class, ErrorMessage = e.Message }); }
        catch (PostgresException e)
        {
            var se = Values.Error(e);
            results.Add(new Result { ErrorNumber = se.Number, ErrorClass = se.Class, ErrorMessage = se.Message });
        }
        catch (Exception e) when (e is not IOException && e is not SocketException)
        {
            if (!cancelled) results.Add(new Result { ErrorNumber = 50000, ErrorClass = 16, ErrorMessage = e.Message });
            if (e is not NpgsqlException && e is not OperationCanceledException) Console.Error.WriteLine(e);
        }
        if (cancelled) return;   // the attention's DONE answers the request

        bool error = false;
        server.Trace("results: " + string.Join(", ", results.Select(x => x.ErrorMessage ?? x.Count.ToString())));
        byte inner = rpc ? (byte)0xFF : (byte)0xFD;
        foreach (var res in results)
        {
            if (res.NewDatabase != null)
            {
                w.EnvChange(1, Encoding.Unicode.GetBytes(res.NewDatabase), Encoding.Unicode.GetBytes(res.OldDatabase), true);
                continue;
            }
            if (res.ErrorMessage != null)
            {
                w.Error(res.ErrorNumber, res.ErrorClass, res.ErrorMessage);
                error = true;
                continue;
            }
            if (res.Columns != null)
            {
                w.ColMetadata(res.Columns);
                foreach (var row in res.Rows) w.Row(res.Columns, row);
            }
            w.Done(inner, (ushort)(NoCount && res.CurCmd != 0xC1 ? 0x01 : 0x11), res.CurCmd, res.Count);
        }
        if (rpc) { w.B(0x79); w.U32(error ? 1u : 0u); w.Done(0xFE, (ushort)(error ? 0x02 : 0), 0, 0); }
        else w.Done(0xFD, (ushort)(error ? 0x02 : 0), 0, 0);
        tds.Send(0x04, w.ToArray());
    }

    void Rpc(TdsReader r, List<Result> results)
    {
        int nameLen = r.U16();
        string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Unicode(nameLen);
        r.U16();   // option flags
        var ps = new List<RpcParam>();
        while (r.More) ps.Add(r.Param());
        // SQL Server runs any stored procedure, and several special ones by id such as sp_prepare
        // and sp_execute; here every procedure but sp_executesql gives error 2812.
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && !proc.Equals("dbo.sp_executesql", StringComparison.OrdinalIgnoreCase))
            throw new SqlError(2812, "Could not find stored procedure '" + proc + "'.");
        var it = new Interpreter(this, results);
        var declared = ps.Count > 1 ? Interpreter.ParseDeclarations(Convert.ToString(ps[1].Value)) : new List<(string, TdsType)>();
        for (int i = 2; i < ps.Count; i++)
        {
            string name = !string.IsNullOrEmpty(ps[i].Name) ? ps[i].Name : i - 2 < declared.Count ? declared[i - 2].Item1 : "@p" + (i - 2);
            var decl = declared.FirstOrDefault(x => x.Item1.Equals(name, StringComparison.OrdinalIgnoreCase));
            it.Declare(name, decl.Item2 ?? ps[i].Type, ps[i].Value);
        }
        it.RunText(Convert.ToString(ps[0].Value));
    }

    void Transaction(TdsReader r, TdsWriter w)
    {
        int request = r.U16();
        byte[] descriptor() => BitConverter.GetBytes(txDescriptor);
        switch (request)
        {
            case 5:
                {
                    // Level 0 asks SQL Server to keep the current isolation level, but here it
                    // begins a ReadCommitted transaction, as level 2 and any unknown level do.
                    byte iso = r.U8();
                    Begin(iso switch
                    {
                        1 => System.Data.IsolationLevel.ReadUncommitted,
                        3 => System.Data.IsolationLevel.RepeatableRead,
                        4 => System.Data.IsolationLevel.Serializable,
                        5 => System.Data.IsolationLevel.Snapshot,
                        _ => System.Data.IsolationLevel.ReadCommitted
                    });
                    w.EnvChange(8, descriptor(), new byte[0], false);
                    break;
                }
            case 7: { var old = descriptor(); Commit(); w.EnvChange(9, new byte[0], old, false); break; }
            case 8: { var old = descriptor(); Rollback(); w.EnvChange(10, new byte[0], old, false); break; }
            // Only begin, commit and rollback are handled; SQL Server also takes save-transaction
            // and distributed-transaction requests, which give error 3902 here.
            default: throw new SqlError(3902, "The transaction request " + request + " is not supported by the stand-in.");
        }
    }

    public void Begin(System.Data.IsolationLevel level)
    {
        if (tx != null) throw new SqlError(3902, "A transaction is already open on this connection.");
        tx = conn.BeginTransaction(level);
        txDescriptor = server.NextTransactionId();
    }

    public void Commit()
    {
        if (tx == null) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        try { tx.Commit(); } finally { tx = null; }
    }

    public void Rollback()
    {
        // With no open transaction this returns quietly, where SQL Server's ROLLBACK TRANSACTION
        // raises error 3903.
        if (tx == null) return;
        try { tx.Rollback(); } finally { tx = null; }
    }

    public void CheckCancelled()
    {
        if (cancelled) throw new OperationCanceledException();
    }

    NpgsqlCommand Command(string sql, List<NpgsqlParameter> ps)
    {
        var cmd = new NpgsqlCommand(sql, conn) { CommandTimeout = 0 };
        if (ps != null) foreach (var p in ps) cmd.Parameters.Add(p);
        return cmd;
    }

    /// <summary>Runs a statement as the one a cancel stops; statements PostgreSQL refuses are logged.</summary>
    T Run<T>(string sql, List<NpgsqlParameter> ps, Func<NpgsqlCommand, T> run)
    {
        server.Trace(sql);
        using var cmd = Command(sql, ps);
        running = cmd;
        try { return run(cmd); }
        catch (PostgresException e) { server.Failed(sql, e); throw; }
        finally { running = null; }
    }

    public int NonQuery(string sql, List<NpgsqlParameter> ps) => Run(sql, ps, cmd => cmd.ExecuteNonQuery());

    public Result Query(string sql, List<NpgsqlParameter> ps) => Run(sql, ps, cmd =>
    {
        using var rd = cmd.ExecuteReader();
        var rows = new List<object[]>();
        while (rd.Read())
        {
            var row = new object[rd.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = Values.FromPg(rd.GetValue(i));
            rows.Add(row);
        }
        var cols = new List<Column>();
        for (int i = 0; i < rd.FieldCount; i++)
        {
            int c = i;
            cols.Add(new Column { Name = rd.GetName(i), Type = Values.ResultType(rd.GetDataTypeName(i), rows.Select(x => x[c])) });
        }
        return new Result { Columns = cols, Rows = rows };
    });

    HashSet<string> bitColumns;

    public void SchemaChanged() { bitColumns = null; identities.Clear(); }

    /// <summary>The names of the database's bit columns.</summary>
    public ISet<string> BitColumns()
    {
        if (bitColumns == null)
        {
            var res = Query("SELECT DISTINCT a.attname::text FROM pg_attribute a WHERE a.atttypid = to_regtype('tsql_bit') AND NOT a.attisdropped", null);
            bitColumns = new HashSet<string>(res.Rows.Select(r => (string)r[0]));
        }
        return bitColumns;
    }

    /// <summary>The identity column of a table, or null; SCOPE_IDENTITY() follows its inserts.</summary>
    public string IdentityColumn(string table)
    {
        if (identities.TryGetValue(table, out var col)) return col;
        var res = Query("SELECT a.attname::text FROM pg_attribute a WHERE a.attrelid = to_regclass($1) AND a.attidentity <> '' AND NOT a.attisdropped",
            new List<NpgsqlParameter> { new NpgsqlParameter { Value = table, NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Text } });
        col = res.Rows.Count > 0 ? (string)res.Rows[0][0] : null;
        if (!table.StartsWith("\"#")) identities[table] = col;
        return col;
    }

    public void CreateDatabase(string name)
    {
        if (tx != null) throw new SqlError(226, "CREATE DATABASE statement not allowed within multi-statement transaction.");
        server.CreateDatabase(name);
    }

    public void DropDatabase(string name, bool ifExists) => server.DropDatabase(name, ifExists);

    public void Use(string name)
    {
        var next = server.Open(name);
        conn?.Dispose();
        conn = next; Database = name; SchemaChanged();
    }
}
