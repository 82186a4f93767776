/*
 * Builds a PDF with one page per scanned picture, and recovers the JPEGs from a PDF built that
 * way. Create turns each input into JPEG bytes with AsJpeg and reads the size and colour
 * components from its header. It works out the page size from the declared resolution and adds
 * three objects per page: image, content stream and page. Catalogue and page tree are filled in
 * after the loop, because the page tree needs every page id. Then it writes the objects, recording
 * their byte offsets for the cross-reference table. ScannedPages reverses this by finding image
 * streams in the raw bytes and copying out their data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace OBLEBEX.Documents
{
    /// <summary>
    /// Packages scanned pages into one PDF, by writing the file directly.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Every page is the JPEG as it was given (other picture formats are converted
    /// to JPEG first), embedded with /DCTDecode and drawn at the size its declared
    /// resolution gives it.
    /// </para>
    /// <para>
    /// A CMYK JPEG is left in CMYK rather than converted, with an inverted decode
    /// array. Cross-reference offsets are exact byte positions in the file.
    /// </para>
    /// </remarks>
    internal static class ImagePdf
    {
        /// <summary>
        /// Throws for null or empty input, and for any picture whose JPEG header yields no size.
        /// </summary>
        public static byte[] Create(IList<byte[]> pictures, string title)
        {
            if (pictures == null || pictures.Count == 0)
                throw new ArgumentException("There are no pages to save.", "pictures");

            // 1 catalogue, 2 page tree, then per page: picture + content + page, then info.
            var objects = new List<byte[]> { null, null };
            var pageIds = new List<int>();

            foreach (var picture in pictures)
            {
                byte[] jpeg = AsJpeg(picture);
                int width, height, comps;
                if (!ReadJpegHeader(jpeg, out width, out height, out comps))
                    throw new InvalidDataException("A page couldn't be read as a picture.");

                // Draw at the size the paper had: the picture's pixels at the
                // resolution it declares, in points.
                double dpiX, dpiY;
                Resolution(jpeg, out dpiX, out dpiY);
                // Converts pixels to points at 72 per inch: 1275 px at 150 dpi gives 1275 * 72 /
                // 150 = 612 pt.
                double w = width * 72d / dpiX;
                double h = height * 72d / dpiY;

                objects.Add(Concat(
                    Ascii(string.Format(CultureInfo.InvariantCulture,
                        "<< /Type /XObject /Subtype /Image /Width {0} /Height {1} /ColorSpace /{2} " +
                        "/BitsPerComponent 8 /Filter /DCTDecode{3} /Length {4} >>\nstream\n",
                        width, height, comps == 4 ? "DeviceCMYK" : comps == 1 ? "DeviceGray" : "DeviceRGB",
                        // A CMYK JPEG is usually stored inverted, so its components
                        // are decoded the other way round.
                        comps == 4 ? " /Decode [1 0 1 0 1 0 1 0]" : "", jpeg.Length)),
                    jpeg,
                    Ascii("\nendstream")));
                // Object ids are 1-based, so after an Add the list count is the new object's id.
                int imageId = objects.Count;

                var content = Ascii(string.Format(CultureInfo.InvariantCulture,
                    "q {0} 0 0 {1} 0 0 cm /Im0 Do Q", Num(w), Num(h)));
                objects.Add(Concat(
                    Ascii("<< /Length " + content.Length + " >>\nstream\n"), content, Ascii("\nendstream")));
                int contentsId = objects.Count;

                objects.Add(Ascii(string.Format(CultureInfo.InvariantCulture,
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] " +
                    "/Resources << /XObject << /Im0 {2} 0 R >> >> /Contents {3} 0 R >>",
                    Num(w), Num(h), imageId, contentsId)));
                pageIds.Add(objects.Count);
            }

            objects[0] = Ascii("<< /Type /Catalog /Pages 2 0 R >>");
            objects[1] = Ascii("<< /Type /Pages /Kids [" +
                string.Join(" ", pageIds.Select(id => id + " 0 R")) + "] /Count " + pageIds.Count + " >>");
            // The title is encoded as Windows-1252 so its accented characters survive, after
            // Escape has handled the string delimiters.
            objects.Add(Encoding.GetEncoding(1252).GetBytes("<< /Title (" + Escape(title ?? "Scan") +
                ") /Producer (ObleBex) /CreationDate (D:" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ") >>"));
            int infoId = objects.Count;

            using (var file = new MemoryStream())
            {
                Write(file, Ascii("%PDF-1.4\n"));
                // A high byte in a comment marks the file as binary, so a tool can't
                // mistake the picture data for text lines.
                Write(file, new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });

                var offsets = new List<long>();
                for (int i = 0; i < objects.Count; i++)
                {
                    // Each offset is taken before the "n 0 obj" line, which is the position the
                    // xref entry must give.
                    offsets.Add(file.Position);
                    Write(file, Ascii((i + 1) + " 0 obj\n"));
                    Write(file, objects[i]);
                    Write(file, Ascii("\nendobj\n"));
                }

                long xref = file.Position;
                // Size counts the free entry 0 as well as every object; offsets are written as
                // ten-digit numbers with generation 00000.
                var table = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long offset in offsets)
                    table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
                table.Append("trailer\n<< /Size ").Append(objects.Count + 1)
                     .Append(" /Root 1 0 R /Info ").Append(infoId).Append(" 0 R >>\n")
                     .Append("startxref\n").Append(xref).Append("\n%%EOF\n");
                Write(file, Ascii(table.ToString()));

                return file.ToArray();
            }
        }

        /// <summary>
        /// Gives back the pictures a scanned PDF was made of, or null.
        /// </summary>
        /// <remarks>
        /// Only a PDF without fonts, whose every image is a JPEG stream with a direct
        /// /Length, and which holds as many images as it has pages, is taken apart.
        /// Anything else comes back null.
        /// </remarks>
        public static List<byte[]> ScannedPages(byte[] pdf, int pageCount)
        {
            // Returns null instead of throwing for null input or a non-positive page count.
            if (pdf == null || pageCount <= 0) return null;
            // ISO-8859-1 maps every byte to one character, so regex match positions in the text
            // are also byte positions in pdf.
            string text = Encoding.GetEncoding(28591).GetString(pdf);

            if (text.Contains("/Font")) return null;                 // text or vector content

            var pictures = new List<byte[]>();
            // Matches a dictionary with no '>' before its close that names /Subtype /Image, then
            // the stream keyword and its line end; the match end is where the stream data begins.
            var images = new Regex("<<[^>]*?/Subtype\\s*/Image[^>]*?>>\\s*stream\\r?\\n");
            foreach (Match im in images.Matches(text))
            {
                if (!im.Value.Contains("/DCTDecode")) return null;   // not a JPEG

                // A /Length given as an indirect reference cannot be used here.
                var len = Regex.Match(im.Value, "/Length\\s+(\\d+)(?!\\d)(?!\\s+\\d+\\s+R)");
                if (!len.Success) return null;
                // Stream data begins right after the matched line end and runs for the /Length
                // bytes.
                int start = im.Index + im.Length;
                int count = int.Parse(len.Groups[1].Value, CultureInfo.InvariantCulture);
                // A length running past the end of the file means the streams can't be copied, so
                // the whole PDF is declined.
                if (start + count > pdf.Length) return null;

                var jpeg = new byte[count];
                Buffer.BlockCopy(pdf, start, jpeg, 0, count);
                pictures.Add(jpeg);
            }

            // The image count must equal the caller's page count, otherwise null.
            return pictures.Count == pageCount ? pictures : null;
        }

        /// <summary>The picture as a JPEG readers can draw without decoding it themselves.</summary>
        public static byte[] AsJpeg(byte[] picture)
        {
            // Bytes starting with FF D8 are returned as they are, without re-encoding.
            if (picture.Length > 3 && picture[0] == 0xFF && picture[1] == 0xD8) return picture;

            using (var src = new MemoryStream(picture))
            using (var img = Image.FromStream(src))
            using (var bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format24bppRgb))
            using (var ms = new MemoryStream())
            {
                // Keeping the source resolution lets Resolution read it back from the JPEG, so the
                // page keeps its paper size.
                bmp.SetResolution(img.HorizontalResolution, img.VerticalResolution);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);                          // flatten any alpha
                    g.DrawImage(img, 0, 0, img.Width, img.Height);
                }
                var jpg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                var quality = new EncoderParameters(1);
                // Converted pictures are saved as JPEG at quality 90.
                quality.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                bmp.Save(ms, jpg, quality);
                return ms.ToArray();
            }
        }

        /// <summary>The resolution a JPEG declares, falling back to the common 150 dpi.</summary>
        private static void Resolution(byte[] jpeg, out double dpiX, out double dpiY)
        {
            // Declared values outside 50 to 2400 dpi are ignored, so a JPEG declaring 0 or 72000
            // dpi uses 150.
            dpiX = dpiY = 150;
            try
            {
                using (var ms = new MemoryStream(jpeg))
                using (var img = Image.FromStream(ms, false, false))
                {
                    if (img.HorizontalResolution >= 50 && img.HorizontalResolution <= 2400)
                        dpiX = img.HorizontalResolution;
                    if (img.VerticalResolution >= 50 && img.VerticalResolution <= 2400)
                        dpiY = img.VerticalResolution;
                }
            }
            catch (ArgumentException) { /* unreadable: 150 it is */ }
        }

        /// <summary>Finds the size and component count from the JPEG's own header.</summary>
        private static bool ReadJpegHeader(byte[] jpeg, out int width, out int height, out int components)
        {
            width = height = components = 0;
            // Scanning starts after the two-byte start-of-image marker; the loop bound keeps every
            // read up to p + 9 inside the array.
            int p = 2;
            while (p + 9 < jpeg.Length)
            {
                if (jpeg[p] != 0xFF) { p++; continue; }
                byte marker = jpeg[p + 1];
                // Fill bytes and markers with no length field are stepped over one byte at a time.
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7) || marker == 0xFF) { p++; continue; }

                // The big-endian segment length counts its own two bytes, so the next marker is at
                // p + 2 + length.
                int length = (jpeg[p + 2] << 8) | jpeg[p + 3];
                // SOF markers are C0 to CF except C4, C8 and CC, which share that range but are
                // not frame headers.
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof)
                {
                    // After the length comes one precision byte, then height, width (two bytes
                    // each) and the component count.
                    height = (jpeg[p + 5] << 8) | jpeg[p + 6];
                    width = (jpeg[p + 7] << 8) | jpeg[p + 8];
                    components = jpeg[p + 9];
                    return width > 0 && height > 0;
                }
                p += 2 + length;
            }
            return false;
        }

        private static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                // Backslash and parentheses are escaped so the title cannot end the PDF string
                // early; characters below 32 are dropped.
                if (c == '\\' || c == '(' || c == ')') sb.Append('\\').Append(c);
                else if (c >= 32) sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Num(double v)
        {
            // Up to three decimals with a dot and no trailing zeros: 612.0 gives "612", 595.2756
            // gives "595.276".
            return Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static byte[] Ascii(string s) { return Encoding.ASCII.GetBytes(s); }
        private static void Write(Stream s, byte[] b) { s.Write(b, 0, b.Length); }

        private static byte[] Concat(params byte[][] parts)
        {
            // Allocates the exact total length once, then copies each part after the previous one.
            var all = new byte[parts.Sum(p => p.Length)];
            int at = 0;
            foreach (var p in parts) { Buffer.BlockCopy(p, 0, all, at, p.Length); at += p.Length; }
            return all;
        }
    }
}
