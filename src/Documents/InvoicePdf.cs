/*
 * Lays out a one-page lease invoice on a PdfPage and returns the finished PDF bytes. Create works
 * down the page with running y positions: company header, invoice details, two info boxes, a
 * charges table, totals, a payment panel, wrapped notes and a footer. Each section starts from the
 * y where the one above ended, so the sections only move down when a section above grows. The Row
 * and Total lambdas capture and advance those y positions. Box draws the info boxes, and Blank and
 * Join drop blank text. The IsHistory flag switches every section from a bill to a paid record.
 */
using System;
using System.Globalization;
using System.Linq;
using OBLEBEX.Data;

namespace OBLEBEX.Documents
{
    /// <summary>
    /// Turns one LeaseInvoice into a single-page PDF invoice.
    /// </summary>
    /// <remarks>
    /// The amounts are printed as the invoice carries them. An invoice for a past
    /// period is printed as a paid record instead of a bill.
    /// </remarks>
    internal static class InvoicePdf
    {
        /// <summary>
        /// Colours are RGB triples with each component from 0 to 1, passed as the color argument of
        /// the PdfPage drawing calls.
        /// </summary>
        private static readonly double[] Navy = { 0.11, 0.25, 0.42 };
        private static readonly double[] Green = { 0.13, 0.45, 0.25 };
        private static readonly double[] Gray = { 0.42, 0.42, 0.42 };
        private static readonly double[] LightGray = { 0.93, 0.94, 0.95 };
        private static readonly double[] White = { 1, 1, 1 };
        private static readonly double[] Pale = { 0.89, 0.95, 0.9 };

