/*
 * Draws the lease PDF by moving one shared Writer cursor down the page. Create runs the heading,
 * the details box, an optional red no-deductible note, the filled wording, the signatures and then
 * the footers, in that order, because each step draws at Writer.Y and advances it. Footers come
 * last because they need the final page count. Writer keeps the current page and every page made
 * so far, and Need starts a page when a block would pass Bottom. Each wording line is sorted into
 * a gap, a page break, a heading, a numbered or bulleted item, or a plain paragraph, and is
 * wrapped to the column width W.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using OBLEBEX.Data;

namespace OBLEBEX.Documents
{
    /// <summary>
    /// A lease drawn from its own wording: a heading and a details box, then
    /// the filled-in wording wrapped to the page's text column, then the
    /// signatures. Capitalised short lines of the wording become headings.
    /// </summary>
    internal static class LeaseWordingPdf
    {
        /// <summary>
        /// Three components from 0 to 1, passed as the colour argument of the PdfPage drawing calls
        /// below.
        /// </summary>
        private static readonly double[] Navy = { 0.08, 0.30, 0.45 };
        private static readonly double[] Gray = { 0.35, 0.35, 0.35 };
        private static readonly double[] Red  = { 0.75, 0.05, 0.05 };
        private static readonly double[] Shade = { 0.95, 0.96, 0.97 };

        /// <summary>
        /// The text column runs from L to R, so W is 504 wide. Y grows downward from Top, and body
        /// text stops at Bottom, above the footer band.
        /// </summary>
        private const double L = 54, R = 558, W = R - L;
        private const double Top = 50, Bottom = 728;
        private const double FooterY = 762;
        /// <summary>
        /// LineH is the step between wrapped lines, 1.32 times the body size of 10.
        /// </summary>
        private const double Body = 10, LineH = 13.2;
        private const double HeadSize = 10.5;

        /// <summary>
        /// Matches an item mark followed by whitespace, such as "12. ", "(3) ", "b) ", "2.1 " or
        /// "2.1. ". Group 1 keeps the mark exactly as typed.
        /// </summary>
        private static readonly Regex Numbered = new Regex(@"^(\(?\d{1,3}[.)]|\(?[a-zA-Z][.)]|\d{1,3}\.\d{1,3}\.?)\s+");
        /// <summary>
        /// A dash, asterisk or dot character followed by whitespace; the writer always prints it as
        /// "•".
        /// </summary>
        private static readonly Regex Bullet  = new Regex(@"^([-*•·])\s+");

        /// <summary>
        /// Y is the top of the next free line on Page. The constructor makes the first page, so
        /// Page is never null.
        /// </summary>
        private sealed class Writer
        {
            public PdfPage Page;
            public double Y;
            public readonly List<PdfPage> Pages = new List<PdfPage>();

            public Writer() { NewPage(); }

            public void NewPage()
            {
                Page = new PdfPage();
                Pages.Add(Page);
                Y = Top;
            }

            /// <summary>
            /// With Y at 720 and a height of 13.2, 733.2 passes 728, so a new page starts at Y =
            /// 50. A block taller than the whole column still runs past Bottom, because only one
            /// page is added.
            /// </summary>
            public void Need(double height)
            {
                if (Y + height > Bottom) NewPage();
            }
        }

        /// <summary>
        /// Details and all four of its members must be set. The steps must keep this order because
        /// each one starts where the previous one left Y.
        /// </summary>
        public static byte[] Create(string wording, LeaseWording.Details details)
        {
            var d = details;
            var w = new Writer();

            Heading(w, d);
            DetailsBox(w, d);
            // Each wrapped bold red line takes one LineH, and 6 more separate the note from the
            // wording.
            if (d.Lease.NoDeductible)
            {
                foreach (string line in w.Page.Wrap(LeaseDocuments.NoDeductibleNote(d.Lease), W, Body, true))
                {
                    w.Page.Text(line, L, w.Y + Body, Body, true, Align.Left, Red);
                    w.Y += LineH;
                }
                w.Y += 6;
            }

            // Blanks are filled before the lines are sorted, so heading and numbering tests see
            // the final text.
            WriteWording(w, LeaseWording.Fill(wording, d));
            Signatures(w, d);
            Footers(w, d);

            return PdfPage.ToPdf(w.Pages, "Lease - " + d.Driver.FullName);
        }

        /// <summary>
        /// Like LeaseWording's Join, but with a chosen separator; empty parts vanish together with
        /// their separators.
        /// </summary>
        private static string Join(string separator, params string[] parts)
        {
            return string.Join(separator, parts.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
        }

        private static void Heading(Writer w, LeaseWording.Details d)
        {
            var co = d.Company;
            PdfPage p = w.Page;

            // FitSize picks a bold size of at most 16 that fits W. The baseline sits at Y + size,
            // so the name hangs below the cursor.
            string name = string.IsNullOrWhiteSpace(co.Name) ? "" : co.Name.Trim();
            if (name.Length > 0)
            {
                double size = p.FitSize(name, W, 16, true);
                p.Text(name, (L + R) / 2, w.Y + size, size, true, Align.Center, Navy);
                w.Y += size + 4;
            }
            // Gives, for example, "123 Main Street, Chicago, IL 60601". Missing parts drop out, so
            // a company with only a phone prints just "Phone ...".
            string place = Join(", ", co.Address, co.City, Join(" ", co.State, co.ZipCode));
            string where = Join("   ", place, string.IsNullOrWhiteSpace(co.Phone) ? "" : "Phone " + co.Phone.Trim());
            if (where.Length > 0)
            {
                p.Text(where, (L + R) / 2, w.Y + 9, p.FitSize(where, W, 9), false, Align.Center, Gray);
                w.Y += 13;
            }

            // The rule sits 6 below the address, and the title's baseline 20 below the rule.
            w.Y += 6;
            p.Line(L, w.Y, R, w.Y, 0.8, Navy);
            w.Y += 20;
            p.Text("MOTOR VEHICLE LEASE AGREEMENT", (L + R) / 2, w.Y, 14, true, Align.Center);
            w.Y += 12;
        }

        /// <summary>
        /// Rows of a bold label followed by a value. The address reuses the Driver City blank's
        /// Value so it matches [Driver City]; First throws InvalidOperationException if that
        /// blank's Name changes.
        /// </summary>
        private static void DetailsBox(Writer w, LeaseWording.Details d)
        {
            PdfPage p = w.Page;
            var rows = new List<string[]>();
            rows.Add(new[] { "LESSEE:", d.Driver.FullName });
            rows.Add(new[] { "Address:", Join(", ", d.Driver.Address, LeaseWording.Blanks.First(b => b.Name == "Driver City").Value(d)) });
            rows.Add(new[] { "Driver's Licence No:", (d.Driver.LicenseNo ?? "").Trim() });
            rows.Add(new[] { "LESSOR:", (d.Company.Name ?? "").Trim() });
            rows.Add(new[] { "Vehicle:", d.Car.Description + (string.IsNullOrWhiteSpace(d.Car.VinNo) ? "" : "     VIN: " + d.Car.VinNo.Trim()) });
            rows.Add(new[] { "Plate No:", (d.Car.PlateNo ?? "").Trim() });
            rows.Add(new[] { "Starting:", d.Lease.StartDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + " to " + d.Lease.EndDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) });
            // Formats the rate the same way as LeaseWording's Money, so 900 prints as "$900, due
            // every " followed by the weekday.
            rows.Add(new[] { "Weekly lease payment:", "$" + d.Lease.LeaseRate.ToString(d.Lease.LeaseRate % 1 == 0 ? "#,0" : "#,0.00", CultureInfo.InvariantCulture) + ", due every " + d.Lease.DueWeekday });

            // With eight rows, 18 + 8 × 15.5 − 4 = 138 points. The box is not checked with Need;
            // it follows the heading on the first page.
            double height = 18 + rows.Count * 15.5 - 4;
            p.FillRect(L, w.Y, W, height, Shade);
            p.StrokeRect(L, w.Y, W, height, 0.8, Navy);
            // The first baseline is 9 + Body below the box top, and each later row is 15.5 lower.
            double y = w.Y + 9 + Body;
            foreach (string[] row in rows)
            {
                p.Text(row[0], L + 9, y, Body, true);
                // The value starts 5 past the measured bold label, and FitSize shrinks it to the
                // space left before 9 inside the right edge.
                double x = L + 9 + p.Width(row[0], Body, true) + 5;
                string value = string.IsNullOrWhiteSpace(row[1]) ? "____________" : row[1];
                p.Text(value, x, y, p.FitSize(value, (R - 9) - x, Body));
                y += 15.5;
            }
            w.Y += height + 16;
        }

        /// <summary>
        /// Lines of at most 80 characters whose letters, three or more, are all
        /// capitals are the wording's own headings.
        /// </summary>
        private static bool IsHeading(string line)
        {
            // "USE OF THE VEHICLE" qualifies. "OK" has only two letters and "$900" has none, so
            // neither does. "1. VEHICLE" also qualifies, so the caller screens out numbered lines.
            var letters = line.Where(char.IsLetter).ToList();
            return letters.Count >= 3 && letters.All(char.IsUpper) && line.Length <= 80;
        }

        private static void WriteWording(Writer w, string text)
        {
            // CRLF and lone CR both become LF, and tabs become spaces before the trailing
            // whitespace is trimmed.
            var lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n')
                .Split('\n').Select(l => l.Replace('\t', ' ').TrimEnd()).ToList();

            // The title is printed above; a copy of it at the head of the
            // wording is dropped so it is not printed twice.
            int first = lines.FindIndex(l => l.Trim().Length > 0);
            // "MOTOR VEHICLE LEASE AGREEMENT" is dropped, but "LEASE TERMS" is kept because it has
            // neither "agreement" nor "contract".
            if (first >= 0 && IsHeading(lines[first].Trim())
                && Regex.IsMatch(lines[first], "lease", RegexOptions.IgnoreCase)
                && Regex.IsMatch(lines[first], "agreement|contract", RegexOptions.IgnoreCase))
                lines.RemoveAt(first);

            // Tracks a run of empty lines so that the run adds a single gap of 0.55 × LineH, about
            // 7.3 points, however long it is.
            bool blank = false;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0)
                {
                    if (!blank) w.Y += LineH * 0.55;
                    blank = true;
                    continue;
                }
                blank = false;

                // A page break typed onto a line of its own.
                if (Regex.IsMatch(line, @"^-{3,}$|^_{3,}$|^\[?page\s*break\]?$", RegexOptions.IgnoreCase))
                {
                    // The line was trimmed, so " --- " and "[Page Break]" also count. The marker
                    // itself is never drawn.
                    w.NewPage();
                    continue;
                }

                // Need reserves the heading's lines plus two body lines, so a heading is not left
                // alone at the foot of a page.
                if (IsHeading(line) && !Numbered.IsMatch(line))
                {
                    List<string> heads = w.Page.Wrap(line, W, HeadSize, true);
                    w.Need(6 + heads.Count * LineH + (LineH * 2));
                    w.Y += 6;
                    foreach (string h in heads)
                    {
                        w.Page.Text(h, L, w.Y + HeadSize, HeadSize, true, Align.Left, Navy);
                        w.Y += LineH;
                    }
                    w.Y += 2;
                    continue;
                }

                // A numbered mark is printed as typed, while any bullet character is printed as
                // "•".
                string mark = null;
                Match m = Numbered.Match(line);
                if (m.Success)
                {
                    mark = m.Groups[1].Value;
                }
                else
                {
                    m = Bullet.Match(line);
                    if (m.Success) mark = "•";
                }
                string rest = mark == null ? line : line.Substring(m.Length);
                // Hanging indent: at least 18, or the mark's width plus a space plus 4 for wide
                // marks such as "(12)". Numbers are measured in bold and bullets in regular.
                double indent = mark == null ? 0 : Math.Max(18, w.Page.Width(mark + " ", Body, mark != "•") + 4);

                // Wrapping to W − indent lines every continuation line up under the text after the
                // mark.
                List<string> wrapped = w.Page.Wrap(rest, W - indent, Body);
                for (int i = 0; i < wrapped.Count; i++)
                {
                    // Checking each line lets a long paragraph split across pages; the mark is
                    // drawn only beside the first line.
                    w.Need(LineH);
                    if (i == 0 && mark != null)
                        w.Page.Text(mark, L, w.Y + Body, Body, mark != "•");
                    w.Page.Text(wrapped[i], L + indent, w.Y + Body, Body, false);
                    w.Y += LineH;
                }
                w.Y += 2;
            }
        }

        private static void Signatures(Writer w, LeaseWording.Details d)
        {
            // Drawing reaches 18 + 34 + 82 = 134 below the current cursor, inside the 138
            // reserved, so the statement and both blocks start on the same page.
            w.Need(138);
            w.Y += 18;
            PdfPage p = w.Page;
            p.Text("By signing below, Lessee and Lessor agree to this lease.", L, w.Y, Body);
            w.Y += 34;

            // Two blocks 234 wide with a gap of 36: the right block starts at 54 + 234 + 36 = 324
            // and ends at 558, which is R.
            const double half = 234;
            double right = L + half + 36;
            // Offsets below the block's top: label at 0, signature rule at 30, caption at 41, name
            // at 58, and the date rule at 82 beginning 30 right of "Date:".
            Action<double, string, string> block = (x, who, name) =>
            {
                p.Text(who, x, w.Y, Body, true);
                p.Line(x, w.Y + 30, x + half, w.Y + 30, 0.6);
                p.Text("Signature", x, w.Y + 41, 8, false, Align.Left, Gray);
                p.Text("Name: " + name, x, w.Y + 58, Body);
                p.Line(x + 30, w.Y + 82, x + half, w.Y + 82, 0.6);
                p.Text("Date:", x, w.Y + 80, Body);
            };
            block(L, "LESSEE", d.Driver.FullName);
            block(right, "LESSOR", (d.Company.Name ?? "").Trim());
            w.Y += 96;
        }

        /// <summary>
        /// Runs over every page, including those added by page breaks. The rule at 750 and the text
        /// at 762 sit below Bottom, so they never overlap body text.
        /// </summary>
        private static void Footers(Writer w, LeaseWording.Details d)
        {
            for (int i = 0; i < w.Pages.Count; i++)
            {
                PdfPage p = w.Pages[i];
                p.Line(L, 750, R, 750, 0.4, Gray);
                p.Text("Lessee initials: ________", L, FooterY, 8.5, false, Align.Left, Gray);
                p.Text(d.Driver.FullName + "  -  " + (d.Car.PlateNo ?? "").Trim(), (L + R) / 2, FooterY, 8.5, false, Align.Center, Gray);
                // The right-aligned count, e.g. "Page 2 of 3", uses the final number of pages.
                p.Text("Page " + (i + 1) + " of " + w.Pages.Count, R, FooterY, 8.5, false, Align.Right, Gray);
            }
        }
    }
}
