/*
 * The lease papers of one company, kept in the Leases file area: the lease PDFs the app makes,
 * the signed copies scanned back in and the insurance certificates, one folder per driver. Without
 * a server the area is the LeaseDocumentsFolder on this computer. With a server the files are kept
 * there and worked on in a copy under this computer's copies folder; Keep sends a finished file
 * up, and ToFullPath brings a missing one down. Paths are stored relative to the area, so the same
 * stored path works on every computer. Write makes a lease's PDF from the company's own lease
 * wording, or else by filling the lease template's boxes T1 to T14.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OBLEBEX.Data;

namespace OBLEBEX.Documents
{
    internal sealed class LeaseDocuments
    {
        private const string Area = "Leases";

        /// <summary>
        /// The blank of LeaseWording each template box is filled with: T1 gets the first, T14 the
        /// last.
        /// </summary>
        private static readonly string[] Boxes =
        {
            "Driver Name", "Driver Address", "Driver City", "Licence No", "Driver Phone", "Company Name",
            "Car", "VIN", "Plate", "Mileage", "Start Date", "End Date", "Weekly Rate", "Due Day"
        };

        /// <summary>Where the no-deductible note goes on the template's first page: the top margin,
        /// above the title (points from the lower-left corner).</summary>
        private const double NoteX = 54, NoteBaseline = 762, NoteSize = 10;

        private readonly DataStore db;
        /// <summary>The server's files; null without a server.</summary>
        private readonly IFileStore files;
        /// <summary>The area on this computer: the lease folder itself, or the copy of the server's.</summary>
        private readonly FolderFileStore local;

        /// <summary>The lease folder on this computer.</summary>
        internal LeaseDocuments(DataStore db, FolderFileStore folders)
        {
            this.db = db;
            local = folders;
            Root = local.Root(Area);
        }

        /// <summary>The leases on the server, worked on in a copy under copiesFolder.</summary>
        internal LeaseDocuments(DataStore db, IFileStore server, string copiesFolder)
        {
            this.db = db;
            files = server;
            local = new FolderFileStore(new Dictionary<string, string> { { Area, Path.Combine(copiesFolder, Area) } }, true);
            Root = local.Root(Area);
        }

        /// <summary>Throws InvalidOperationException when no lease folder is set.</summary>
        public static LeaseDocuments For(DataStore db)
        {
            return db.UsesServer ? new LeaseDocuments(db, db.Files, db.CopiesFolder) : new LeaseDocuments(db, (FolderFileStore)db.Files);
        }

        /// <summary>The lease folder on this computer.</summary>
        public string Root { get; private set; }
        public bool Remote { get { return files != null; } }

        /// <summary>Null, or why the no-deductible note is missing from the last lease written.</summary>
        public string NoDeductibleWarning { get; private set; }

        /// <summary>
        /// A name that can be used as a file or folder name: the characters Windows forbids are
        /// dropped, spaces are collapsed and the ends lose spaces and dots. Null when nothing is
        /// left.
        /// </summary>
        public static string SafeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string kept = new string(name.Select(c => char.IsWhiteSpace(c) ? ' ' : c)
                .Where(c => c >= ' ' && "\\/:*?\"<>|".IndexOf(c) < 0).ToArray());
            string safe = Regex.Replace(kept, " {2,}", " ").Trim(' ', '.');
            return safe.Length == 0 ? null : safe;
        }

        /// <summary>The red line printed on a lease whose deductible is waived.</summary>
        public static string NoDeductibleNote(Lease lease)
        {
            string fee = LeaseWording.Find("No-Deductible Fee").Value(new LeaseWording.Details { Lease = lease });
            return "NO DEDUCTIBLE: for " + fee + " a week extra, the deductible is waived for damage to the vehicle.";
        }

        /// <summary>Reads a signed copy and the lease term on it.</summary>
        public static SignedCopy ReadSignedCopy(string path)
        {
            var copy = new SignedCopy { Path = path, Text = TicketReader.ReadText(path, 3, true) };
            DateTime start, end;
            if (SignedLeaseSplitter.ReadTerm(copy.Text, out start, out end))
            {
                copy.Start = start;
                copy.End = end;
            }
            return copy;
        }

        /// <summary>
        /// The copy whose term covers the day and whose lessee is the driver: the one at
        /// preferredPath when it is among them, else the latest. Null when none is.
        /// </summary>
        public static SignedCopy ChooseFor(List<SignedCopy> copies, DateTime when, string preferredPath, string driverName)
        {
            var fits = copies.Where(c => c.Start.HasValue && c.End.HasValue
                                         && c.Start.Value.Date <= when.Date && when.Date <= c.End.Value.Date
                                         && c.IsFor(driverName)).ToList();
            return fits.FirstOrDefault(c => preferredPath != null && string.Equals(c.Path, preferredPath, StringComparison.OrdinalIgnoreCase))
                ?? fits.OrderByDescending(c => c.Start.Value).FirstOrDefault();
        }

        /// <summary>The driver's folder (not made here): the name in capitals, or "Driver 12".</summary>
        public string DriverFolder(LeaseDriver driver)
        {
            return Path.Combine(Root, SafeName(driver.FullName.ToUpperInvariant()) ?? "Driver " + driver.DriverId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The file Write makes for a lease.</summary>
        private string LeasePath(Lease lease, LeaseDriver driver)
        {
            string folder = DriverFolder(driver);
            return Path.Combine(folder, Path.GetFileName(folder) + " lease " + lease.LeaseId.ToString(CultureInfo.InvariantCulture) + ".pdf");
        }

        /// <summary>
        /// A new file for a signed copy, "NAME PLATE signed.pdf" in the driver's folder, then
        /// "NAME PLATE signed 2.pdf" and so on, so an earlier copy is never written over.
        /// </summary>
        public string SignedPathFor(LeaseCar car, LeaseDriver driver)
        {
            string folder = DriverFolder(driver);
            string plate = SafeName(car == null ? null : car.PlateNo);
            string stem = Path.Combine(folder, Path.GetFileName(folder) + (plate == null ? "" : " " + plate) + " signed");
            string path = stem + ".pdf";
            for (int n = 2; Exists(path); n++) path = stem + " " + n.ToString(CultureInfo.InvariantCulture) + ".pdf";
            return path;
        }

        /// <summary>Sends a file written in the lease folder up to the server; nothing to do without one.</summary>
        public void Keep(string full)
        {
            if (Remote) files.Save(Area, ToStoredPath(full), File.ReadAllBytes(full), true);
        }

        /// <summary>The path as it is stored: relative to the lease folder when it is inside it.</summary>
        public string ToStoredPath(string full)
        {
            string root = Root + Path.DirectorySeparatorChar;
            return full != null && full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full.Substring(root.Length) : full;
        }

        /// <summary>A stored path as a file on this computer; a server's file is brought down when
        /// the copy here is missing.</summary>
        public string ToFullPath(string stored)
        {
            string full = local.FullPath(Area, stored);
            if (Remote && !File.Exists(full))
            {
                byte[] bytes = files.Read(Area, stored);
                if (bytes != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    File.WriteAllBytes(full, bytes);
                }
            }
            return full;
        }

        /// <summary>Whether the file is there, here or on the server.</summary>
        public bool Exists(string full)
        {
            if (File.Exists(full)) return true;
            string stored = ToStoredPath(full);
            return Remote && stored != full && files.Exists(Area, stored);
        }

        /// <summary>Deletes the file here and on the server, when it can.</summary>
        public void TryRemove(string full)
        {
            try { File.Delete(full); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            if (Remote)
            {
                try { files.Delete(Area, ToStoredPath(full)); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || DataError.Is(ex)) { }
            }
        }

        private string Existing(string stored)
        {
            if (string.IsNullOrWhiteSpace(stored)) return null;
            string full = ToFullPath(stored);
            return File.Exists(full) ? full : null;
        }

        /// <summary>The lease's PDF when it has been made, else null.</summary>
        public string ExistingPathFor(Lease lease, LeaseDriver driver)
        {
            return Existing(lease.DocumentPath) ?? Existing(ToStoredPath(LeasePath(lease, driver)));
        }

        /// <summary>The lease's signed copy when one is recorded and there, else null.</summary>
        public string ExistingSignedPathFor(Lease lease)
        {
            return Existing(lease.SignedDocumentPath);
        }

        /// <summary>The signed copies in the driver's folder for a plate (any plate when null), newest first.</summary>
        private IEnumerable<string> SignedFilesIn(LeaseDriver driver, string plate)
        {
            string folder = DriverFolder(driver);
            Func<string, bool> isSigned = name => name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                && Regex.IsMatch(name, @"\bsigned\b", RegexOptions.IgnoreCase)
                && (plate == null || name.IndexOf(plate, StringComparison.OrdinalIgnoreCase) >= 0);
            if (Remote)
            {
                string relative = ToStoredPath(folder);
                return files.List(Area, relative).Where(f => isSigned(f.Name)).OrderByDescending(f => f.ChangedUtc)
                    .Select(f => ToFullPath(Path.Combine(relative, f.Name)));
            }
            if (!Directory.Exists(folder)) return Enumerable.Empty<string>();
            return new DirectoryInfo(folder).GetFiles().Where(f => isSigned(f.Name)).OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => f.FullName);
        }

        /// <summary>The lease's signed copy, else the newest signed copy for its car in the
        /// driver's folder; null when there is none (or no car or driver to look for).</summary>
        public string FindSignedCopy(Lease lease, LeaseCar car, LeaseDriver driver)
        {
            return ExistingSignedPathFor(lease)
                ?? (car == null || driver == null ? null : SignedFilesIn(driver, SafeName(car.PlateNo)).FirstOrDefault());
        }

        /// <summary>Every signed copy of these leases, and every signed copy for the car in the driver's folder.</summary>
        public IEnumerable<string> AllSignedCopies(IEnumerable<Lease> leases, LeaseCar car, LeaseDriver driver)
        {
            return leases.Select(ExistingSignedPathFor).Where(p => p != null)
                .Concat(SignedFilesIn(driver, SafeName(car.PlateNo)))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Makes the lease's PDF in the driver's folder and returns its path. The company's own
        /// wording is drawn when it has one; otherwise the lease template is filled in.
        /// </summary>
        public string Write(Lease lease, LeaseCar car, LeaseDriver driver, CompanyInfo company)
        {
            NoDeductibleWarning = null;
            var details = new LeaseWording.Details { Lease = lease, Car = car, Driver = driver, Company = company ?? new CompanyInfo() };
            string wording = CompanyTemplates.GetWording(db);
            byte[] pdf;
            if (wording != null) pdf = LeaseWordingPdf.Create(wording, details);
            else
            {
                byte[] template = File.ReadAllBytes(CompanyTemplates.PathFor(db, CompanyTemplates.Kind.Lease));
                var values = new Dictionary<string, string>();
                for (int i = 0; i < Boxes.Length; i++)
                    values["T" + (i + 1).ToString(CultureInfo.InvariantCulture)] = LeaseWording.Find(Boxes[i]).Value(details);
                PageMarks marks = null;
                if (lease.NoDeductible)
                {
                    marks = new PageMarks();
                    marks.Text(NoteX, NoteBaseline, NoteSize, NoDeductibleNote(lease), true);
                }
                try { pdf = PdfFormFiller.Fill(template, values, marks); }
                catch (InvalidOperationException ex) when (marks != null)
                {
                    // The lease is still made, without the note, and the caller is told why.
                    pdf = PdfFormFiller.Fill(template, values);
                    NoDeductibleWarning = ex.Message;
                }
            }
            string path = LeasePath(lease, driver);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, pdf);
            Keep(path);
            return path;
        }
    }
}