        /// <summary>
        /// Draws everything on one PdfPage; nothing checks for overflow beyond the notes cut-off,
        /// so the fixed heights below keep the content within one page.
        /// </summary>
        public static byte[] Create(LeaseInvoice inv, CompanyInfo company)
        {
            // A null company becomes an empty CompanyInfo, so the property reads below have an
            // object to read from and the blank-field fallbacks apply.
            company = company ?? new CompanyInfo();
            var us = CultureInfo.GetCultureInfo("en-US");
            var page = new PdfPage();

            // Dates use the invariant culture so the slashes stay slashes whatever the machine's
            // culture is; money always uses en-US currency format.
            Func<DateTime, string> Date = d => d.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            Func<decimal, string> Money = m => m.ToString("C2", us);

            // ---------------------------------------------------------------- header
            string from = Blank(company.Name, "ObleBex");
            // The company name is shrunk from 15 pt until it fits 300 pt, leaving room for the
            // INVOICE heading on the right.
            page.Text(from, 48, 62, page.FitSize(from, 300, 15, bold: true), bold: true, color: Navy);

            // fy tracks the left column (company lines) and dy below tracks the right column
            // (invoice details), so the two can have different lengths.
            double fy = 78;
            foreach (string line in new[]
            {
                company.Address,
                Join(" ", Join(", ", company.City, company.State), company.ZipCode),
                company.Phone,
                company.Email,
            })
            {
                // Blank lines are skipped without advancing fy, so missing address parts leave no
                // gaps; City, State and Zip collapse to whatever parts exist.
                if (string.IsNullOrWhiteSpace(line)) continue;
                page.Text(line, 48, fy, 9.5, color: Gray);
                fy += 13;
            }

            page.Text("INVOICE", 564, 66, 28, bold: true, align: Align.Right, color: Navy);

            string period = inv.IsHistory ? "Period" : "Week";
            // Rounds days up to whole weeks: 10 days gives (10 + 6) / 7 = 2, 7 days gives 1. With
            // no day count the invoice counts as one week.
            int weeks = inv.Days == null ? 1 : (inv.Days.Value + 6) / 7;
            var details = new[]
            {
                new[] { "Invoice no.", inv.InvoiceNumber },
                new[] { "Invoice date", Date(inv.InvoiceDate) },
                new[] { period, inv.WeekStart.ToString("MM/dd", CultureInfo.InvariantCulture) + " - " + Date(inv.WeekEnd) },
                inv.IsHistory ? new[] { "Status", "PAID" }
                              : new[] { "Due date", inv.DueDate.ToString("ddd, MM/dd/yyyy", CultureInfo.InvariantCulture) },
            };
            double dy = 86;
            foreach (var row in details)
            {
                page.Text(row[0], 420, dy, 9.5, bold: true, align: Align.Right, color: Gray);
                // The due date or PAID status is the one bold value, and only the Status value is
                // green.
                page.Text(row[1], 564, dy, 9.5, bold: row[0] == "Due date" || row[0] == "Status", align: Align.Right,
                          color: row[0] == "Status" ? Green : null);
                dy += 14;
            }

            // The navy rule goes 10 pt below whichever column ended lower; four company lines end
            // fy at 130, four detail rows end dy at 142, so the band sits at 152.
            double band = Math.Max(fy, dy) + 10;
            page.FillRect(48, band, 516, 3, Navy);

            // ---------------------------------------------------------------- the two boxes
            double by = band + 18;
            double boxH = 112;
            double half = 250;

            Box(page, 48, by, half, boxH, "BILL TO", new[]
            {
                new[] { "",        inv.DriverName },
                new[] { "",        inv.DriverAddress },
                new[] { "",        inv.DriverCityLine },
                new[] { "Phone",   inv.DriverPhone },
                new[] { "Email",   inv.DriverEmail },
            }, firstBold: true);

            // The second box starts at 48 + 250 + 16 = 314 and, being 250 wide, ends at the 564
            // right margin like every full-width element (48 + 516).
            Box(page, 48 + half + 16, by, half, boxH, "LEASE", new[]
            {
                new[] { "Lease no.", inv.LeaseId.ToString(CultureInfo.InvariantCulture) },
                new[] { "Vehicle",   Join("  ", inv.CarDescription, inv.CarColor) },
                new[] { "Plate",     inv.PlateNo },
                new[] { "Lease start", Date(inv.LeaseStart) },
                new[] { inv.IsHistory ? "Period" : "This week",
                        Date(inv.WeekStart) + " - " + Date(inv.WeekEnd) },
            });

            // ---------------------------------------------------------------- charges
            double ty = by + boxH + 26;

            // The order the table reads in: what it is, the week, the rate, the charge.
            double cDesc = 58, cWeek = 360, cRate = 470, cAmount = 554;

            // Column x values are anchors: the description is left-aligned at 58, the week centred
            // at 360, and rate and amount right-aligned at 470 and 554.
            page.FillRect(48, ty, 516, 22, Navy);
            page.Text("DESCRIPTION", cDesc, ty + 15, 9, bold: true, color: White);
            page.Text("WEEK",        cWeek, ty + 15, 9, bold: true, align: Align.Center, color: White);
            page.Text("WEEKLY RATE", cRate, ty + 15, 9, bold: true, align: Align.Right, color: White);
            page.Text("AMOUNT",      cAmount, ty + 15, 9, bold: true, align: Align.Right, color: White);
            ty += 22;

            // Row draws at the current ty and then moves ty down 24 pt, so rows must be drawn in
            // the order they should read.
            Action<string, string, string, string, bool> Row =
                (desc, week, rate, amount, shade) =>
                {
                    const double rowH = 24;
                    if (shade) page.FillRect(48, ty, 516, rowH, LightGray);
                    // Shrink a long description rather than run it into the week
                    // column, which the headings already mark off.
                    page.Text(desc, cDesc, ty + 16, page.FitSize(desc, cWeek - cDesc - 70, 10), align: Align.Left);
                    page.Text(week, cWeek, ty + 16, 10, align: Align.Center);
                    page.Text(rate, cRate, ty + 16, 10, align: Align.Right);
                    page.Text(amount, cAmount, ty + 16, 10, align: Align.Right);
                    ty += rowH;
                };

            // The plate is added in brackets only when present; Join drops the empty piece so no
            // stray space is left.
            string asset = Join(" ", inv.CarDescription,
                                string.IsNullOrWhiteSpace(inv.PlateNo) ? "" : "(" + inv.PlateNo + ")");
            // A history invoice reads, for 10 days, "Lease, 2 weeks (10 days) - ..."; a current
            // one with 3 days reads "Lease, 3 days - ..."; with no day count it reads "Weekly
            // lease - ...".
            string headline = inv.IsHistory
                ? "Lease, " + weeks + (weeks == 1 ? " week" : " weeks") + " (" + inv.Days + " days) - " + asset
                : inv.Days.HasValue
                    ? "Lease, " + inv.Days + (inv.Days == 1 ? " day" : " days") + " - " + asset
                    : "Weekly lease - " + asset;

            Row(headline,
                inv.WeekStart.ToString("MM/dd", CultureInfo.InvariantCulture) + " - "
                    + inv.WeekEnd.ToString("MM/dd", CultureInfo.InvariantCulture),
                Money(inv.WeeklyRate), Money(inv.Rent), false);

            // The headline row is never shaded, so the optional rows alternate starting with a
            // shaded one; each drawn row flips the flag.
            bool shaded = true;
            if (inv.NoDeductibleFee != 0)
            {
                Row("No deductible" + (inv.Days == null
                        ? " (weekly)" : " (" + inv.Days + (inv.Days == 1 ? " day)" : " days)")),
                    "", "", Money(inv.NoDeductibleFee), shaded);
                shaded = !shaded;
            }
            // The toll row appears when any tolls were counted, even at a zero amount, or when
            // there is a toll amount.
            if (inv.TollCount > 0 || inv.Tolls != 0)
            {
                Row("I-PASS tolls (" + inv.TollCount + (inv.TollCount == 1 ? " toll" : " tolls") + ")",
                    "", "", Money(inv.Tolls), shaded);
                shaded = !shaded;
            }
            if (inv.TollFee != 0)
            {
                Row("Toll fee (weekly)", "", "", Money(inv.TollFee), shaded);
                shaded = !shaded;
            }

            foreach (var a in inv.Adjustments)
            {
                Row((a.Amount < 0 ? "Credit: " : "Charge: ") + a.Text, "", "", Money(a.Amount), shaded);
                shaded = !shaded;
            }
            // The balance row comes last, so it does not flip the shading flag.
            if (inv.PreviousBalance != 0)
                Row(inv.PreviousBalance > 0 ? "Previous balance (unpaid earlier weeks)"
                                            : "Credit (paid ahead)",
                    "", "", Money(inv.PreviousBalance), shaded);

            // The rule sits directly under the last row drawn, wherever the optional rows left ty.
            page.Line(48, ty, 564, ty, 0.8, Gray);

            // ---------------------------------------------------------------- totals
            double ny = ty + 20;
            // Totals share the rate and amount columns of the table so labels and figures line up
            // under them.
            Action<string, string, bool> Total = (label, value, strong) =>
            {
                page.Text(label, cRate, ny, strong ? 11 : 10, bold: strong,
                          align: Align.Right, color: strong ? PdfPage.Black : Gray);
                page.Text(value, cAmount, ny, strong ? 11 : 10, bold: strong, align: Align.Right);
                ny += 18;
            };
            Total(inv.IsHistory ? "Total" : "This week", Money(inv.ThisWeek), false);
            if (inv.PreviousBalance != 0)
                Total(inv.PreviousBalance > 0 ? "Previous balance" : "Credit",
                      Money(inv.PreviousBalance), false);
            // The bold figure is never below zero; a credit that exceeds the charges prints as
            // $0.00, and the panel below explains it.
            Total(inv.IsHistory ? "Paid" : "Total due",
                  Money(Math.Max(0m, inv.IsHistory ? inv.ThisWeek : inv.TotalDue)), true);

            // ---------------------------------------------------------------- the ask
            double py = ny + 14;
            // The panel is 64 pt tall; the paid-ahead message at py + 82 falls just below it,
            // inside the 100 pt gap before the notes.
            page.FillRect(48, py, 516, 64, Pale);
            page.StrokeRect(48, py, 516, 64, 1, Green);

            if (inv.IsHistory)
            {
                page.Text("AMOUNT PAID", 66, py + 24, 10, bold: true, color: Green);
                page.Text(Money(inv.ThisWeek), 66, py + 50, 24, bold: true, color: Green);
                page.Text("PAID IN FULL", 546, py + 42, 22, bold: true, align: Align.Right, color: Green);
            }
            else
            {
                page.Text("AMOUNT DUE", 66, py + 24, 10, bold: true, color: Green);
                page.Text(Money(Math.Max(0m, inv.TotalDue)), 66, py + 50, 24, bold: true, color: Green);
                page.Text("PLEASE PAY BY", 546, py + 24, 10, bold: true, align: Align.Right, color: Green);
                page.Text(inv.DueDate.ToString("dddd, MMMM d, yyyy", CultureInfo.InvariantCulture),
                          546, py + 48, 16, bold: true, align: Align.Right, color: Green);

                // Shown only on a current invoice whose total due is zero or negative.
                if (inv.TotalDue <= 0)
                    page.Text("Nothing to pay this week: your account is paid ahead.",
                              306, py + 82, 10, bold: true, align: Align.Center, color: Green);
            }

            // ---------------------------------------------------------------- notes
            double ry = py + 100;
            page.Text("NOTES", 48, ry, 9, bold: true, color: Navy);
            ry += 15;

            string note = inv.IsHistory
                ? "This is a record of your lease from " + Date(inv.WeekStart) + " to "
                  + Date(inv.WeekEnd) + ". It has been paid in full; nothing is owed for this period."
                : "This invoice is for your lease week " + Date(inv.WeekStart) + " - " + Date(inv.WeekEnd)
                  + ", paid in advance. Please write the invoice number " + inv.InvoiceNumber + " with your payment.";
            // The company's own notes replace the default cheque line; trimming removes leading
            // and trailing blank lines.
            string extra = string.IsNullOrWhiteSpace(company.InvoiceNotes)
                ? "Checks payable to " + from + "." : company.InvoiceNotes.Trim();

            // The invoice note comes first, then each line of the extra text as its own block;
            // removing CR lets both CRLF and LF line endings split on LF.
            foreach (string block in new[] { note }.Concat(extra.Replace("\r", "").Split('\n')))
                foreach (string ln in page.Wrap(block, 516, 9.5))
                {
                    // Lines stop at y 716 so notes never reach the footer rule at 730; the break
                    // ends only the inner loop, but every later block then breaks on its first
                    // line.
                    if (ry > 716) break;
                    page.Text(ln, 48, ry, 9.5, color: Gray);
                    ry += 13;
                }

            page.Line(48, 730, 564, 730, 0.5, Gray);
            // 306 is the page centre between the 48 and 564 margins.
            page.Text("Thank you for your business.", 306, 748, 10, bold: true, align: Align.Center, color: Navy);
            string contact = Join("    ", company.Phone, company.Email);
            // Join returns an empty string when both phone and email are blank, and then the line
            // is left out.
            if (contact.Length > 0)
                page.Text("Questions? " + contact, 306, 762, 8.5, align: Align.Center, color: Gray);

            // The argument becomes the document title.
            return page.ToPdf("Invoice " + inv.InvoiceNumber + " - " + inv.DriverName);
        }

