/*
 * Stand-in for the central server (not the real one): the /api routes. Sign-in and sessions, the
 * owner's logins and change log, the administrator's companies (each with its own database made
 * from the program's schema script, and its own files folder), reading lease wording, and the
 * update files. Refusals are 4xx with {"detail"}; every 2xx answer is JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using OBLEBEX.Data;

namespace ObleBexServer
{
    /// <summary>Who a request comes from.</summary>
    internal sealed class Session
    {
        public TokenRecord Token;
        public CompanyRecord Company;
        public UserRecord User;
    }

    internal sealed partial class Api
    {
        private const int WrongTriesBeforeLock = 5;
        /// <summary>A switched-off company may be switched on again freely this long, and deleted after it.</summary>
        private const int DaysBeforeDelete = 30;
        private readonly Store store;
        private readonly string sqlServer;
        private readonly string schemaFile;
        private readonly decimal maxMegabytes;
        private readonly DateTime startedUtc = DateTime.UtcNow;
        /// <summary>One lock over the logins, companies and tokens; repository calls run outside it.</summary>
        private readonly object gate = new object();

        public Api(Store store, string sqlServer, string schemaFile, decimal maxMegabytes)
        {
            this.store = store;
            this.sqlServer = sqlServer;
            this.schemaFile = schemaFile;
            this.maxMegabytes = maxMegabytes;
        }

        internal static string Json(object value)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value);
        }

        private static string Stamp(DateTime? utc)
        {
            return utc.HasValue ? utc.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) : null;
        }

        /// <summary>The super administrator's login, made on the first start.</summary>
        public void MakeAdministrator(string companyCode, string userName, string password)
        {
            lock (gate)
            {
                if (store.State.Companies.Any(c => c.IsAdministration)) return;
                if (string.IsNullOrEmpty(password)) throw new ArgumentException("First start: give the super administrator's password: --admin-password <password>");
                store.State.Companies.Add(new CompanyRecord
                {
                    Code = companyCode.Trim().ToUpperInvariant(), Name = "Administration", IsAdministration = true, IsActive = true,
                    CreatedAtUtc = DateTime.UtcNow, Users = new List<UserRecord> { new UserRecord
                    {
                        UserName = userName, DisplayName = "Administrator", IsSuperAdmin = true, IsActive = true,
                        PasswordHash = Store.HashPassword(password)
                    } }
                });
                store.Save();
            }
        }

        public string ConnectionString(CompanyRecord company)
        {
            return new SqlConnectionStringBuilder(sqlServer) { InitialCatalog = company.DatabaseName }.ConnectionString;
        }

        public byte[] Download(string name)
        {
            if (name.Contains("..") || name.IndexOfAny(new[] { '/', '\\' }) >= 0) throw new Refusal(404, "No such file.");
            string file = Path.Combine(store.DownloadFolder, name);
            if (!File.Exists(file)) throw new Refusal(404, "No such file.");
            return File.ReadAllBytes(file);
        }

        public string Route(string verb, string[] s, NameValueCollection query, string text, string token)
        {
            if (s.Length < 2 || s[0] != "api") throw new Refusal(404, "There is no such command.");
            Dictionary<string, object> body = text.Trim().Length == 0 ? new Dictionary<string, object>()
                : OBLEBEX.Data.RpcJson.Parse(text) as Dictionary<string, object> ?? new Dictionary<string, object>();
            string route = verb + " " + string.Join("/", s.Skip(1).Select((p, i) => i > 0 && IsName(s[1], i) ? "*" : p));
            if (route == "POST login") return LogIn(body);
            if (route == "POST forgot-password") return ForgotPassword(body);
            if (route == "POST rpc/*/*" && s.Length == 4) return Rpc(SessionOf(token), s[2], s[3], text);
            Session session = SessionOf(token);
            switch (route)
            {
                case "GET me": return Json(UserJson(session.Company, session.User));
                case "POST me/password": return ChangeOwnPassword(session, body);
                case "POST logout":
                    lock (gate) { store.State.Tokens.Remove(session.Token); store.Save(); }
                    return "{}";
                case "POST lease-wording/read": return Json(new Dictionary<string, object> { { "wording", Wording.Arrange(Str(body, "text")) } });
                case "GET users": return ListUsers(Owner(session));
                case "POST users": return AddUser(Owner(session), body);
                case "PUT users/*": return UpdateUser(Owner(session), s[2], body);
                case "POST users/*/password": return ResetPassword(Owner(session), s[2], body);
                case "GET changelog": return ChangeLog(Owner(session), query);
                case "GET admin/info": return AdminInfo(Admin(session));
                case "GET admin/companies": return ListCompanies(Admin(session));
                case "POST admin/companies": return CreateCompany(Admin(session), body);
                case "POST admin/companies/*/welcome-email": return WelcomeEmail(Admin(session), s[3], body);
                case "PUT admin/companies/*/email-sending": return SetEmail(Admin(session), s[3], body);
                case "PUT admin/companies/*/active": return SetActive(Admin(session), s[3], body);
                case "POST admin/companies/*/delete": return DeleteCompany(Admin(session), s[3], body);
                case "POST admin/companies/*/owner-password": return NewOwnerPassword(Admin(session), s[3]);
            }
            throw new Refusal(404, "There is no such command.");
        }

        /// <summary>Which path segments are names (a login, a company code, an RPC target) rather than words of the route.</summary>
        private static bool IsName(string first, int i)
        {
            return first == "users" ? i == 1 : first == "admin" ? i == 2 : first == "rpc";
        }

        private static string Str(Dictionary<string, object> body, string key)
        {
            return body.TryGetValue(key, out object v) ? v as string : null;
        }

        private static bool Flag(Dictionary<string, object> body, string key)
        {
            return body.TryGetValue(key, out object v) && v is bool && (bool)v;
        }

        // ---- sessions ----

        private Session SessionOf(string token)
        {
            lock (gate)
            {
                string hash = Store.TokenHash(token);
                TokenRecord found = token == null ? null : store.State.Tokens.FirstOrDefault(t => t.Hash == hash);
                DateTime now = DateTime.UtcNow;
                CompanyRecord company = found == null ? null : store.Company(found.CompanyCode);
                UserRecord user = company == null ? null : company.User(found.UserName);
                if (found == null || now > found.ExpiresUtc || company == null || !company.IsActive || company.IsArchived
                    || user == null || !user.IsActive || user.IsLocked)
                {
                    if (found != null) { store.State.Tokens.Remove(found); store.Save(); }
                    throw new Refusal(401, "Your login has ended. Please log in again.");
                }
                found.LastSeenUtc = now;
                if (!found.Kept) found.ExpiresUtc = now + Store.IdleFor;
                return new Session { Token = found, Company = company, User = user };
            }
        }

        private static Session Owner(Session session)
        {
            if (!session.User.IsOwner) throw new Refusal(403, "Only the company's owner may do this.");
            return session;
        }

        private static Session Admin(Session session)
        {
            if (!session.User.IsSuperAdmin) throw new Refusal(403, "Only the ObleBex administrator may do this.");
            return session;
        }

        private static Dictionary<string, object> UserJson(CompanyRecord company, UserRecord user)
        {
            return new Dictionary<string, object>
            {
                { "userName", user.UserName }, { "displayName", user.DisplayName ?? user.UserName },
                { "isOwner", user.IsOwner }, { "isSuperAdmin", user.IsSuperAdmin }, { "canDelete", user.CanDelete || user.IsOwner },
                { "mustChangePassword", user.MustChangePassword }, { "pages", user.Pages },
                { "company", new Dictionary<string, object> { { "companyCode", company.Code }, { "name", company.Name } } }
            };
        }

        private string LogIn(Dictionary<string, object> body)
        {
            const string wrong = "The company code, user name or password is not right.";
            lock (gate)
            {
                CompanyRecord company = store.Company(Str(body, "companyCode"));
                if (company == null || company.IsArchived) throw new Refusal(401, wrong);
                if (!company.IsActive) throw new Refusal(403, "This company is switched off on the ObleBex server. Please call ObleBex.");
                UserRecord user = company.User(Str(body, "userName"));
                if (user == null) throw new Refusal(401, wrong);
                if (!user.IsActive) throw new Refusal(403, "This login is switched off. Please ask the owner of the company.");
                if (user.IsLocked) throw new Refusal(403, "This login is locked after too many wrong passwords. Please ask the owner of the company for a new password.");
                string password = Str(body, "password");
                DateTime now = DateTime.UtcNow;
                if (!Store.PasswordMatches(user.PasswordHash, password))
                {
                    if (user.TemporaryUntilUtc > now && Store.PasswordMatches(user.TemporaryHash, password))
                    {
                        // Used once: from now on it only lets the user choose their own password.
                        user.UsedTemporaryHash = user.TemporaryHash;
                        user.MustChangePassword = true;
                    }
                    else
                    {
                        user.IsLocked = ++user.WrongTries >= WrongTriesBeforeLock;
                        store.Save();
                        throw new Refusal(401, user.IsLocked ? "Too many wrong passwords: this login is now locked. Please ask the owner of the company for a new password." : wrong);
                    }
                }
                user.TemporaryHash = null;
                user.TemporaryUntilUtc = null;
                user.WrongTries = 0;
                user.LastLoginAtUtc = now;
                string token = Store.NewToken();
                bool keep = Flag(body, "keepLoggedIn");
                store.State.Tokens.Add(new TokenRecord
                {
                    Hash = Store.TokenHash(token), CompanyCode = company.Code, UserName = user.UserName,
                    Kept = keep, LastSeenUtc = now, ExpiresUtc = now + (keep ? Store.KeptFor : Store.IdleFor)
                });
                store.Save();
                return Json(new Dictionary<string, object> { { "token", token }, { "user", UserJson(company, user) } });
            }
        }

        private string ChangeOwnPassword(Session session, Dictionary<string, object> body)
        {
            string newPassword = Str(body, "newPassword") ?? "";
            lock (gate)
            {
                if (!Store.PasswordMatches(session.User.PasswordHash, Str(body, "currentPassword"))
                    && !Store.PasswordMatches(session.User.UsedTemporaryHash, Str(body, "currentPassword")))
                    throw new Refusal(403, "The current password is not right.");
                if (newPassword.Length < 8) throw new Refusal(400, "The new password needs at least 8 characters.");
                session.User.PasswordHash = Store.HashPassword(newPassword);
                session.User.MustChangePassword = false;
                session.User.UsedTemporaryHash = null;
                // Other computers need the new password; this one stays logged in.
                store.EndSessions(session.Company.Code, session.User.UserName, session.Token);
                store.Save();
            }
            if (!session.Company.IsAdministration)
                store.Log(session.Company.Code, session.User, "U", "Login", "Own password changed: " + session.User.UserName, null, null);
            return "{}";
        }

        private string ForgotPassword(Dictionary<string, object> body)
        {
            lock (gate)
            {
                CompanyRecord company = store.Company(Str(body, "companyCode"));
                UserRecord user = company == null ? null : company.User(Str(body, "userName"));
                if (user != null && company.IsActive && !company.IsArchived && user.IsActive && !string.IsNullOrWhiteSpace(user.Email))
                {
                    string password = Store.NewPassword();
                    user.TemporaryHash = Store.HashPassword(password);
                    user.TemporaryUntilUtc = DateTime.UtcNow.AddMinutes(30);
                    store.Save();
                    store.Mail(user.Email, "Your temporary ObleBex password",
                        "Hello " + (user.DisplayName ?? user.UserName) + ",\r\n\r\nSomebody asked for a temporary password for your ObleBex login.\r\n\r\n"
                        + "Company code: " + company.Code + "\r\nUser name: " + user.UserName + "\r\nTemporary password: " + password
                        + "\r\n\r\nIt works once, within 30 minutes; then you choose your own. Your current password keeps working.\r\n");
                }
            }
            return Json(new Dictionary<string, object> { { "message", "If this login has an email address, a temporary password is on its way." } });
        }

        // ---- the owner's logins ----

        private static Dictionary<string, object> StaffJson(UserRecord user)
        {
            return new Dictionary<string, object>
            {
                { "userName", user.UserName }, { "displayName", user.DisplayName }, { "email", user.Email },
                { "isOwner", user.IsOwner }, { "canDelete", user.CanDelete }, { "isActive", user.IsActive },
                { "mustChangePassword", user.MustChangePassword }, { "isLocked", user.IsLocked },
                { "pages", user.Pages }, { "lastLoginAtUtc", Stamp(user.LastLoginAtUtc) }
            };
        }

        private string ListUsers(Session session)
        {
            lock (gate) return Json(session.Company.Users.Select(StaffJson).ToList());
        }

        private static List<string> Pages(Dictionary<string, object> body)
        {
            return body.TryGetValue("pages", out object v) && v is List<object> ? ((List<object>)v).OfType<string>().ToList() : null;
        }

        private static void Describe(UserRecord user, Dictionary<string, object> body)
        {
            user.DisplayName = (Str(body, "displayName") ?? "").Trim();
            user.Email = string.IsNullOrWhiteSpace(Str(body, "email")) ? null : Str(body, "email").Trim();
            user.IsOwner = Flag(body, "isOwner");
            user.CanDelete = Flag(body, "canDelete");
            user.Pages = Pages(body);
            user.IsActive = Flag(body, "isActive");
        }

        private string AddUser(Session session, Dictionary<string, object> body)
        {
            string name = (Str(body, "userName") ?? "").Trim(), password = Str(body, "password") ?? "";
            if (name.Length == 0) throw new Refusal(400, "Type a user name.");
            if (password.Length == 0) throw new Refusal(400, "Type a first password.");
            var user = new UserRecord { UserName = name, PasswordHash = Store.HashPassword(password), MustChangePassword = Flag(body, "mustChangePassword") };
            Describe(user, body);
            lock (gate)
            {
                if (session.Company.User(name) != null) throw new Refusal(409, "There is already a login called " + name + ".");
                session.Company.Users.Add(user);
                store.Save();
            }
            store.Log(session.Company.Code, session.User, "I", "Login", "Login added: " + name, null, Rights(user));
            return "{}";
        }

        private static string Rights(UserRecord user)
        {
            return (user.IsOwner ? "owner" : "pages: " + (user.Pages == null ? "all" : string.Join(", ", user.Pages.Where(p => p != "Home"))))
                + (user.CanDelete ? "; may delete" : "") + (user.IsActive ? "" : "; switched off");
        }

        private string UpdateUser(Session session, string name, Dictionary<string, object> body)
        {
            UserRecord user;
            lock (gate)
            {
                user = session.Company.User(name);
                if (user == null) throw new Refusal(404, "There is no login called " + name + ".");
                // The must-change flag is left as it is: an edit never cancels a pending change.
                Describe(user, body);
                if (!user.IsActive) store.EndSessions(session.Company.Code, user.UserName, null);
                store.Save();
            }
            store.Log(session.Company.Code, session.User, "U", "Login", "Login changed: " + user.UserName, null, Rights(user));
            return "{}";
        }

        private string ResetPassword(Session session, string name, Dictionary<string, object> body)
        {
            string password = Str(body, "newPassword") ?? "";
            if (password.Length == 0) throw new Refusal(400, "Type the new password.");
            UserRecord user;
            string emailedTo = null, problem = null;
            lock (gate)
            {
                user = session.Company.User(name);
                if (user == null) throw new Refusal(404, "There is no login called " + name + ".");
                user.PasswordHash = Store.HashPassword(password);
                user.MustChangePassword = Flag(body, "mustChangePassword");
                user.IsLocked = false;
                user.WrongTries = 0;
                store.EndSessions(session.Company.Code, user.UserName, session.Token);
                store.Save();
            }
            if (Flag(body, "emailIt"))
            {
                if (string.IsNullOrWhiteSpace(user.Email)) problem = "This login has no email address.";
                else if (!session.Company.AllowEmail) problem = "Email through the ObleBex server is switched off for this company.";
                else
                {
                    store.Mail(user.Email, "Your new ObleBex password", "Hello " + (user.DisplayName ?? user.UserName)
                        + ",\r\n\r\nYour ObleBex password was reset.\r\n\r\nCompany code: " + session.Company.Code + "\r\nUser name: "
                        + user.UserName + "\r\nPassword: " + password + "\r\n" + (user.MustChangePassword ? "\r\nYou choose your own when you log in.\r\n" : ""));
                    emailedTo = user.Email;
                }
            }
            store.Log(session.Company.Code, session.User, "U", "Login", "Password reset: " + user.UserName, null, emailedTo == null ? null : "emailed to " + emailedTo);
            return Json(new Dictionary<string, object> { { "emailedTo", emailedTo }, { "emailProblem", problem } });
        }

        private string ChangeLog(Session session, NameValueCollection query)
        {
            Func<string, DateTime> at = key => DateTime.TryParse(query[key], CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime d) ? d : (key == "toUtc" ? DateTime.MaxValue : DateTime.MinValue);
            DateTime from = at("fromUtc"), to = at("toUtc");
            int max = int.TryParse(query["max"], out int n) ? n : 1000;
            string user = query["user"], area = query["area"];
            var lines = store.ChangeLog(session.Company.Code)
                .Where(l => l.ChangedAtUtc >= from && l.ChangedAtUtc < to
                    && (string.IsNullOrEmpty(user) || string.Equals(l.UserName, user, StringComparison.OrdinalIgnoreCase))
                    && (string.IsNullOrEmpty(area) || string.Equals(l.Area, area, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(l => l.ChangedAtUtc).Take(max)
                .Select(l => new Dictionary<string, object>
                {
                    { "changedAtUtc", l.ChangedAtUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) },
                    { "userName", l.UserName }, { "displayName", l.DisplayName }, { "action", l.Action }, { "area", l.Area },
                    { "what", l.What }, { "recordId", l.RecordId }, { "details", l.Details }
                }).ToList();
            return Json(lines);
        }

        // ---- the administrator's companies ----

        private CompanyRecord CompanyNamed(string code)
        {
            CompanyRecord company = store.Company(code);
            if (company == null || company.IsAdministration) throw new Refusal(404, "There is no company " + code + ".");
            return company;
        }

        private string ListCompanies(Session session)
        {
            lock (gate)
            {
                return Json(store.State.Companies.Where(c => !c.IsAdministration).Select(c => new Dictionary<string, object>
                {
                    { "companyCode", c.Code }, { "name", c.Name }, { "databaseName", c.DatabaseName }, { "isActive", c.IsActive },
                    { "users", c.Users.Count }, { "createdAtUtc", Stamp(c.CreatedAtUtc) }, { "activeChangedAtUtc", Stamp(c.ActiveChangedAtUtc) },
                    { "offReason", c.OffReason }, { "lastLoginAtUtc", Stamp(c.Users.Max(u => u.LastLoginAtUtc)) }, { "isProtected", false },
                    { "deletableFromUtc", c.IsActive ? null : Stamp(c.ActiveChangedAtUtc.Value.AddDays(DaysBeforeDelete)) }, { "allowObleBexEmail", c.AllowEmail }, { "isArchived", c.IsArchived },
                    { "archivedAtUtc", Stamp(c.ArchivedAtUtc) }, { "busyWith", null }, { "lastProblem", null }, { "leaseKind", null }
                }).ToList());
            }
        }

        private string AdminInfo(Session session)
        {
            List<CompanyRecord> companies;
            int recent;
            lock (gate)
            {
                companies = store.State.Companies.Where(c => !c.IsAdministration && !c.IsArchived).ToList();
                recent = store.State.Tokens.Count(t => t.LastSeenUtc > DateTime.UtcNow.AddHours(-1));
            }
            var sizes = new List<object>();
            foreach (CompanyRecord c in companies)
            {
                var size = new Dictionary<string, object> { { "companyCode", c.Code }, { "designVersion", 1 }, { "maxMegabytes", maxMegabytes } };
                if (!c.IsActive)
                {
                    size["problem"] = "Switched off " + (Stamp(c.ActiveChangedAtUtc) ?? "");
                    sizes.Add(size);
                    continue;
                }
                try
                {
                    string cs = ConnectionString(c);
                    var running = new LeasePaymentRepository(cs).RunningLeases(DateTime.Today);
                    size["cars"] = new TableRepository(cs, Tables.Cars).GetAll().Count;
                    size["drivers"] = new TableRepository(cs, Tables.Drivers).GetAll().Count(d => true.Equals(d["Active"]));
                    size["runningLeases"] = running.Count;
                    size["carsInUse"] = running.Select(l => l.CarId).Distinct().Count();
                    // The data files' size and the part in use, as SQL Server counts them: 8 KB pages.
                    using (var connection = new SqlConnection(cs))
                    using (var pages = new SqlCommand("SELECT SUM(size), SUM(FILEPROPERTY(name, 'SpaceUsed')) FROM sys.database_files WHERE type = 0", connection))
                    {
                        connection.Open();
                        using (SqlDataReader reader = pages.ExecuteReader())
                        {
                            reader.Read();
                            size["databaseMegabytes"] = Math.Round(Convert.ToDecimal(reader[0]) / 128, 1);
                            size["usedMegabytes"] = Math.Round(Convert.ToDecimal(reader[1]) / 128, 1);
                        }
                    }
                }
                catch (Exception ex) when (ex is SqlException || ex is InvalidOperationException)
                {
                    size["problem"] = ex.Message;
                }
                sizes.Add(size);
            }
            return Json(new Dictionary<string, object>
            {
                { "serverStartedAtUtc", Stamp(startedUtc) }, { "serverMachine", Environment.MachineName },
                { "accountsVersion", 1 }, { "accountsLatestVersion", 1 }, { "latestCompanyVersion", 1 },
                { "activeLoginsLastHour", recent }, { "emailMode", "Folder" }, { "companies", sizes }
            });
        }

        private static string WelcomeText(CompanyRecord company, string ownerName, string password)
        {
            return "Welcome to ObleBex, " + company.Name + ".\r\n\r\nYour login:\r\n\r\nCompany code: " + company.Code
                + "\r\nUser name: " + ownerName + "\r\nPassword: " + password
                + "\r\n\r\nThe password works once: when you log in, you choose your own (at least 8 characters).\r\n";
        }

        private Dictionary<string, object> OwnerAnswer(CompanyRecord company, UserRecord owner, string password, string to, bool send)
        {
            var welcome = new Dictionary<string, object>
            {
                { "to", to }, { "subject", "Welcome to ObleBex" }, { "text", WelcomeText(company, owner.UserName, password) }
            };
            if (send)
            {
                if (string.IsNullOrWhiteSpace(to)) welcome["problem"] = "There is no email address to send it to.";
                else welcome["sentAtUtc"] = Stamp(store.Mail(to, (string)welcome["subject"], (string)welcome["text"]));
            }
            return new Dictionary<string, object>
            {
                { "ownerUserName", owner.UserName }, { "ownerPassword", password },
                { "company", new Dictionary<string, object> { { "companyCode", company.Code }, { "name", company.Name } } },
                { "welcome", welcome }
            };
        }

        private string CreateCompany(Session session, Dictionary<string, object> body)
        {
            string code = (Str(body, "companyCode") ?? "").Trim().ToUpperInvariant(), name = (Str(body, "name") ?? "").Trim();
            string ownerName = (Str(body, "ownerUserName") ?? "").Trim(), email = (Str(body, "ownerEmail") ?? "").Trim();
            if (!Regex.IsMatch(code, "^[A-Z0-9]{2,20}$")) throw new Refusal(400, "A company code is 2 to 20 letters and digits.");
            if (name.Length == 0 || ownerName.Length == 0) throw new Refusal(400, "Type the company's name and the owner's user name.");
            string password = Store.NewPassword();
            var owner = new UserRecord
            {
                UserName = ownerName, DisplayName = string.IsNullOrWhiteSpace(Str(body, "ownerDisplayName")) ? ownerName : Str(body, "ownerDisplayName").Trim(),
                Email = email.Length == 0 ? null : email, IsOwner = true, CanDelete = true, IsActive = true,
                MustChangePassword = true, PasswordHash = Store.HashPassword(password)
            };
            var company = new CompanyRecord
            {
                Code = code, Name = name, DatabaseName = "ObleBex_" + code + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), IsActive = true,
                CreatedAtUtc = DateTime.UtcNow, Users = new List<UserRecord> { owner }
            };
            lock (gate)
            {
                if (store.Company(code) != null) throw new Refusal(409, "There is already a company " + code + ".");
                // Held while the database is made, so a second request for the same code waits and is then refused.
                MakeDatabase(company);
                Directory.CreateDirectory(store.FilesFolder(code));
                store.State.Companies.Add(company);
                store.Save();
            }
            store.Log(code, session.User, "I", "Companies", "Company created: " + code + " " + name, null, "owner " + ownerName);
            return Json(OwnerAnswer(company, owner, password, email, Flag(body, "sendWelcome")));
        }

        /// <summary>A new database for the company, from the program's schema script, with the company's name in it.</summary>
        private void MakeDatabase(CompanyRecord company)
        {
            if (!File.Exists(schemaFile)) throw new Refusal(500, "The server has no schema script (" + schemaFile + ").");
            try
            {
                using (var connection = new SqlConnection(new SqlConnectionStringBuilder(sqlServer) { InitialCatalog = "master" }.ConnectionString))
                {
                    connection.Open();
                    using (var command = new SqlCommand("CREATE DATABASE [" + company.DatabaseName + "]", connection)) command.ExecuteNonQuery();
                }
                string cs = ConnectionString(company);
                using (var connection = new SqlConnection(cs))
                {
                    connection.Open();
                    foreach (string batch in Regex.Split(File.ReadAllText(schemaFile), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    {
                        if (batch.Trim().Length == 0) continue;
                        using (var command = new SqlCommand(batch, connection)) command.ExecuteNonQuery();
                    }
                }
                new TableRepository(cs, Tables.Company).Add(new Dictionary<string, object> { { "CompanyName", company.Name } });
            }
            catch (SqlException ex)
            {
                throw new Refusal(500, "The company's database could not be made: " + ex.Message);
            }
        }

        private string WelcomeEmail(Session session, string code, Dictionary<string, object> body)
        {
            CompanyRecord company;
            lock (gate) company = CompanyNamed(code);
            string to = (Str(body, "email") ?? "").Trim();
            if (to.Length == 0) throw new Refusal(400, "There is no email address to send it to.");
            store.Mail(to, "Welcome to ObleBex", WelcomeText(company, Str(body, "ownerUserName"), Str(body, "password")));
            return "{}";
        }

        private string SetEmail(Session session, string code, Dictionary<string, object> body)
        {
            CompanyRecord company;
            lock (gate)
            {
                company = CompanyNamed(code);
                company.AllowEmail = Flag(body, "allow");
                store.Save();
            }
            store.Log(company.Code, session.User, "U", "Companies", "Email through the server " + (company.AllowEmail ? "on" : "off"), null, null);
            return "{}";
        }

        private string SetActive(Session session, string code, Dictionary<string, object> body)
        {
            CompanyRecord company;
            UserRecord owner;
            bool on = Flag(body, "isActive");
            lock (gate)
            {
                company = CompanyNamed(code);
                if (company.IsArchived) throw new Refusal(409, "This company is deleted.");
                company.IsActive = on;
                company.ActiveChangedAtUtc = DateTime.UtcNow;
                company.OffReason = on ? null : "Switched off by " + session.User.UserName;
                if (!on) store.EndSessions(company.Code, null, null);
                store.Save();
                owner = company.Users.FirstOrDefault(u => u.IsOwner && !string.IsNullOrWhiteSpace(u.Email));
            }
            store.Log(company.Code, session.User, "U", "Companies", "Company switched " + (on ? "on" : "off"), null, null);
            string message = company.Code + " is switched " + (on ? "on." : "off; its logins have been logged out.");
            if (owner != null)
            {
                store.Mail(owner.Email, "ObleBex: " + company.Name + " is switched " + (on ? "on" : "off"),
                    "Hello " + owner.DisplayName + ",\r\n\r\n" + company.Name + " (" + company.Code + ") is switched " + (on ? "on again: you can log in." : "off on the ObleBex server: nobody can log in until it is switched on again.") + "\r\n");
                message += " The owner was emailed (" + owner.Email + ").";
            }
            return Json(new Dictionary<string, object> { { "message", message } });
        }

        private string DeleteCompany(Session session, string code, Dictionary<string, object> body)
        {
            lock (gate)
            {
                CompanyRecord company = CompanyNamed(code);
                if (!string.Equals(Str(body, "confirmCode"), company.Code, StringComparison.OrdinalIgnoreCase))
                    throw new Refusal(400, "The code typed to confirm is not the company's code.");
                if (company.IsActive) throw new Refusal(409, "Switch the company off before deleting it.");
                if (company.IsArchived) throw new Refusal(409, "This company is deleted already.");
                if (DateTime.UtcNow < company.ActiveChangedAtUtc.Value.AddDays(DaysBeforeDelete))
                    throw new Refusal(409, "A company may be deleted " + DaysBeforeDelete + " days after it was switched off.");
                // The database stays; the files and the change log go into the archive folder.
                string archive = Path.Combine(store.ArchiveFolder, company.Code + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                Directory.CreateDirectory(store.ArchiveFolder);
                if (Directory.Exists(store.CompanyFolder(company.Code))) Directory.Move(store.CompanyFolder(company.Code), archive);
                else Directory.CreateDirectory(archive);
                company.IsArchived = true;
                company.ArchivedAtUtc = DateTime.UtcNow;
                store.EndSessions(company.Code, null, null);
                store.Save();
                return Json(new Dictionary<string, object> { { "archiveFolder", archive }, { "keepUntilUtc", Stamp(company.ArchivedAtUtc.Value.AddYears(1)) } });
            }
        }

        private string NewOwnerPassword(Session session, string code)
        {
            CompanyRecord company;
            UserRecord owner;
            string password = Store.NewPassword();
            lock (gate)
            {
                company = CompanyNamed(code);
                owner = company.Users.FirstOrDefault(u => u.IsOwner);
                if (owner == null) throw new Refusal(409, "This company has no owner login.");
                owner.PasswordHash = Store.HashPassword(password);
                owner.MustChangePassword = true;
                owner.IsLocked = false;
                owner.IsActive = true;
                owner.WrongTries = 0;
                store.EndSessions(company.Code, owner.UserName, null);
                store.Save();
            }
            store.Log(company.Code, session.User, "U", "Companies", "New owner password: " + owner.UserName, null, null);
            return Json(OwnerAnswer(company, owner, password, owner.Email, false));
        }
    }
}
