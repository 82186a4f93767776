/*
 * Turns the OCR'd pages of a scanned packet into signed-lease records and pairs each with a lease,
 * driver and car on record. Split keeps the pages that look like a lease, and Read fills each
 * record's lessee name, plate, start date and rate from its page text. Match then scores every
 * lease on record by plate and by name tokens, picks the best hit or, when there is none, chooses
 * a driver folder, and writes a Result line. Name and plate comparisons go through Key, which
 * folds case, punctuation and O/I look-alikes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace OBLEBEX.Documents
{
    /// <summary>
    /// A signed lease read out of a scanned packet, and the lease it belongs to.
    /// One object flows through split -> read -> match -> save; the fields a stage
    /// fills in start as null.
    /// </summary>
    internal sealed class SignedLeaseFound
    {
        /// <summary>
        /// This is 0 when the record holds no pages, and PagesText then shows "Page 0".
        /// </summary>
        public int FirstPage { get { return Pages.Count == 0 ? 0 : Pages[0].Number; } }
        public int LastPage { get { return Pages.Count == 0 ? 0 : Pages[Pages.Count - 1].Number; } }
        public string PagesText
        {
            get
            {
                return FirstPage == LastPage
                    ? "Page " + FirstPage
                    : "Pages " + FirstPage + "-" + LastPage;
            }
        }

        public List<ScannedPage> Pages { get; } = new List<ScannedPage>();
        public bool HasTitle { get; set; }
        public string NameRead { get; set; }
        public string PlateRead { get; set; }
        public DateTime? StartRead { get; set; }
        public decimal? RateRead { get; set; }

        /// <summary>
        /// Match sets Lease, Driver and Car together from one hit, or leaves all three null.
        /// </summary>
        public Data.Lease Lease { get; set; }
        public Data.LeaseDriver Driver { get; set; }
        public Data.LeaseCar Car { get; set; }

        /// <summary>The driver whose folder the paper belongs in when no lease on
        /// the books matches it: an existing driver with the name on the paper,
        /// or a new one carrying that name.</summary>
        public Data.LeaseDriver FolderDriver { get; set; }

        /// <summary>True when the matched lease has no rate yet and a rate was
        /// read off the paper.</summary>
        public bool SetsRate
        {
            get
            {
                return Lease != null && Lease.LeaseRate <= 0
                    && RateRead.HasValue && RateRead.Value > 0;
            }
        }

        public string Result { get; set; }
        public object Tag { get; set; }
    }

    /// <summary>
    /// Turns a scanned packet back into the leases it was made of, and matches
    /// each of them to a lease, driver and car in the app.
    /// </summary>
    internal static class SignedLeaseSplitter
    {
        private const string DatePart = @"(\d{1,2})\s*[/\-.]\s*(\d{1,2})\s*[/\-.]\s*(\d{2,4})";

        /// <summary>Reads "Lease Term: start ... to end" off a term sheet.
        /// Both dates are read month first and must be real dates.</summary>
        public static bool ReadTerm(string text, out DateTime start, out DateTime end)
        {
            // Both outputs are DateTime.MinValue whenever false is returned.
            start = end = DateTime.MinValue;
            Match m = TermLabel.Match(text ?? "");
            if (m.Success)
            {
                // g is the month group, g+1 the day and g+2 the year. A two-digit year gains 2000,
                // so "5/3/31" gives 3 May 2031.
                Func<int, DateTime?> read = g =>
                {
                    int a = int.Parse(m.Groups[g].Value, System.Globalization.CultureInfo.InvariantCulture);
                    int x = int.Parse(m.Groups[g + 1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    int y = int.Parse(m.Groups[g + 2].Value, System.Globalization.CultureInfo.InvariantCulture);
                    if (y < 100) y += 2000;
                    // The month and year tests run first, so DateTime.DaysInMonth, which throws on
                    // an out-of-range month or year, only sees valid ones; a day such as 2/30
                    // gives null.
                    if (a < 1 || a > 12 || y < 2000 || y > 2100
                        || x < 1 || x > DateTime.DaysInMonth(y, a)) return null;
                    return new DateTime(y, a, x);
                };
                // Groups 1-3 hold the start and groups 4-6 the end; the order of the two dates is
                // not checked.
                DateTime? s = read(1), e = read(4);
                if (s.HasValue && e.HasValue) { start = s.Value; end = e.Value; return true; }
            }
            return false;
        }

        // The name read after "Lessee" needs half of the driver's name;
        // otherwise the whole text must carry all of it.
        public static bool IsLesseeOnPaper(string driverName, string text)
        {
            // A throwaway record lets Read's Lessee-line logic pick the name out of the text.
            var found = new SignedLeaseFound();
            Read(found, text);
            // Example: driver "John Smith" with "Smith" read after Lessee scores 0.5 and passes.
            if (found.NameRead != null && NameScore(driverName, found.NameRead) >= 0.5)
                return true;
            return NameScore(driverName, text) >= 0.99;
        }

        /// <summary>
        /// Splits a packet's pages into the leases it contains, in page order.
        /// A page counts as a lease when it carries a lease title, or the
        /// lease's body together with the word "Lessee". Everything else comes
        /// back as omitted.
        /// </summary>
        public static List<SignedLeaseFound> Split(IEnumerable<ScannedPage> pages,
            out List<ScannedPage> omitted)
        {
            var leases = new List<SignedLeaseFound>();
            omitted = new List<ScannedPage>();

            foreach (ScannedPage p in pages)
            {
                string text = p.Text ?? "";
                bool titled = Title.IsMatch(text);
                // A page is omitted unless it has a title, or both a rate or plate line and the
                // word Lessee.
                if (!titled && (!LeaseBody.IsMatch(text) || !LesseeWord.IsMatch(text)))
                {
                    omitted.Add(p);
                    continue;
                }
                // Each kept page becomes its own record, and Read fills that record from that page
                // alone.
                var lease = new SignedLeaseFound { HasTitle = true };
                lease.Pages.Add(p);
                Read(lease, p.Text);
                leases.Add(lease);
            }
            return leases;
        }

        private static void Read(SignedLeaseFound lease, string text)
        {
            // The name is on the "Lessee" line itself or on one of the four
            // lines after it; lines with digits, colons or other labels are skipped.
            List<string> lines = (text ?? "").Replace("\r", "").Split('\n')
                .Select(l => l.Trim()).ToList();
            // The loop stops at the first Lessee line that yields a name; a Lessee line with no
            // usable candidate lets the search go on. The text after the label is tried first, so
            // "Lessee:" alone followed by a "JOHN SMITH" line reads that next line.
            for (int i = 0; i < lines.Count && lease.NameRead == null; i++)
            {
                Match lm = LesseeLabel.Match(lines[i]);
                if (!lm.Success) continue;
                IEnumerable<string> candidates = new[] { lm.Groups[1].Value.Trim() }
                    .Concat(lines.Skip(i + 1).Take(4));
                lease.NameRead = candidates.FirstOrDefault(
                    n => n.Length >= 3 && !n.Any(char.IsDigit) && !n.Contains(":")
                      && !Regex.IsMatch(n, @"\b(lessor|between|plate|vehicle|vin)\b", Opt));
            }

            // The capture holds up to eleven letters, digits, spaces or hyphens, so "Plate No.
            // 76381HH Vehicle" captures "76381HH Veh". Its first space-separated piece of four or
            // more characters, "76381HH", is kept.
            Match m = PlateLabel.Match(text ?? "");
            if (m.Success)
            {
                // Words read after the plate are dropped: keep the plate.
                string plate = (m.Groups[1].Value.Split(' ').FirstOrDefault(p => p.Length >= 4)
                                    ?? m.Groups[1].Value.Trim());
                // A plate carries at least one digit.
                if (plate.Any(char.IsDigit)) lease.PlateRead = plate;
            }

            // No expected rate is known here, so only the ceiling in LeaseRateReader can drop a
            // leading 5.
            lease.RateRead = LeaseRateReader.Parse(text, null, out string _);

            // Unlike ReadTerm, only slashes separate the parts and no year range is checked; an
            // impossible month or day leaves StartRead null.
            m = StartLabel.Match(text ?? "");
            if (m.Success)
            {
                int mo = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                int d = int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                int y = int.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
                if (y < 100) y += 2000;
                if (mo >= 1 && mo <= 12 && d >= 1 && d <= DateTime.DaysInMonth(y, mo))
                    lease.StartRead = new DateTime(y, mo, d);
            }
        }

        /// <summary>
        /// Matches each read-off lease to a lease/driver/car in the app:
        /// plate plus the lessee's name, preferring the same start date. Leases
        /// are only picked out here - saving is the caller's act.
        /// </summary>
        public static void Match(IEnumerable<SignedLeaseFound> found,
            IList<Data.Lease> leases, IList<Data.LeaseDriver> drivers, IList<Data.LeaseCar> cars)
        {
            // Drivers and cars are looked up by id for each lease; a duplicate driver id also
            // keeps the first driver.
            var drv = drivers.GroupBy(d => d.DriverId).ToDictionary(g => g.Key, g => g.First());
            // Records sharing an id keep the first one.
            var car = cars.GroupBy(c => c.CarId).ToDictionary(g => g.Key, g => g.First());

            foreach (SignedLeaseFound item in found)
            {
                // Records without a title get only this Result: no hit and no folder driver.
                if (!item.HasTitle) { item.Result = "No lease title on these pages"; continue; }

                // The name read after "Lessee" decides when there is one;
                // otherwise the whole first page is searched for it.
                string all = item.Pages[0].Text ?? "";
                // Both keys go through PlateKey, so spaces, case and 1/L/I and O/0 misreads do not
                // matter; the whole-page key is one unbroken string.
                string plateKey = PlateKey(all), scanPlate = PlateKey(item.PlateRead ?? "");
                // This only tells whether a name survived Key; the raw NameRead is what gets
                // scored.
                string nameKey = Key(item.NameRead ?? "");
                var hits = new List<Tuple<Data.Lease, Data.LeaseDriver, Data.LeaseCar, double>>();
                foreach (Data.Lease l in leases)
                {
                    Data.LeaseDriver d; Data.LeaseCar c;
                    // Leases whose driver or car is missing from the lists can never be hits.
                    if (!drv.TryGetValue(l.DriverId, out d) || !car.TryGetValue(l.CarId, out c)) continue;
                    string plate = PlateKey(c.PlateNo);
                    // A four-character plate on record must equal the plate read. A longer one may
                    // also lie inside the plate read or anywhere in the page key, so car 76381HH
                    // matches a page showing "Plate No. 76381HH" even if no plate was parsed.
                    bool rightCar = plate.Length >= 4 &&
                        (scanPlate == plate ||
                         (plate.Length >= 5 && (scanPlate.Contains(plate) || plateKey.Contains(plate))));
                    // With driver "John A Smith", "A" is dropped as too short, so a name read as
                    // "Smith" scores 0.5.
                    double score = NameScore(d.FullName, nameKey.Length > 0 ? item.NameRead : all);
                    // On the right car, a partial name match may be completed
                    // from the whole page.
                    if (rightCar && score < 0.99) score = Math.Max(score, NameScore(d.FullName, all));
                    // Off the car on the paper, only a full name match counts,
                    // and only when no plate was read.
                    if ((rightCar && score >= 0.5) || (item.PlateRead == null && score >= 0.99))
                        hits.Add(Tuple.Create(l, d, c, score));
                }

                if (hits.Count == 0)
                {
                    item.Result = "No lease in the app for " + (item.NameRead ?? "(name not read)")
                                + " on " + (item.PlateRead ?? "(plate not read)");
                    if (item.NameRead != null)
                    {
                        // The name read and the driver's name must each hold all of the other's
                        // tokens: "John Smith" read against driver "John Smith Jr" scores 2/3 one
                        // way and fails. Ties go to the highest Active value, then the highest
                        // DriverId.
                        Data.LeaseDriver owner = drivers.Where(d => NameScore(d.FullName, item.NameRead) >= 0.99 && NameScore(item.NameRead, d.FullName) >= 0.99).OrderByDescending(d => d.Active).ThenByDescending(d => d.DriverId).FirstOrDefault();
                        // With no such driver, a new driver object carries the name as FirstName,
                        // spaces collapsed and upper-cased; with no name read, FolderDriver stays
                        // null.
                        item.FolderDriver = owner ?? new Data.LeaseDriver { FirstName = Regex.Replace(item.NameRead, @"\s+", " ").Trim().ToUpperInvariant() };
                        item.Result += owner != null
                            ? "; saved in driver " + owner.FullName + "'s folder"
                            : "; saved in a new folder with the name on the lease";
                    }
                    continue;
                }

                // A matching start date first, then the best name score, then
                // the latest lease.
                Tuple<Data.Lease, Data.LeaseDriver, Data.LeaseCar, double> best =
                    hits.OrderByDescending(h => item.StartRead.HasValue && h.Item1.StartDate.Date == item.StartRead.Value.Date)
                        .ThenByDescending(h => h.Item4).ThenByDescending(h => h.Item1.StartDate).ThenByDescending(h => h.Item1.LeaseId).First();
                // Hits still tied after the start date, score and latest start fall to the highest
                // LeaseId.
                item.Lease = best.Item1; item.Driver = best.Item2; item.Car = best.Item3;
                bool startMatches = item.StartRead.HasValue && best.Item1.StartDate.Date == item.StartRead.Value.Date;
                // Counts the hits on the winner's driver and car, which decides how an unmatched
                // start date is explained.
                int leasesOnCar = hits.Count(h => h.Item2.DriverId == best.Item2.DriverId && h.Item3.CarId == best.Item3.CarId);
                // No note is added when the start date matches, or when none was read and only one
                // lease fits. The rate is shown in US dollars without cents, so 300 becomes
                // "$300".
                item.Result = "Lease " + best.Item1.LeaseId
                              + (startMatches ? "" : leasesOnCar > 1 ? " (latest of " + leasesOnCar + " leases; start date not matched)" : item.StartRead.HasValue ? " (start date on paper differs)" : "")
                              + (item.SetsRate
                                    ? "; gets the weekly rate " + item.RateRead.Value.ToString("C0",
                                        System.Globalization.CultureInfo.GetCultureInfo("en-US"))
                                    : "");
            }
        }

        /// <summary>Fraction of the driver's name tokens found in the text.</summary>
        private static double NameScore(string driverName, string text)
        {
            // Name tokens are split on spaces, dots, commas and hyphens and passed through Key.
            // Tokens under two characters are dropped, and a name with no tokens left scores 0.
            var name = (driverName ?? "").Split(new[] { ' ', '.', ',', '-' },
                                StringSplitOptions.RemoveEmptyEntries)
                .Select(Key).Where(s => s.Length >= 2).ToList();
            if (name.Count == 0) return 0;
            // The text is cut at every character that is not an ASCII letter or digit. A token
            // repeated in the name counts each time it appears.
            var words = new HashSet<string>(Regex.Split(text ?? "", @"[^A-Za-z0-9]+").Select(Key).Where(w => w.Length > 0));
            return name.Count(words.Contains) / (double)name.Count;
        }

        /// <summary>A plate as it reads off our own paper: 1 and L are one
        /// character in this type.</summary>
        internal static string PlateKey(string text)
        {
            return Key(text).Replace('L', '1');
        }
        private static string Key(string text)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char ch in (text ?? "").ToUpperInvariant())
                if (char.IsLetterOrDigit(ch)) sb.Append(ch == 'O' ? '0' : ch == 'I' ? '1' : ch);
            return sb.ToString();
        }

        private static readonly System.Text.RegularExpressions.RegexOptions Opt =
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant;

        // A lease's title: "Motor Vehicle Lease" or "Lease Agreement".
        private static readonly Regex Title = new Regex(
            @"m[o0]t[o0]r\s*veh[il1|]c[il1|]e\s*lease|lease\s*agree?(?:m|rn)ent", Opt);

        // "Lessee: X" - the paper is the authority, never the VIN or the plate
        // OCR'd off a cover that shares the packet.
        private static readonly Regex LesseeLabel = new Regex(
            @"^\s*lessee\s*[:.;,]?\s*(.*)$", Opt);

        // "Plate No. 76381HH" - the plate read off the paper.
        private static readonly Regex PlateLabel = new Regex(
            @"plate[ \t]*n[o0]\.?[ \t]*[:.;]?[ \t]*([a-z0-9][a-z0-9 \-]{3,10})", Opt);

        // The lease's body: its rate line or its plate line.
        private static readonly Regex LeaseBody = new Regex(
            @"weekly\s*lease\s*payment|plate\s*n[o0]\b", Opt);

        // "Lessee:" only - nothing else on our paper says it.
        private static readonly Regex LesseeWord = new Regex(
            @"\blessee\b", Opt);

        // "Starting 5/3/2031", month first.
        private static readonly Regex StartLabel = new Regex(
            @"start[il1|]ng\s*[:.;]?\s*(\d{1,2})\s*/\s*(\d{1,2})\s*/\s*(\d{2,4})", Opt);

        // "Lease Term: 05/03/2031 to 05/03/2032", or "starting 5/3/2031 until
        // 5/3/2032"; the dates are month first.
        private static readonly Regex TermLabel = new Regex(
            @"(?:\bst[a-z1|]{2,6}g|lease\s*term)\s*[:.;,]?\s*(\d{1,2})\s*[/\-.]\s*(\d{1,2})\s*[/\-.]\s*(\d{2,4})" +
            @"\s*(?:t[o0]|-|thru|through|until)\s*(\d{1,2})\s*[/\-.]\s*(\d{1,2})\s*[/\-.]\s*(\d{2,4})", Opt);
    }
}
