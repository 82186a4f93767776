/*
 * Stand-in for the central server (not the real one): what it keeps on this machine. The companies
 * with their logins and the sign-in tokens live in one JSON file in the data folder, written whole
 * after each change; each company's change log is a file of JSON lines in its own folder, beside
 * its files folder; email it would send is written into the mail folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using OBLEBEX.Remote;

namespace ObleBexServer
{
    internal sealed class CompanyRecord
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string DatabaseName { get; set; }
        /// <summary>The super administrator's own company: no database, no files, never listed.</summary>
        public bool IsAdministration { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime? ActiveChangedAtUtc { get; set; }
        public string OffReason { get; set; }
        public bool AllowEmail { get; set; }
        public bool IsArchived { get; set; }
        public DateTime? ArchivedAtUtc { get; set; }
        public List<UserRecord> Users { get; set; }

        public UserRecord User(string userName)
        {
            return Users.FirstOrDefault(u => string.Equals(u.UserName, (userName ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }

    internal sealed class UserRecord
    {
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public bool IsOwner { get; set; }
        public bool IsSuperAdmin { get; set; }
        public bool CanDelete { get; set; }
        public List<string> Pages { get; set; }
        public bool IsActive { get; set; }
        public bool MustChangePassword { get; set; }
        public bool IsLocked { get; set; }
        public int WrongTries { get; set; }
        public string PasswordHash { get; set; }
        /// <summary>A forgotten-password one-time password, good until TemporaryUntilUtc.</summary>
        public string TemporaryHash { get; set; }
        public DateTime? TemporaryUntilUtc { get; set; }
        /// <summary>A one-time password used to sign in: good only for choosing the new password.</summary>
        public string UsedTemporaryHash { get; set; }
        public DateTime? LastLoginAtUtc { get; set; }
    }

    internal sealed class TokenRecord
    {
        /// <summary>SHA-256 of the token; the token itself is only ever with the client.</summary>
        public string Hash { get; set; }
        public string CompanyCode { get; set; }
        public string UserName { get; set; }
        public bool Kept { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }
    }

    internal sealed class State
    {
        public List<CompanyRecord> Companies { get; set; }
        public List<TokenRecord> Tokens { get; set; }
    }

    internal sealed class Store
    {
        /// <summary>A kept login lasts this long; an ordinary one ends after this long unused.</summary>
        internal static readonly TimeSpan KeptFor = TimeSpan.FromDays(180), IdleFor = TimeSpan.FromHours(12);

        private readonly string folder;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly object changeLogLock = new object();
        public State State { get; private set; }

        public Store(string folder)
        {
            this.folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(this.folder);
            string file = StateFile;
            State = File.Exists(file) ? json.Deserialize<State>(File.ReadAllText(file, Encoding.UTF8)) : new State();
            State.Companies = State.Companies ?? new List<CompanyRecord>();
            State.Tokens = State.Tokens ?? new List<TokenRecord>();
        }

        private string StateFile { get { return Path.Combine(folder, "server-state.json"); } }
        public string MailFolder { get { return Path.Combine(folder, "mail"); } }
        public string DownloadFolder { get { return Path.Combine(folder, "download"); } }
        public string ArchiveFolder { get { return Path.Combine(folder, "archive"); } }
        public string CompanyFolder(string code) { return Path.Combine(folder, "companies", code); }
        public string FilesFolder(string code) { return Path.Combine(CompanyFolder(code), "files"); }

        /// <summary>Writes the whole state, through a temporary file so a crash never leaves half of it.</summary>
        public void Save()
        {
            string file = StateFile, part = file + ".part";
            File.WriteAllText(part, json.Serialize(State), new UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(part, file, null);
            else File.Move(part, file);
        }

        public CompanyRecord Company(string code)
        {
            return State.Companies.FirstOrDefault(c => string.Equals(c.Code, (code ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // ---- passwords and tokens ----

        public static string HashPassword(string password)
        {
            byte[] salt = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            using (var kdf = new Rfc2898DeriveBytes(password ?? "", salt, 10000))
                return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(kdf.GetBytes(32));
        }

        public static bool PasswordMatches(string hash, string password)
        {
            if (string.IsNullOrEmpty(hash) || password == null) return false;
            string[] parts = hash.Split(':');
            using (var kdf = new Rfc2898DeriveBytes(password, Convert.FromBase64String(parts[0]), 10000))
                return Convert.ToBase64String(kdf.GetBytes(32)) == parts[1];
        }

        /// <summary>A password that is easy to read out and type: no 0/O, 1/l/I.</summary>
        public static string NewPassword()
        {
            const string letters = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            byte[] bytes = new byte[12];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return new string(bytes.Select(b => letters[b % letters.Length]).ToArray());
        }

        public static string NewToken()
        {
            byte[] bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string TokenHash(string token)
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(token ?? "")));
        }

        /// <summary>Ends the sessions of a company, or of one login in it, except the one given.</summary>
        public void EndSessions(string companyCode, string userName, TokenRecord except)
        {
            State.Tokens.RemoveAll(t => t != except
                && string.Equals(t.CompanyCode, companyCode, StringComparison.OrdinalIgnoreCase)
                && (userName == null || string.Equals(t.UserName, userName, StringComparison.OrdinalIgnoreCase)));
        }

        // ---- change log ----

        private string ChangeLogFile(string code) { return Path.Combine(CompanyFolder(code), "changelog.jsonl"); }

        public void Log(string companyCode, UserRecord who, string action, string area, string what, int? recordId, string details)
        {
            var line = new ChangeLogLine
            {
                ChangedAtUtc = DateTime.UtcNow, UserName = who == null ? "" : who.UserName,
                DisplayName = who == null ? "" : who.DisplayName, Action = action, Area = area, What = what,
                RecordId = recordId, Details = details
            };
            lock (changeLogLock)
            {
                Directory.CreateDirectory(CompanyFolder(companyCode));
                File.AppendAllText(ChangeLogFile(companyCode), json.Serialize(line) + "\n", new UTF8Encoding(false));
            }
        }

        public List<ChangeLogLine> ChangeLog(string companyCode)
        {
            string file = ChangeLogFile(companyCode);
            lock (changeLogLock)
            {
                if (!File.Exists(file)) return new List<ChangeLogLine>();
                return File.ReadAllLines(file, Encoding.UTF8).Where(l => l.Trim().Length > 0)
                    .Select(l => json.Deserialize<ChangeLogLine>(l)).ToList();
            }
        }

        // ---- email, written as files ----

        /// <summary>Writes the letter into the mail folder and returns when it was "sent".</summary>
        public DateTime Mail(string to, string subject, string text)
        {
            Directory.CreateDirectory(MailFolder);
            DateTime now = DateTime.UtcNow;
            string safe = new string((to ?? "").Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '@' ? c : '_').ToArray());
            string file = Path.Combine(MailFolder, now.ToString("yyyyMMdd-HHmmss-fffffff", CultureInfo.InvariantCulture) + " " + safe + ".txt");
            File.WriteAllText(file, "To: " + to + "\r\nSubject: " + subject + "\r\nDate: "
                + now.ToString("r", CultureInfo.InvariantCulture) + "\r\n\r\n" + text, new UTF8Encoding(false));
            return now;
        }
    }
}
