/*
 * Wraps every exchange with the central server as one HTTP request carrying and returning JSON
 * text, with a bearer token from sign-on attached to each later request. The static LogIn,
 * LogInWith and Resume methods build a connection and fill in its token, company, name and user,
 * so they must come first. Every instance command then goes through Post and the four-argument
 * Send, which apply the per-call timeout and turn HTTP failures into RemoteDataException, or, for
 * Resume only, a 401 into LoginEndedException. Commands that can run long raise
 * TimeoutMilliseconds for their own request and restore it in a finally block. Call sends a
 * reflected method's arguments as a JSON array and writes out and ref values back into the
 * argument array, while OwnerLogin, CompanyEntry and AdminInformation turn parsed answers into
 * objects, using defaults for missing fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using OBLEBEX.Data;

namespace OBLEBEX.Remote
{
    /// <summary>
    /// The program's connection to the ObleBex server. Every command is one
    /// HTTP call; the server answers in JSON.
    /// </summary>
    internal sealed class ServerConnection
    {
        /// <summary>
        /// The server address without trailing slashes; every request URL is this value plus a path
        /// that starts with a slash.
        /// </summary>
        private readonly string baseUrl;
        /// <summary>
        /// Bearer token from sign-on or resume; Send attaches it only while it is not null, and
        /// LogOut sets it back to null.
        /// </summary>
        private string token;

        /// <summary>Which company has been logged in to.</summary>
        public string CompanyCode { get; private set; }
        /// <summary>Who has been logged in.</summary>
        public string UserName { get; private set; }

        /// <summary>The server address given at log-in.</summary>
        public string Address
        {
            get { return this.baseUrl; }
        }

        /// <summary>Who is logged in, as the server describes them.</summary>
        public LoggedInUser User { get; private set; }

        /// <summary>
        /// How long one command waits for its answer, in milliseconds. Slow
        /// commands raise this for their own call and put it back after.
        /// </summary>
        public int TimeoutMilliseconds { get; set; }

        /// <summary>
        /// Instances come from the static sign-on methods, which fill in the token and user
        /// afterwards; ForgotPassword also makes one, which never gets a token.
        /// </summary>
        private ServerConnection(string baseUrl)
        {
            // Trimming keeps the joined URL from having a doubled slash: a base ending in "/"
            // followed by "/api/login" would otherwise give "//api/login".
            this.baseUrl = baseUrl.TrimEnd('/');
            // Two minutes by default; the long-running commands raise it with Math.Max, so a
            // larger value set by a caller is kept as it is.
            this.TimeoutMilliseconds = 120000;
        }

        /// <summary>
        /// Signs on with the company code, the name and the password; the
        /// server hands back who the name stands for.
        /// </summary>
        public static ServerConnection LogIn(string baseUrl, string companyCode,
                                             string userName, string password)
        {
            // An ordinary sign-on never asks the server to keep the login.
            return LogInWith(baseUrl, companyCode, userName, password, false);
        }

        /// <summary>
        /// Signs on; with keepLoggedIn the server is asked to let this log-in
        /// stay signed on, so it can be resumed later.
        /// </summary>
        public static ServerConnection LogInWith(string baseUrl, string companyCode,
                                                 string userName, string password,
                                                 bool keepLoggedIn)
        {
            // The new connection has no token yet, so the login request goes out without an
            // Authorization header.
            ServerConnection connection = new ServerConnection(baseUrl);
            // Every string goes through Text, so a null argument is sent as an empty JSON string
            // and quotes or backslashes are escaped; the machine name goes with each login.
            string answer = connection.Post("/api/login",
                "{\"companyCode\":" + Text(companyCode) + ",\"userName\":" + Text(userName) +
                ",\"password\":" + Text(password) + ",\"machineName\":" + Text(Environment.MachineName) +
                ",\"keepLoggedIn\":" + (keepLoggedIn ? "true" : "false") + "}");
            Dictionary<string, object> envelope = RpcJson.Parse(answer) as Dictionary<string, object>;
            object token;
            // The token is the only required field: a non-object answer, a missing token or a
            // non-string token all fail the sign-on with a RemoteDataException.
            if (envelope == null || !envelope.TryGetValue("token", out token) || !(token is string))
            {
                throw new RemoteDataException("The ObleBex server gave an answer the program cannot read.");
            }
            connection.token = (string)token;
            connection.CompanyCode = companyCode;
            connection.UserName = userName;
            object who;
            // The user object is optional; when it is missing, null reaches LoggedInUser.From
            // together with the typed name and company code.
            envelope.TryGetValue("user", out who);
            connection.User = LoggedInUser.From(who as Dictionary<string, object>, userName, companyCode);
            // Recorded so callers can tell a kept login, whose Token can be saved and handed to
            // Resume later.
            connection.KeptLoggedIn = keepLoggedIn;
            return connection;
        }

        /// <summary>Whether this is a stay-signed-on log-in.</summary>
        public bool KeptLoggedIn { get; private set; }

        /// <summary>The token this log-in holds; null once logged out.</summary>
        internal string Token
        {
            get { return this.token; }
        }

        /// <summary>
        /// Signs on again with the token a previous log-in was given. Null if
        /// the server no longer accepts that token, in which case only a new
        /// sign-on will do.
        /// </summary>
        public static ServerConnection Resume(string baseUrl, string token,
                                              string companyCode, string userName)
        {
            ServerConnection connection = new ServerConnection(baseUrl);
            // The saved token is set before the request so that Send sends it as the bearer
            // header.
            connection.token = token;
            connection.CompanyCode = companyCode;
            connection.UserName = userName;
            // A resumed login is always treated as a kept one.
            connection.KeptLoggedIn = true;
            string answer;
            try
            {
                // The extra true makes a 401 answer raise LoginEndedException instead of
                // RemoteDataException; other failures, such as an unreachable server, still throw
                // to the caller.
                answer = connection.Send("GET", "/api/me", null, true);
            }
            catch (LoginEndedException)
            {
                // A refused token yields null rather than an exception, so callers can fall back
                // to a fresh sign-on.
                return null;
            }
            connection.User = LoggedInUser.From(RpcJson.Parse(answer) as Dictionary<string, object>,
                                                userName, companyCode);
            return connection;
        }

        /// <summary>Sets a new password for the logged-in user.</summary>
        public void ChangePassword(string currentPassword, string newPassword)
        {
            this.Post("/api/me/password",
                "{\"currentPassword\":" + Text(currentPassword) + ",\"newPassword\":" + Text(newPassword) + "}");
            // Cleared only after Post returns; if the server refuses the current password, Post
            // throws and the flag keeps its value.
            this.User.MustChangePassword = false;
        }

        /// <summary>Sends the scanned text and the blanks to fill to the server; the wording comes back.</summary>
        public string ReadLeaseWording(string scannedText, IEnumerable<KeyValuePair<string, string>> blanks)
        {
            // Builds the blanks as a JSON array of name/help objects; with no blanks it stays
            // "[]".
            StringBuilder blankList = new StringBuilder();
            blankList.Append('[');
            bool first = true;
            foreach (KeyValuePair<string, string> blank in blanks)
            {
                // A comma goes before every entry but the first, so two blanks give [{...},{...}].
                if (!first)
                {
                    blankList.Append(',');
                }
                first = false;
                blankList.Append("{\"name\":" + Text(blank.Key) + ",\"help\":" + Text(blank.Value) + "}");
            }
            blankList.Append(']');
            // Reading a lease can take minutes.
            int waitedAtMost = this.TimeoutMilliseconds;
            // At least five minutes for this one request: the default 120000 becomes 300000, while
            // a caller's 400000 stays 400000.
            this.TimeoutMilliseconds = Math.Max(waitedAtMost, 300000);
            try
            {
            Dictionary<string, object> reading = RpcJson.Parse(this.Post("/api/lease-wording/read",
                "{\"text\":" + Text(scannedText) + ",\"blanks\":" + blankList + "}")) as Dictionary<string, object>;
            object wording;
            // Anything other than an object holding a string "wording" yields "", so callers never
            // receive null.
            return reading != null && reading.TryGetValue("wording", out wording) ? wording as string ?? "" : "";
            }
            finally
            {
                // Restored in finally, so a timeout or server error does not leave the raised
                // limit on later commands.
                this.TimeoutMilliseconds = waitedAtMost;
            }
        }

        /// <summary>The staff logins of this company.</summary>
        public List<StaffLogin> ListUsers()
        {
            // Anything but a JSON array gives an empty list, and array items that are not objects
            // are dropped by OfType before StaffLogin.From sees them.
            return RpcJson.Parse(this.Send("GET", "/api/users", null)) is List<object> lines
                ? lines.OfType<Dictionary<string, object>>().Select(StaffLogin.From).ToList()
                : new List<StaffLogin>();
        }

        /// <summary>Adds a staff login with its first password.</summary>
        public void AddUser(StaffLogin user, string password, bool mustChangePassword)
        {
            this.Post("/api/users", user.ToJson(password, mustChangePassword));
        }

        /// <summary>Changes a staff login.</summary>
        public void UpdateUser(StaffLogin user)
        {
            // The user name is escaped into the path, so names with spaces or slashes still
            // address one login; ToJson gets null for the password and false for the must-change
            // flag.
            this.Send("PUT", "/api/users/" + Uri.EscapeDataString(user.UserName), user.ToJson(null, false));
        }

        /// <summary>Gives one of the staff a new password.</summary>
        public void ResetPassword(string userName, string newPassword, bool mustChangePassword)
        {
            // The address the email went to is discarded, but the call still sets EmailProblem.
            ResetPassword(userName, newPassword, mustChangePassword, false);
        }

        /// <summary>As above, and with emailIt given the new password goes out to their email address too.</summary>
        public string ResetPassword(string userName, string newPassword, bool mustChangePassword, bool emailIt)
        {
            Dictionary<string, object> answer = RpcJson.Parse(this.Post(
                "/api/users/" + Uri.EscapeDataString(userName) + "/password",
                "{\"newPassword\":" + Text(newPassword) + ",\"mustChangePassword\":" +
                (mustChangePassword ? "true" : "false") + ",\"emailIt\":" + (emailIt ? "true" : "false") + "}"))
                as Dictionary<string, object>;
            // EmailProblem is overwritten on every reset that gets an answer, and is null when the
            // answer has no string emailProblem; if Post throws, the previous value stays.
            object emailedTo;
            // The password is changed whatever the email did; keep why it could not go out.
            EmailProblem = answer != null && answer.TryGetValue("emailProblem", out object problem)
                                        ? problem as String : null;
            // Null unless the answer names a string emailedTo, so a null return means no address
            // was reported.
            return answer != null && answer.TryGetValue("emailedTo", out emailedTo) ? emailedTo as String : null;
        }

        /// <summary>Why an emailed password could not be sent (the saved password stands either way).</summary>
        public string EmailProblem { get; private set; }

        /// <summary>Asks the server to send a login a temporary password by email.</summary>
        public static string ForgotPassword(string baseUrl, string companyCode, string userName)
        {
            // Static because nobody is signed in: the fresh connection carries no token, and its
            // 30000 ms limit replaces the two-minute default for this request only.
            Dictionary<string, object> answer = RpcJson.Parse(new ServerConnection(baseUrl)
                { TimeoutMilliseconds = 30000 }.Post("/api/forgot-password",
                "{\"companyCode\":" + Text(companyCode) +
                ",\"userName\":" + Text(userName) + "}")) as Dictionary<string, object>;
            object message;
            // The server's own string message wins; otherwise a fixed wording is returned that
            // does not say whether the login exists.
            return answer != null && answer.TryGetValue("message", out message) && message is String
                ? (string)message
                : "If this login has an email address, a temporary password is on its way.";
        }

        /// <summary>The change history between two days, optionally for one user and one area.</summary>
        public List<ChangeLogLine> ChangeLog(DateTime fromDay, DateTime toDay, string userName, string area, int max)
        {
            // Turns a day boundary into an escaped UTC timestamp; the format copies 'T' and 'Z'
            // literally, and ToUniversalTime treats unspecified values as local, so in a zone two
            // hours ahead local midnight goes out as 22:00 of the previous UTC day.
            Func<DateTime, string> at = delegate(DateTime d)
            {
                return Uri.EscapeDataString(d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ",
                                            CultureInfo.InvariantCulture));
            };
            // Times of day are dropped with .Date, and the end is the midnight that starts the day
            // after toDay, so passing the same day twice spans a full 24 hours; an empty user or
            // area is left out of the query instead of being sent blank.
            string query = "?fromUtc=" + at(fromDay.Date) + "&toUtc=" + at(toDay.Date.AddDays(1)) +
                           "&max=" + max.ToString(CultureInfo.InvariantCulture) +
                           (String.IsNullOrEmpty(userName) ? "" : "&user=" + Uri.EscapeDataString(userName)) +
                           (String.IsNullOrEmpty(area) ? "" : "&area=" + Uri.EscapeDataString(area));
            // Same shape rule as ListUsers: a non-array answer gives an empty list, and non-object
            // items are skipped.
            return RpcJson.Parse(this.Send("GET", "/api/changelog" + query, null)) is List<object> lines
                ? lines.OfType<Dictionary<string, object>>().Select(ChangeLogLine.From).ToList()
                : new List<ChangeLogLine>();
        }

        // ------------------------------------------------------------------
        // The administrator's commands over the companies.
        // ------------------------------------------------------------------

        /// <summary>The administrator's screen for SYSTEM INFORMATION.</summary>
        public AdminInformation AdminInfo()
        {
            // A non-object answer becomes an empty dictionary, so From fills every field with its
            // default instead of failing.
            return AdminInformation.From(RpcJson.Parse(this.Send("GET", "/api/admin/info", null))
                                             as Dictionary<string, object> ?? new Dictionary<string, object>());
        }

        /// <summary>The companies on the server, and how they are doing.</summary>
        public List<CompanyEntry> ListCompanies()
        {
            return RpcJson.Parse(this.Send("GET", "/api/admin/companies", null)) is List<object> lines
                ? lines.OfType<Dictionary<string, object>>().Select(CompanyEntry.From).ToList()
                : new List<CompanyEntry>();
        }

        /// <summary>Opens a company and hands back the first login for it to sign on with.</summary>
        public Tuple<string, string> CreateCompany(string companyCode, string name,
                                                   string ownerUserName, string ownerDisplayName)
        {
            // No email and no welcome letter; the null email reaches the server as an empty string
            // through Text.
            OwnerLogin login = this.CreateCompany(companyCode, name, ownerUserName, ownerDisplayName, null, false);
            // Only the owner's name and password are kept from the fuller OwnerLogin.
            return Tuple.Create(login.OwnerUserName, login.Password);
        }

        /// <summary>
        /// Opens a company and, if asked, has the server send the owner a
        /// welcome letter with their code, name and first password.
        /// </summary>
        public OwnerLogin CreateCompany(string companyCode, string name,
                                        string ownerUserName, String ownerDisplayName,
                                        string ownerEmail, bool sendWelcome)
        {
            // Saved for the finally block; the limit rises to at least 300000 ms for this request.
            int waitedAtMost = this.TimeoutMilliseconds;
            this.TimeoutMilliseconds = Math.Max(waitedAtMost, 300000);  // building a company db is slow
            try
            {
                // OwnerLogin.From throws when the owner name or password is missing; the code it
                // gets is trimmed and upper-cased, so " ab1 " becomes "AB1", and the trimmed name
                // is used only if the server names no company. Trim means companyCode and name
                // must not be null.
                return OwnerLogin.From(RpcJson.Parse(this.Post("/api/admin/companies",
                    "{\"companyCode\":" + Text(companyCode) + ",\"name\":" + Text(name) +
                    ",\"ownerUserName\":" + Text(ownerUserName) + ",\"ownerDisplayName\":" + Text(ownerDisplayName) +
                    ",\"ownerEmail\":" + Text(ownerEmail) + ",\"sendWelcome\":" + (sendWelcome ? "true" : "false") + "}"))
                    as Dictionary<string, object>, companyCode.Trim().ToUpperInvariant(), name.Trim());
            }
            finally
            {
                this.TimeoutMilliseconds = waitedAtMost;
            }
        }

        /// <summary>Sends a company's welcome letter again.</summary>
        public void SendWelcomeEmail(string companyCode, string ownerUserName,
                                     string password, string email)
        {
            // The caller supplies the password, since a connection keeps no owner passwords.
            this.Post("/api/admin/companies/" + Uri.EscapeDataString(companyCode) + "/welcome-email",
                "{\"ownerUserName\":" + Text(ownerUserName) + ",\"password\":" + Text(password) +
                ",\"email\":" + Text(email) + "}");
        }

        /// <summary>Sets whether a company may send email through the server.</summary>
        public void SetCompanyEmail(string companyCode, bool allow)
        {
            this.Send("PUT", "/api/admin/companies/" + Uri.EscapeDataString(companyCode) +
                             "/email-sending", "{\"allow\":" + (allow ? "true" : "false") + "}");
        }

        /// <summary>Switches a company on or off; hands back the server's message.</summary>
        public string SetCompanyActive(string companyCode, bool isActive)
        {
            // Saved and restored in finally; at least ten minutes (600000 ms) for this request.
            int waitedAtMost = this.TimeoutMilliseconds;
            this.TimeoutMilliseconds = Math.Max(waitedAtMost, 600000);  // closing one logs people off
            try
            {
            string answer = this.Send("PUT", "/api/admin/companies/" + Uri.EscapeDataString(companyCode) +
                "/active", "{\"isActive\":" + (isActive ? "true" : "false") + "}");
            // A blank answer body is not parsed at all and yields ""; a non-object answer or a
            // missing or non-string message also yields "".
            Dictionary<string, object> envelope = String.IsNullOrWhiteSpace(answer) ? null
                                                  : RpcJson.Parse(answer) as Dictionary<string, object>;
            object message;
            return envelope != null && envelope.TryGetValue("message", out message) ? message as string ?? "" : "";
            }
            finally
            {
                this.TimeoutMilliseconds = waitedAtMost;
            }
        }

        /// <summary>Deletes a company; hands back the folder it is archived in and until when it is kept.</summary>
        public Tuple<string, DateTime> DeleteCompany(string companyCode, string confirmCode)
        {
            // The same save-and-restore as SetCompanyActive, with at least 600000 ms.
            int waitedAtMost = this.TimeoutMilliseconds;
            this.TimeoutMilliseconds = Math.Max(waitedAtMost, 600000);  // moving a whole folder takes a while
            try
            {
            Dictionary<string, object> envelope = RpcJson.Parse(this.Post("/api/admin/companies/" +
                Uri.EscapeDataString(companyCode) + "/delete",
                "{\"confirmCode\":" + Text(confirmCode) + "}")) as Dictionary<string, object>;
            object folder, until;
            // Both keys must be present, though their values may still be something other than
            // strings.
            if (envelope == null || !envelope.TryGetValue("archiveFolder", out folder) ||
                !envelope.TryGetValue("keepUntilUtc", out until))
            {
                throw new RemoteDataException("The ObleBex server gave an answer the program cannot read.");
            }
            // A folder value that is not a string becomes null; a keep-until that is not text or
            // cannot be parsed falls back to the current UTC time.
            return Tuple.Create(folder as String, CompanyEntry.Utc(until as String) ?? DateTime.UtcNow);
            }
            finally
            {
                this.TimeoutMilliseconds = waitedAtMost;
            }
        }

        /// <summary>Gives a company's owner a fresh password; hands back the login to sign on with.</summary>
        public Tuple<string, string> NewOwnerPassword(string companyCode)
        {
            // With an empty company name, CompanyName comes from the server's company object, or
            // stays "" if the server gives none.
            OwnerLogin login = this.NewOwnerLogin(companyCode, "");
            return Tuple.Create(login.OwnerUserName, login.Password);
        }

        /// <summary>Gives a company's owner a fresh password; hands back the code and the password to sign on with.</summary>
        public OwnerLogin NewOwnerLogin(string companyCode, string companyName)
        {
            // Posts an empty body, so Send writes a zero-length request; the answer must carry
            // ownerUserName and ownerPassword or From throws.
            return OwnerLogin.From(RpcJson.Parse(this.Post("/api/admin/companies/" + Uri.EscapeDataString(companyCode) +
                "/owner-password", "")) as Dictionary<string, object>, companyCode, companyName);
        }

        /// <summary>The owner's name and password from a server answer.</summary>
        private static Tuple<string, string> OwnerPassword(Dictionary<string, object> answer)
        {
            object name, password;
            if (answer == null || !answer.TryGetValue("ownerUserName", out name) ||
                !answer.TryGetValue("ownerPassword", out password))
            {
                throw new RemoteDataException("The ObleBex server gave an answer the program cannot read.");
            }
            return Tuple.Create(name as String, password as String);
        }

        /// <summary>Ends the login.</summary>
        public void LogOut()
        {
            // A connection that is already logged out sends nothing, so a second LogOut makes no
            // request.
            if (this.token == null)
            {
                return;
            }
            try
            {
                this.Post("/api/logout", "");
            }
            catch (RemoteDataException)
            {
                // The server may be gone already; the token is dropped anyway.
            }
            // Reached after a normal logout and after a caught RemoteDataException; because Send
            // wraps unreachable-server and HTTP errors in that type, the token is cleared in both
            // cases.
            this.token = null;
        }

        /// <summary>
        /// Runs one command on the server by name, sending its arguments and
        /// reading back the result and any out or ref values.
        /// </summary>
        public object Call(string target, MethodInfo method, object[] args)
        {
            // Reflection supplies the declared parameter types, so each argument is serialized by
            // its declared type and not by its runtime type.
            ParameterInfo[] parameters = method.GetParameters();
            StringBuilder json = new StringBuilder("[");
            for (int i = 0; i < parameters.Length; i++)
            {
                if (i > 0)
                {
                    json.Append(',');
                }
                Type type = parameters[i].ParameterType;
                // Out parameters send null in their slot to keep positions aligned: (int a, out
                // string b, ref int c) with a=5 and c=7 sends [5,null,7].
                if (parameters[i].IsOut)
                {
                    json.Append("null");                       // an answer coming home: nothing to send
                }
                else
                {
                    // A ref parameter's type is T&, so its element type T is used for serializing.
                    json.Append(RpcJson.Serialize(args[i], type.IsByRef ? type.GetElementType() : type));
                }
            }
            json.Append(']');
            // Target and method name are escaped into the path /api/rpc/{target}/{method}.
            Dictionary<string, object> envelope = RpcJson.Parse(this.Post(
                "/api/rpc/" + Uri.EscapeDataString(target) + "/" + Uri.EscapeDataString(method.Name),
                json.ToString())) as Dictionary<string, object>;
            if (envelope == null)
            {
                throw new RemoteDataException("The ObleBex server gave an answer the program cannot read.");
            }
            object ok;
            // Anything but a boolean true in "ok" counts as failure, including a missing key or
            // the string "true", and is thrown as the exception ErrorFrom builds.
            if (!envelope.TryGetValue("ok", out ok) || !(ok is bool) || !(bool)ok)
            {
                throw ErrorFrom(envelope);
            }
            object outValues;
            envelope.TryGetValue("out", out outValues);
            // A missing or non-array "out" leaves the by-ref arguments untouched.
            List<object> outs = outValues as List<object> ?? new List<object>();
            int answered = 0;
            // Out values come back in the order of the by-ref parameters, out and ref alike,
            // because out parameters also have by-ref types; for the example above, an out list
            // ["x",8] sets b to "x" and c to 8, and extra entries are ignored.
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].ParameterType.IsByRef && answered < outs.Count)
                {
                    args[i] = RpcJson.ConvertTree(outs[answered++], parameters[i].ParameterType.GetElementType());
                }
            }
            object result;
            envelope.TryGetValue("result", out result);
            // Void methods return null without reading "result"; otherwise a missing result
            // reaches ConvertTree as null.
            return method.ReturnType == typeof(void) ? null : RpcJson.ConvertTree(result, method.ReturnType);
        }

        /// <summary>
        /// Turns the server's error back into the kind of exception it was,
        /// with the server's message.
        /// </summary>
        private static Exception ErrorFrom(Dictionary<string, object> answer)
        {
            // The envelope's kind selects the exception type, and the message falls back to a
            // fixed wording when it is missing or not a string.
            object kind;
            answer.TryGetValue("kind", out kind);
            object messageValue;
            answer.TryGetValue("message", out messageValue);
            string wording = messageValue as string ?? "The ObleBex server could not do this.";
            // Unknown or missing kinds become RemoteDataException: kind "KeyNotFound" gives
            // KeyNotFoundException, while "Timeout" would give RemoteDataException.
            switch (kind as string)
            {
                case "DuplicateName": return new DuplicateNameException(wording);
                case "Argument": return new ArgumentException(wording);
                case "InvalidOperation": return new InvalidOperationException(wording);
                case "Format": return new FormatException(wording);
                case "KeyNotFound": return new KeyNotFoundException(wording);
                default: return new RemoteDataException(wording);
            }
        }

        /// <summary>
        /// Every POST goes through here; callers with no payload pass "" rather than null, so a
        /// request body is still written.
        /// </summary>
        private string Post(string path, string body)
        {
            return this.Send("POST", path, body);
        }

        private string Send(string verb, string path, string body)
        {
            // Ordinary commands report a 401 as RemoteDataException; only Resume asks for
            // LoginEndedException.
            return this.Send(verb, path, body, false);
        }

        private string Send(string verb, string path, string body, bool loginEnded)
        {
            WebRequest request = WebRequest.Create(this.baseUrl + path);
            HttpWebRequest web = (HttpWebRequest)request;
            web.Method = verb;
            web.ContentType = "application/json; charset=utf-8";
            web.Accept = "application/json";
            // Timeout covers waiting for the response and ReadWriteTimeout covers stream reads and
            // writes, both taken from the current TimeoutMilliseconds, so a raised limit applies
            // only to requests sent while it is raised.
            web.Timeout = this.TimeoutMilliseconds;
            web.ReadWriteTimeout = this.TimeoutMilliseconds;
            if (this.token != null)
            {
                web.Headers[HttpRequestHeader.Authorization] = "Bearer " + this.token;
            }
            try
            {
                // GET requests pass null and send no body or ContentLength; an empty string still
                // sets ContentLength 0 and opens the request stream.
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    web.ContentLength = bytes.Length;
                    using (Stream stream = web.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                using (HttpWebResponse response = (HttpWebResponse)web.GetResponse())
                {
                    return ReadAll(response);
                }
            }
            catch (WebException error)
            {
                // No response means the request never got an HTTP answer, as with a refused
                // connection or a timeout, and the message then names the base address.
                HttpWebResponse answer = error.Response as HttpWebResponse;
                if (answer == null)
                {
                    throw new RemoteDataException("The program cannot reach the ObleBex server (" + this.baseUrl +
                        "): " + error.Message, error);
                }
                // The error response is disposed after its body has been read for the message.
                using (answer)
                {
                    if (loginEnded && answer.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new LoginEndedException();   // the server has ended this login
                    }
                    // Any other HTTP error, including a 401 on an ordinary command, becomes a
                    // RemoteDataException carrying the server's detail text or the status.
                    throw new RemoteDataException(ProblemText(ReadAll(answer), (int)answer.StatusCode), error);
                }
            }
        }

        /// <summary>
        /// The server's wording for a refusal, taken from its JSON answer; a
        /// server that gives no wording gets a plain message with the status.
        /// </summary>
        private static string ProblemText(string json, int status)
        {
            // A FormatException from parsing is caught so a non-JSON error page still gets the
            // status message; a detail is used only as a non-empty string, so status 500 with an
            // HTML body gives "...answered with error 500."
            try
            {
                Dictionary<string, object> problem = RpcJson.Parse(json) as Dictionary<string, object>;
                object detail;
                if (problem != null && problem.TryGetValue("detail", out detail) && detail is string && ((string)detail).Length > 0)
                {
                    return (string)detail;
                }
            }
            catch (FormatException)
            {
                // Not JSON: a plain message does.
            }
            return "The ObleBex server answered with error " + status + ".";
        }

        /// <summary>
        /// Bodies are always decoded as UTF-8, whatever charset the response declares.
        /// </summary>
        private static string ReadAll(WebResponse response)
        {
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>A string as a JSON string literal.</summary>
        internal static string Text(string s)
        {
            // Null becomes an empty JSON string, so the hand-built bodies never carry a JSON null
            // for these fields.
            return RpcJson.Serialize(s ?? "", typeof(string));
        }
    }

    /// <summary>A company owner's login as the server hands it out, with its welcome letter.</summary>
    internal sealed class OwnerLogin
    {
        public string CompanyCode { get; set; }
        public string CompanyName { get; set; }
        public string OwnerUserName { get; set; }
        public string Password { get; set; }
        /// <summary>Where the welcome letter would go.</summary>
        public string Email { get; set; }
        public string WelcomeSubject { get; set; }
        public string WelcomeText { get; set; }
        /// <summary>Whether the server sent the welcome letter.</summary>
        public bool WelcomeSent { get; set; }
        public string WelcomeProblem { get; set; }

        /// <summary>
        /// The owner name and password keys must both be present or a RemoteDataException is
        /// thrown; the welcome and company objects are optional.
        /// </summary>
        internal static OwnerLogin From(Dictionary<string, object> answer, string companyCode, string companyName)
        {
            object name, password;
            if (answer == null || !answer.TryGetValue("ownerUserName", out name) ||
                !answer.TryGetValue("ownerPassword", out password))
            {
                throw new RemoteDataException("The ObleBex server gave an answer the program cannot read.");
            }
            object welcome;
            Dictionary<string, object> mail = answer.TryGetValue("welcome", out welcome)
                                              ? welcome as Dictionary<string, object> : null;
            // Reads one field of the welcome object, giving null when there is no welcome object
            // or no such key.
            Func<string, object> part = delegate(string key)
            {
                object value;
                return mail != null && mail.TryGetValue(key, out value) ? value : null;
            };
            object answeredName;
            // The company's name as the server has it, if it said so.
            Dictionary<string, object> company = answer.TryGetValue("company", out answeredName)
                                                 ? answeredName as Dictionary<string, object> : null;
            // The server's company name is used only when it is a string; otherwise the name the
            // caller passed is kept.
            object namedCompany;
            // WelcomeSent is true exactly when the welcome object holds a string sentAtUtc; the
            // subject and text fall back to a fixed subject and an empty text.
            return new OwnerLogin
            {
                CompanyCode = companyCode,
                CompanyName = company != null && company.TryGetValue("name", out namedCompany) &&
                              namedCompany is String ? (string)namedCompany : companyName,
                OwnerUserName = name as String,
                Password = password as String,
                Email = part("to") as string,
                WelcomeSubject = part("subject") as string ?? "Welcome to ObleBex",
                WelcomeText = part("text") as String ?? "",
                WelcomeSent = part("sentAtUtc") is string,
                WelcomeProblem = part("problem") as string
            };
        }
    }

    /// <summary>A company as the server lists it for the administrator.</summary>
    internal sealed class CompanyEntry
    {
        public string CompanyCode { get; set; }
        public string Name { get; set; }
        public string DatabaseName { get; set; }
        public bool IsActive { get; set; }
        public int Users { get; set; }                 // how many staff it has
        public DateTime? CreatedAtUtc { get; set; }
        public DateTime? ActiveChangedAtUtc { get; set; }
        public string OffReason { get; set; }
        public DateTime? LastLoginAtUtc { get; set; }
        public bool IsProtected { get; set; }
        public DateTime? DeletableFromUtc { get; set; } // earliest it may be deleted
        public bool AllowObleBexEmail { get; set; }  // may it send email through the server
        public bool IsArchived { get; set; }           // deleted - folder kept for a while
        public DateTime? ArchivedAtUtc { get; set; }
        public string BusyWith { get; set; }
        public string LastProblem { get; set; }
        public string LeaseKind { get; set; }

        /// <summary>
        /// Parses a server timestamp as UTC: text without an offset is taken as UTC, and text with
        /// one is converted, so 10:00 at +02:00 becomes 08:00 UTC; null or unreadable text gives
        /// null.
        /// </summary>
        internal static DateTime? Utc(string text)
        {
            DateTime value;
            return text != null && DateTime.TryParse(text, CultureInfo.InvariantCulture,
                                                     DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value)
                ? (DateTime?)DateTime.SpecifyKind(value, DateTimeKind.Utc) : null;
        }

        /// <summary>
        /// Every field is optional: missing or wrongly typed strings become "" or null, booleans
        /// become false, and Users becomes 0 when ConvertTree gives null.
        /// </summary>
        internal static CompanyEntry From(Dictionary<string, object> json)
        {
            // Absent keys yield null here, so the casts below never throw on a missing field.
            Func<string, object> field = key => json.TryGetValue(key, out object value) ? value : null;
            return new CompanyEntry
            {
                CompanyCode = field("companyCode") as string ?? "",
                Name = field("name") as string ?? "",
                DatabaseName = field("databaseName") as string ?? "",
                IsActive = field("isActive") as bool? ?? false,
                Users = (int?)RpcJson.ConvertTree(field("users"), typeof(int?)) ?? 0,
                CreatedAtUtc = Utc(field("createdAtUtc") as string),
                ActiveChangedAtUtc = Utc(field("activeChangedAtUtc") as string),
                OffReason = field("offReason") as string,
                LastLoginAtUtc = Utc(field("lastLoginAtUtc") as string),
                IsProtected = field("isProtected") as bool? ?? false,
                DeletableFromUtc = Utc(field("deletableFromUtc") as string),
                AllowObleBexEmail = field("allowObleBexEmail") as bool? ?? false,
                IsArchived = field("isArchived") as bool? ?? false,
                ArchivedAtUtc = Utc(field("archivedAtUtc") as string),
                BusyWith = field("busyWith") as string,
                LastProblem = field("lastProblem") as string,
                LeaseKind = field("leaseKind") as string
            };
        }
    }

    /// <summary>What SYSTEM INFORMATION has to show: the server, the account book, and the size of each company.</summary>
    internal sealed class AdminInformation
    {
        public DateTime? ServerStartedAtUtc { get; set; }
        public string ServerMachine { get; set; }
        public int AccountsVersion { get; set; }
        public int AccountsLatestVersion { get; set; }
        public int LatestCompanyVersion { get; set; }
        public int ActiveLoginsLastHour { get; set; }
        public string EmailMode { get; set; }
        public List<CompanySize> Companies { get; set; }

        /// <summary>
        /// Missing keys and values that ConvertTree turns into null both give 0.
        /// </summary>
        private static int Int(Dictionary<string, object> json, string key)
        {
            object value;
            return json.TryGetValue(key, out value) ? (int?)RpcJson.ConvertTree(value, typeof(int?)) ?? 0 : 0;
        }

        internal static AdminInformation From(Dictionary<string, object> json)
        {
            object sizes;
            // A missing or non-array companies value gives an empty Companies list, and non-object
            // entries are skipped.
            List<object> lines = json.TryGetValue("companies", out sizes) ? sizes as List<object> : null;
            // ServerMachine defaults to "" and EmailMode to "Off" when they are absent or not
            // strings; a missing start time gives a null ServerStartedAtUtc.
            return new AdminInformation
            {
                ServerStartedAtUtc = CompanyEntry.Utc(json.TryGetValue("serverStartedAtUtc", out object started)
                                                      ? started as String : null),
                ServerMachine = json.TryGetValue("serverMachine", out object machine) ? machine as String ?? "" : "",
                AccountsVersion = Int(json, "accountsVersion"),
                AccountsLatestVersion = Int(json, "accountsLatestVersion"),
                LatestCompanyVersion = Int(json, "latestCompanyVersion"),
                ActiveLoginsLastHour = Int(json, "activeLoginsLastHour"),
                EmailMode = json.TryGetValue("emailMode", out object mode) ? mode as String ?? "Off" : "Off",
                Companies = (lines ?? new List<object>()).OfType<Dictionary<string, object>>().Select(company => new CompanySize
                {
                    CompanyCode = company.TryGetValue("companyCode", out object code) ? code as String ?? "" : "",
                    CarsInUse = Int(company, "carsInUse"),
                    Cars = Int(company, "cars"),
                    Drivers = Int(company, "drivers"),
                    RunningLeases = Int(company, "runningLeases"),
                    DatabaseMegabytes = company.TryGetValue("databaseMegabytes", out object database)
                                        ? (decimal?)RpcJson.ConvertTree(database, typeof(decimal?)) ?? 0m : 0m,
                    DesignVersion = Int(company, "designVersion"),
                    UsedMegabytes = company.TryGetValue("usedMegabytes", out object used)
                                    ? (decimal?)RpcJson.ConvertTree(used, typeof(decimal?)) ?? 0m : 0m,
                    MaxMegabytes = company.TryGetValue("maxMegabytes", out object max)
                                   ? (decimal?)RpcJson.ConvertTree(max, typeof(decimal?)) : null,
                    Problem = company.TryGetValue("problem", out object problem) ? problem as String : null
                }).ToList()
            };
        }

        /// <summary>One company's size against the size its database is allowed to be.</summary>
        internal sealed class CompanySize
        {
            public string CompanyCode { get; set; }
            public int CarsInUse { get; set; }
            public int Cars { get; set; }
            public int Drivers { get; set; }
            public int RunningLeases { get; set; }
            public decimal DatabaseMegabytes { get; set; }
            public decimal UsedMegabytes { get; set; }
            /// <summary>
            /// Stays null when the server gives no maximum, while the other megabyte sizes default
            /// to 0.
            /// </summary>
            public decimal? MaxMegabytes { get; set; }
            public int DesignVersion { get; set; }
            public string Problem { get; set; }
        }
    }
}
