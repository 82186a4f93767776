// A stand-in for SQL Server, for running the program and its tests on machines without SQL Server.
// It listens on 127.0.0.1 at the port it is given, speaks TDS to System.Data.SqlClient, and runs the
// T-SQL it receives on PostgreSQL, one PostgreSQL database per SQL Server database.
//   SqlServerStandIn --postgres "Host=127.0.0.1;Port=54330;Username=postgres" --port 14330 [--login user:password]
//   SqlServerStandIn --postgres "..." [--drop MyCars] --create MyCars Schema.sql   (creates the database when new and runs the script on it)
using System.Net;
using System.Net.Sockets;
using Npgsql;

namespace SqlServerStandIn;

sealed class Server
{
    readonly string postgres;
    readonly string user, password;
    readonly bool trace = Environment.GetEnvironmentVariable("STANDIN_TRACE") == "1";
    long transactions;
    readonly HashSet<string> ready = new HashSet<string>();

    public Server(string postgres, string login)
    {
        this.postgres = postgres;
        var parts = login.Split(':', 2);
        user = parts[0]; password = parts.Length > 1 ? parts[1] : "";
    }

    public bool CheckLogin(string u, string p) => u.Equals(user, StringComparison.OrdinalIgnoreCase) && p == password;

    public long NextTransactionId() => Interlocked.Increment(ref transactions);

    public void Trace(string sql) { if (trace) Console.Error.WriteLine(sql); }

    /// <summary>Statements PostgreSQL refused go to the log, as translated; unique keys refused are expected.</summary>
    public void Failed(string sql, PostgresException e) { if (e.SqlState != "23505") Console.Error.WriteLine(e.MessageText + "\n  in: " + sql); }

    /// <summary>The PostgreSQL database that holds a SQL Server database (master is postgres).</summary>
    static string PgName(string database) => database.Equals("master", StringComparison.OrdinalIgnoreCase) ? "postgres" : database.ToLowerInvariant();

    NpgsqlConnection Connect(string pgDatabase)
    {
        var b = new NpgsqlConnectionStringBuilder(postgres) { Database = pgDatabase, SearchPath = "dbo,public", Enlist = false };
        var c = new NpgsqlConnection(b.ConnectionString);
        c.Open();
        return c;
    }

    public NpgsqlConnection Open(string database)
    {
        string pg = PgName(database);
        NpgsqlConnection c;
        try { c = Connect(pg); }
        catch (PostgresException e) when (e.SqlState == "3D000")
        {
            throw new SqlError(911, "Database '" + database + "' does not exist. Make sure that the name is entered correctly.");
        }
        lock (ready)
        {
            if (!ready.Contains(pg)) { Support(c); ready.Add(pg); }
        }
        return c;
    }

