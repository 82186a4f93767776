/*
 * Records drawing operators for a page in a text buffer, then writes one or more pages as a
 * complete PDF 1.4 file with a cross-reference table. Callers give top-left coordinates in points
 * with y growing downward, and each drawing method flips y against the page height. Text is
 * encoded as Windows-1252 for two standard Helvetica fonts, F1 regular and F2 bold, and is
 * measured with GDI+ Arial, which FitSize and Wrap use for layout. ToPdf numbers the shared
 * objects first, then adds a page and content-stream pair for each page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace OBLEBEX.Documents
{
    /// <summary>
    /// Builds PDFs with hand-drawn text in the standard Helvetica fonts. GDI+ measures
    /// the text, with Arial standing in for Helvetica's metrics.
    /// </summary>
    internal sealed class PdfPage
    {
        // Letter, points.
        public const double PageWidth = 612;
        public const double PageHeight = 792;

        private readonly StringBuilder content = new StringBuilder();
        /// <summary>
        /// This page size is used both for the y flip in every drawing call and for the MediaBox
        /// that ToPdf writes.
        /// </summary>
        private readonly double width = PageWidth, height = PageHeight;

        public PdfPage() { }

        // Landscape swaps the page's width and height.
        public PdfPage(bool landscape)
        {
            // Once swapped, every drawing call flips y against 612 instead of 792.
            if (landscape) { width = PageHeight; height = PageWidth; }
        }

        /// <summary>
        /// A PDF rectangle starts at its bottom-left corner, so the top-left y becomes height - y -
        /// h, e.g. y 0 and h 20 on a portrait page give 772. Colour components go straight into rg,
        /// which takes values from 0 to 1.
        /// </summary>
        public void FillRect(double x, double y, double w, double h, double[] rgb)
        {
            content.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2} rg {3} {4} {5} {6} re f\n",
                N(rgb[0]), N(rgb[1]), N(rgb[2]), N(x), N(height - y - h), N(w), N(h));
        }

        public void StrokeRect(double x, double y, double w, double h, double lineWidth, double[] rgb = null)
        {
            rgb = rgb ?? Black;
            // Each call sets its own stroke colour and width, so no setting carries over from the
            // previous shape.
            content.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2} RG {3} w {4} {5} {6} {7} re S\n",
                N(rgb[0]), N(rgb[1]), N(rgb[2]), N(lineWidth), N(x), N(height - y - h), N(w), N(h));
        }

        public void Line(double x1, double y1, double x2, double y2, double lineWidth, double[] rgb = null)
        {
            rgb = rgb ?? Black;
            content.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2} RG {3} w {4} {5} m {6} {7} l S\n",
                N(rgb[0]), N(rgb[1]), N(rgb[2]), N(lineWidth), N(x1), N(height - y1), N(x2), N(height - y2));
        }

        public void Text(string text, double x, double y, double size, bool bold = false, Align align = Align.Left, double[] color = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            double w = Width(text, size, bold);
            // Alignment moves the start by the measured width: centred text starts half its width
            // left of x, and right-aligned text ends at x.
            if (align == Align.Center) x -= w / 2; else if (align == Align.Right) x -= w;
            color = color ?? Black;
            // Tm places the text origin at the flipped y, so y is the baseline, not the top of the
            // text.
            content.AppendFormat(CultureInfo.InvariantCulture, "BT {0} {1} {2} rg /{3} {4} Tf 1 0 0 1 {5} {6} Tm (",
                N(color[0]), N(color[1]), N(color[2]), bold ? "F2" : "F1", N(size), N(x), N(height - y));
            foreach (byte b in WinAnsi.GetBytes(text))
            {
                // Parentheses and backslash are escaped for the PDF string. Bytes outside
                // printable ASCII become three-digit octal escapes, e.g. é (byte 233) becomes
                // \351, which keeps the content stream pure ASCII for ToPdf.
                if (b == 40 || b == 41 || b == 92) content.Append('\\').Append((char)b);
                else if (b < 32 || b > 126) content.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
                else content.Append((char)b);
            }
            content.Append(") Tj ET\n");
        }

        /// <summary>Width of the text in points.</summary>
        public double Width(string text, double size, bool isBold)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            // GenericTypographic leaves out the GDI+ default padding, and MeasureTrailingSpaces
            // keeps trailing spaces in the width.
            using (var fmt = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                var measured = measurer.Value.MeasureString(text, isBold ? bold : regular, PointF.Empty, fmt);
                // The fonts are 1000 pixels, so scaling by size / 1000 converts the width to
                // points, e.g. 556 measured at size 10 gives 5.56.
                return measured.Width / 1000.0 * size;
            }
        }

        /// <summary>Largest size, at most the given one and no smaller than about 6.5, at which the
        /// text fits the width.</summary>
        public double FitSize(string text, double width, double size, bool bold = false)
        {
            while (size > 6.5 && Width(text, size, bold) > width) size -= 0.25;
            // The loop drops a quarter point at a time and stops once the size is 6.5 or less.
            // Text that never fits therefore comes back near 6.5; starting at 6.6, it can end at
            // 6.35.
            return size;
        }

        /// <summary>Words wrapped to a width; a word wider than the width is broken up.</summary>
        public List<string> Wrap(string text, double width, double size, bool bold = false)
        {
            var lines = new List<string>();
            var line = "";
            foreach (var word in (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trial = line.Length == 0 ? word : line + " " + word;
                if (Width(trial, size, bold) <= width) { line = trial; continue; }
                if (line.Length > 0) lines.Add(line);
                line = word;
                // A word too wide on its own is cut at the longest prefix that fits, always at
                // least one character, and the rest carries on as the new line.
                while (Width(line, size, bold) > width && line.Length > 1)
                {
                    int cut = line.Length - 1;
                    while (cut > 1 && Width(line.Substring(0, cut), size, bold) > width) cut--;
                    lines.Add(line.Substring(0, cut));
                    line = line.Substring(cut);
                }
            }
            // Empty or blank text still gives one empty line, so callers always get at least one
            // entry.
            if (line.Length > 0 || lines.Count == 0) lines.Add(line);
            return lines;
        }

        public byte[] ToPdf(string title)
        {
            return ToPdf(new[] { this }, title);
        }

        /// <summary>One document with a page each, in the order given.</summary>
        public static byte[] ToPdf(IList<PdfPage> pages, string title)
        {
            // Object numbers are fixed: 1 is the catalog, 2 the page tree, 3 and 4 the fonts and 5
            // the info dictionary. Page i is object 6 + 2i and its content 7 + 2i, so two pages
            // give Kids "6 0 R 8 0 R" and contents 7 and 9. The o.Add calls below must keep this
            // order.
            var kids = string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => (6 + 2 * i) + " 0 R"));
            var o = new List<byte[]>();
            o.Add(A("<< /Type /Catalog /Pages 2 0 R >>"));
            o.Add(A("<< /Type /Pages /Kids [" + kids + "] /Count " + pages.Count + " >>"));
            o.Add(A("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            o.Add(A("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
            o.Add(Concat(A("<< /Title ("), Escape(title), A(") /Producer (ObleBex) /CreationDate (D:" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ") >>")));
            for (int i = 0; i < pages.Count; i++)
            {
                var body = Encoding.ASCII.GetBytes(pages[i].content.ToString());
                o.Add(A("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(pages[i].width) + " " + N(pages[i].height) + "] " +
                        "/Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + (7 + 2 * i) + " 0 R >>"));
                // /Length counts only the stream bytes, not the stream and endstream keywords.
                o.Add(Concat(A("<< /Length " + body.Length + " >>\nstream\n"), body, A("\nendstream")));
            }

            using (var ms = new MemoryStream())
            {
                Write(ms, A("%PDF-1.4\n"));
                Write(ms, new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });   // binary marker - keeps transfer layers from mangling the file
                var offsets = new List<long>();
                for (int n = 0; n < o.Count; n++)
                {
                    // Each object's byte offset is recorded for the xref table, whose entries
                    // follow object order after the free entry for object 0.
                    offsets.Add(ms.Position);
                    Write(ms, A((n + 1) + " 0 obj\n"));
                    Write(ms, o[n]);
                    Write(ms, A("\nendobj\n"));
                }
                long xref = ms.Position;
                var x = new StringBuilder("xref\n0 " + (o.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long off in offsets) x.Append(off.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
                // Size includes object 0; Root and Info point at objects 1 and 5.
                x.Append("trailer\n<< /Size ").Append(o.Count + 1).Append(" /Root 1 0 R /Info 5 0 R >>\n")
                 .Append("startxref\n").Append(xref).Append("\n%%EOF\n");
                Write(ms, A(x.ToString()));
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Escapes the title for the info dictionary: parentheses and backslash get a backslash,
        /// and control bytes below 32 are dropped rather than escaped.
        /// </summary>
        private static byte[] Escape(string text)
        {
            var o = new List<byte>();
            foreach (byte b in WinAnsi.GetBytes(text ?? ""))
            {
                if (b == 40 || b == 41 || b == 92) o.Add(92);
                if (b >= 32) o.Add(b);
            }
            return o.ToArray();
        }

        /// <summary>
        /// Rounds to two decimals and drops trailing zeros, e.g. 772.0 gives "772" and 0.5 gives
        /// "0.5"; the invariant culture keeps the decimal point.
        /// </summary>
        private static string N(double v) { return Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture); }
        private static byte[] A(string s) { return Encoding.ASCII.GetBytes(s); }
        private static void Write(Stream s, byte[] b) { s.Write(b, 0, b.Length); }
        private static byte[] Concat(params byte[][] parts)
        {
            var all = new byte[parts.Sum(p => p.Length)];
            int at = 0;
            foreach (var p in parts) { Buffer.BlockCopy(p, 0, all, at, p.Length); at += p.Length; }
            return all;
        }

        private static readonly Encoding WinAnsi = Encoding.GetEncoding(1252);

        /// <summary>
        /// A 1x1 bitmap's Graphics is used only for measuring and is created on first use.
        /// </summary>
        private static readonly Lazy<Graphics> measurer = new Lazy<Graphics>(() =>
            Graphics.FromImage(new Bitmap(1, 1)));
        private static readonly Font regular = new Font("Arial", 1000, FontStyle.Regular, GraphicsUnit.Pixel);
        private static readonly Font bold = new Font("Arial", 1000, FontStyle.Bold, GraphicsUnit.Pixel);

        public static readonly double[] Black = new double[] { 0, 0, 0 };
    }
}
