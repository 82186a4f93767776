/*
 * Reads the text off a scanned or photographed file with the OCR engine built into Windows
 * (Windows.Media.Ocr), reached by reflection the way PdfRenderer reaches the PDF engine. A PDF gives
 * back the app's own scan JPEGs when it is one of ours (ImagePdf.ScannedPages), else each page is
 * rendered by PdfRenderer at a resolution the OCR engine takes; a picture gives every TIFF frame, or
 * the picture turned upright by PhotoImport. ReadTickets splits the pages into tickets, a page with
 * a new ticket number starting the next one, and fills TicketDetails from each ticket's text.
 * Failures leave as TicketReaderException, or as an IOException for a file that can't be read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace OBLEBEX.Documents
{
    internal static class TicketReader
    {
        /// <summary>Pages of a PDF are drawn at this resolution, or lower when the page would be
        /// bigger than the OCR engine takes.</summary>
        const int Dpi = 200;

        static readonly Lazy<Api> api = new Lazy<Api>(() => new Api());

        /// <summary>A plate on record and a plate read are the same when they agree after case,
        /// spacing and the O/0 and I/L/1 look-alikes are folded.</summary>
        public static bool SamePlate(string carPlate, string readPlate)
        {
            string key = SignedLeaseSplitter.PlateKey(carPlate);
            return key.Length > 0 && key == SignedLeaseSplitter.PlateKey(readPlate);
        }

        /// <summary>The text of the first maxPages pages, a line of the page to a line of the
        /// text when keepLines is set, else with all spacing folded into single spaces.</summary>
        public static string ReadText(string path, int maxPages, bool keepLines)
        {
            string text = string.Join("\n", ReadPages(path, maxPages, null).Select(p => p.Text));
            return keepLines ? text : Regex.Replace(text, @"\s+", " ").Trim();
        }

        /// <summary>Every page of the file with its text; progress, when given, hears (pages
        /// done, pages in all) after each page.</summary>
        public static List<ScannedPage> ReadPages(string path, Action<int, int> progress)
        {
            return ReadPages(path, int.MaxValue, progress);
        }

        /// <summary>The tickets in a file: the plates of the cars on record are preferred to
        /// whatever else reads like a plate.</summary>
        public static List<FoundTicket> ReadTickets(string path, IEnumerable<string> knownPlates, Action<int, int> progress)
        {
            List<string> plates = (knownPlates ?? Enumerable.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            var tickets = new List<FoundTicket>();
            string number = null;
            foreach (ScannedPage page in ReadPages(path, progress))
            {
                // A page with no number of its own, or the same number again, belongs to the
                // ticket before it.
                string read = Find(TicketNumberLabel, page.Text);
                if (tickets.Count == 0 || (read != null && number != null && Compact(read) != Compact(number)))
                {
                    tickets.Add(new FoundTicket { Pages = new List<ScannedPage>(), Source = path });
                    number = read;
                }
                else if (number == null) number = read;
                tickets[tickets.Count - 1].Pages.Add(page);
            }
            foreach (FoundTicket ticket in tickets)
                ticket.Details = Details(string.Join("\n", ticket.Pages.Select(p => p.Text)), plates);
            return tickets;
        }

        static List<ScannedPage> ReadPages(string path, int maxPages, Action<int, int> progress)
        {
            List<byte[]> pictures = Pictures(path, maxPages);
            var pages = new List<ScannedPage>();
            for (int i = 0; i < pictures.Count; i++)
            {
                pages.Add(new ScannedPage { Number = i + 1, Text = Recognize(pictures[i]), Jpeg = pictures[i] });
                progress?.Invoke(i + 1, pictures.Count);
            }
            return pages;
        }

        /// <summary>The pages of the file as JPEG bytes, at most maxPages of them.</summary>
        static List<byte[]> Pictures(string path, int maxPages)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("The file wasn't found:\r\n" + path, path);

            var pictures = new List<byte[]>();
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            try
            {
                if (ext == ".pdf")
                {
                    using (var pdf = new PdfRenderer(path))
                    {
                        int count = Math.Min(pdf.PageCount, maxPages);
                        // The app's own scans hold the scanned JPEGs whole: those are read as they
                        // were scanned, not redrawn.
                        List<byte[]> scanned = ImagePdf.ScannedPages(File.ReadAllBytes(path), pdf.PageCount);
                        if (scanned != null) return scanned.Take(count).ToList();
                        for (int i = 0; i < count; i++)
                        {
                            SizeF size = pdf.PageSize(i);
                            int dpi = Math.Min(Dpi, (int)(api.Value.MaxDimension * 72 / Math.Max(size.Width, size.Height)));
                            using (Bitmap page = pdf.RenderPage(i, dpi))
                                pictures.Add(TicketTransferFile.Jpeg(page));
                        }
                    }
                }
                else if (ext == ".tif" || ext == ".tiff")
                {
                    // Every frame of a multi-page TIFF is a page, turned upright as PhotoImport
                    // turns a photo.
                    using (Image tiff = Image.FromFile(path))
                    {
                        int frames = tiff.GetFrameCount(FrameDimension.Page);
                        for (int i = 0; i < frames && i < maxPages; i++)
                        {
                            tiff.SelectActiveFrame(FrameDimension.Page, i);
                            using (var frame = new Bitmap(tiff))
                            {
                                frame.RotateFlip(PhotoImport.OrientationFix(tiff));
                                pictures.Add(TicketTransferFile.Jpeg(frame));
                            }
                        }
                    }
                }
                else
                {
                    string upright = PhotoImport.Prepare(path);
                    if (upright == null)
                        throw new TicketReaderException("This file isn't a PDF or a picture that can be read:\r\n" + path);
                    pictures.Add(ImagePdf.AsJpeg(File.ReadAllBytes(upright)));
                }
            }
            catch (PdfRendererException ex) { throw new TicketReaderException(ex.Message, ex); }
            catch (OutOfMemoryException ex)
            {
                // GDI+ reports a picture it can't decode as out of memory.
                throw new TicketReaderException("This picture couldn't be read:\r\n" + path, ex);
            }
            return pictures;
        }

        /// <summary>The page's lines of text, one to a line.</summary>
        static string Recognize(byte[] picture)
        {
            Api a = api.Value;
            try
            {
                // A picture bigger than the engine takes is scaled down to fit first.
                using (var source = new MemoryStream(picture))
                using (var image = Image.FromStream(source))
                {
                    if (Math.Max(image.Width, image.Height) > a.MaxDimension)
                    {
                        double scale = (double)a.MaxDimension / Math.Max(image.Width, image.Height);
                        using (var small = new Bitmap(image, (int)(image.Width * scale), (int)(image.Height * scale)))
                        using (var bytes = new MemoryStream())
                        {
                            small.Save(bytes, ImageFormat.Png);
                            picture = bytes.ToArray();
                        }
                    }
                }

                object stream = a.AsRandomAccessStream.Invoke(null, new object[] { new MemoryStream(picture) });
                object decoder = a.Await(a.CreateDecoder.Invoke(null, new[] { stream }), a.Decoder);
                object bitmap = a.Await(a.GetSoftwareBitmap.Invoke(decoder, null), a.SoftwareBitmap);
                try
                {
                    object result = a.Await(a.Recognize.Invoke(a.Engine, new[] { bitmap }), a.Result);
                    var lines = new List<string>();
                    foreach (object line in (IEnumerable)result.GetType().GetProperty("Lines").GetValue(result))
                        lines.Add((string)line.GetType().GetProperty("Text").GetValue(line));
                    return string.Join("\n", lines);
                }
                finally { (bitmap as IDisposable)?.Dispose(); }
            }
            catch (Exception ex)
            {
                throw new TicketReaderException("Windows couldn't read the text on this page: " + PdfRenderer.Inner(ex).Message, ex);
            }
        }

        // ---- what a ticket's text says ----

        static readonly RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Multiline;

        // "Ticket No. 0123456789", "Citation #: 12-3456", "Violation Number 77812": at least
        // three digits, so a word read after the label is not taken for the number.
        static readonly Regex TicketNumberLabel = new Regex(
            @"\b(?:ticket|citation|violation|notice)[ \t]*(?:number|n[o0](?![a-z])[.,]?|#)[ \t]*[:#.]?[ \t]*((?=[A-Z0-9\-]*\d[A-Z0-9\-]*\d[A-Z0-9\-]*\d)[A-Z0-9][A-Z0-9\-]{3,})", Opt);

        // "License Plate: ABC 1234", "Plate No. 76381HH", "Plate # IL 12345": one or two parts,
        // a digit in each part after the first.
        static readonly Regex PlateLabel = new Regex(
            @"\bplate[ \t]*(?:number|n[o0](?![a-z])[.,]?|#)?[ \t]*[:#.]?[ \t]*((?=[A-Z]*[ \-]?[A-Z]*\d)[A-Z0-9]{1,8}(?:[ \-](?=[A-Z]*\d)[A-Z0-9]{1,8})?)\b", Opt);

        // "Location: 100 Main St, Evanston", "Place of violation: ...", "Address: ...".
        static readonly Regex PlaceLabel = new Regex(
            @"\b(?:location|place(?:[ \t]+of[ \t]+violation)?|address|street)[ \t]*[:.][ \t]*(\S.*?)[ \t]*$", Opt);

        // "City of Evanston", "VILLAGE OF OAK PARK".
        static readonly Regex IssuerWords = new Regex(
            @"\b(city|village|town|county)[ \t]+of[ \t]+([A-Z][A-Za-z.'\-]*(?:[ \t]+[A-Z][A-Za-z.'\-]*){0,2})", Opt);

        // Month first: 03/14/2026, 3-14-26, 3.14.2026; or March 14, 2026.
        static readonly Regex NumericDate = new Regex(
            @"\b(\d{1,2})[ \t]*[/\-.][ \t]*(\d{1,2})[ \t]*[/\-.][ \t]*(\d{4}|\d{2})\b", Opt);
        static readonly Regex WordDate = new Regex(
            @"\b(jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*\.?[ \t]+(\d{1,2}),?[ \t]+(\d{4})\b", Opt);

        // 2:35 PM, 02.35pm, 14:35.
        static readonly Regex Clock = new Regex(
            @"\b(\d{1,2})[ \t]*[:.][ \t]*(\d{2})(?:[ \t]*([AP])\.?[ \t]*M\.?)?(?![\d/\-]|\.\d)", Opt);

        // What kind of ticket, by the words on it; the first that fits wins.
        static readonly KeyValuePair<string, Regex>[] Kinds =
        {
            new KeyValuePair<string, Regex>("Red light", new Regex(@"red[ \t]*light", Opt)),
            new KeyValuePair<string, Regex>("Speeding", new Regex(@"\bspeed", Opt)),
            new KeyValuePair<string, Regex>("Toll", new Regex(@"\btoll", Opt)),
            new KeyValuePair<string, Regex>("Camera", new Regex(@"\bcamera", Opt)),
            new KeyValuePair<string, Regex>("Equipment", new Regex(@"\bequipment", Opt)),
            new KeyValuePair<string, Regex>("Parking", new Regex(@"\bpark(?:ing|ed)\b|\bmeter", Opt)),
        };

        static TicketDetails Details(string text, List<string> knownPlates)
        {
            var details = new TicketDetails { Text = text ?? "" };
            details.TicketNumber = Find(TicketNumberLabel, details.Text);

            // A plate of a car on record, written anywhere on the ticket alone or in two parts,
            // wins over the one read after a "Plate" label.
            string labelled = Find(PlateLabel, details.Text);
            string known = labelled == null ? null : knownPlates.FirstOrDefault(p => SamePlate(p, labelled));
            if (known == null)
            {
                var words = Regex.Split(details.Text, @"[^A-Za-z0-9\-]+").Where(w => w.Length > 0).ToList();
                var pieces = words.Concat(words.Zip(words.Skip(1), (x, y) => x + y)).ToList();
                known = knownPlates.FirstOrDefault(p => SignedLeaseSplitter.PlateKey(p).Length >= 4 &&
                                                        pieces.Any(w => SamePlate(p, w)));
            }
            details.PlateNumber = known ?? labelled;
            details.PlateMatchesACar = known != null;

            details.Place = Find(PlaceLabel, details.Text);
            Match issuer = IssuerWords.Match(details.Text);
            if (issuer.Success)
            {
                TextInfo title = CultureInfo.InvariantCulture.TextInfo;
                details.City = title.ToTitleCase(issuer.Groups[2].Value.Trim().ToLowerInvariant());
                details.Issuer = title.ToTitleCase(issuer.Groups[1].Value.ToLowerInvariant()) + " of " + details.City;
            }

            details.TicketType = Kinds.Where(k => k.Value.IsMatch(details.Text)).Select(k => k.Key).FirstOrDefault();
            details.Date = ReadDate(details.Text);
            details.Time = ReadTime(details.Text);
            return details;
        }

        /// <summary>The first real date, preferring one on a line that says "date".</summary>
        static DateTime? ReadDate(string text)
        {
            var lines = text.Split('\n');
            foreach (string line in lines.Where(l => Regex.IsMatch(l, "date", Opt)).Concat(lines))
            {
                foreach (Match m in NumericDate.Matches(line))
                {
                    DateTime? date = MakeDate(int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture),
                                              int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                                              int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                    if (date != null) return date;
                }
                foreach (Match m in WordDate.Matches(line))
                {
                    int month = Array.IndexOf(new[] { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" },
                                              m.Groups[1].Value.ToLowerInvariant()) + 1;
                    DateTime? date = MakeDate(int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), month,
                                              int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                    if (date != null) return date;
                }
            }
            return null;
        }

        static DateTime? MakeDate(int year, int month, int day)
        {
            if (year < 100) year += 2000;
            if (month < 1 || month > 12 || year < 2000 || year > 2100 || day < 1 || day > DateTime.DaysInMonth(year, month))
                return null;
            return new DateTime(year, month, day);
        }

        /// <summary>The first real time of day, preferring one on a line that says "time".</summary>
        static TimeSpan? ReadTime(string text)
        {
            var lines = text.Split('\n');
            foreach (string line in lines.Where(l => Regex.IsMatch(l, "time", Opt)).Concat(lines))
                foreach (Match m in Clock.Matches(line))
                {
                    int hour = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    int minute = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    if (m.Groups[3].Success)
                    {
                        if (hour < 1 || hour > 12) continue;
                        hour = hour % 12 + (char.ToUpperInvariant(m.Groups[3].Value[0]) == 'P' ? 12 : 0);
                    }
                    if (hour < 24 && minute < 60) return new TimeSpan(hour, minute, 0);
                }
            return null;
        }

        static string Find(Regex label, string text)
        {
            Match m = label.Match(text ?? "");
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        static string Compact(string number)
        {
            return Regex.Replace(number, "[^A-Za-z0-9]", "").ToUpperInvariant();
        }

        // Reaches Windows' OCR engine, and the imaging types it reads pictures with, by
        // reflection, so it is optional: if it isn't there, that is reported, not crashed on.
        sealed class Api
        {
            public readonly Type Decoder, SoftwareBitmap, Result;
            public readonly MethodInfo CreateDecoder, GetSoftwareBitmap, Recognize, AsRandomAccessStream;
            public readonly object Engine;
            public readonly int MaxDimension;
            readonly MethodInfo asTaskOperation;

            public Api()
            {
                Type engine;
                try
                {
                    engine = Type.GetType("Windows.Media.Ocr.OcrEngine, Windows.Media.Ocr" + PdfRenderer.WinRT, true);
                    Result = Type.GetType("Windows.Media.Ocr.OcrResult, Windows.Media.Ocr" + PdfRenderer.WinRT, true);
                    Decoder = Type.GetType("Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics.Imaging" + PdfRenderer.WinRT, true);
                    SoftwareBitmap = Type.GetType("Windows.Graphics.Imaging.SoftwareBitmap, Windows.Graphics.Imaging" + PdfRenderer.WinRT, true);
                    Type ext = Type.GetType("System.WindowsRuntimeSystemExtensions" + PdfRenderer.Bridge, true);
                    Type stream = Type.GetType("System.IO.WindowsRuntimeStreamExtensions" + PdfRenderer.Bridge, true);

                    CreateDecoder = Decoder.GetMethods()
                        .First(m => m.Name == "CreateAsync" && m.GetParameters().Length == 1);
                    GetSoftwareBitmap = Decoder.GetMethods()
                        .First(m => m.Name == "GetSoftwareBitmapAsync" && m.GetParameters().Length == 0);
                    Recognize = engine.GetMethod("RecognizeAsync");
                    AsRandomAccessStream = stream.GetMethods()
                        .First(m => m.Name == "AsRandomAccessStream" && m.GetParameters().Length == 1);
                    asTaskOperation = ext.GetMethods()
                        .First(m => m.Name == "AsTask" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1 &&
                                    m.GetParameters()[0].ParameterType.Name == "IAsyncOperation`1");
                    MaxDimension = Convert.ToInt32(engine.GetProperty("MaxImageDimension").GetValue(null));
                    Engine = engine.GetMethod("TryCreateFromUserProfileLanguages").Invoke(null, null);
                }
                catch (Exception ex)
                {
                    throw new TicketReaderException(
                        "This version of Windows doesn't offer the built-in text recognition, so scans can't be " +
                        "read from the app.", ex);
                }
                // No OCR language pack for any of the user's languages.
                if (Engine == null)
                    throw new TicketReaderException(
                        "Windows has no text recognition for your languages. Add English under Settings > " +
                        "Time & language > Language, then try again.");
            }

            public object Await(object operation, Type result)
            {
                var task = (System.Threading.Tasks.Task)asTaskOperation.MakeGenericMethod(result)
                                                                       .Invoke(null, new[] { operation });
                task.Wait();
                return task.GetType().GetProperty("Result").GetValue(task);
            }
        }
    }
}
