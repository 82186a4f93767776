/*
 * Builds a printable accident report and lays it out once, in the constructor, into a fixed list
 * of pages. The constructor turns the accident, company header, fields, file list and photos into
 * an ordered list of items. Layout measures each item in hundredths of an inch and splits the
 * items into pages. DrawPage then paints any one page from that list. Printing (OnBeginPrint and
 * OnPrintPage) and RenderPages, which produces one JPEG per page, both call DrawPage, so the saved
 * page images match the printed pages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using OBLEBEX.Data;

namespace OBLEBEX.Documents
{
    // The accident report: the accident summary and every filled-in section of the accident,
    // then the accident's pictures on pages of their own.
    // Everything is laid out once, here, so the saved page images match the printed pages.
    internal sealed class AccidentReportDocument : PrintDocument
    {
        // The metrics below are in hundredths of an inch on a Letter portrait page.
        private const float PageWidth = 850;
        private const float PageHeight = 1100;
        private const float Margin = 60;
        private const float LabelWidth = 200;             // the label column
        private const float FooterHeight = 30;
        /// <summary>
        /// 850 - 60 - 60 = 730; the label column takes 200 of that and values get the remaining
        /// 530.
        /// </summary>
        private const float ContentWidth = PageWidth - Margin - Margin;   // 730

        private readonly Font titleFont = new Font("Segoe UI", 16, FontStyle.Bold);
        private readonly Font subtitleFont = new Font("Segoe UI", 9.5f);
        private readonly Font sectionFont = new Font("Segoe UI", 11, FontStyle.Bold);
        private readonly Font labelFont = new Font("Segoe UI", 9, FontStyle.Bold);
        private readonly Font valueFont = new Font("Segoe UI", 9);
        private readonly Font footerFont = new Font("Segoe UI", 7.5f);
        /// <summary>
        /// Fixed when the document is built, including the print date; DrawPage adds "page n of m"
        /// to it on every page.
        /// </summary>
        private readonly string footer;

        // Laid out once: each page is the items that fit on it, with their top positions.
        private readonly List<List<KeyValuePair<Item, float>>> pages = new List<List<KeyValuePair<Item, float>>>();
        public int PageCount { get { return pages.Count; } }

        // One item per row/heading/photo that is laid out - the item decides how it is drawn.
        private enum Kind { Title, Subtitle, Section, Row, Photo }

        private sealed class Item
        {
            public Kind Kind;
            public string A;                       // heading / row label / picture path
            public string B;                       // row value / caption
            /// <summary>
            /// Set by Layout and reused by DrawPage as the height of the drawing rectangle, so
            /// drawn text takes the same space that was measured.
            /// </summary>
            public float Height;                   // measured once
        }

        /// <summary>
        /// photos pairs a picture path (Key) with its caption (Value); otherFiles are shown only as
        /// text rows. Item order here is the order on paper.
        /// </summary>
        public AccidentReportDocument(
            Accident accident, string companyName, string companyLines,
            IList<KeyValuePair<string, string>> photos, IList<string> otherFiles)
        {
            DocumentName = "Accident report " + accident.AccidentId;
            DefaultPageSettings.Landscape = false;
            DefaultPageSettings.Margins = new Margins(40, 40, 40, 40);

            footer = companyName + "   -   Accident " + accident.AccidentId
                + "   -   printed " + DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);

            var items = new List<Item>();
            Action<Kind, string, string> add = (kind, a, b) => items.Add(new Item { Kind = kind, A = a, B = b });

            add(Kind.Title, "Accident report", null);
            // A null company name becomes empty. For example "Acme" with lines "Main St" gives
            // "Acme\r\nMain St"; if both are blank, no subtitle is added at all.
            string header = (companyName ?? "").Trim()
                + (string.IsNullOrWhiteSpace(companyLines) ? "" : "\r\n" + companyLines.Trim());
            if (header.Trim().Length > 0)
                add(Kind.Subtitle, header.Trim(), null);

            add(Kind.Section, "Car and driver", null);
            add(Kind.Row, "Accident no.", accident.AccidentId.ToString(CultureInfo.InvariantCulture));
            add(Kind.Row, "Date and time", accident.AccidentDate.ToString("MM/dd/yyyy  h:mm tt", CultureInfo.InvariantCulture));
            add(Kind.Row, "Car", (accident.PlateNo + "   " + accident.CarText).Trim());
            add(Kind.Row, "Driver", string.IsNullOrWhiteSpace(accident.DriverName) ? "(no driver)" : accident.DriverName);
            add(Kind.Row, "Status", accident.Status + (accident.ClosedOn.HasValue
                ? "  (closed " + accident.ClosedOn.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + ")" : ""));

            // A field whose shown text is empty is dropped, and a section left with no rows is
            // skipped, heading included.
            foreach (var section in AccidentFields.Sections)
            {
                var rows = section.Value.Select(f => new { Label = f.Label, Text = AccidentFields.Show(accident, f) })
                                        .Where(r => r.Text.Length > 0).ToList();
                if (rows.Count == 0)
                    continue;
                add(Kind.Section, section.Key, null);
                foreach (var r in rows)
                    add(Kind.Row, r.Label, r.Text);
            }

            // This section appears only if there is at least one photo or file. Photos are counted
            // here and drawn later.
            if (otherFiles.Count > 0 || photos.Count > 0)
            {
                add(Kind.Section, "Files kept with this accident", null);
                if (photos.Count > 0)
                    add(Kind.Row, "Pictures", photos.Count + " (on the next pages)");
                foreach (string f in otherFiles)
                    add(Kind.Row, "File", f);
            }

            // Photos go last so that Layout can start them on a fresh page.
            foreach (var photo in photos)
                items.Add(new Item { Kind = Kind.Photo, A = photo.Key, B = photo.Value });

            Layout(items);
        }

        // Every row is measured once (with the wrapping the page will do), then dealt out so a
        // heading isn't left alone at the bottom of a page and the pictures start on a fresh page.
        private void Layout(List<Item> items)
        {
            // A small bitmap supplies a Graphics set to the same 0.01-inch units as DrawPage, so
            // the measured heights can be compared directly with the page constants.
            using (var probe = new Bitmap(10, 10))
            using (Graphics g = Graphics.FromImage(probe))    // measured in report units, not device pixels
            {
                g.PageUnit = GraphicsUnit.Inch;
                g.PageScale = 0.01f;

                // bottom = 1100 - 60 - 30 = 1010. photoHeight = (1010 - 60 - 20) / 2 = 465.
                const float bottom = PageHeight - Margin - FooterHeight;   // rows end here
                const float photoHeight = (bottom - Margin - 20) / 2;   // two pictures to a page

                var page = new List<KeyValuePair<Item, float>>();
                float y = Margin;
                // Becomes true after the first photo. Only the first photo forces a new page;
                // later photos fill pages by height.
                bool afterPhoto = false;

                foreach (Item item in items)
                {
                    switch (item.Kind)
                    {
                        case Kind.Title: item.Height = 40; break;
                        // The subtitle is wrapped at the full content width and can span several
                        // lines; 10 is added as a gap.
                        case Kind.Subtitle: item.Height = g.MeasureString(item.A, subtitleFont, (int)ContentWidth).Height + 10; break;
                        case Kind.Section: item.Height = 34; break;
                        case Kind.Row:
                            // The row takes whichever is taller, the label wrapped in its 190-wide
                            // column or the value wrapped in 530, plus 5 of spacing. A long value
                            // therefore makes the whole row taller.
                            item.Height = Math.Max(
                                g.MeasureString(item.A, labelFont, (int)(LabelWidth - 10)).Height,
                                g.MeasureString(item.B ?? "", valueFont, (int)(ContentWidth - LabelWidth)).Height) + 5;
                            break;
                        case Kind.Photo: item.Height = photoHeight; break;
                    }

                    bool firstPhoto = item.Kind == Kind.Photo && !afterPhoto;
                    // A new page starts when the item would pass the bottom, when a section
                    // heading lacks 40 more below it for a row, or when the first photo arrives.
                    // The page.Count check means an item taller than a page still goes on a page
                    // of its own instead of leaving an empty page.
                    if (page.Count > 0 && (y + item.Height > bottom || (item.Kind == Kind.Section && y + item.Height + 40 > bottom) || firstPhoto))
                    {
                        pages.Add(page);
                        page = new List<KeyValuePair<Item, float>>();
                        y = Margin;
                    }
                    page.Add(new KeyValuePair<Item, float>(item, y));
                    // Photos get a 20 gap. Photo one sits at 60 and photo two at 545, ending at
                    // 1010, so both fit. A third would start at 1030, which forces a new page.
                    y += item.Height + (item.Kind == Kind.Photo ? 20 : 0);
                    if (item.Kind == Kind.Photo)
                        afterPhoto = true;
                }
                // Adds the last, partly filled page; an empty item list leaves no pages.
                if (page.Count > 0)
                    pages.Add(page);
            }
        }

        // Draws one laid-out page at the current unit scale (hundredths of an inch from the top-left).
        public void DrawPage(Graphics g, int index)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (var accent = new SolidBrush(Color.FromArgb(121, 85, 72)))
            using (var rule = new Pen(Color.FromArgb(200, 190, 180), 1))
            using (var brushFooter = new SolidBrush(Color.FromArgb(90, 90, 90)))
            {
                // 60 + 730 = 790, the right edge that the section rules run to.
                const float contentRight = Margin + ContentWidth;
                foreach (var placed in pages[index])
                {
                    Item item = placed.Key;
                    float top = placed.Value;
                    switch (item.Kind)
                    {
                        case Kind.Title:
                            g.DrawString(item.A, titleFont, accent, Margin, top);
                            break;
                        case Kind.Subtitle:
                            g.DrawString(item.A, subtitleFont, brushFooter, new RectangleF(Margin, top, ContentWidth, item.Height));
                            break;
                        case Kind.Section:
                            // The heading text is pushed down 8, and its rule is drawn 2 above the
                            // item's bottom so it sits under the text.
                            g.DrawString(item.A, sectionFont, accent, Margin, top + 8);
                            g.DrawLine(rule, Margin, top + item.Height - 2, contentRight, top + item.Height - 2);
                            break;
                        case Kind.Row:
                            g.DrawString(item.A, labelFont, Brushes.Black,
                                new RectangleF(Margin, top + 2, LabelWidth - 10, item.Height));
                            g.DrawString(item.B ?? "", valueFont, Brushes.Black,
                                new RectangleF(Margin + LabelWidth, top + 2, ContentWidth - LabelWidth, item.Height));
                            break;
                        case Kind.Photo:
                            DrawPhoto(g, item, top, brushFooter, rule);
                            break;
                    }
                }
                // The footer is drawn at 1100 - 60 - 12 = 1028 on every page, below the 1010 limit
                // where content ends.
                g.DrawString(footer + "   -   page " + (index + 1) + " of " + pages.Count, footerFont, brushFooter,
                    Margin, PageHeight - Margin - 12);
            }
        }

        private void DrawPhoto(Graphics g, Item item, float y, Brush captionBrush, Pen frame)
        {
            // The caption takes the top 22 of the photo's height; the picture box uses what is
            // left (465 - 22 = 443).
            g.DrawString(item.B ?? "", labelFont, captionBrush, Margin, y);
            var box = new RectangleF(Margin, y + 22, ContentWidth, item.Height - 22);
            try
            {
                // The whole file is read into memory first, so GDI+ decodes from the memory stream
                // and not from the open file.
                using (var stream = new MemoryStream(System.IO.File.ReadAllBytes(item.A)))
                using (Image image = Image.FromStream(stream))
                {
                    // The picture is fitted to the box without changing its shape. A 4000x3000
                    // picture in 730x443 uses scale min(0.1825, 0.1477) = 0.1477, giving about
                    // 591x443. It is centred across (x about 60 + 69.6) and aligned to the top of
                    // the box.
                    float scale = Math.Min(box.Width / image.Width, box.Height / image.Height);
                    float w = image.Width * scale, h = image.Height * scale;
                    var where = new RectangleF(box.X + (box.Width - w) / 2, box.Y, w, h);
                    g.DrawImage(image, where);
                    g.DrawRectangle(frame, where.X, where.Y, where.Width, where.Height);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is OutOfMemoryException)
            {
                // A single unreadable picture isn't worth the whole report.
                g.DrawString("(This picture couldn't be opened: " + Path.GetFileName(item.A) + ")", valueFont, Brushes.DarkRed, box.X, box.Y + 10);
            }
        }

        // One JPEG per page, for saving the report as pictures.
        public List<byte[]> RenderPages(int dpi)
        {
            var result = new List<byte[]>();
            // Looks up the JPEG encoder so the quality setting below can be passed to Save.
            ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            for (int i = 0; i < pages.Count; i++)
            {
                // The page size in pixels is the size in hundredths of an inch times dpi. At 150
                // dpi that is 1275 x 1650.
                using (var bitmap = new Bitmap((int)(PageWidth / 100f * dpi), (int)(PageHeight / 100f * dpi)))
                {
                    bitmap.SetResolution(dpi, dpi);
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        g.Clear(Color.White);
                        // Same units as Layout's probe, so DrawPage places items at the positions
                        // that were measured.
                        g.PageUnit = GraphicsUnit.Inch;
                        g.PageScale = 0.01f;
                        DrawPage(g, i);
                    }
                    using (var stream = new MemoryStream())
                    using (var parameters = new EncoderParameters(1))
                    {
                        // JPEG quality 85 on a scale of 0-100.
                        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                        bitmap.Save(stream, jpeg, parameters);
                        result.Add(stream.ToArray());
                    }
                }
            }
            return result;
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);
            int firstPage, last;
            // The first and last page indexes returned here bound the print run, and they are
            // counted from zero, like pages.
            PrintPages.Range(PrinterSettings, pages.Count, out firstPage, out last);
            printPage = firstPage;
            this.lastPage = last;
            // An empty range, for example a report with no pages, cancels the print job before any
            // page is requested.
            if (last < firstPage)
                e.Cancel = true;
        }

        private int printPage;
        private int lastPage;

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            // Moves the origin from the printable area back to the paper's corner, so Margin is
            // measured from the paper edge as it is in RenderPages.
            e.Graphics.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);
            DrawPage(e.Graphics, printPage);
            printPage++;
            // Each call prints one page and advances. Printing stops after lastPage.
            e.HasMorePages = printPage <= lastPage;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The document owns these fonts; they are disposed with it.
                foreach (Font font in new[] { titleFont, subtitleFont, sectionFont, labelFont, valueFont, footerFont })
                    font.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
