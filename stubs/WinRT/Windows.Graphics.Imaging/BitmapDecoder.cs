/*
 * Stand-in for Windows.Graphics.Imaging (WinRT) for running on Linux under Mono: BitmapDecoder
 * reads a picture from a stream into a SoftwareBitmap, which the stand-in OCR engine reads. The
 * decoding is System.Drawing's (libgdiplus).
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Storage.Streams;
using WinRTStandIns;

[assembly: AssemblyTitle("Stand-in for Windows.Graphics.Imaging (Mono on Linux)")]
[assembly: InternalsVisibleTo("Windows.Media.Ocr")]

namespace Windows.Graphics.Imaging
{
    public sealed class BitmapDecoder
    {
        readonly byte[] picture;

        BitmapDecoder(byte[] picture) { this.picture = picture; }

        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            return AsyncInfo.Run(_ => Work.Now(() =>
            {
                using (Stream input = stream.GetInputStreamAt(0).AsStreamForRead())
                using (var bytes = new MemoryStream())
                {
                    input.CopyTo(bytes);
                    return new BitmapDecoder(bytes.ToArray());
                }
            }));
        }

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync()
        {
            return AsyncInfo.Run(_ => Work.Now(() =>
            {
                using (var bytes = new MemoryStream(picture))
                using (var decoded = new Bitmap(bytes))
                {
                    var copy = new Bitmap(decoded);
                    if (decoded.HorizontalResolution > 0 && decoded.VerticalResolution > 0)
                        copy.SetResolution(decoded.HorizontalResolution, decoded.VerticalResolution);
                    return new SoftwareBitmap(copy);
                }
            }));
        }
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal readonly Bitmap Bitmap;

        internal SoftwareBitmap(Bitmap bitmap) { Bitmap = bitmap; }

        public int PixelWidth { get { return Bitmap.Width; } }
        public int PixelHeight { get { return Bitmap.Height; } }

        public void Dispose() { Bitmap.Dispose(); }
    }
}
