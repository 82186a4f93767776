/*
 * Turns a found ticket's page images into a small image-only PDF, stores it under a file name
 * built from the cleaned ticket number, finds it again by that number, and turns a stored name
 * back into a file that can be opened here. Every method branches on Remote. With a server file
 * store, stored names are relative paths inside the Tickets area, such as "Ticket
 * Copies\1234.pdf". Without one, they are full paths in this computer's Ticket Copies folder.
 * SaveCopy and KeepChosen both go through Save, and LocalPath expects what they or FindCopy
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OBLEBEX.Data;

namespace OBLEBEX.Documents
{
    // ================================================================== ticket copies

    /// <summary>Keeps a copy of every ticket, found again by searching the ticket
    /// number.
    /// The copy is a small image-only PDF made on the spot from the photo or scan.
    /// On one computer the copies sit beside the tickets, in the Ticket Copies
    /// folder. With a server set up, the copies are saved in its Tickets area
    /// instead, and a copy is read down to this computer the first time it is
    /// opened here</summary>
    internal sealed class TicketCopies
    {
        /// <summary>
        /// LocalPath searches full paths for this same word as a literal and skips Area.Length plus
        /// two separators after it, so the two must stay equal.
        /// </summary>
        const string Area = "Tickets";
        const string SubFolder = "Ticket Copies";

        /// <summary>
        /// files is null on a computer without a server; Remote and every branch below test that,
        /// and copiesOnThisPc is then null too and goes unused.
        /// </summary>
        readonly IFileStore files;
        readonly string copiesOnThisPc;
        public TicketCopies() { }
        /// <summary>
        /// Copies read down from the server go under copiesFolder\Tickets, so relative names keep
        /// the same shape on this computer.
        /// </summary>
        public TicketCopies(IFileStore server, string copiesFolder) { files = server; copiesOnThisPc = Path.Combine(copiesFolder, Area); }

        public static TicketCopies For(DataStore db)
        {
            return db.UsesServer ? new TicketCopies(db.Files, db.CopiesFolder) : new TicketCopies();
        }

        public bool Remote { get { return files != null; } }
        /// <summary>Where the copies live, as words: the one this computer opens,
        /// or the folder in the ObleBex on the company's server when the
        /// computer keeps its copies there</summary>
        public string FolderText { get { return Remote ? "the company's Ticket Copies on the ObleBex server" : Folder(); } }

        /// <summary>This computer's own folder of ticket copies</summary>
        public static string Folder() { return Path.Combine(TicketPdf.TicketsFolder(), SubFolder); }

        /// <summary>
        /// Drops every character forbidden in Windows file names and trims, so "12/34 " becomes
        /// "1234"; null, or a number made only of such characters, gives "", which callers treat as
        /// no number.
        /// </summary>
        static string CleanNumber(string number)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(((number ?? "")).Where(c => !invalid.Contains(c)).ToArray()).Trim();
        }

        /// <summary>Makes the copy as a scanned PDF and keeps it. Returns what it is
        /// stored as — a path on this computer, or on the server its name inside
        /// the Tickets area</summary>
        public string SaveCopy(FoundTicket ticket, string ticketNumber, ICollection<string> inUse)
        {
            string number = CleanNumber(ticketNumber);
            // With no usable number, the name is "Ticket " plus the current time to the second, so
            // the copy still gets a distinct name.
            string stem = number.Length > 0 ? number : "Ticket " + DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture);
            byte[] pdf = ImagePdf.Create(ticket.Pages.Select(p => p.Jpeg).ToList(), "Ticket " + stem);
            return Save(stem, ".pdf", pdf, inUse);
        }

        /// <summary>Saves a file — the copy, or a photo the staff chose — under a
        /// name not yet in use</summary>
        string Save(string stem, string extension, byte[] content, ICollection<string> inUse)
        {
            // inUse holds names the caller already has stored, compared without case; null means
            // nothing is taken. Only this list decides which numbered name is tried on the server.
            Func<string, bool> used = p => inUse != null && inUse.Any(u => string.Equals(u, p, StringComparison.OrdinalIgnoreCase));

            string folder = Remote ? null : Folder();
            if (!Remote) Directory.CreateDirectory(folder);

            for (int attempt = 1; ; attempt++)
            {
                // Attempt 1 gives "1234.pdf", attempt 2 "1234 2.pdf", attempt 3 "1234 3.pdf"; the
                // space before the number is what FindCopy accepts after a ticket number.
                var fileName = stem + (attempt == 1 ? "" : " " + attempt) + extension;
                string wanted = Remote ? Path.Combine(SubFolder, fileName) : Path.Combine(folder, fileName);
                if (used(wanted)) continue;
                if (Remote)
                {
                    // The server branch makes one attempt and returns the relative name, the shape
                    // later calls expect as stored.
                    files.Save(Area, wanted, content, true);
                    return wanted;
                }
                // An IOException moves on to the next number only while the file it hit exists and
                // fewer than 50 attempts were made; otherwise it reaches the caller.
                try
                {
                    File.WriteAllBytes(wanted, content);
                    return wanted;
                }
                catch (IOException) when (File.Exists(wanted) && attempt < 50) { /* take the next number */ }
            }
        }

        /// <summary>Keeps, with the copy, the photo of the ticket the staff chose
        /// off this computer, and names them alike</summary>
        public string KeepChosen(string chosenFile, string ticketNumber, ICollection<string> inUse)
        {
            // Without a server the chosen photo stays where it is, and its own path is what gets
            // stored.
            if (!Remote) return chosenFile;
            string number = CleanNumber(ticketNumber);
            // Example: ticket "1234" with a .JPG photo is saved as "1234 (chosen).jpg", or "1234
            // (chosen) 2.jpg" when that name is in use; the file is read whole into memory first.
            string stem = (number.Length > 0 ? number : "Ticket") + " (chosen)";
            return Save(stem, Path.GetExtension(chosenFile).ToLowerInvariant(),
                        File.ReadAllBytes(chosenFile), inUse);
        }

        /// <summary>Finds the copy saved for a ticket number. "1234" also matches
        /// "1234 2" — the extra is a space or a bracket, so "1234" never matches
        /// "12345"</summary>
        public string FindCopy(string ticketNumber)
        {
            string number = CleanNumber(ticketNumber);
            if (number.Length == 0) return null;

            // For "1234", "1234 2.pdf" passes and "12345.pdf" fails. The bare "1234.pdf" fails
            // here as well, because the name must be longer than the number, so both branches
            // check it separately first.
            Func<string, bool> isThisTicket = name =>
            {
                string onlyName = Path.GetFileNameWithoutExtension(name);
                return name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                    && onlyName.StartsWith(number, StringComparison.OrdinalIgnoreCase)
                    && onlyName.Length > number.Length
                    && (onlyName[number.Length] == ' ' || onlyName[number.Length] == '(');
            };

            if (Remote)
            {
                List<KeptFile> saved = files.List(Area, SubFolder);

                // the copy under the whole number first, then the newest of the others
                var found = saved.FirstOrDefault(f => string.Equals(f.Name, number + ".pdf", StringComparison.OrdinalIgnoreCase))
                         ?? saved.Where(f => isThisTicket(f.Name)).OrderByDescending(f => f.ChangedUtc).FirstOrDefault();
                // The result is relative to the Tickets area, the same shape Save returns.
                return found == null ? null : Path.Combine(SubFolder, found.Name);
            }

            string folder = Folder();
            if (!Directory.Exists(folder)) return null;
            string exact = Path.Combine(folder, number + ".pdf");
            if (File.Exists(exact)) return exact;
            // The wildcard only narrows the listing; isThisTicket then drops names such as
            // "12345.pdf" that the pattern also returns, and the newest write time wins.
            return new DirectoryInfo(folder).GetFiles(number + "*.pdf")
                                            .Where(f => isThisTicket(f.Name))
                                            .OrderByDescending(f => f.LastWriteTimeUtc)
                                            .Select(f => f.FullName)
                                            .FirstOrDefault();
        }

        /// <summary>Works the stored name out into a path on this computer, for the
        /// places that open what is there. A copy kept on the server is read down
        /// once and kept in this computer's copies folder</summary>
        public string LocalPath(string stored)
        {
            if (string.IsNullOrWhiteSpace(stored)) return null;

            if (!Remote)
            {
                // Without a server, stored values are full paths, returned only while the file is
                // still there.
                return File.Exists(stored) ? stored : null;
            }

            string fileName = stored.Trim();
            if (Path.IsPathRooted(fileName))
            {
                // a full path saved on this computer: what comes after its
                // Tickets folder is the name in the Tickets area
                int tickets = fileName.LastIndexOf("\\Tickets\\", StringComparison.OrdinalIgnoreCase);
                if (tickets < 0) return null;
                // Example: "C:\Data\Tickets\Ticket Copies\1234.pdf" gives "Ticket
                // Copies\1234.pdf"; the last "\Tickets\" is found and its 9 characters are
                // skipped.
                fileName = fileName.Substring(tickets + Area.Length + 2);
            }

            byte[] copy;
            // The server is read on every call; a read refused with InvalidOperationException, or
            // one that returns null, gives null.
            try { copy = files.Read(Area, fileName); }
            catch (InvalidOperationException) { return null; }
            if (copy == null) return null;

            // A FolderFileStore that maps the Tickets area to copiesOnThisPc turns the relative
            // name into this computer's path for it.
            string local = new FolderFileStore(
                new Dictionary<string, string> { { Area, copiesOnThisPc } }, true).FullPath(Area, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            // If writing fails and the file already exists, the existing local file is returned as
            // it is.
            try { File.WriteAllBytes(local, copy); }
            catch (IOException) when (File.Exists(local)) { /* already there */ }
            return local;
        }
    }

}
