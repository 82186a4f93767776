/*
 * Stand-in for the ObleBex central server (not the real one): a small HTTP server for running and
 * testing the program in server mode on one machine. It listens on 127.0.0.1 at the given port and
 * serves the JSON API the program's ServerConnection calls: sign-in, logins, change log, the
 * administrator's companies, lease wording, repository calls (run on the program's own repository
 * classes over each company's database) and the update pointer file. Everything it keeps lives in
 * the data folder it is given.
 *
 *   mono ObleBexServer.exe --port 8089 --data <folder> --admin-password <password>
 *        [--admin-company ADMIN] [--admin-user admin]
 *        [--sql "Data Source=127.0.0.1,14330;User ID=oblebex;Password=oblebex;Encrypt=False"]
 *        [--schema <Schema.sql>] [--max-megabytes 10240]
 *
 * --max-megabytes is each company database's size limit, as the Admin page and the start-up space
 * warning measure it (the default is SQL Server Express's 10 GB per database).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace ObleBexServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host host;
            try { host = Host.Start(args); }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
            Console.WriteLine("ObleBex server stand-in listening on " + host.Address + " (data in " + host.DataFolder + ")");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    /// <summary>A refusal: the status and the detail the client shows.</summary>
    internal sealed class Refusal : Exception
    {
        public int Status { get; private set; }
        public Refusal(int status, string detail) : base(detail) { Status = status; }
    }

    /// <summary>The running server.</summary>
    public sealed class Host : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        internal readonly Api Api;
        public string Address { get; private set; }
        public string DataFolder { get; private set; }

        private Host(Api api, int port, string dataFolder)
        {
            Api = api;
            DataFolder = dataFolder;
            Address = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
            listener.Prefixes.Add(Address + "/");
            listener.Prefixes.Add("http://localhost:" + port.ToString(CultureInfo.InvariantCulture) + "/");
        }

        /// <summary>Reads the command line, makes the super administrator on a first start, and starts listening.</summary>
        public static Host Start(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (!args[i].StartsWith("--")) throw new ArgumentException("Unknown argument: " + args[i]);
                options[args[i].Substring(2)] = args[i + 1];
            }
            Func<string, string, string> option = (name, otherwise) => options.TryGetValue(name, out string v) ? v : otherwise;
            int port;
            if (!int.TryParse(option("port", ""), out port)) throw new ArgumentException("Give the port: --port 8089");
            string data = option("data", null);
            if (string.IsNullOrWhiteSpace(data)) throw new ArgumentException("Give the data folder: --data <folder>");
            string schema = option("schema", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql"));
            var api = new Api(new Store(data),
                option("sql", "Data Source=127.0.0.1,14330;User ID=oblebex;Password=oblebex;Encrypt=False"), schema,
                decimal.Parse(option("max-megabytes", "10240"), CultureInfo.InvariantCulture));
            api.MakeAdministrator(option("admin-company", "ADMIN"), option("admin-user", "admin"), option("admin-password", null));
            var host = new Host(api, port, Path.GetFullPath(data));
            host.listener.Start();
            new Thread(host.Listen) { IsBackground = true, Name = "listener" }.Start();
            return host;
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { if (!listener.IsListening) return; continue; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            int status = 200;
            string body, type = "application/json; charset=utf-8";
            byte[] raw = null;
            try
            {
                string text;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                string url = context.Request.RawUrl;
                string path = url.Contains("?") ? url.Substring(0, url.IndexOf('?')) : url;
                // Split before unescaping, so an escaped "/" stays inside its segment.
                string[] segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
                if (segments.Length == 2 && segments[0] == "download" && context.Request.HttpMethod == "GET")
                {
                    raw = Api.Download(segments[1]);
                    type = "application/octet-stream";
                    body = null;
                }
                else
                {
                    string header = context.Request.Headers["Authorization"] ?? "";
                    string token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
                    body = Api.Route(context.Request.HttpMethod, segments, context.Request.QueryString, text, token);
                }
            }
            catch (Refusal refusal)
            {
                status = refusal.Status;
                body = Api.Json(new Dictionary<string, object> { { "detail", refusal.Message } });
            }
            catch (FormatException ex)
            {
                status = 400;
                body = Api.Json(new Dictionary<string, object> { { "detail", "The server could not read the request: " + ex.Message } });
            }
            catch (Exception ex)
            {
                status = 500;
                body = Api.Json(new Dictionary<string, object> { { "detail", "The server could not do this: " + ex.Message } });
                Console.Error.WriteLine(ex);
            }
            try
            {
                byte[] bytes = raw ?? Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.OutputStream.Close();
            }
            catch (Exception) { /* the client went away */ }
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }
}
