/*
 * Reads a PDF template as Latin-1 text, finds its text-field dictionaries with regular
 * expressions, and appends an incremental update to the template. The update holds one Helvetica
 * font object, an appearance stream for each answered field and a rewritten copy of each answered
 * field's dictionary. FindFields supplies each field's rectangle and dictionary, and Layout, Wrap
 * and TextWidth choose a font size and line breaks that fit it. WriteMarks can also add a bold
 * font and an extra content stream to the first page. Every object written records its byte offset
 * in one sorted map, and Fill turns that map into the new cross-reference section and a trailer
 * whose /Prev points back at the template's own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace OBLEBEX.Documents
{
    /// <summary>
    /// Fills the text fields of a PDF form template by drawing each answer
    /// itself, so nothing else has to be installed to fill and print it.
    ///
    /// The template has to be a classic AcroForm - no object streams, no
    /// cross-reference streams. The answers are added as a second version of
    /// the file, the way a PDF is meant to be edited: every answered field gets
    /// its own appearance stream and a revised field dictionary.
    /// </summary>
    internal static class PdfFormFiller
    {
        /// <summary>
        /// Code page 28591 maps every byte to the char of the same value, so the template can be
        /// searched as a string while string indices stay equal to byte offsets.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        // Windows-1252, matching the fonts' WinAnsiEncoding, so a Euro or a curly
        // quote makes it into the answer box rather than being dropped.
        private static readonly Encoding WinAnsi = Encoding.GetEncoding(1252);

        public static List<string> FieldNames(byte[] template)
        {
            // Names come out in file order, once per matching dictionary, and a field whose /Rect
            // isn't exactly four numbers is left out.
            return FindFields(Latin1.GetString(template)).Select(f => f.Name).ToList();
        }

        /// <summary>
        /// Breaks the text into lines that fit the given width at the given font size.
        /// </summary>
        public static List<string> Wrap(string text, double fontSize, double width)
        {
            // Greedy wrap: words join the current line until the estimated width would pass the
            // limit. Example at size 10, width 40: "Jane Q" measures 31.46, but "Jane Q Public"
            // measures 62.36, so the result is "Jane Q" and "Public".
            var lines = new List<string>();
            string line = "";
            foreach (var raw in Clean(text).Split(' '))
            {
                if (raw.Length == 0) continue;
                string next = line.Length == 0 ? raw : line + " " + raw;
                // The line.Length check always accepts the first word of a line, so a word wider
                // than the limit stands alone and is never broken.
                if (line.Length > 0 && TextWidth(next, fontSize) > width) { lines.Add(line); line = raw; }
                else line = next;
            }
            // Empty or all-space text still yields one empty line, so callers always get at least
            // one line.
            if (line.Length > 0 || lines.Count == 0) lines.Add(line);
            return lines;
        }

        // Measures Helvetica-Bold, which runs wider than the regular face this
        // class otherwise assumes.
        public static double BoldTextWidth(string text, double size)
        {
            // The bold estimate is the regular one scaled by 8%, so 50 points becomes 54.
            return TextWidth(text, size) * 1.08;
        }

        /// <summary>
        /// Returns a copy of the template with every matching field answered, and
        /// the requested marks drawn on the first page.
        ///
        /// A multi-line field gets as many lines as fit its height; the font is
        /// made smaller until the answer fits the field.
        /// </summary>
        public static byte[] Fill(byte[] template, IDictionary<string, string> values, PageMarks marks = null)
        {
            string pdf = Latin1.GetString(template);
            // Compressed object and cross-reference streams are refused before anything is
            // written, because the text searches below only find objects written out in plain.
            if (Regex.IsMatch(pdf, @"/Type\s*/ObjStm") || Regex.IsMatch(pdf, @"/Type\s*/XRef\b"))
                throw new InvalidOperationException("The lease template is saved in a compressed PDF format this app " +
                    "can't fill. Save it again as a standard PDF.");
            // The last startxref and the last trailer belong to the newest revision, which the new
            // update has to chain from.
            var startxrefs = Regex.Matches(pdf, @"startxref\s+(\d+)").Cast<Match>();
            var trailers = Regex.Matches(pdf, @"trailer\s*<<(.*?)>>\s*(?:%[^\r\n]*\s*)*startxref", RegexOptions.Singleline).Cast<Match>();
            var lastStart = startxrefs.LastOrDefault();
            var lastTrailer = trailers.LastOrDefault();
            if (lastStart == null || lastTrailer == null)
                throw new InvalidOperationException("The lease template isn't a PDF this app can read.");

            string trailer = lastTrailer.Groups[1].Value;
            // /Size is the first unused object number, and every new object is numbered upward
            // from it. A trailer without /Size makes int.Parse throw.
            int size = int.Parse(Regex.Match(trailer, @"/Size\s+(\d+)").Groups[1].Value, CultureInfo.InvariantCulture);
            string root = Regex.Match(trailer, @"/Root\s+(\d+\s+\d+\s+R)").Groups[1].Value;
            string info = Regex.Match(trailer, @"/Info\s+(\d+\s+\d+\s+R)").Groups[1].Value;
            // /Info and /ID are optional and are copied into the new trailer only when present.
            string id = Regex.Match(trailer, @"/ID\s*(\[[^\]]*\])").Groups[1].Value;

            var fields = FindFields(pdf);
            if (fields.Count == 0)
                throw new InvalidOperationException("The lease template has no fillable fields (T1, T2, ...).");

            using (var output = new MemoryStream())
            {
                // The template's bytes are copied unchanged and everything else is appended after
                // them.
                output.Write(template, 0, template.Length);
                WriteAscii(output, "\n");
                // Sorted so the cross-reference lists object numbers in ascending order, and each
                // entry gets its own one-object subsection, so gaps between numbers don't matter.
                var offsets = new SortedDictionary<int, long>();
                int next = size;

                // One font object serves every appearance stream, under the resource name /Helv.
                int font = next++;
                offsets[font] = output.Position;
                WriteAscii(output, font + " 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica " +
                                   "/Encoding /WinAnsiEncoding >>\nendobj\n");

                foreach (var field in fields)
                {
                    string value;
                    // A field with no answer keeps its old value and appearance, and an answer
                    // whose key names no field is ignored.
                    if (!values.TryGetValue(field.Name, out value)) continue;
                    value = Clean(value);

                    // Takes the number just before Tf in /DA. An auto size such as "/Helv 0 Tf"
                    // gives 0, which the next lines replace with 10.
                    var da = Regex.Match(field.Dictionary, @"/DA\s*\([^)]*?([\d.]+)\s+Tf");
                    double fontSize = da.Success ? double.Parse(da.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
                    if (fontSize <= 0) fontSize = 10;
                    var ff = Regex.Match(field.Dictionary, @"/Ff\s+(\d+)");
                    // Bit 4096 of /Ff is the multi-line flag for text fields.
                    bool multiline = ff.Success && (long.Parse(ff.Groups[1].Value, CultureInfo.InvariantCulture) & 4096) != 0;
                    double lineHeight = fontSize * 1.48;
                    // Example: height 40 at size 10 gives a line height of 14.8, and (40 - 12.5) /
                    // 14.8 = 1.86 rounds to 2, plus 1 gives 3 lines.
                    int maxLines = multiline
                        ? Math.Max(1, (int)Math.Round((field.Height - 1.25 * fontSize) / lineHeight) + 1)
                        : 1;
                    double top = field.Y1 + field.Height;
                    // Multi-line or short fields start just under the top edge. Otherwise the text
                    // is centred, so for height 20 at size 10 the baseline is Y1 + 5 + 2.2 = Y1 +
                    // 7.2.
                    double baseline = multiline || field.Height <= 1.4 * fontSize
                        ? top - 0.95 * fontSize
                        : field.Y1 + (field.Height - fontSize) / 2 + fontSize * 0.22;
                    var layout = Layout(value, new FieldPlacement(
                        field.X1, field.X1 + field.Width, baseline, maxLines, lineHeight, false), fontSize);

                    int stream = next++;
                    // /Length has to count bytes after WinAnsi encoding, not chars.
                    var content = WinAnsi.GetBytes(layout.Content);
                    offsets[stream] = output.Position;
                    WriteAscii(output, string.Format(CultureInfo.InvariantCulture,
                        "{0} 0 obj\n<< /Type /XObject /Subtype /Form /BBox [0 0 {1} {2}] /Resources << /Font << /Helv {3} 0 R >> >> /Length {4} >>\nstream\n",
                        stream, Num(layout.Width), Num(layout.Height), font, content.Length));
                    output.Write(content, 0, content.Length);
                    WriteAscii(output, "\nendstream\nendobj\n");

                    // Every old /V is removed here so that the single new one appended below is
                    // the only value.
                    string dict = Regex.Replace(field.Dictionary, @"/V\s*\((?:\\.|[^\\)])*\)", "");
                    // The widget rectangle is replaced by the laid-out box, so it matches the
                    // stream's BBox that starts at 0 0. A multi-line answer can make this box
                    // reach below the original field.
                    dict = Regex.Replace(dict, @"/Rect\s*\[[^\]]*\]",
                        string.Format(CultureInfo.InvariantCulture, "/Rect[{0} {1} {2} {3}]",
                            Num(layout.X1), Num(layout.Y1),
                            Num(layout.X1 + layout.Width), Num(layout.Y1 + layout.Height)));
                    // /DA is rewritten to name the same font and size the appearance was drawn
                    // with, including any shrinking.
                    dict = Regex.Replace(dict, @"/DA\s*\(([^)]*)\)", "/DA(/Helv " + Num(layout.FontSize) + " Tf 0 g)");
                    // The multi-line flag is added only when the dictionary has no /Ff at all.
                    if (layout.LineCount > 1 && !Regex.IsMatch(dict, @"/Ff\s+\d+"))
                        dict = dict.Insert(dict.LastIndexOf(">>", StringComparison.Ordinal), "/Ff 4096");
                    // An existing /AP is replaced by a normal appearance only, and otherwise one
                    // is inserted.
                    dict = Regex.IsMatch(dict, @"/AP\s*<<")
                        ? Regex.Replace(dict, @"/AP\s*<<.*?>>", "/AP<</N " + stream + " 0 R>>", RegexOptions.Singleline)
                        : dict.Insert(dict.LastIndexOf(">>", StringComparison.Ordinal), "/AP<</N " + stream + " 0 R>>");
                    // Inserting before the last ">>" puts the entry inside the field dictionary's
                    // outermost brackets.
                    dict = dict.Insert(dict.LastIndexOf(">>", StringComparison.Ordinal), "/V(" + Escape(value) + ")");
                    // The revised dictionary keeps its object number, and the newer
                    // cross-reference entry makes it replace the original definition.
                    offsets[field.ObjectNumber] = output.Position;
                    WriteAscii(output, field.ObjectNumber + " 0 obj\n");
                    byte[] revised = WinAnsi.GetBytes(dict);
                    output.Write(revised, 0, revised.Length);
                    WriteAscii(output, "\nendobj\n");
                }

                if (marks != null && !marks.IsEmpty)
                    WriteMarks(pdf, root, output, offsets, ref next, marks);

                long xrefOffset = output.Position;
                var xref = new StringBuilder("xref\n");
                // Each entry is a ten-digit offset, generation 00000 and "n " with a trailing
                // space, which gives the fixed 20-byte line.
                foreach (var entry in offsets)
                    xref.Append(entry.Key).Append(" 1\n")
                        .Append(entry.Value.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
                // next is now one past the highest new object number, which is what /Size needs.
                xref.Append("trailer\n<< /Size ").Append(next).Append(" /Root ").Append(root);
                if (info.Length > 0) xref.Append(" /Info ").Append(info);
                if (id.Length > 0) xref.Append(" /ID ").Append(id);
                // A later version of the same file - it has to point back at the one
                // it is adding to, or a viewer reads only the changes.
                xref.Append(" /Prev ").Append(lastStart.Groups[1].Value)
                    .Append(" >>\nstartxref\n").Append(xrefOffset).Append("\n%%EOF\n");
                WriteAscii(output, xref.ToString());

                return output.ToArray();
            }
        }

        // Draws the requested strokes and text lines on the template's first page,
        // in a content stream of their own with a bold font added to its resources.
        private static void WriteMarks(string pdf, string root, Stream output, SortedDictionary<int, long> offsets, ref int next, PageMarks marks)
        {
            // The first page is found by following the first kid of each page tree node down
            // from the catalog's /Pages.
            int pageNumber = FirstPage(pdf, root);
            if (pageNumber < 0)
                throw new InvalidOperationException("The lease template's first page wasn't found, so the no-deductible note can't be added.");
            // LastDefinition returns the newest definition, so an earlier update to the page is
            // respected.
            string page = LastDefinition(pdf, pageNumber);
            if (page == null)
                throw new InvalidOperationException("The lease template's first page wasn't found, so the no-deductible note can't be added.");

            // This bold font is referenced as /RMCNoDed in the marks stream and in the resources
            // it is added to below.
            int font = next++;
            offsets[font] = output.Position;
            WriteAscii(output, font + " 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold " +
                               "/Encoding /WinAnsiEncoding >>\nendobj\n");

            // The strokes and texts are bracketed by q and Q. Strokes are black lines of the given
            // width, each drawn from point 1 to point 2.
            var content = new StringBuilder("q\n");
            foreach (var stroke in marks.Strokes)
                content.AppendFormat(CultureInfo.InvariantCulture, "0 0 0 RG {0} w {1} {2} m {3} {4} l S\n",
                    Num(stroke.Width), Num(stroke.X1), Num(stroke.Y1), Num(stroke.X2), Num(stroke.Y2));
            // Red text uses fill colour 0.72 0.07 0.07. Each text sits in its own BT block, so its
            // Td position is measured from the page origin.
            foreach (var text in marks.Texts)
                content.Append(text.Red ? "0.72 0.07 0.07 rg" : "0 0 0 rg")
                    .AppendFormat(CultureInfo.InvariantCulture, " BT /RMCNoDed {0} Tf {1} {2} Td (",
                        Num(text.Size), Num(text.X), Num(text.Baseline))
                    .Append(Escape(Clean(text.Text))).Append(") Tj ET\n");
            content.Append("Q\n");
            var bytes = WinAnsi.GetBytes(content.ToString());
            int stream = next++;
            offsets[stream] = output.Position;
            WriteAscii(output, stream + " 0 obj\n<< /Length " + bytes.Length + " >>\nstream\n");
            output.Write(bytes, 0, bytes.Length);
            WriteAscii(output, "\nendstream\nendobj\n");

            string revised = page;
            // /Contents is either an array or a single reference. The new stream goes last, so the
            // marks draw over the page's existing content.
            var contents = Regex.Match(revised, @"/Contents\s*(\[[^\]]*\]|\d+\s+0\s+R)");
            if (!contents.Success)
                throw new InvalidOperationException("The lease template's first page has no content, so the no-deductible note can't be added.");
            string existing = contents.Groups[1].Value;
            // Example with stream 42: "[5 0 R 6 0 R]" becomes "[5 0 R 6 0 R 42 0 R]", and "5 0 R"
            // becomes "[5 0 R 42 0 R]".
            string added = existing.StartsWith("[", StringComparison.Ordinal)
                ? existing.TrimEnd(']') + " " + stream + " 0 R]"
                : "[" + existing + " " + stream + " 0 R]";
            revised = revised.Substring(0, contents.Index) + "/Contents " + added +
                      revised.Substring(contents.Index + contents.Length);

            // Indirect resources are rewritten in place under their own object number, which also
            // adds the font for every page sharing them. Inline resources are edited inside the
            // dictionary that holds them: the page, or the nearest ancestor it inherits them from.
            int holder = Regex.IsMatch(revised, @"/Resources\b") ? pageNumber : ResourcesHolder(pdf, revised, pageNumber);
            string holderDictionary = holder == pageNumber ? revised : LastDefinition(pdf, holder);
            var resources = Regex.Match(holderDictionary, @"/Resources\s*(\d+)\s+0\s+R");
            if (resources.Success)
            {
                int shared = int.Parse(resources.Groups[1].Value, CultureInfo.InvariantCulture);
                string sharedDictionary = LastDefinition(pdf, shared);
                if (sharedDictionary == null)
                    throw new InvalidOperationException("The lease template's page resources weren't found, " +
                        "so the no-deductible note can't be added.");
                offsets[shared] = output.Position;
                WriteAscii(output, shared + " 0 obj\n" + AddFont(sharedDictionary, font) + "\nendobj\n");
            }
            else if (holder != pageNumber)
            {
                offsets[holder] = output.Position;
                WriteAscii(output, holder + " 0 obj\n" + AddFont(holderDictionary, font) + "\nendobj\n");
            }
            else
                revised = AddFont(revised, font);

            // The page is written last, after its new content stream and font have their object
            // numbers.
            offsets[pageNumber] = output.Position;
            var bytesOut = WinAnsi.GetBytes(pageNumber + " 0 obj\n" + revised + "\nendobj\n");
            output.Write(bytesOut, 0, bytesOut.Length);
        }

        private static string AddFont(string dict, int font)
        {
            // The trailing space keeps the entry apart from whatever follows it.
            string entry = "/RMCNoDed " + font + " 0 R ";
            var existing = Regex.Match(dict, @"/Font\s*<<");
            // An existing inline font dictionary gets the entry right after its opening brackets.
            if (existing.Success)
                return dict.Insert(existing.Index + existing.Length, entry);
            // A font dictionary held as a reference would need another object rewritten, so it is
            // refused.
            if (Regex.IsMatch(dict, @"/Font\s*\d+\s+0\s+R"))
                throw new InvalidOperationException("The lease template's fonts are kept in a way this app can't add " +
                    "to, so the no-deductible note can't be added.");
            var resources = Regex.Match(dict, @"/Resources\s*<<");
            if (resources.Success)
                return dict.Insert(resources.Index + resources.Length, "/Font<<" + entry + ">>");
            // A shared resources dictionary without fonts gets them straight after
            // its opening brackets; a page without resources gets a Resources
            // entry of its own.
            if (dict.TrimStart().StartsWith("<<", StringComparison.Ordinal) &&
                !Regex.IsMatch(dict, @"/Type\s*/Page\b"))
                return dict.Insert(dict.IndexOf("<<", StringComparison.Ordinal) + 2, "/Font<<" + entry + ">>");
            // This is the last case: a page dictionary with no resources gets a whole Resources
            // entry before its closing brackets.
            return dict.Insert(dict.LastIndexOf(">>", StringComparison.Ordinal),
                "/Resources<</Font<<" + entry + ">>>>");
        }

        private static int FirstPage(string pdf, string root)
        {
            // Starts at the catalog that the newest trailer's /Root names and takes the first kid
            // of each /Pages node until a node that isn't a /Pages node is reached. Returns -1
            // when the chain breaks.
            var catalogNumber = Regex.Match(root, @"^\d+");
            string catalog = catalogNumber.Success ? LastDefinition(pdf, int.Parse(catalogNumber.Value, CultureInfo.InvariantCulture)) : null;
            var pages = catalog == null ? Match.Empty : Regex.Match(catalog, @"/Pages\s+(\d+)\s+0\s+R");
            if (!pages.Success) return -1;
            int number = int.Parse(pages.Groups[1].Value, CultureInfo.InvariantCulture);
            while (true)
            {
                string node = LastDefinition(pdf, number);
                if (node == null) return -1;
                if (!Regex.IsMatch(node, @"/Type\s*/Pages\b")) return number;
                var kid = Regex.Match(node, @"/Kids\s*\[\s*(\d+)\s+0\s+R");
                if (!kid.Success) return -1;
                number = int.Parse(kid.Groups[1].Value, CultureInfo.InvariantCulture);
            }
        }

        private static int ResourcesHolder(string pdf, string page, int pageNumber)
        {
            // Walks up /Parent to the nearest node with /Resources, or gives the page itself.
            string node = page;
            while (true)
            {
                var parent = Regex.Match(node, @"/Parent\s+(\d+)\s+0\s+R");
                if (!parent.Success) return pageNumber;
                int number = int.Parse(parent.Groups[1].Value, CultureInfo.InvariantCulture);
                node = LastDefinition(pdf, number);
                if (node == null) return pageNumber;
                if (Regex.IsMatch(node, @"/Resources\b")) return number;
            }
        }

        private static string LastDefinition(string pdf, int number)
        {
            // (?<!\d) stops 12 from matching inside 112, and the last match is the newest
            // revision. Only bodies that are a dictionary followed by endobj match, so stream
            // objects give null.
            var match = Regex.Matches(pdf, @"(?<!\d)" + number + @"\s+0\s+obj\s*(<<.*?>>)\s*endobj",
                RegexOptions.Singleline).Cast<Match>().LastOrDefault();
            return match == null ? null : match.Groups[1].Value;
        }

        /// <summary>
        /// The appearance box in page coordinates, plus the content stream drawn inside it.
        /// </summary>
        private sealed class FieldLayout
        {
            public double X1, Y1, Width, Height, FontSize;
            public int LineCount;
            public string Content;
        }

        private static FieldLayout Layout(string text, FieldPlacement placement, double fontSize)
        {
            // The width is at least 10 points, and 4 points are kept free because each line starts
            // 2 points in.
            double width = Math.Max(10, placement.X2 - placement.X1);
            double size = fontSize;
            var lines = Wrap(text, size, width - 4);

            // Shrink the font until the answer fits the field's width and line count.
            while ((lines.Count > placement.MaxLines || lines.Any(l => TextWidth(l, size) > width - 4)) && size > 6)
            {
                size = Math.Max(6, size - 0.25);
                lines = Wrap(text, size, width - 4);
            }
            // At the 6-point floor, lines past the limit are dropped.
            if (lines.Count > placement.MaxLines)
                lines = lines.Take(placement.MaxLines).ToList();

            double step = placement.LineHeight;
            int count = lines.Count;
            double descent = size * 0.30;
            double ascent = size * 0.95;
            // Example: baseline 700, size 10, step 14.8, two lines growing down gives top 709.5,
            // bottom 700 - 14.8 - 3 = 682.2 and height 27.3.
            double top = placement.GrowUp
                ? placement.Baseline + (count - 1) * step + ascent
                : placement.Baseline + ascent;
            double bottom = placement.GrowUp ? placement.Baseline - descent : placement.Baseline - (count - 1) * step - descent;

            // The /Tx BMC to EMC span marks the variable-text part of a text field's appearance.
            var content = new StringBuilder("/Tx BMC\nq BT /Helv ").Append(Num(size)).Append(" Tf 0 g\n");
            for (int i = 0; i < count; i++)
            {
                // Tm is relative to the box's lower-left corner, so the first line in the example
                // sits at 700 - 682.2 = 17.8.
                double lineY = placement.GrowUp ? placement.Baseline + (count - 1 - i) * step : placement.Baseline - i * step;
                content.AppendFormat(CultureInfo.InvariantCulture, "1 0 0 1 {0} {1} Tm ({2}) Tj\n",
                    Num(2), Num(lineY - bottom), Escape(lines[i]));
            }
            content.Append("ET Q\nEMC");

            return new FieldLayout
            {
                X1 = placement.X1, Y1 = bottom,
                Width = width, Height = top - bottom,
                FontSize = size, LineCount = count,
                Content = content.ToString()
            };
        }

        /// <summary>
        /// Field geometry is normalised to its lower-left corner plus width and height. Dictionary
        /// holds the raw text that Fill edits.
        /// </summary>
        private sealed class FormField
        {
            public int ObjectNumber;
            public string Name, Dictionary;
            public double X1, Y1, Width, Height;
        }

        private static List<FormField> FindFields(string pdf)
        {
            var found = new List<FormField>();
            // Excluding "stream" and "endobj" inside the match keeps each dictionary to one object
            // and skips stream objects.
            foreach (Match match in Regex.Matches(pdf, @"(\d+)\s+0\s+obj\s*(<<(?:(?!endobj|stream).)*?>>)\s*endobj",
                RegexOptions.Singleline))
            {
                string dict = match.Groups[2].Value;
                var label = Regex.Match(dict, @"/T\s*\(((?:\\.|[^\\)])*)\)");
                // Only dictionaries that carry both a /T name and /FT /Tx themselves are taken.
                if (!label.Success || !Regex.IsMatch(dict, @"/FT\s*/Tx")) continue;

                // Corners may come in either order. [100 700 50 720] gives X1 50, Y1 700, width 50
                // and height 20. A non-numeric entry makes double.Parse throw.
                double[] r = Regex.Match(dict, @"/Rect\s*\[([^\]]*)\]").Groups[1].Value
                    .Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (r.Length != 4) continue;
                found.Add(new FormField
                {
                    ObjectNumber = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                    Name = label.Groups[1].Value, Dictionary = dict,
                    X1 = Math.Min(r[0], r[2]), Y1 = Math.Min(r[1], r[3]),
                    Width = Math.Abs(r[2] - r[0]), Height = Math.Abs(r[3] - r[1])
                });
            }
            return found;
        }

        /// <summary>Rough width of a Helvetica string, in points.</summary>
        private static double TextWidth(string text, double size)
        {
            // Per-char widths are fractions of the font size, and any char not listed counts as
            // 0.556. Example: "Hi" at size 10 is (0.7 + 0.222) * 10 = 9.22.
            double width = 0;
            foreach (char c in text)
            {
                if ("ijl'".IndexOf(c) >= 0) width += 0.222;
                else if (" ,./:;!I[]f()t".IndexOf(c) >= 0) width += 0.278;
                else if ("r-".IndexOf(c) >= 0) width += 0.333;
                else if (char.IsDigit(c) || "abcdeghnopqsuvxyz$#_".IndexOf(c) >= 0) width += 0.556;
                else if ("kJ".IndexOf(c) >= 0) width += 0.500;
                else if ("mMW".IndexOf(c) >= 0) width += 0.833;
                else if (c == 'w') width += 0.722;
                else if (char.IsUpper(c)) width += 0.7;
                else width += 0.556;
            }
            return width * size;
        }

        private static string Clean(string value)
        {
            // Runs of spaces, tabs and line breaks collapse to single spaces with no ends, so "
            // a\r\n b " becomes "a b" and null becomes "".
            return string.Join(" ", (value ?? "").Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                // The three string delimiters get a backslash. Chars below a space are dropped,
                // since they would otherwise be written raw into the string.
                if (c == '\\' || c == '(' || c == ')') sb.Append('\\').Append(c);
                else if (c >= ' ') sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Num(double value)
        {
            // Invariant culture with at most three decimals and no trailing zeros: 12.50 gives
            // "12.5" and 3.14159 gives "3.142".
            return Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static void WriteAscii(Stream stream, string text)
        {
            // Used only for PDF syntax, because a non-ASCII char would become '?'. Answer text
            // goes through WinAnsi instead.
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
