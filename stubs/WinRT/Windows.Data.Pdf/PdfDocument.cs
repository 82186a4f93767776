/*
 * Stand-in for Windows.Data.Pdf (WinRT) for running on Linux under Mono: PdfDocument, PdfPage and
 * PdfPageRenderOptions with only the members the program calls. The work is done by Debian's
 * poppler-utils: pdfinfo gives the page count and page sizes, pdftoppm draws a page as a PNG of
 * the asked pixel size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRTStandIns;

[assembly: AssemblyTitle("Stand-in for Windows.Data.Pdf (Mono on Linux)")]

namespace Windows.Data.Pdf
{
    public sealed class PdfDocument
    {
        readonly string path;
        // Each page's size in points as shown (turned by its rotation), and whether it is turned
        // a quarter.
        readonly List<Tuple<double, double, bool>> pages = new List<Tuple<double, double, bool>>();

        PdfDocument(string path)
        {
            this.path = path;
            string info = Work.Run("pdfinfo", "the PDF", "-f", "1", "-l", int.MaxValue.ToString(CultureInfo.InvariantCulture), path);
            var sizes = Regex.Matches(info, @"^Page\s+\d+\s+size:\s*([\d.]+)\s*x\s*([\d.]+)", RegexOptions.Multiline);
            var turns = Regex.Matches(info, @"^Page\s+\d+\s+rot:\s*(\d+)", RegexOptions.Multiline);
            for (int i = 0; i < sizes.Count; i++)
            {
                double w = double.Parse(sizes[i].Groups[1].Value, CultureInfo.InvariantCulture);
                double h = double.Parse(sizes[i].Groups[2].Value, CultureInfo.InvariantCulture);
                bool quarter = i < turns.Count && int.Parse(turns[i].Groups[1].Value, CultureInfo.InvariantCulture) % 180 == 90;
                pages.Add(quarter ? Tuple.Create(h, w, true) : Tuple.Create(w, h, false));
            }
            if (pages.Count == 0) throw new InvalidDataException("The PDF has no pages.");
        }

        public uint PageCount { get { return (uint)pages.Count; } }

        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file)
        {
            return AsyncInfo.Run(_ => Work.Now(() => new PdfDocument(file.Path)));
        }

        public PdfPage GetPage(uint pageIndex)
        {
            if (pageIndex >= pages.Count) throw new ArgumentOutOfRangeException(nameof(pageIndex));
            var p = pages[(int)pageIndex];
            return new PdfPage(path, pageIndex, new Size(p.Item1 * 96 / 72, p.Item2 * 96 / 72), p.Item3);
        }
    }

    public sealed class PdfPage : IDisposable
    {
        readonly string path;
        readonly bool quarterTurned;

        internal PdfPage(string path, uint index, Size size, bool quarterTurned)
        {
            this.path = path;
            Index = index;
            Size = size;
            this.quarterTurned = quarterTurned;
        }

        public uint Index { get; }

        // In device-independent pixels, 96 to the inch.
        public Size Size { get; }

        public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream)
        {
            return RenderToStreamAsync(outputStream, new PdfPageRenderOptions());
        }

        // Writes the page as a PNG, at the asked size or at 96 dpi.
        public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options)
        {
            return AsyncInfo.Run(_ => (Task)Work.Now(() =>
            {
                // When only one of DestinationWidth and DestinationHeight is set, the other falls
                // back to the page's 96-dpi size, so the picture can be stretched. WinRT instead
                // works out the missing side from the page's aspect ratio.
                long width = options.DestinationWidth > 0 ? options.DestinationWidth : (long)Math.Round(Size.Width);
                long height = options.DestinationHeight > 0 ? options.DestinationHeight : (long)Math.Round(Size.Height);
                // pdftoppm scales before it turns the page.
                if (quarterTurned) { long w = width; width = height; height = w; }
                string folder = Path.Combine(Path.GetTempPath(), "winrt-pdf-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                try
                {
                    string page = (Index + 1).ToString(CultureInfo.InvariantCulture);
                    Work.Run("pdftoppm", "the PDF", "-f", page, "-l", page,
                                "-scale-to-x", width.ToString(CultureInfo.InvariantCulture),
                                "-scale-to-y", height.ToString(CultureInfo.InvariantCulture),
                                "-png", "-singlefile", path, Path.Combine(folder, "page"));
                    byte[] png = File.ReadAllBytes(Path.Combine(folder, "page.png"));
                    using (Stream output = outputStream.GetOutputStreamAt(0).AsStreamForWrite())
                        output.Write(png, 0, png.Length);
                }
                finally { Directory.Delete(folder, true); }
                return true;
            }));
        }

        /// <summary>
        /// Dispose does nothing here, since the page holds only a path. The WinRT PdfPage releases
        /// the native page it holds.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
    }
}
