/*
 * Chooses and manages the PDF templates that leases and ticket letters are filled from, along with
 * the lease wording, for a DataStore that may or may not use a server. Without a server, every
 * read falls back to the standard paths from app settings, and every change is refused or ignored.
 * With a server, the company's own files live in its Templates folder, and PathFor keeps a local
 * cached copy in step with them. Uploads pass Problem first, which checks the PDF header, the size
 * and, for leases, the fillable field names.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using OBLEBEX.Data;

namespace OBLEBEX.Documents
{
    internal static class CompanyTemplates
    {
        internal enum Kind
        {
            Lease,
            Letter
        }

        /// <summary>
        /// T1 to T14, the fillable field names a lease template must have.
        /// </summary>
        private static readonly string[] LeaseBoxes = Enumerable.Range(1, 14).Select(i => "T" + i).ToArray();

        private const string LeaseFile = "Lease template.pdf";
        private const string LetterFile = "Ticket letter template.pdf";
        private const string WordingFile = "Lease wording.txt";

        /// <summary>The most characters a kept lease wording may have.</summary>
        public const int WordingMaxLength = 100000;

        private static string FileName(Kind kind)
        {
            return kind == Kind.Lease ? LeaseFile : LetterFile;
        }

        /// <summary>The standard template delivered with the app (its path set in App.config).</summary>
        public static string StandardPath(Kind kind)
        {
            // The letter's standard template shares TicketPdf's setting and default. The lease
            // template has no default and throws when its setting is unset.
            if (kind == Kind.Letter) return TicketPdf.TemplatePath();
            string path = ConfigurationManager.AppSettings["LeaseTemplate"];
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("The LeaseTemplate setting is missing from App.config.");
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
        }

        /// <summary>Whether the company has uploaded their own copy (always false in the standalone version).</summary>
        public static bool HasOwn(DataStore db, Kind kind)
        {
            // Standalone stores always answer false without asking the server.
            return db.UsesServer && db.Files.Exists("Templates", FileName(kind));
        }

        /// <summary>The file a lease or ticket letter should be filled from: the company's own copy, cached on disk and
        /// refreshed from the server when it has changed, or the standard one when there is no own copy (the cached
        /// copy is then deleted).</summary>
        public static string PathFor(DataStore db, Kind kind)
        {
            if (!db.UsesServer) return StandardPath(kind);
            string name = FileName(kind);
            string cached = Path.Combine(db.CopiesFolder, "Templates", name);
            try
            {
                // Finds the file by listing the folder and matching the name case-insensitively,
                // so its change time and length are known without downloading it.
                KeptFile own = db.Files.List("Templates", "").FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                if (own == null)
                {
                    // With no own copy, a leftover cached file is removed so that it can't be used
                    // later when the server is unreachable.
                    if (File.Exists(cached)) File.Delete(cached);
                    return StandardPath(kind);
                }
                DateTime changed = DateTime.SpecifyKind(own.ChangedUtc, DateTimeKind.Utc);
                var current = new FileInfo(cached);
                // The cache counts as current only when both its length and write time equal the
                // server's. Setting the write time to the server's change time below makes the
                // next check match.
                if (!current.Exists || current.Length != own.Length || current.LastWriteTimeUtc != changed)
                {
                    byte[] bytes = db.Files.Read("Templates", name);
                    if (bytes == null) return StandardPath(kind); // removed between the listing and the read
                    Directory.CreateDirectory(Path.GetDirectoryName(cached));
                    File.WriteAllBytes(cached, bytes);
                    File.SetLastWriteTimeUtc(cached, changed);
                }
                return cached;
            }
            catch (Exception ex) when (DataError.Is(ex))
            {
                // The server can't be reached — the cached copy is used if there is one.
                if (File.Exists(cached)) return cached;
                // Without a cached copy, the server error reaches the caller unchanged.
                throw;
            }
        }

        /// <summary>Checks whether a PDF could be one of these documents; null when it could.</summary>
        public static string Problem(Kind kind, byte[] content)
        {
            // Every PDF starts with the ASCII bytes "%PDF-"; anything shorter or different is
            // refused before any parsing.
            if (content == null || content.Length < 5 || Encoding.ASCII.GetString(content, 0, 5) != "%PDF-")
                return "This file is not a PDF.";
            // 20 × 1024 × 1024 bytes.
            if (content.Length > 20971520)
                return "This PDF is bigger than 20 MB.";
            if (kind == Kind.Lease)
            {
                List<string> names = PdfFormFiller.FieldNames(content);
                // Field names are compared ignoring case, so a field named "t1" satisfies T1.
                var missing = LeaseBoxes.Where(b => !names.Contains(b, StringComparer.OrdinalIgnoreCase)).ToList();
                if (missing.Count > 0)
                    return "A lease template needs fillable boxes named T1 to T14 (the app writes the lease details into them).\r\n"
                        + "This PDF is missing: " + string.Join(", ", missing) + ".";
            }
            return null;
        }

        /// <summary>
        /// Returns a message for the user when the upload is refused, or null once the file is
        /// saved.
        /// </summary>
        public static string Upload(DataStore db, Kind kind, string sourcePath)
        {
            if (!db.UsesServer) return "Templates can only be uploaded in the server version.";
            byte[] content = File.ReadAllBytes(sourcePath);
            string problem = Problem(kind, content);
            if (problem != null) return problem;
            db.Files.Save("Templates", FileName(kind), content, true);
            return null;
        }

        /// <summary>
        /// Deleting the own copy makes PathFor fall back to the standard file; a standalone store
        /// does nothing.
        /// </summary>
        public static void UseStandard(DataStore db, Kind kind)
        {
            if (db.UsesServer) db.Files.Delete("Templates", FileName(kind));
        }

        /// <summary>The lease wording the company keeps on the server in the Templates folder; null while there isn't
        /// one (or in the standalone version, which has no server).</summary>
        public static string GetWording(DataStore db)
        {
            if (!db.UsesServer) return null;
            byte[] bytes = db.Files.Read("Templates", WordingFile);
            if (bytes == null) return null;
            // Decoding keeps a leading U+FEFF as a character, so it is trimmed by hand.
            string text = new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF'); // a byte order mark an editor may add
            // A blank stored wording reads the same as none.
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        /// <summary>Keeps the lease wording for every lease to come (replacing the last one).</summary>
        public static string SaveWording(DataStore db, string wording)
        {
            if (!db.UsesServer) return "The lease wording can only be kept in the server version.";
            if (string.IsNullOrWhiteSpace(wording)) return "Type the lease wording first.";
            // Length counts UTF-16 characters; the limit is shown with thousands separators in the
            // message.
            if (wording.Length > WordingMaxLength)
                return "The wording is too long (at most " + WordingMaxLength.ToString("#,0") + " letters).";
            // Saved as UTF-8 without a byte order mark.
            db.Files.Save("Templates", WordingFile, new UTF8Encoding(false).GetBytes(wording), true);
            return null;
        }

        /// <summary>
        /// Without a server there is nothing to remove, so the call does nothing.
        /// </summary>
        public static void RemoveWording(DataStore db)
        {
            if (db.UsesServer) db.Files.Delete("Templates", WordingFile);
        }
    }
}
