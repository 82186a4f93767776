/*
 * Tests LeaseDocuments, which writes filled lease PDFs into a per-driver folder and turns file
 * paths into paths relative to the leases area. It also names and finds signed copies, and matches
 * a scanned packet of signed leases back to their leases. Local tests build it over a
 * FolderFileStore whose Leases area is a temp folder; the server case uses a company
 * FolderFileStore plus a separate copies folder. Dispose removes the temp folder after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using OBLEBEX.Data;
using OBLEBEX.Documents;
using Xunit;

namespace OBLEBEX.Tests.Documents
{
    public class LeaseDocumentsTests : IDisposable
    {
        /// <summary>
        /// xUnit constructs the class per test, so each test gets its own folder and never sees
        /// another's files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "lease-docs-" + Guid.NewGuid().ToString("N"));
        static readonly LeaseDriver Driver = new LeaseDriver { DriverId = 4, FirstName = "John", LastName = "Sample", Address = "123 Main Street", City = "Chicago", State = "IL", ZipCode = "60601", LicenseNo = "S123-4567" };
        static readonly LeaseCar Car = new LeaseCar { CarId = 9, PlateNo = "12345LY", Year = "2025", Make = "FORD", Model = "EXPEDITION", VinNo = "1FMJK1J80SEA00000" };

        public void Dispose()
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        LeaseDocuments LocalStore()
        {
            // Maps only the Leases area, into this test's folder, so every written lease lands
            // where Dispose removes it.
            var folders = new FolderFileStore(new Dictionary<string, string> { { "Leases", Path.Combine(folder, "Leases") } }, false);
            return LeaseDocuments.For(new DataStore("Data Source=nowhere", folders));
        }

        [Fact]
        public void Write_fills_the_standard_template_in_the_drivers_folder()
        {
            // The program sets this at start; the template ships beside the program.
            Program.SetFolderNames();
            string template = CompanyTemplates.StandardPath(CompanyTemplates.Kind.Lease);
            // Problem returns null for a usable template, so the shipped standard lease is
            // confirmed before anything is filled from it.
            Assert.Null(CompanyTemplates.Problem(CompanyTemplates.Kind.Lease, File.ReadAllBytes(template)));

            LeaseDocuments docs = LocalStore();
            var lease = new Lease { LeaseId = 7, LeaseRate = 900M, StartDate = new DateTime(2026, 3, 4), EndDate = new DateTime(2026, 9, 4), DueAnchor = new DateTime(2026, 3, 9), NoDeductibleFee = 50M };
            // Lease 7 for John Sample is written as "JOHN SAMPLE lease 7.pdf" inside the driver's
            // folder, named in capitals.
            string path = docs.Write(lease, Car, Driver, new CompanyInfo { Name = "Lakeside Leasing" });

            Assert.Equal(Path.Combine(docs.DriverFolder(Driver), "JOHN SAMPLE lease 7.pdf"), path);
            Assert.Equal(Path.Combine("JOHN SAMPLE", "JOHN SAMPLE lease 7.pdf"), docs.ToStoredPath(path));
            Assert.Null(docs.NoDeductibleWarning);
            // Code page 28591 is Latin-1, which maps each byte to exactly one character, so the
            // raw PDF can be searched for filled field values such as /V(John Sample).
            string pdf = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(path));
            // The checks cover the name, the city line, VIN, plate, start and end dates in
            // month/day/year form, the rate, the weekday from DueAnchor, the company name, and the
            // no-deductible note with its $50 fee.
            foreach (string value in new[] { "/V(John Sample)", "/V(Chicago, IL 60601)", "/V(1FMJK1J80SEA00000)", "/V(12345LY)",
                                             "/V(03/04/2026)", "/V(09/04/2026)", "/V($900)", "/V(Monday)", "/V(Lakeside Leasing)", "NO DEDUCTIBLE: for $50" })
                Assert.Contains(value, pdf);
            // ExistingPathFor finds the file just written for this lease and driver.
            Assert.Equal(path, docs.ExistingPathFor(lease, Driver));
        }

        [Fact]
        public void Write_still_makes_the_lease_when_the_note_cannot_be_added()
        {
            // A template whose page tree the filler can't follow takes its boxes but not the note.
            string standard = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "Lease.pdf");
            Directory.CreateDirectory(Path.Combine(folder, "Templates"));
            var latin1 = Encoding.GetEncoding(28591);
            File.WriteAllBytes(Path.Combine(folder, "Templates", "Lease.pdf"),
                latin1.GetBytes(latin1.GetString(File.ReadAllBytes(standard)).Replace("/Kids", "/KIDS")));
            // Points the program folder at the temp folder so the broken template is picked up;
            // SetFolderNames in the finally block recomputes the folder names afterwards.
            Environment.SetEnvironmentVariable("OBLEBEX_APP", folder);

            LeaseDocuments docs = LocalStore();
            var lease = new Lease { LeaseId = 8, LeaseRate = 900M, StartDate = new DateTime(2026, 3, 4), EndDate = new DateTime(2026, 9, 4), NoDeductibleFee = 50M };
            string pdf;
            try { pdf = latin1.GetString(File.ReadAllBytes(docs.Write(lease, Car, Driver, null))); }
            finally { Program.SetFolderNames(); }

            // The lost note is reported through NoDeductibleWarning rather than by an exception,
            // and the lease itself is still written.
            Assert.Contains("no-deductible note can't be added", docs.NoDeductibleWarning);
            Assert.Contains("/V(John Sample)", pdf);
            Assert.DoesNotContain("NO DEDUCTIBLE", pdf);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Paths_are_kept_relative_to_the_area_and_signed_copies_get_new_names(bool server)
        {
            // A server keeps each company's files in a FolderFileStore over its own folder.
            FolderFileStore serverFiles = FolderFileStore.ForCompanyFolder(Path.Combine(folder, "Server"));
            // In server mode there is no DataStore: stored files go to the server store, and local
            // copies go to the Copies folder.
            LeaseDocuments docs = server ? new LeaseDocuments(null, serverFiles, Path.Combine(folder, "Copies")) : LocalStore();
            Assert.Equal(server, docs.Remote);

            string first = docs.SignedPathFor(Car, Driver);
            Assert.Equal(Path.Combine(docs.Root, "JOHN SAMPLE", "JOHN SAMPLE 12345LY signed.pdf"), first);
            Directory.CreateDirectory(Path.GetDirectoryName(first));
            File.WriteAllBytes(first, new byte[] { 1, 2, 3 });
            // Keep hands the new file to the store; the serverFiles check below holds only in
            // server mode, because the local case keeps its files in a different store.
            docs.Keep(first);
            string stored = docs.ToStoredPath(first);
            Assert.Equal(Path.Combine("JOHN SAMPLE", "JOHN SAMPLE 12345LY signed.pdf"), stored);
            Assert.Equal(server, serverFiles.Exists("Leases", stored));

            if (server) File.Delete(first); // only the server has it now
            Assert.True(docs.Exists(first));
            // With the first name taken, the next signed copy for the same car and driver gets "
            // 2" before the extension.
            Assert.EndsWith("signed 2.pdf", docs.SignedPathFor(Car, Driver));
            var lease = new Lease { SignedDocumentPath = stored };
            Assert.Equal(first, docs.ExistingSignedPathFor(lease)); // brought back down on a server
            Assert.Equal(new[] { first }, docs.AllSignedCopies(new[] { lease }, Car, Driver));
            // Even a lease with no signed path finds the copy stored for this car and driver.
            Assert.Equal(first, docs.FindSignedCopy(new Lease(), Car, Driver));

            string outside = Path.Combine(folder, "elsewhere.pdf");
            // A path outside the leases area comes back unchanged rather than being made relative.
            Assert.Equal(outside, docs.ToStoredPath(outside));
            docs.TryRemove(first);
            Assert.False(docs.Exists(first));
        }

        [Fact]
        public void A_scanned_packet_of_standard_leases_is_matched_by_the_start_on_each_paper()
        {
            Program.SetFolderNames();
            LeaseDocuments docs = LocalStore();
            var earlier = new Lease { LeaseId = 21, DriverId = 4, CarId = 9, LeaseRate = 900M, StartDate = new DateTime(2026, 1, 5), EndDate = new DateTime(2026, 4, 5) };
            var later = new Lease { LeaseId = 22, DriverId = 4, CarId = 9, LeaseRate = 900M, StartDate = new DateTime(2026, 6, 1), EndDate = new DateTime(2026, 12, 1) };
            var scans = new List<byte[]>();
            // Two filled leases and the blank template are each rendered at 200 dpi to PNG and
            // bundled into one image-only PDF. The packet therefore has no text layer, and its
            // pages must be read as a scan would be.
            foreach (string paper in new[] { docs.Write(earlier, Car, Driver, null), docs.Write(later, Car, Driver, null), CompanyTemplates.StandardPath(CompanyTemplates.Kind.Lease) })
                using (var renderer = new PdfRenderer(paper))
                using (System.Drawing.Bitmap page = renderer.RenderPage(0, 200))
                using (var png = new MemoryStream())
                {
                    page.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    scans.Add(png.ToArray());
                }
            string packet = Path.Combine(folder, "packet.pdf");
            File.WriteAllBytes(packet, ImagePdf.Create(scans, "Signed leases"));

            // The progress callback is ignored; any pages the splitter could not place would come
            // back in omitted.
            List<SignedLeaseFound> found = SignedLeaseSplitter.Split(TicketReader.ReadPages(packet, (done, all) => { }), out List<ScannedPage> omitted);
            // Leases are passed newest first to show that matching goes by the start date read
            // from each paper, not by list order.
            SignedLeaseSplitter.Match(found, new List<Lease> { later, earlier }, new List<LeaseDriver> { Driver }, new List<LeaseCar> { Car });

            Assert.Empty(omitted);
            // The blank template carries no start date, so the third document reads none and
            // matches no lease.
            Assert.Equal(new DateTime?[] { earlier.StartDate, later.StartDate, null }, found.Select(f => f.StartRead));
            Assert.Equal(new int?[] { 21, 22, null }, found.Select(f => f.Lease?.LeaseId));
            Assert.Null(found[2].FolderDriver);
            Assert.True(SignedLeaseSplitter.ReadTerm(found[1].Pages[0].Text, out DateTime start, out DateTime end));
            Assert.Equal(new[] { later.StartDate, later.EndDate }, new[] { start, end });
        }

        /// <summary>
        /// Builds a signed copy whose text names the lessee and the fixed plate; ChooseFor compares
        /// that lessee against the driver's name.
        /// </summary>
        static SignedCopy Copy(string path, string lessee, DateTime start, DateTime end)
        {
            return new SignedCopy { Path = path, Start = start, End = end, Text = "MOTOR VEHICLE LEASE AGREEMENT\nLessee: " + lessee + "\nPlate No: 12345LY" };
        }

        [Fact]
        public void ChooseFor_takes_the_drivers_copy_that_covered_the_day()
        {
            var when = new DateTime(2026, 5, 10, 14, 30, 0);
            var other = Copy("other.pdf", "MARY JONES", new DateTime(2026, 5, 1), new DateTime(2026, 12, 31));
            var before = Copy("before.pdf", "JOHN SAMPLE", new DateTime(2025, 1, 1), new DateTime(2026, 5, 9));
            var older = Copy("older.pdf", "JOHN SAMPLE", new DateTime(2026, 1, 1), new DateTime(2026, 5, 10));
            var newer = Copy("newer.pdf", "JOHN SAMPLE", new DateTime(2026, 4, 1), new DateTime(2026, 10, 1));
            var copies = new List<SignedCopy> { other, before, older, newer };

            // At 14:30 on the day, "other" names another lessee and "before" ended the previous
            // day. Both "older", which ends on that very day, and "newer" cover the moment; with
            // no preferred file, "newer" is chosen.
            Assert.Same(newer, LeaseDocuments.ChooseFor(copies, when, null, "John Sample"));
            // A preferred file name wins among the copies that cover the day, and the name
            // comparison ignores case.
            Assert.Same(older, LeaseDocuments.ChooseFor(copies, when, "OLDER.pdf", "John Sample"));
            Assert.Null(LeaseDocuments.ChooseFor(copies, when, null, "Peter Grant"));
            // A preferred copy that did not cover the day is not chosen, even when it is the only
            // one.
            Assert.Null(LeaseDocuments.ChooseFor(new List<SignedCopy> { before }, when, "before.pdf", "John Sample"));
        }
    }
}