    /// <summary>What T-SQL needs in a PostgreSQL database: the dbo schema, SQL Server's case-insensitive
    /// text, a bit type, string '+', the functions translated statements call, and sys.database_files
    /// (one data file: the database's size in 8 KB pages; FILEPROPERTY's SpaceUsed, the pages its tables take).</summary>
    static void Support(NpgsqlConnection c)
    {
        using (var check = new NpgsqlCommand("SELECT to_regprocedure('public.tsql_support_2()') IS NOT NULL", c))
            if ((bool)check.ExecuteScalar()) return;
        const string sql = @"
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE COLLATION IF NOT EXISTS public.ci (provider = icu, locale = 'und-u-ks-level2', deterministic = false);
DO $$ BEGIN CREATE DOMAIN public.tsql_bit AS smallint CHECK (VALUE IN (0, 1)); EXCEPTION WHEN duplicate_object THEN NULL; END $$;
DO $$ BEGIN CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat); EXCEPTION WHEN duplicate_function THEN NULL; END $$;
CREATE OR REPLACE FUNCTION public.object_id(name text, kind text DEFAULT NULL) RETURNS int LANGUAGE sql STABLE
  AS $$ SELECT to_regclass(lower(replace(replace(name, '[', ''), ']', '')))::oid::int $$;
CREATE OR REPLACE FUNCTION public.col_length(tbl text, col text) RETURNS int LANGUAGE sql STABLE
  AS $$ SELECT (CASE WHEN a.atttypmod > 4 THEN (a.atttypmod - 4) * 2 WHEN a.attlen > 0 THEN a.attlen ELSE -1 END)::int
        FROM pg_attribute a WHERE a.attrelid = to_regclass(lower(replace(replace(tbl, '[', ''), ']', '')))
        AND a.attname = lower(col) AND a.attnum > 0 AND NOT a.attisdropped $$;
CREATE OR REPLACE FUNCTION public.db_id(name text) RETURNS int LANGUAGE sql STABLE
  AS $$ SELECT oid::int FROM pg_database WHERE datname = CASE WHEN lower(name) = 'master' THEN 'postgres' ELSE lower(name) END $$;
CREATE OR REPLACE FUNCTION public.tsql_dateadd_day(d date, n int) RETURNS date LANGUAGE sql IMMUTABLE AS $$ SELECT d + n $$;
CREATE OR REPLACE FUNCTION public.tsql_dateadd_day(d timestamp, n int) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$ SELECT d + n * interval '1 day' $$;
CREATE OR REPLACE FUNCTION public.tsql_dateadd(d date, i interval) RETURNS date LANGUAGE sql IMMUTABLE AS $$ SELECT (d + i)::date $$;
CREATE OR REPLACE FUNCTION public.tsql_dateadd(d timestamp, i interval) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$ SELECT d + i $$;
CREATE SCHEMA IF NOT EXISTS sys;
CREATE OR REPLACE VIEW sys.database_files AS SELECT 1 AS file_id, 0 AS type, current_database()::text AS name,
  (pg_database_size(current_database()) / 8192)::int AS size;
CREATE OR REPLACE FUNCTION public.fileproperty(file text, property text) RETURNS int LANGUAGE sql STABLE
  AS $$ SELECT CASE WHEN lower(property) = 'spaceused' THEN (SELECT sum(pg_total_relation_size(oid)) / 8192 FROM pg_class WHERE relkind IN ('r', 'm'))::int END $$;
CREATE OR REPLACE FUNCTION public.tsql_support_2() RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT 1 $$;
";
        using var cmd = new NpgsqlCommand(sql, c);
        cmd.ExecuteNonQuery();
    }

    public bool Exists(string database)
    {
        using var c = Connect("postgres");
        using var cmd = new NpgsqlCommand("SELECT count(*) FROM pg_database WHERE datname = $1", c);
        cmd.Parameters.Add(new NpgsqlParameter { Value = PgName(database) });
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    public void CreateDatabase(string name)
    {
        if (Exists(name)) throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
        using (var c = Connect("postgres"))
        using (var cmd = new NpgsqlCommand("CREATE DATABASE " + Translator.Quote(PgName(name)) + " TEMPLATE template0 ENCODING 'UTF8'", c))
            cmd.ExecuteNonQuery();
        Open(name).Dispose();
    }

    public void DropDatabase(string name, bool ifExists)
    {
        if (!Exists(name)) { if (ifExists) return; throw new SqlError(3701, "Cannot drop the database '" + name + "', because it does not exist."); }
        using var c = Connect("postgres");
        // DROP DATABASE is run WITH (FORCE), which ends any open connections to it. SQL Server
        // instead refuses to drop a database that is in use.
        using var cmd = new NpgsqlCommand("DROP DATABASE " + Translator.Quote(PgName(name)) + " WITH (FORCE)", c);
        cmd.ExecuteNonQuery();
        lock (ready) ready.Remove(PgName(name));
    }

    static int Main(string[] args)
    {
        string pg = "Host=127.0.0.1;Port=54330;Username=postgres", login = "oblebex:oblebex";
        int port = 14330;
        string createDb = null, script = null, dropDb = null;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--postgres": pg = args[++i]; break;
                case "--port": port = int.Parse(args[++i]); break;
                case "--login": login = args[++i]; break;
                case "--create": createDb = args[++i]; script = args[++i]; break;
                case "--drop": dropDb = args[++i]; break;
                default: Console.Error.WriteLine("Unknown argument " + args[i]); return 2;
            }
        }
        var server = new Server(pg, login);
        if (dropDb != null) server.DropDatabase(dropDb, true);
        if (createDb != null)
        {
            if (server.Exists(createDb)) return 0;
            server.CreateDatabase(createDb);
            var results = new List<Result>();
            var session = new Session(server, createDb);
            try { new Interpreter(session, results).RunText(File.ReadAllText(script)); }
            catch (SqlError e) { results.Add(new Result { ErrorMessage = e.Message }); }
            catch (PostgresException e) { results.Add(new Result { ErrorMessage = Values.Error(e).Message }); }
            var failed = results.Where(r => r.ErrorMessage != null).ToList();
            foreach (var f in failed) Console.Error.WriteLine(f.ErrorMessage);
            if (failed.Count > 0) { server.DropDatabase(createDb, true); return 1; }
            return 0;
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() =>
            {
                using (client)
                {
                    try { new Session(server, client.GetStream()).Serve(); }
                    catch (Exception e) { Console.Error.WriteLine(e); }
                }
            }) { IsBackground = true }.Start();
        }
    }
}
