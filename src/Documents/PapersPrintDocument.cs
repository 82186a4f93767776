/*
 * Lays out a batch of scans as pages and either prints them or renders them into a PDF with one
 * picture per page. The constructor opens every file up front and builds the page list. Each
 * opened PdfRenderer and image goes into owned, so Dispose, or a failed construction, releases it.
 * Printing walks the pages from next to last as set in OnBeginPrint, and OnQueryPageSettings picks
 * each page's orientation before OnPrintPage draws it. SaveAsPdf ignores the printer's range and
 * draws every page with the same DrawPage code on a letter-size sheet at 150 dpi.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;

namespace OBLEBEX.Documents
{
    /// <summary>
    /// Title is printed above a card. IsCard matters only for pictures, because a PDF always gets
    /// pages of its own.
    /// </summary>
    internal sealed class PaperFile
    {
        public string Title { get; set; }
        public string Path { get; set; }
        public bool IsCard { get; set; }
    }

    // Prints a batch of scanned documents: PDFs page by page, pictures a page
    // each, and cards stacked together on one page.
    internal sealed class PapersPrintDocument : PrintDocument
    {
        // One page of the finished document. Exactly one of the three is set.
        sealed class Page
        {
            public PdfRenderer Pdf;
            /// <summary>
            /// PdfPage is a zero-based page index into Pdf.
            /// </summary>
            public int PdfPage;
            public Image Picture;                                    // one scan, on its own page
            public List<KeyValuePair<string, Image>> Cards;          // several cards, stacked on one page
        }

        readonly List<Page> pages = new List<Page>();
        /// <summary>
        /// Holds renderers that several pages share, so a page never disposes anything itself.
        /// </summary>
        readonly List<IDisposable> owned = new List<IDisposable>();
        /// <summary>
        /// next is the index of the page to print next and last is the final index to print.
        /// PrintPages.Range sets both from the printer settings.
        /// </summary>
        int next, last;

        // How many pages the finished document has - the caller asks before
        // deciding whether the print was worth doing at all.
        public int PageCount { get { return pages.Count; } }

        // Every PDF page and every picture takes a page of its own. The cards are
        // gathered onto one last page, stacked at least three high.
        public PapersPrintDocument(IEnumerable<PaperFile> files, string documentName)
        {
            DocumentName = documentName;

            // 0.4 inch of paper on every side
            DefaultPageSettings.Margins = new Margins(40, 40, 40, 40);

            // Cards are collected in file order and become the last page, after every PDF page and
            // picture.
            var stack = new List<KeyValuePair<string, Image>>();
            try
            {
                foreach (PaperFile file in files)
                {
                    if (string.Equals(Path.GetExtension(file.Path), ".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        PdfRenderer pdf = new PdfRenderer(file.Path);
                        owned.Add(pdf);
                        for (int p = 0; p < pdf.PageCount; p++) pages.Add(new Page { Pdf = pdf, PdfPage = p });
                    }
                    else
                    {
                        Image image = LoadPicture(file.Path);
                        owned.Add(image);
                        if (file.IsCard) stack.Add(new KeyValuePair<string, Image>(file.Title, image));
                        else pages.Add(new Page { Picture = image });
                    }
                }
                if (stack.Count > 0) pages.Add(new Page { Cards = stack });
            }
            catch
            {
                // The exception is rethrown and the document is never created, so nothing opened
                // so far may outlive it.
                foreach (IDisposable image in owned) image.Dispose();
                throw;
            }
        }

        // A copy off the disk, so the file is not locked while the document is open.
        static Image LoadPicture(string path)
        {
            // Image.FromStream needs its stream for the image's lifetime, so the image is copied
            // into a new Bitmap before both are released.
            using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(path)))
            using (Image img = Image.FromStream(stream))
                return new Bitmap(img);
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);
            PrintPages.Range(PrinterSettings, pages.Count, out next, out last);
            // An empty range cancels the job before any page is asked for.
            if (last < next) e.Cancel = true;
        }

        // A PDF page keeps the orientation it was drawn with; everything else
        // prints portrait.
        protected override void OnQueryPageSettings(QueryPageSettingsEventArgs e)
        {
            base.OnQueryPageSettings(e);
            // Returns early when the index has already passed the last page.
            if (next >= pages.Count) return;
            e.PageSettings.Landscape = IsLandscape(pages[next]);
        }

        static bool IsLandscape(Page page)
        {
            if (page.Pdf == null) return false;              // pictures are turned by Fit instead
            SizeF size = page.Pdf.PageSize(page.PdfPage);
            return size.Width > size.Height;
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            Page page = pages[next];

            if (page.Pdf != null)
            {
                // at the size the page was drawn to
                SizeF size = page.Pdf.PageSize(page.PdfPage);
                using (Bitmap bitmap = page.Pdf.RenderPage(page.PdfPage, 300))
                    PrintPages.DrawActualSize(e, bitmap, size.Width / 72f * 100f, size.Height / 72f * 100f);
            }
            else
            {
                // The Graphics origin sits at the corner of the printable area, while MarginBounds
                // is measured from the paper edge. Subtracting the hard margins keeps the margin
                // measured from the edge.
                RectangleF area = new RectangleF(
                    e.MarginBounds.Left - e.PageSettings.HardMarginX,
                    e.MarginBounds.Top - e.PageSettings.HardMarginY,
                    e.MarginBounds.Width, e.MarginBounds.Height);
                DrawPage(e.Graphics, page, area);
            }

            next++;
            // The job ends once the page at index last has been printed.
            e.HasMorePages = next <= last;
        }

        // One picture or a stack of cards, filling the page. A picture is turned
        // when it lies the other way from the page.
        static void DrawPage(Graphics g, Page page, RectangleF area)
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            if (page.Picture != null)
            {
                Fit(g, page.Picture, area, true, float.MaxValue);
                return;
            }

            // There are at least three slots, so a single card takes the top third rather than the
            // whole page. With a 1020-tall area each slot is 340.
            int slots = Math.Max(3, page.Cards.Count);
            float height = area.Height / slots;
            using (Font label = new Font("Segoe UI", 10, FontStyle.Bold, GraphicsUnit.Point))
            using (SolidBrush ink = new SolidBrush(Color.FromArgb(70, 70, 70)))
            {
                for (int i = 0; i < page.Cards.Count; i++)
                {
                    RectangleF slot = new RectangleF(area.Left, area.Top + i * height, area.Width, height);
                    SizeF heading = g.MeasureString(page.Cards[i].Key, label);
                    g.DrawString(page.Cards[i].Key, label, ink, slot.Left, slot.Top);
                    // The card starts 4 below its heading and leaves 14 free at the bottom of its
                    // slot.
                    RectangleF card = new RectangleF(slot.Left, slot.Top + heading.Height + 4, slot.Width, slot.Height - heading.Height - 18);
                    Fit(g, page.Cards[i].Value, card, false, 650);   // a wide band must not throw a registration card up to page width
                }
            }
        }

        static void Fit(Graphics g, Image picture, RectangleF box, bool allowTurn, float maxWidth)
        {
            // A picture is turned only when its orientation differs from the box's. A 4000 by 3000
            // photo in a 770 by 1020 box is turned, scaled by min(770/3000, 1020/4000) = 0.255 to
            // 765 by 1020, and centred 2.5 in from the left.
            bool turn = allowTurn && (picture.Width > picture.Height) != (box.Width > box.Height);
            double w = turn ? picture.Height : picture.Width;       // how wide it is once it is lying down
            double h = turn ? picture.Width : picture.Height;

            double scale = Math.Min(Math.Min(box.Width, maxWidth) / w, box.Height / h);
            float printedW = (float)(w * scale), printedH = (float)(h * scale);

            GraphicsState saved = g.Save();
            // Cards are not centred; each is drawn from its slot's top-left corner, under its
            // heading.
            g.TranslateTransform(box.Left + (allowTurn ? (box.Width - printedW) / 2 : 0),
                                 box.Top + (allowTurn ? (box.Height - printedH) / 2 : 0));
            if (turn)
            {
                // 90 degrees clockwise puts the picture's bottom on the page's left
                g.TranslateTransform(printedW, 0);
                g.RotateTransform(90);
                g.DrawImage(picture, 0, 0, printedH, printedW);
            }
            else g.DrawImage(picture, 0, 0, printedW, printedH);

            using (Pen frame = new Pen(Color.FromArgb(200, 200, 200), 1))
                if (!allowTurn) g.DrawRectangle(frame, 0, 0, printedW, printedH);
            // Restore undoes the transforms, so the next card starts from the page origin.
            g.Restore(saved);
        }

        // The finished document as a PDF - the same pages that would be printed,
        // each one a 150 dpi picture.
        public byte[] SaveAsPdf()
        {
            var pictures = new List<byte[]>();
            ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

            foreach (Page page in pages)
            {
                bool landscape = IsLandscape(page);
                // Letter size in hundredths of an inch; at 150 dpi, 850 by 1100 gives a 1275 by
                // 1650 pixel sheet.
                float width = landscape ? 1100 : 850, height = landscape ? 850 : 1100;   // hundredths of an inch

                using (Bitmap sheet = new Bitmap((int)(width * 150 / 100), (int)(height * 150 / 100), PixelFormat.Format24bppRgb))
                {
                    sheet.SetResolution(150, 150);
                    using (Graphics g = Graphics.FromImage(sheet))
                    {
                        g.Clear(Color.White);
                        // Inch units scaled by 0.01 let DrawPage work in the same hundredths of an
                        // inch it uses when printing.
                        g.PageUnit = GraphicsUnit.Inch;
                        g.PageScale = 0.01f;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                        // A PDF page is drawn whole, while pictures and cards go through DrawPage
                        // inside a 40-hundredths margin.
                        if (page.Pdf != null)
                        {
                            // rendered at 150 dpi, centred, and shrunk only when
                            // it is larger than the sheet
                            SizeF size = page.Pdf.PageSize(page.PdfPage);
                            float fitW = size.Width / 72f * 100f, fitH = size.Height / 72f * 100f;
                            // shrink never exceeds 1, so a small PDF page keeps its size and is
                            // only centred.
                            float shrink = Math.Min(1f, Math.Min(width / fitW, height / fitH));
                            using (Bitmap rendering = page.Pdf.RenderPage(page.PdfPage, 150))
                                g.DrawImage(rendering, (width - fitW * shrink) / 2, (height - fitH * shrink) / 2, fitW * shrink, fitH * shrink);
                        }
                        else DrawPage(g, page, new RectangleF(40, 40, width - 80, height - 80));
                    }

                    using (MemoryStream stream = new MemoryStream())
                    using (EncoderParameters settings = new EncoderParameters(1))
                    {
                        settings.Param[0] = new EncoderParameter(Encoder.Quality, 85L);
                        sheet.Save(stream, jpeg, settings);
                        pictures.Add(stream.ToArray());
                    }
                }
            }
            // The JPEG bytes of every page, in page order, go to ImagePdf.Create together with the
            // document name.
            return ImagePdf.Create(pictures, DocumentName);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the document releases every renderer and image it opened.
            if (disposing) foreach (IDisposable image in owned) image.Dispose();
            base.Dispose(disposing);
        }
    }
}
