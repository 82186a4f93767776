/*
 * The printed table report as a PDF, laid out as TablePrintDocument prints it: landscape letter,
 * the title and subtitle on every page, a shaded header row, alternate-shaded rows, chosen columns
 * right-aligned, text cut with an ellipsis to its column, and "Page X of Y" in the footer. Columns
 * share the page width in proportion to their widest text. When lastRowIsTotal is set, the last
 * row is drawn bold. No printer is needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace OBLEBEX.Documents
{
    internal static class TablePdf
    {
        // TablePrintDocument's hundredths of an inch, in points.
        const double Margin = 36, RowHeight = 14.4, TitleHeight = 24.48, SubtitleHeight = 17.28,
                     GapAfterHeader = 4.32, FooterHeight = 17.28, Padding = 10.08, Inset = 2.88;
        const double TitleSize = 15, SubtitleSize = 9.5, HeadingSize = 9, CellSize = 9, FooterSize = 8;
        static readonly double[] Band = Rgb(225, 236, 222), Rule = Rgb(150, 165, 155), Stripe = Rgb(244, 247, 243),
                                 Faint = Rgb(84, 110, 122), Grey = Rgb(120, 130, 135);

        public static byte[] Create(string title, string subtitle, string[] headings, bool[] rightAligned,
                                    List<string[]> rows, bool lastRowIsTotal)
        {
            rightAligned = rightAligned ?? new bool[headings.Length];
            double pageWidth = PdfPage.PageHeight, pageHeight = PdfPage.PageWidth;
            double width = pageWidth - Margin * 2;
            int perPage = Math.Max(1, (int)((pageHeight - Margin * 2 - TitleHeight - SubtitleHeight - RowHeight
                                             - GapAfterHeader - FooterHeight) / RowHeight));
            int pageCount = Math.Max(1, (rows.Count + perPage - 1) / perPage);
            var pages = new List<PdfPage>();
            double[] widths = null;
            string made = "Saved " + DateTime.Now.ToString("g", CultureInfo.CurrentCulture);

            for (int p = 0, next = 0; p < pageCount; p++)
            {
                var page = new PdfPage(true);
                if (widths == null) widths = ColumnWidths(page, headings, rows, lastRowIsTotal, width);
                double y = Margin;
                page.Text(title, Margin, y + TitleSize, TitleSize, true);
                y += TitleHeight;
                page.Text(subtitle, Margin, y + SubtitleSize, SubtitleSize, false, Align.Left, Faint);
                y += SubtitleHeight;

                page.FillRect(Margin, y, width, RowHeight, Band);
                DrawRow(page, headings, headings.Length, widths, rightAligned, HeadingSize, true, y);
                y += RowHeight;
                page.Line(Margin, y, Margin + width, y, 1.08, Rule);
                y += GapAfterHeader;

                for (int drawn = 0; drawn < perPage && next < rows.Count; drawn++, next++)
                {
                    // Stripes follow the row's place in the whole table, so they run on across pages.
                    if (next % 2 == 1) page.FillRect(Margin, y, width, RowHeight, Stripe);
                    DrawRow(page, rows[next], headings.Length, widths, rightAligned, CellSize,
                            lastRowIsTotal && next == rows.Count - 1, y);
                    y += RowHeight;
                }

                double footerY = pageHeight - Margin - FooterHeight + 5.76 + FooterSize;
                page.Text(made, Margin, footerY, FooterSize, false, Align.Left, Grey);
                page.Text("Page " + (p + 1) + " of " + pageCount, Margin + width, footerY, FooterSize, false, Align.Right, Grey);
                pages.Add(page);
            }
            return PdfPage.ToPdf(pages, title);
        }

        static void DrawRow(PdfPage page, string[] cells, int columns, double[] widths, bool[] rightAligned,
                            double size, bool bold, double y)
        {
            double x = Margin;
            for (int c = 0; c < columns; c++)
            {
                double room = widths[c] - Inset * 2;
                string text = Fit(page, c < cells.Length ? cells[c] ?? "" : "", room, size, bold);
                if (rightAligned[c]) page.Text(text, x + widths[c] - Inset, y + 2.16 + size, size, bold, Align.Right);
                else page.Text(text, x + Inset, y + 2.16 + size, size, bold);
                x += widths[c];
            }
        }

        /// <summary>The text, or as much of it as fits with an ellipsis after it.</summary>
        static string Fit(PdfPage page, string text, double room, double size, bool bold)
        {
            if (page.Width(text, size, bold) <= room) return text;
            for (int cut = text.Length - 1; cut > 0; cut--)
                if (page.Width(text.Substring(0, cut) + "\u2026", size, bold) <= room) return text.Substring(0, cut) + "\u2026";
            return "";
        }

        static double[] ColumnWidths(PdfPage page, string[] headings, List<string[]> rows, bool lastRowIsTotal, double available)
        {
            var wanted = new double[headings.Length];
            for (int c = 0; c < headings.Length; c++)
            {
                wanted[c] = page.Width(headings[c], HeadingSize, true);
                for (int r = 0; r < rows.Count; r++)
                    if (c < rows[r].Length && rows[r][c] != null)
                        wanted[c] = Math.Max(wanted[c], page.Width(rows[r][c], CellSize, lastRowIsTotal && r == rows.Count - 1));
                wanted[c] += Padding;
            }
            double total = wanted.Sum();
            return wanted.Select(w => w * available / total).ToArray();
        }

        static double[] Rgb(int r, int g, int b)
        {
            return new[] { r / 255.0, g / 255.0, b / 255.0 };
        }
    }
}
