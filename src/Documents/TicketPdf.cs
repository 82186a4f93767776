/*
 * Renders each page of the city letter template to a bitmap and prints the driver's details, the
 * addressee block, the date and an optional signature onto the first page, working in points. It
 * then hands the PNG pages to ImagePdf to become one PDF. The signature first goes through
 * LoadSignature, which downscales it, uses FindSignature to locate the largest cluster of dark
 * pixels, crops to that cluster and turns light pixels transparent. TicketTransferFile reads
 * TransferPart documents in order, rendering PDFs page by page and splitting pictures into frames,
 * and joins all the JPEG-encoded pages into one PDF inside a per-day folder. Folder locations come
 * from app settings, with fallbacks under the user's profile.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using OBLEBEX.Data;

namespace OBLEBEX.Documents
{
    /// <summary>
    /// Carries a message and, optionally, the exception that caused it.
    /// </summary>
    internal sealed class TicketReaderException : Exception
    {
        public TicketReaderException(string message, Exception inner = null) : base(message, inner) { }
    }

    internal static class TicketPdf
    {
        /// <summary>The template is rendered at this resolution, so the letter stays sharp when it is printed.</summary>
        private const int Dpi = 300;

        /// <summary>A label the template prints, and the baseline (in points) of the line it is on.</summary>
        private sealed class LabelSpot
        {
            public readonly string Label;
            public readonly float Baseline;

            public LabelSpot(string label, float baseline)
            {
                Label = label;
                Baseline = baseline;
            }
        }

        /// <summary>Where each detail goes, in points from the page's top-left corner: to the right of the label the
        /// template prints on that line.</summary>
        private static readonly LabelSpot Name    = new LabelSpot("       Name : ",               231.75f);
        private static readonly LabelSpot License = new LabelSpot("       Driver License No : ",  245.25f);
        private static readonly LabelSpot Resident = new LabelSpot("       Resident of ",          272.25f);
        private static readonly LabelSpot Number  = new LabelSpot("       Ticket Number is ",     326.25f);
        /// <summary>
        /// Left edge of every label, in points; the measured label width is added to it so that a
        /// detail starts where the template's label text ends.
        /// </summary>
        private const float LabelX = 16f;
        private const float FontSize = 12f;
        /// <summary>
        /// Distance between consecutive lines, in points. It is also the spacing of the three
        /// addressee lines (137.25, 150.75, 164.25) and of the resident's second line.
        /// </summary>
        private const float LineGap = 13.5f;

        /// <summary>
        /// Six spaces whose measured width sets the indent of the addressee lines and, mirrored,
        /// the right margin of the date.
        /// </summary>
        private const string ToLabel = "      ";
        private const float ToBaseline = 137.25f;
        /// <summary>
        /// US letter is 8.5 inches at 72 points each; this is used to right-align the date.
        /// </summary>
        private const float PageWidthPoints = 612f;

        private const float ThankYouBaseline = 380.25f;
        private const float SignerBaseline = 434.25f;
        /// <summary>
        /// The measured width of this indent is where the signature's left edge goes.
        /// </summary>
        private const string SignerIndent = "       ";
        /// <summary>
        /// Upper bound on the printed signature's width in points; its height is bounded separately
        /// by the room above the signer line.
        /// </summary>
        private const float SignatureMaxWidth = 190f;

        /// <summary>
        /// Reads the TicketsFolder setting, or uses the default under the user's profile when the
        /// setting is blank.
        /// </summary>
        public static string TicketsFolder()
        {
            return FolderSetting("TicketsFolder", @"%USERPROFILE%\OneDrive\Desktop\OBLEBEX\Tickets");
        }

        public static string TemplatePath()
        {
            return FolderSetting("TicketLetterTemplate",
                @"%USERPROFILE%\OneDrive\Desktop\OBLEBEX\OBLEBEX\city of chicago ticket format.pdf");
        }

        /// <summary>
        /// Falls back when the setting is missing, empty or whitespace. Environment variables such
        /// as %USERPROFILE% are expanded before GetFullPath, which also resolves a relative setting
        /// against the current directory.
        /// </summary>
        private static string FolderSetting(string key, string fallback)
        {
            string folder = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrWhiteSpace(folder)) folder = fallback;
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(folder));
        }

        // The saved file's name: the ticket number and the driver's name.
        public static string FileName(Ticket ticket)
        {
            // Trim drops the joining space when either part is blank.
            string name = (ticket.TicketNumber + " " + ticket.DriverName).Trim();
            var invalid = Path.GetInvalidFileNameChars();
            // Removes every character not allowed in a Windows file name; for example, ticket "AB
            // 123" and driver "Jo: Smith" give "AB 123 Jo Smith".
            name = new string(name.Where(c => !invalid.Contains(c)).ToArray());
            // Collapses runs of spaces left behind by removed characters, and strips trailing
            // dots, which Windows does not keep at the end of a name.
            name = string.Join(" ", name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
            // When nothing is left, the ticket's id names the file instead, for example "Ticket
            // 42.pdf".
            return (name.Length == 0 ? "Ticket " + ticket.TicketId : name) + ".pdf";
        }

        /// <summary>
        /// Lists, in words shown to the user, the details the letter can't do without; an empty
        /// list means the letter can be made. The address counts as present when either the street
        /// or the city is filled in.
        /// </summary>
        public static List<string> MissingDetails(Ticket ticket)
        {
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(ticket.DriversLicenseNo)) missing.Add("driver's licence number");
            if (string.IsNullOrWhiteSpace(ticket.DriverAddress) && string.IsNullOrWhiteSpace(ticket.DriverCity)) missing.Add("address");
            return missing;
        }

        /// <summary>
        /// Gives the lines for the Resident slot: the street, then city, state and ZIP.
        /// </summary>
        public static string[] ResidentLines(Ticket ticket)
        {
            // Blank parts are skipped along with their separators. City "Evanston", state "IL" and
            // ZIP "60201" give "Evanston, IL 60201"; with no city the line is just "IL 60201".
            string citystateZip = Join(" ", Join(", ", ticket.DriverCity, ticket.DriverState), ticket.DriverZipCode);
            // A line that ends up empty is left out, so the result may hold zero, one or two
            // lines.
            return new[] { (ticket.DriverAddress ?? "").Trim(), citystateZip }.Where(l => l.Length > 0).ToArray();
        }

        /// <summary>
        /// Throws FileNotFoundException when the template is missing. Otherwise every template page
        /// is rendered at Dpi, and only the first page gets the details. A null, missing or
        /// unreadable signature path simply leaves the signature off.
        /// </summary>
        public static byte[] Create(Ticket ticket, string templatePath, DateTime letterDate, string signaturePath = null)
        {
            if (!File.Exists(templatePath))
                throw new FileNotFoundException("The letter template wasn't found:\r\n" + templatePath, templatePath);
            var pages = new List<byte[]>();
            using (Bitmap signature = LoadSignature(signaturePath))
            using (var renderer = new PdfRenderer(templatePath))
            {
                for (int i = 0; i < renderer.PageCount; i++)
                    using (Bitmap page = renderer.RenderPage(i, Dpi))
                    using (Bitmap withDetails = new Bitmap(page.Width, page.Height, PixelFormat.Format24bppRgb))
                    {
                        // Copying the rendered page's resolution makes the point coordinates used
                        // in WriteDetails land at the matching spots on the page.
                        withDetails.SetResolution(page.HorizontalResolution, page.VerticalResolution);
                        using (Graphics g = Graphics.FromImage(withDetails))
                        {
                            // The white fill under a 24-bit RGB bitmap gives a white background
                            // wherever the rendered page is transparent.
                            g.Clear(Color.White);
                            g.DrawImage(page, 0, 0, page.Width, page.Height);
                            // Later pages are copied through unchanged.
                            if (i == 0) WriteDetails(g, ticket, letterDate, signature);
                        }
                        using (var memory = new MemoryStream())
                        {
                            withDetails.Save(memory, ImageFormat.Png);
                            pages.Add(memory.ToArray());
                        }
                    }
            }
            // Each page goes in as PNG bytes; the title joins the ticket number and the driver's
            // name.
            return ImagePdf.Create(pages, "Ticket " + ticket.TicketNumber + " - " + ticket.DriverName);
        }

        /// <summary>Prints the details after the labels the template prints itself, each at its slot's baseline; the
        /// addressee block when the ticket wasn't issued by Chicago, today's date, and the signature if there is one.</summary>
        private static void WriteDetails(Graphics g, Ticket ticket, DateTime letterDate, Bitmap signature)
        {
            // From here on, coordinates and sizes are in points, matching the LabelSpot baselines.
            g.PageUnit = GraphicsUnit.Point;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.SmoothingMode = SmoothingMode.HighQuality;
            using (var font = new Font("Times New Roman", FontSize, FontStyle.Regular, GraphicsUnit.Point))
            using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                // Trailing spaces count, so a label's indent measures the same as the template prints it.
                format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
                // The font's ascent in points. DrawString positions the top of the text, so each
                // line is drawn at its baseline minus this ascent.
                float ascent = FontSize * font.FontFamily.GetCellAscent(FontStyle.Regular)
                             / font.FontFamily.GetEmHeight(FontStyle.Regular);

                // Writes one detail to the right of its label, moved down by extraLines lines.
                // Blank text prints nothing and leaves the template's line empty.
                Action<LabelSpot, string, float> write = (spot, text, extraLines) =>
                {
                    if (string.IsNullOrWhiteSpace(text)) return;
                    // Measures the label with this font and format and adds a 2-point gap; for
                    // example, the Name detail starts at 16 + width("       Name : ") + 2.
                    float x = LabelX + g.MeasureString(spot.Label, font, PointF.Empty, format).Width + 2f;
                    // For the resident's second line this gives 272.25 + 1 × 13.5 = 285.75.
                    float baseline = spot.Baseline + extraLines * LineGap;
                    g.DrawString(text.Trim(), font, Brushes.Black, x, baseline - ascent, format);
                };

                write(Name, ticket.DriverName, 0);
                write(License, ticket.DriversLicenseNo, 0);

                string[] lines = ResidentLines(ticket);
                for (int i = 0; i < lines.Length; i++) write(Resident, lines[i], i);

                write(Number, ticket.TicketNumber, 0);

                // The addressee block: painted over in white, then "To <issuer>", "Parking Tickets Division" and the place.
                string letterTo = LetterIssuer(ticket, out string place);
                // A null issuer, as for Chicago tickets, keeps the template's own addressee.
                if (letterTo != null)
                {
                    float descent = FontSize * font.FontFamily.GetCellDescent(FontStyle.Regular)
                                  / font.FontFamily.GetEmHeight(FontStyle.Regular);
                    // The addressee lines start after the six-space indent, not after a label.
                    float charWidth = LabelX + g.MeasureString(ToLabel, font, PointF.Empty, format).Width;
                    float toTop = ToBaseline - ascent - 2f;
                    // The white box runs from 2 points above the first line's top to 2 points
                    // below the third line's descent, and from 14 to 304 points across. This hides
                    // the template's address before the new one is written.
                    float toBottom = 164.25f + descent + 2f;
                    g.FillRectangle(Brushes.White, LabelX - 2f, toTop, 290f, toBottom - toTop);
                    g.DrawString("To " + letterTo, font, Brushes.Black, charWidth, ToBaseline - ascent, format);
                    g.DrawString("Parking Tickets Division", font, Brushes.Black, charWidth, 150.75f - ascent, format);
                    g.DrawString(place, font, Brushes.Black, charWidth, 164.25f - ascent, format);
                }
                // Month name, day without a leading zero and four-digit year. The invariant
                // culture keeps the month names English whatever the machine's locale.
                string today = letterDate.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
                float dateWidth = g.MeasureString(today, font, PointF.Empty, format).Width;
                // Right-aligns the date on the first addressee line, with its right edge as far
                // from the page's right edge as the indented addressee text sits from the left
                // edge.
                float dateX = PageWidthPoints - LabelX - g.MeasureString(ToLabel, font, PointF.Empty, format).Width - dateWidth;
                g.DrawString(today, font, Brushes.Black, dateX, ToBaseline - ascent, format);

                // The signature goes above the signer's line, scaled to fit between it and the ribbon above.
                float nameX = LabelX + g.MeasureString(SignerIndent, font, PointF.Empty, format).Width;
                const float thankYouTop = 388.25f;
                // The signature's bottom edge, 1 point above the top of the signer line's text.
                float nameBottom = SignerBaseline - ascent - 1f;
                if (signature != null)
                {
                    float area = nameBottom - thankYouTop;
                    // The smaller scale wins, so the signature keeps its proportions and fits both
                    // limits. For example, a 400×100-pixel signature with 40 points of room scales
                    // by min(0.475, 0.4) = 0.4, to 160×40 points.
                    float scale = Math.Min(SignatureMaxWidth / signature.Width, area / signature.Height);
                    float width = signature.Width * scale, height = signature.Height * scale;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(signature, nameX, nameBottom - height, width, height);
                }
            }
        }

        /// <summary>The issuer the letter is addressed to, title-cased, with the bare city in <paramref name="city"/>;
        /// taken from the ticket's issued-by ("City of ...", "Village of ..." and the like), or else from the last part
        /// of its place. Null for Chicago tickets and when no issuer can be found, which keep the template's address.</summary>
        public static string LetterIssuer(Ticket ticket, out string city)
        {
            // Lower-cases first because ToTitleCase leaves all-capital words as they are; this way
            // "OAK PARK" becomes "Oak Park".
            Func<string, string> title = s => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.Trim().ToLowerInvariant());
            string issuedBy = (ticket.IssuedBy ?? "").Trim();
            city = null;
            // For "Village of Oak Park" the city is "Oak Park"; any other non-blank issued-by is
            // used whole as the city.
            var kind = Regex.Match(issuedBy, @"^(city|village|town|county)\s+of\s+(.+)$", RegexOptions.IgnoreCase);
            if (kind.Success)
                city = kind.Groups[2].Value.Trim();
            else if (issuedBy.Length > 0)
                city = issuedBy;
            else
            {
                // With the issued-by left blank, the last comma-separated part of the place is taken as the city.
                string place = ticket.Place ?? "";
                int comma = place.LastIndexOf(',');
                string last = comma < 0 ? "" : place.Substring(comma + 1).Trim();
                // The last part is accepted only when it has at least three characters and no
                // digit. So "..., Evanston" gives Evanston, but "..., IL 60201" gives nothing; an
                // accepted part also becomes the issuer.
                if (last.Length >= 3 && !last.Any(char.IsDigit)) city = issuedBy = last;
            }
            // Compared case-insensitively against the bare city, so both "City of Chicago" and
            // "CHICAGO" return null.
            if (string.IsNullOrWhiteSpace(city) || string.Equals(city, "Chicago", StringComparison.OrdinalIgnoreCase))
            {
                city = null;
                return null;
            }
            city = title(city);
            // The issuer keeps its prefix, and ToTitleCase capitalises every word: "VILLAGE OF OAK
            // PARK" becomes "Village Of Oak Park".
            return title(issuedBy);
        }

        /// <summary>The signature image, scaled down to at most 1600 pixels, cropped to its ink and made transparent
        /// where it is light, so only the signing prints.</summary>
        public static Bitmap LoadSignature(string path)
        {
            // Returns null rather than throwing for a blank or missing path, an unreadable image,
            // or a picture in which no ink is found.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            Bitmap normalised;
            try
            {
                // Image.FromStream needs its stream for as long as the image lives, which the
                // nested using blocks provide; the file itself is already fully read.
                using (var memory = new MemoryStream(File.ReadAllBytes(path)))
                using (Image source = Image.FromStream(memory))
                {
                    // Only ever shrinks: a 3200×2400 image is scaled by 0.5 to 1600×1200, while an
                    // 800×600 image keeps a scale of 1.
                    double scale = Math.Min(1.0, 1600.0 / Math.Max(source.Width, source.Height));
                    normalised = new Bitmap(Math.Max(1, (int)(source.Width * scale)),
                                            Math.Max(1, (int)(source.Height * scale)), PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(normalised))
                    {
                        // Painting onto white first makes transparent areas of the source read as
                        // light, so they become transparent again below instead of counting as
                        // dark ink.
                        g.Clear(Color.White);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(source, 0, 0, normalised.Width, normalised.Height);
                    }
                }
            }
            catch (ArgumentException) { return null; }      // not an image at all
            catch (OutOfMemoryException) { return null; }   // a format GDI+ can't open
            // The normalised copy is disposed once the cleaned copy has been built from its
            // pixels.
            using (normalised)
            {
                var area = new Rectangle(0, 0, normalised.Width, normalised.Height);
                // Copies the pixels out as 32-bit ARGB, which lie in memory as blue, green, red
                // and alpha for each pixel. A row's stride can exceed width × 4.
                BitmapData data = normalised.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var pixel = new byte[data.Stride * data.Height];
                Marshal.Copy(data.Scan0, pixel, 0, pixel.Length);
                normalised.UnlockBits(data);

                int w = normalised.Width, h = normalised.Height, stride = data.Stride;
                // The crop is the signature's ink, padded by a few pixels so its antialiased edge survives.
                if (!FindSignature(pixel, stride, w, h, 170, out int minX, out int minY, out int maxX, out int maxY)) return null;
                // The padding is clamped to the picture's edges.
                const int padding = 6;
                minX = Math.Max(0, minX - padding);
                minY = Math.Max(0, minY - padding);
                maxX = Math.Min(w - 1, maxX + padding);
                maxY = Math.Min(h - 1, maxY + padding);
                var cleaned = new Bitmap(maxX - minX + 1, maxY - minY + 1, PixelFormat.Format32bppArgb);
                BitmapData output = cleaned.LockBits(new Rectangle(0, 0, cleaned.Width, cleaned.Height),
                                                     ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                var result = new byte[output.Stride * output.Height];
                for (int y = 0; y < cleaned.Height; y++)
                    for (int x = 0; x < cleaned.Width; x++)
                    {
                        // Indexes into the uncropped pixels, shifted by the crop's top-left
                        // corner.
                        int sourceAt = (y + minY) * stride + (x + minX) * 4;
                        int targetAt = y * output.Stride + x * 4;
                        // Brightness uses the usual 299/587/114 luma weights on red, green and
                        // blue.
                        int brightness = (pixel[sourceAt + 2] * 299 + pixel[sourceAt + 1] * 587 + pixel[sourceAt] * 114) / 1000;
                        // Opaque up to 170, transparent from 225, with a ramp between them.
                        int coverage = brightness >= 225 ? 0 : brightness <= 170 ? 255 : (225 - brightness) * 255 / 55;
                        // The colour is kept and only alpha changes, so dark strokes keep their
                        // hue.
                        result[targetAt + 0] = pixel[sourceAt + 0];
                        result[targetAt + 1] = pixel[sourceAt + 1];
                        result[targetAt + 2] = pixel[sourceAt + 2];
                        result[targetAt + 3] = (byte)coverage;
                    }
                Marshal.Copy(result, 0, output.Scan0, result.Length);
                cleaned.UnlockBits(output);
                return cleaned;
            }
        }

        /// <summary>Finds the signing in a picture: the picture is cut into 16-pixel squares, a square with at least
        /// three pixels darker than <paramref name="inkBelow"/> counts as ink, squares within three squares of each other
        /// are joined into blobs, and the blob with the most ink is taken. Its squares are then walked again for the
        /// exact extents of their dark pixels.</summary>
        private static bool FindSignature(byte[] pixels, int stride, int width, int height, int inkBelow,
                                          out int minX, out int minY, out int maxX, out int maxY)
        {
            // Sentinels: maxX stays −1 when no dark pixel is found, which the final return checks.
            minX = minY = int.MaxValue;
            maxX = maxY = -1;
            const int squareSize = 16;
            // Rounds up so that a partial square at the right or bottom edge is included; width
            // 1600 gives 100 squares, and 1601 gives 101.
            int squaresAcross = (width + squareSize - 1) / squareSize, squaresDown = (height + squareSize - 1) / squareSize;
            // Pixels this close to the picture's edges don't count as ink.
            int margin = Math.Max(4, Math.Min(width, height) / 50);
            var ink = new int[squaresAcross, squaresDown];
            for (int y = margin; y < height - margin; y++)
                for (int x = margin; x < width - margin; x++)
                {
                    int at = y * stride + x * 4;
                    int brightness = (pixels[at + 2] * 299 + pixels[at + 1] * 587 + pixels[at + 0] * 114) / 1000;
                    // ink holds the number of dark pixels in each square.
                    if (brightness < inkBelow) ink[x / squareSize, y / squareSize]++;
                }
            // painted holds the blob number given to each ink square, or 0 for none.
            var painted = new int[squaresAcross, squaresDown];
            int label = 0;
            int best = 0, bestInk = 0;
            var queue = new Queue<int>();
            for (int sy = 0; sy < squaresDown; sy++)
                for (int sx = 0; sx < squaresAcross; sx++)
                    if (ink[sx, sy] >= 3 && painted[sx, sy] == 0)
                    {
                        // Runs a breadth-first fill from this square. Each dequeued square adds
                        // its ink and enqueues the unpainted ink squares in the 7×7 block around
                        // it, so squares with up to two empty squares between them join one blob.
                        int blob = ++label, blobInk = 0;
                        painted[sx, sy] = blob;
                        queue.Enqueue(sy * squaresAcross + sx);
                        while (queue.Count > 0)
                        {
                            int at = queue.Dequeue(), x = at % squaresAcross, y = at / squaresAcross;
                            blobInk += ink[x, y];
                            for (int dy = Math.Max(0, y - 3); dy <= Math.Min(squaresDown - 1, y + 3); dy++)
                                for (int dx = Math.Max(0, x - 3); dx <= Math.Min(squaresAcross - 1, x + 3); dx++)
                                    if (ink[dx, dy] >= 3 && painted[dx, dy] == 0)
                                    {
                                        painted[dx, dy] = blob;
                                        queue.Enqueue(dy * squaresAcross + dx);
                                    }
                        }
                        // Strictly greater, so among blobs with equal ink the first one found in
                        // row order is kept.
                        if (blobInk > bestInk)
                        {
                            bestInk = blobInk;
                            best = blob;
                        }
                    }
            // No square reached three dark pixels.
            if (best == 0) return false;
            // This pass uses the same margin and threshold, so the box covers only the chosen
            // blob's dark pixels and ignores every other blob.
            for (int sy = 0; sy < squaresDown; sy++)
                for (int sx = 0; sx < squaresAcross; sx++)
                    if (painted[sx, sy] == best)
                        for (int y = Math.Max(margin, sy * squareSize), y0 = Math.Min(height - margin, (sy + 1) * squareSize); y < y0; y++)
                            for (int x = Math.Max(margin, sx * squareSize), x0 = Math.Min(width - margin, (sx + 1) * squareSize); x < x0; x++)
                            {
                                int at = y * stride + x * 4;
                                int brightness = (pixels[at + 2] * 299 + pixels[at + 1] * 587 + pixels[at + 0] * 114) / 1000;
                                if (brightness >= inkBelow) continue;
                                if (x < minX) minX = x;
                                if (x > maxX) maxX = x;
                                if (y < minY) minY = y;
                                if (y > maxY) maxY = y;
                            }
            return maxX >= 0;
        }

        /// <summary>
        /// Trims each part and drops null and blank ones, so no separator is left dangling.
        /// </summary>
        private static string Join(string separator, params string[] parts)
        {
            return string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()));
        }
    }

    /// <summary>One document to be put into a transfer file: its name, its bytes, and whether it is a PDF or a picture.</summary>
    internal sealed class TransferPart
    {
        public string Name { get; set; }
        public byte[] Bytes { get; set; }
        public bool IsPdf { get; set; }

        /// <summary>
        /// IsPdf comes from the file extension alone, compared case-insensitively; the content is
        /// not checked.
        /// </summary>
        public static TransferPart FromFile(string name, string path)
        {
            return new TransferPart { Name = name, Bytes = File.ReadAllBytes(path),
                                      IsPdf = string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase) };
        }
    }

    /// <summary>
    /// Builds the transfer file from documents given in order, and picks the unique path it is
    /// stored under.
    /// </summary>
    internal static class TicketTransferFile
    {
        /// <summary>The resolution PDF pages are rendered at.</summary>
        private const int Dpi = 200;
        private const double PageWidth = 8.5, PageHeight = 11; // US letter, in inches: a picture is shrunk to fit it

        /// <summary>
        /// Reads the TicketTransferFolder setting, or uses the default under the user's profile,
        /// with environment variables expanded.
        /// </summary>
        public static string Folder()
        {
            string folder = ConfigurationManager.AppSettings["TicketTransferFolder"];
            if (string.IsNullOrWhiteSpace(folder)) folder = @"%USERPROFILE%\OneDrive\Desktop\OBLEBEX\Ticket Transfer Files";
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(folder));
        }

        /// <summary>A unique file name in the day's folder — the ticket's own name, with "2", "3" and so on
        /// after it while that one is taken.</summary>
        public static string NewPath(Ticket ticket, DateTime day)
        {
            // One subfolder per day, named year-month-day so the folders sort in date order.
            string dayFolder = Path.Combine(Folder(), day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            string name = Path.GetFileNameWithoutExtension(TicketPdf.FileName(ticket));
            string path = Path.Combine(dayFolder, name + ".pdf");
            // If "AB 123 Jo Smith.pdf" exists, the next name is "AB 123 Jo Smith 2.pdf", then " 3"
            // and so on. The day folder itself is not created here.
            for (int n = 2; File.Exists(path); n++) path = Path.Combine(dayFolder, name + " " + n + ".pdf");
            return path;
        }

        /// <summary>The transfer file: the parts in the order given — a PDF contributes all its pages, a picture
        /// each of its frames — as one image PDF.</summary>
        public static byte[] Combine(IEnumerable<TransferPart> parts, string title)
        {
            // Parts are read in order, and the first one that fails stops the whole file, with its
            // name put into the InvalidDataException message.
            var pages = new List<byte[]>();
            foreach (TransferPart part in parts)
                try
                {
                    pages.AddRange(part.IsPdf ? PdfPages(part.Bytes) : PicturePages(part.Bytes));
                }
                catch (Exception ex) when (ex is PdfRendererException || ex is ArgumentException
                                        || ex is OutOfMemoryException || ex is IOException)
                { throw new InvalidDataException(part.Name + " couldn't be read: " + ex.Message, ex); }
            // An empty parts list, or parts that give no pages, is refused rather than producing
            // an empty PDF.
            if (pages.Count == 0) throw new InvalidDataException("There were no pages to put together.");
            return ImagePdf.Create(pages, title);
        }

        /// <summary>One PDF, rendered page by page at Dpi and encoded as JPEG. The file takes a round trip through
        /// a temporary file first, because the renderer needs a path to open.</summary>
        private static List<byte[]> PdfPages(byte[] pdf)
        {
            var pages = new List<byte[]>();
            // A new GUID keeps repeated or simultaneous calls from sharing one temporary file.
            string temp = Path.Combine(Path.GetTempPath(), "ObleBex-transfer-" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(temp, pdf);
            try
            {
                using (var renderer = new PdfRenderer(temp))
                for (int i = 0; i < renderer.PageCount; i++)
                    using (Bitmap page = renderer.RenderPage(i, Dpi))
                        pages.Add(Jpeg(page));
            }
            finally
            {
                // Deleting in finally removes the file whether or not rendering succeeded. A
                // failed delete is ignored, so it can't replace the rendering's own exception.
                try { File.Delete(temp); }
                catch (IOException) { } // still in use — the temp folder gets cleaned up anyway
                catch (UnauthorizedAccessException) { }
            }
            return pages;
        }

        /// <summary>A picture: one page per frame, with its resolution raised where needed so that it fits
        /// on a letter-sized page.</summary>
        private static List<byte[]> PicturePages(byte[] bytes)
        {
            var pages = new List<byte[]>();
            using (var memory = new MemoryStream(bytes))
            using (Image image = Image.FromStream(memory))
            {
                // Formats with no page dimension count as one frame; multi-page images give one
                // page per frame.
                int frames = image.FrameDimensionsList.Contains(FrameDimension.Page.Guid)
                    ? image.GetFrameCount(FrameDimension.Page) : 1;
                for (int i = 0; i < frames; i++)
                {
                    // Selecting frame i before copying makes new Bitmap(image) take that frame.
                    if (frames > 1) image.SelectActiveFrame(FrameDimension.Page, i);
                    using (Bitmap page = new Bitmap(image))
                    {
                        // Raises the resolution just enough for the page to fit letter size, and
                        // never sets it below the source's resolution or 50 dpi. For example,
                        // 2550×3300 pixels at 72 dpi gets 300 dpi, while 800×600 at 96 dpi stays
                        // at 96.
                        double dpi = Math.Max(Math.Max(image.HorizontalResolution, 50f),
                                              Math.Max(page.Width / PageWidth, page.Height / PageHeight));
                        page.SetResolution((float)dpi, (float)dpi);
                        pages.Add(Jpeg(page));
                    }
                }
            }
            return pages;
        }

        /// <summary>
        /// Saves the page losslessly as PNG first and lets ImagePdf.AsJpeg produce the JPEG bytes.
        /// </summary>
        internal static byte[] Jpeg(Bitmap page)
        {
            using (var memory = new MemoryStream())
            {
                page.Save(memory, ImageFormat.Png);
                return ImagePdf.AsJpeg(memory.ToArray());
            }
        }
    }

}
