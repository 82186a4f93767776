/*
 * Turns a list of imported tolls into PDF statement files. WriteAll keeps the tolls in the
 * inclusive day range and groups them by car and lease driver, or by the unmatched plate or tag
 * when a toll has no car. For each group it calls Create and writes the bytes under a cleaned file
 * name. Create lays out pages from the top down, using a running y position shared by two local
 * lambdas: newPage starts a page with its heading block and table header, and the row loop calls
 * it whenever the next row would pass the bottom limit. Footers with page counts are drawn last,
 * once the page total is known, and then PdfPage.ToPdf joins the pages.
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
    /// <summary>
    /// Builds printable toll statements as PDF files: the tolls of one car and driver
    /// in the chosen date range, in date order, with the total.
    /// </summary>
    internal static class TollStatementPdf
    {
        // writes one PDF per car+driver in the range (driver = the toll's lease driver, empty if
        // the toll has no lease). Tolls on plates with NO car in the system get a single
        // "NO CAR <plate>" PDF for the whole range.
        public static List<string> WriteAll(string folder, DateTime from, DateTime to, IEnumerable<Toll> tolls, CompanyInfo company)
        {
            // Dropping the time part makes the range inclusive on both ends at day level, so a
            // toll late on the to day still passes the filter below, which also compares dates
            // only.
            from = from.Date; to = to.Date;               // whole day, not just midnight
            Directory.CreateDirectory(folder);
            // Both ends use invariant MM-dd-yyyy, so the file-name suffix has no slashes and is
            // the same for every group written in this call.
            string range = " tolls " + from.ToString("MM-dd-yyyy", System.Globalization.CultureInfo.InvariantCulture) + " to " + to.ToString("MM-dd-yyyy", System.Globalization.CultureInfo.InvariantCulture);
            var written = new List<string>();
            var all = tolls.Where(t => t.TollDateTime.Date >= from && t.TollDateTime.Date <= to).ToList();
            // Key for tolls with no car: the trimmed, upper-cased plate, or the I-PASS tag when
            // the plate is blank. The TAG or PLATE prefix keeps a tag and a plate with the same
            // characters in separate groups, and it is stripped again by length below.
            string Unknown(Toll t) => string.IsNullOrWhiteSpace(t.PlateNumber)
                ? "TAG " + (t.IpassNumber ?? "").Trim()
                : "PLATE " + t.PlateNumber.Trim().ToUpperInvariant();
            // Anonymous-type keys compare by value, so tolls with the same car text and driver
            // share one group, while a car-less toll has a null Car and is grouped only by its
            // plate or tag. Tolls with a car but no lease get an empty Driver. The ordering puts
            // all cars before the car-less groups (false sorts before true), then sorts by driver,
            // car and unknown key.
            var groups = all
                .GroupBy(t => t.CarId == null
                    ? new { Car = (string)null, Driver = "", Unknown = Unknown(t) }
                    : new { Car = (t.CarText ?? "").Trim().ToUpperInvariant(), Driver = t.CarId != null && t.LeaseId != null ? (t.DriverName ?? "").Trim().ToUpperInvariant() : "", Unknown = t.CarId == null ? Unknown(t) : null })
                .OrderBy(x => x.Key.Car == null)
                .ThenBy(x => x.Key.Driver)
                .ThenBy(x => x.Key.Car)
                .ThenBy(x => x.Key.Unknown);
            foreach (var g in groups)
            {
                string driver, label, num;
                string plateLabel = "Plate";
                if (g.Key.Car == null)                    // tolls on plates with no car - one PDF per plate
                {
                    bool byTag = g.Key.Unknown.StartsWith("TAG ", StringComparison.Ordinal);
                    driver = byTag ? "No car has this I-PASS tag (enter it on the car)" : "No car has this plate";   // no driver to show
                    // Strips the prefix by its length: TAG with its space is 4 characters and
                    // PLATE with its space is 6, so PLATE ABC123 gives ABC123.
                    num = g.Key.Unknown.Substring(byTag ? 4 : 6);
                    // Passing a label other than Plate is what switches Create into tag mode.
                    plateLabel = byTag ? "I-PASS tag" : "Plate";
                    label = (byTag ? "NO CAR TAG " : "NO CAR PLATE ") + num + range;
                }
                else
                {
                    driver = g.Key.Driver;                // "" when the toll has no lease
                    num = g.Key.Car;
                    // A group with no lease is named NO DRIVER, followed by the car text and the
                    // range.
                    label = (driver.Length > 0 ? driver : "NO DRIVER") + " " + num + range;
                }
                // The label becomes the file name after cleaning, and File.WriteAllBytes replaces
                // any existing file with that name.
                string path = Path.Combine(folder, SafeFileName(label) + ".pdf");
                File.WriteAllBytes(path, Create(driver, num, from, to, g.ToList(), company, plateLabel));
                written.Add(path);
            }
            return written;
        }

        /// <summary>
        /// Replaces every character that Windows forbids in file names with a space, then collapses
        /// runs of whitespace and trims, so a car text such as AB/12 becomes AB 12.
        /// </summary>
        private static string SafeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, ' ');
            return Regex.Replace(name, @"\s+", " ").Trim();
        }

        // styling
        static readonly double[] Navy = { 0.11, 0.25, 0.42 };
        /// <summary>
        /// Colors are red, green and blue values from 0 to 1, passed to the PdfPage drawing calls.
        /// </summary>
        static readonly double[] Gray = { 0.42, 0.42, 0.42 };
        static readonly double[] LightGray = { 0.93, 0.94, 0.95 };
        static readonly double[] White = { 1, 1, 1 };

        public static byte[] Create(string driverName, string plate, DateTime from, DateTime to, IList<Toll> tolls, CompanyInfo company, string plateLabel = "Plate")
        {
            // Any label except the exact string Plate, such as the I-PASS tag label that WriteAll
            // passes, turns on tag mode for the column heading, the row values and the footer
            // wording.
            bool byTag = plateLabel != "Plate";           // tag-only toll: show the tag in the plate column
            company = company ?? new CompanyInfo();
            var us = CultureInfo.GetCultureInfo("en-US");
            // column x-positions (left-aligned text starts, right-aligned amount ends at cAmount)
            const double cWhen = 56, cPlate = 176, cPlace = 256, cAmount = 556;
            Func<DateTime, string> date = d => d.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);

            string companyName = string.IsNullOrWhiteSpace(company.Name) ? "ObleBex" : company.Name.Trim();
            string driver = string.IsNullOrWhiteSpace(driverName) ? "No driver (no lease on these days)" : driverName.Trim();
            // Rows are sorted by time here, so callers may pass tolls in any order. The total sums
            // AmountCharged over every row and appears both in the heading and at the end.
            var rows = tolls.OrderBy(t => t.TollDateTime).ToList();
            decimal total = rows.Sum(t => t.AmountCharged);

            var pages = new List<PdfPage>();
            PdfPage page = null;
            // The running vertical position on the current page, shared by header, newPage and the
            // row loop; it only grows as content is added.
            double y = 0;

            // Draws the navy column heading bar at the current y and moves y past its 22-point
            // height. It needs page to be set already, so it runs only from newPage.
            Action header = () =>
            {
                page.FillRect(48, y, 516, 22, Navy);
                page.Text("DATE AND TIME", cWhen, y + 15, 9, true, Align.Left, White);
                page.Text(byTag ? "I-PASS TAG" : "PLATE", cPlate, y + 15, 9, true, Align.Left, White);
                page.Text("PLACE OF TOLL", cPlace, y + 15, 9, true, Align.Left, White);
                page.Text("AMOUNT", cAmount, y + 15, 9, true, Align.Right, White);
                y += 22;
            };

            Action newPage = () =>
            {
                page = new PdfPage();
                pages.Add(page);
                // Only the first page gets the full heading block; later pages get a one-line
                // continued title.
                if (pages.Count == 1)
                {
                    // company details stacked on the left, STATEMENT aligned to the bottom of them
                    page.Text(companyName, 48, 62, page.FitSize(companyName, 300, 15, true), true, Align.Left, Navy);
                    double detailY = 78;
                    // Blank detail lines are skipped so the details move up instead of leaving
                    // gaps, and city, state and zip are joined with spaces after blank parts are
                    // dropped.
                    foreach (var line in new[] { company.Address, string.Join(" ", new[] { company.City, company.State, company.ZipCode }.Where(s => !string.IsNullOrWhiteSpace(s))), company.Phone })
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        page.Text(line.Trim(), 48, detailY, 9.5, false, Align.Left, Gray);
                        detailY += 13;
                    }
                    page.Text("TOLL STATEMENT", 564, 66, 22, true, Align.Right, Navy);
                    page.Text("I-PASS tolls " + date(from) + " - " + date(to), 564, 84, 10, false, Align.Right, Gray);
                    // The rule sits 8 points below whichever is lower, the details or 96. With all
                    // three detail lines, detailY is 78 + 3 × 13 = 117, giving top 125; with none,
                    // top is 104.
                    double top = Math.Max(detailY, 96) + 8;
                    page.FillRect(48, top, 516, 3, Navy);
                    page.Text("Driver", 48, top + 26, 9.5, true, Align.Left, Gray);
                    page.Text(driver, 120, top + 26, page.FitSize(driver, 260, 12, true), true, Align.Left, null);
                    page.Text(plateLabel, 48, top + 44, 9.5, true, Align.Left, Gray);  // plate, or I-PASS tag when the toll has no car
                    page.Text(plate ?? "", 120, top + 44, 12, true, Align.Left, null);
                    page.Text("Tolls", 400, top + 26, 9.5, true, Align.Left, Gray);
                    page.Text(rows.Count.ToString(CultureInfo.InvariantCulture), 564, top + 26, 11, true, Align.Right, null);
                    page.Text("Total", 400, top + 44, 9.5, true, Align.Left, Gray);
                    page.Text(total.ToString("C2", us), 564, top + 44, 11, true, Align.Right, null);
                    y = top + 64;
                }
                else
                {
                    page.Text("Toll statement - " + driver + " - " + plate + " (continued)", 48, 50, 10, true, Align.Left, Navy);
                    y = 62;
                }
                header();
            };

            newPage();
            bool shaded = false;
            foreach (var t in rows)
            {
                // The bottom limit is 722: a row starting at y = 705 would end at 723, so it moves
                // to a new page, which also redraws the column header.
                if (y + 18 > 792 - 70) newPage();            // margin 48 at bottom, leave room for total
                // Every second row gets a light background, and the alternation continues across
                // pages.
                if (shaded) page.FillRect(48, y, 516, 18, LightGray);
                shaded = !shaded;
                // In plate mode a row falls back from its own plate to the statement's plate, then
                // to its tag. In tag mode it always shows the tag, or an empty string.
                string rowPlate = !byTag
                    ? (!string.IsNullOrWhiteSpace(t.PlateNumber) ? t.PlateNumber : (!string.IsNullOrWhiteSpace(plate) ? plate : "Tag " + t.IpassNumber))
                    : (t.IpassNumber ?? "");
                string pl = rowPlate, pt = string.IsNullOrWhiteSpace(t.Place) ? "-" : t.Place;
                page.Text(t.TollDateTime.ToString("MM/dd/yyyy h:mm tt", us), cWhen, y + 12.5, 9, false, Align.Left, null);
                // Widths come from the column gaps: 256 - 176 - 6 = 74 points for the plate and
                // 556 - 60 - 256 = 240 for the place, which leaves room for the right-aligned
                // amount.
                page.Text(pl, cPlate, y + 12.5, page.FitSize(pl, cPlace - cPlate - 6, 9, false), false, Align.Left, null);
                page.Text(pt, cPlace, y + 12.5, page.FitSize(pt, cAmount - 60 - cPlace, 9, false), false, Align.Left, null);
                page.Text(t.AmountCharged.ToString("C2", us), cAmount, y + 12.5, 9, false, Align.Right, null);
                y += 18;
            }

            // The total block needs 34 points. If it would pass 730, it goes alone on a fresh
            // page, which still gets its continued title and column header.
            if (y + 34 > 730) newPage();
            page.Line(48, y, 564, y, 0.8, Gray);
            // With no rows this still prints TOTAL (0 tolls) and $0.00, because one page is always
            // created before the loop.
            page.Text("TOTAL (" + rows.Count + (rows.Count == 1 ? " toll)" : " tolls)"), cPlace, y + 20, 11, true, Align.Left, null);
            page.Text(total.ToString("C2", us), cAmount, y + 20, 12, true, Align.Right, null);

            // Footers wait until every page exists so that Page i of N has the final count, and
            // the footer line and text sit at the same spots on every page.
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].Line(48, 778 - 48, 564, 778 - 48, 0.5, Gray);
                pages[i].Text("I-PASS tolls charged to " + companyName + "'s account for this " + (byTag ? "I-PASS tag." : "car."), 48, 746, 8, false, Align.Left, Gray);
                pages[i].Text("Page " + (i + 1) + " of " + pages.Count, 564, 746, 8, false, Align.Right, Gray);
            }
            // The driver and plate are also used in the document title passed to ToPdf.
            return PdfPage.ToPdf(pages, "Toll statement - " + driver + " - " + plate);
        }
    }
}
