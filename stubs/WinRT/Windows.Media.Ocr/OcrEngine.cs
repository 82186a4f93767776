/*
 * Stand-in for Windows.Media.Ocr (WinRT) for running on Linux under Mono: OcrEngine, OcrResult and
 * OcrLine with only the members the program calls. The text is read by Debian's tesseract-ocr
 * with its English data; each non-empty line tesseract prints is one OcrLine.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using WinRTStandIns;

[assembly: AssemblyTitle("Stand-in for Windows.Media.Ocr (Mono on Linux)")]

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        OcrEngine() { }

        // The largest width or height of a picture the engine reads.
        public static uint MaxImageDimension { get { return 2600; } }

        // An engine when tesseract reads English here, else null as Windows gives when no
        // language of the user's has OCR.
        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            try
            {
                string languages = Work.Run("tesseract", "the picture", "--list-langs");
                return languages.Split('\n').Any(l => l.Trim() == "eng") ? new OcrEngine() : null;
            }
            catch (System.ComponentModel.Win32Exception) { return null; }   // tesseract isn't installed
            catch (IOException) { return null; }
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            if (Math.Max(bitmap.PixelWidth, bitmap.PixelHeight) > MaxImageDimension)
                throw new ArgumentException("The picture is larger than OcrEngine.MaxImageDimension.", nameof(bitmap));
            string file = Path.Combine(Path.GetTempPath(), "winrt-ocr-" + Guid.NewGuid().ToString("N") + ".png");
            bitmap.Bitmap.Save(file, ImageFormat.Png);
            float dpi = bitmap.Bitmap.HorizontalResolution;
            return AsyncInfo.Run(_ => Work.Now(() =>
            {
                try
                {
                    var args = new List<string> { file, "stdout", "-l", "eng", "--psm", "3" };
                    if (dpi >= 70) args.AddRange(new[] { "--dpi", ((int)dpi).ToString(CultureInfo.InvariantCulture) });
                    string text = Work.Run("tesseract", "the picture", args.ToArray());
                    var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)
                                    .Select(l => new OcrLine(l)).ToList();
                    return new OcrResult(lines);
                }
                finally { File.Delete(file); }
            }));
        }
    }

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines) { Lines = lines; }

        public IReadOnlyList<OcrLine> Lines { get; }

        public string Text { get { return string.Join(" ", Lines.Select(l => l.Text)); } }
    }

    public sealed class OcrLine
    {
        internal OcrLine(string text) { Text = text; }

        public string Text { get; }
    }
}
