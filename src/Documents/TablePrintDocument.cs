/*
 * Prints string rows as a paginated landscape table. OnBeginPrint turns the Print dialog's choice
 * into a zero-based page range and a starting row index. Each OnPrintPage call then draws the
 * title, the header band, as many rows as fit and the footer, advancing the shared page and
 * nextRow counters. Column widths are measured once per job from the printer's Graphics and reused
 * on every page, so columns line up across pages. RowsPerPage drives both PageCount and the
 * per-page row loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;

namespace OBLEBEX.Documents
{
    // A landscape table report: a title, a shaded header row that repeats on
    // every page, alternate-shaded rows, chosen columns right-aligned, page X of Y.
    internal sealed class TablePrintDocument : PrintDocument
    {
        const float Margin = 50, RowHeight = 20, TitleHeight = 34, SubtitleHeight = 24,
                    GapAfterHeader = 6, FooterHeight = 24;
        readonly string title, subtitle;
        readonly string[] headings;
        readonly bool[] rightAligned;
        readonly List<string[]> rows;
        readonly Font titleFont = new Font("Segoe UI", 15, FontStyle.Bold);
        readonly Font subtitleFont = new Font("Segoe UI", 9.5f);
        readonly Font headingFont = new Font("Segoe UI", 9, FontStyle.Bold);
        readonly Font cellFont = new Font("Segoe UI", 9);
        readonly Font footerFont = new Font("Segoe UI", 8);
        float[] widths;
        /// <summary>
        /// page and lastPage are zero-based page indices; nextRow is the first row not yet drawn,
        /// carried from one OnPrintPage call to the next.
        /// </summary>
        int page, lastPage, nextRow;

        public TablePrintDocument(string title, string subtitle, string[] headings, bool[] rightAligned,
                                  IEnumerable<string[]> rows)
        {
            this.title = title;
            this.subtitle = subtitle;
            this.headings = headings;
            // Without flags every column is left-aligned; DrawRow indexes this array by column, so
            // it needs an entry per heading.
            this.rightAligned = rightAligned ?? new bool[headings.Length];
            this.rows = new List<string[]>(rows);
            DocumentName = title;
            DefaultPageSettings.Landscape = true;
            DefaultPageSettings.Margins = new Margins(50, 50, 50, 50);
        }

        public int PageCount
        {
            get
            {
                var perPage = RowsPerPage(DefaultPageSettings);
                // Ceiling division, never below one, so an empty table still prints one page with
                // its header: 70 rows at 32 a page gives (70 + 31) / 32 = 3.
                return Math.Max(1, (rows.Count + perPage - 1) / perPage);
            }
        }

        static int RowsPerPage(PageSettings settings)
        {
            var bounds = settings.Bounds;
            // Height left for data rows once margins, title, subtitle, header row, gap and footer
            // are taken out. On landscape Letter, Bounds.Height is 850 hundredths of an inch,
            // leaving 850 - 100 - 34 - 24 - 20 - 6 - 24 = 642, which is 32 whole rows.
            float usable = bounds.Height - Margin * 2 - TitleHeight - SubtitleHeight
                         - RowHeight - GapAfterHeader - FooterHeight;
            return Math.Max(1, (int)(usable / RowHeight));
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);
            PrintPages.Range(PrinterSettings, PageCount, out page, out lastPage);
            // Starting at zero-based page 2 with 32 rows a page means drawing begins at row 64, so
            // rows on skipped pages are never drawn.
            nextRow = page * RowsPerPage(DefaultPageSettings);
            widths = null;
            // An empty range, such as a From page past the last page, cancels the job before
            // anything is sent.
            if (lastPage < page) e.Cancel = true;
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            Graphics g = e.Graphics;
            // The Graphics origin sits at the printable area's corner, so subtracting the hard
            // margin puts the table exactly Margin from the paper edge.
            float left = Margin - e.PageSettings.HardMarginX;
            float top = Margin - e.PageSettings.HardMarginY;
            float width = e.PageBounds.Width - Margin * 2;
            if (widths == null) widths = ColumnWidths(g, width);

            float y = top;
            g.DrawString(title, titleFont, Brushes.Black, left, y);
            y += TitleHeight;
            using (var faint = new SolidBrush(Color.FromArgb(84, 110, 122)))
                g.DrawString(subtitle, subtitleFont, faint, left, y);
            y += SubtitleHeight;

            using (var band = new SolidBrush(Color.FromArgb(225, 236, 222)))
                g.FillRectangle(band, left, y, width, RowHeight);
            DrawRow(g, headings, headingFont, left, y);
            y += RowHeight;
            using (var line = new Pen(Color.FromArgb(150, 165, 155), 1.5f))
                g.DrawLine(line, left, y, left + width, y);
            y += GapAfterHeader;

            int perPage = RowsPerPage(e.PageSettings);
            using (var stripe = new SolidBrush(Color.FromArgb(244, 247, 243)))
            {
                for (int drawn = 0; drawn < perPage && nextRow < rows.Count; drawn++, nextRow++)
                {
                    // Shading follows the absolute row index, not the position on the page, so the
                    // stripes continue unbroken across page breaks.
                    if (nextRow % 2 == 1) g.FillRectangle(stripe, left, y, width, RowHeight);
                    DrawRow(g, rows[nextRow], cellFont, left, y);
                    y += RowHeight;
                }
            }

            // The footer text sits 8 units into a band that ends Margin above the paper's bottom
            // edge, corrected for the hard margin as top is.
            float footerY = e.PageBounds.Height - Margin - e.PageSettings.HardMarginY - FooterHeight + 8;
            using (var grey = new SolidBrush(Color.FromArgb(120, 130, 135)))
            {
                g.DrawString("Printed " + DateTime.Now.ToString("g", CultureInfo.CurrentCulture),
                             footerFont, grey, left, footerY);
                string stamp = "Page " + (page + 1) + " of " + PageCount;
                var size = g.MeasureString(stamp, footerFont);
                g.DrawString(stamp, footerFont, grey, left + width - size.Width, footerY);
            }

            page++;
            // Printing stops after the last requested page, or earlier if the rows run out first.
            e.HasMorePages = page <= lastPage && nextRow < rows.Count;
        }

        void DrawRow(Graphics g, string[] cells, Font font, float left, float y)
        {
            float x = left;
            // Loops over headings, not cells: extra cells are ignored, and missing or null ones
            // print blank.
            for (int c = 0; c < headings.Length; c++)
            {
                string text = c < cells.Length ? cells[c] ?? "" : "";
                // Text is inset 4 units from each column side and 3 from the row top; longer text
                // is cut with an ellipsis on one line rather than wrapped.
                var box = new RectangleF(x + 4, y + 3, widths[c] - 8, RowHeight - 3);
                var align = rightAligned[c] ? StringAlignment.Far : StringAlignment.Near;
                using (var format = new StringFormat
                       {
                           Trimming = StringTrimming.EllipsisCharacter,
                           FormatFlags = StringFormatFlags.NoWrap,
                           Alignment = align
                       })
                    g.DrawString(text, font, Brushes.Black, box, format);
                x += widths[c];
            }
        }

        float[] ColumnWidths(Graphics g, float available)
        {
            var wanted = new float[headings.Length];
            for (int c = 0; c < headings.Length; c++)
            {
                // A column wants the width of its widest text, heading or any cell, plus 14 units
                // of padding.
                wanted[c] = g.MeasureString(headings[c], headingFont).Width;
                foreach (var row in rows)
                    if (c < row.Length && row[c] != null)
                        wanted[c] = Math.Max(wanted[c], g.MeasureString(row[c], cellFont).Width);
                wanted[c] += 14;
            }
            float total = 0;
            foreach (float w in wanted) total += w;
            var result = new float[wanted.Length];
            // Every column is scaled by the same factor so the widths sum exactly to the page
            // width: wanted widths of 100 and 300 on 1000 units become 250 and 750.
            for (int c = 0; c < wanted.Length; c++) result[c] = wanted[c] * available / total;
            return result;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                foreach (var f in new[] { titleFont, subtitleFont, headingFont, cellFont, footerFont })
                    f.Dispose();
            base.Dispose(disposing);
        }
    }
}