        /// <summary>A titled box with a label column and a value column.</summary>
        private static void Box(PdfPage page, double x, double y, double w, double h,
                                string title, string[][] rows, bool firstBold = false)
        {
            // Labels take the first 82 pt of the box, so a labelled value starts at x + 82 and an
            // unlabelled one at x + 10.
            const double labelW = 82, padX = 10;
            page.FillRect(x, y, w, 20, LightGray);
            page.StrokeRect(x, y, w, h, 0.6, new[] { 0.75, 0.75, 0.75 });
            page.Text(title, x + padX, y + 14, 9, bold: true, color: Navy);

            // The first row sits 37 pt down, below the 20 pt title band.
            double ry = y + 37;
            bool first = true;
            foreach (var row in rows)
            {
                // A blank value skips its row without using vertical space, and it also clears the
                // first flag, so with a blank driver name no row is bold.
                if (string.IsNullOrWhiteSpace(row[1])) { first = false; continue; }
                double vx = x + padX;
                if (row[0].Length > 0)
                {
                    page.Text(row[0], vx, ry, 9, bold: true, color: Gray);
                    vx = x + labelW;
                }
                bool bold = first && firstBold;
                // Fits the value into the space left to the right padding; in the left box a
                // labelled value has 48 + 250 - 10 - 130 = 158 pt.
                double fs = page.FitSize(row[1], x + w - padX - vx, bold ? 11 : 9.5, bold);
                page.Text(row[1], vx, ry, fs, bold: bold);
                ry += bold ? 16 : 14;
                first = false;
            }
        }

        /// <summary>
        /// Returns the fallback for null or whitespace, otherwise the trimmed value.
        /// </summary>
        private static string Blank(string value, string instead)
        {
            return string.IsNullOrWhiteSpace(value) ? instead : value.Trim();
        }

        /// <summary>Join non-empty pieces with a separator.</summary>
        private static string Join(string separator, params string[] parts)
        {
            // Null, empty and whitespace parts are dropped and the rest are trimmed, so Join(", ",
            // "", "IL") gives "IL" with no leading separator.
            return string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()));
        }
    }
}
