/*
 * Gives every incoming photo a path that System.Drawing can open the right way up. Prepare tries
 * System.Drawing first, and when the EXIF orientation says the picture is turned it saves a
 * rotated copy. Anything System.Drawing rejects, such as HEIC, goes through the WPF imaging
 * decoders, is re-encoded as JPEG in memory and then rotated the same way. The result is the
 * original path when nothing needed changing, a new JPEG in the temp "ObleBex scans" folder
 * otherwise, or null when no decoder could read the file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace OBLEBEX.Documents
{
    // Makes whatever the user hands in readable by this program.
    //
    // An iPhone saves HEIC and stamps the picture with a rotation instead of
    // turning the pixels: the preview turns it, System.Drawing does not, and the
    // barcode reader gives up on a photo that lies down. HEIC cannot be opened
    // by System.Drawing at all.
    //
    // The fix happens once, on import, so that everything downstream sees an
    // ordinary upright JPEG.
    internal static class PhotoImport
    {
        public static string Prepare(string path)
        {
            // The work runs inside a FreezeWatch.Doing scope that is given a description naming
            // the file.
            using (FreezeWatch.Doing("getting the photo " + Path.GetFileName(path) + " ready")) return PrepareCore(path);
        }

        static string PrepareCore(string path)
        {
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();

            // A picture System.Drawing can already read is left as it is, unless
            // its EXIF says it lies turned.
            if (ext != ".heic" && ext != ".heif")
            {
                try
                {
                    // GDI+ raises OutOfMemoryException for a format it cannot decode. That
                    // exception, like ArgumentException, sends the file on to the Windows imaging
                    // path below.
                    using (Image img = Image.FromFile(path))
                    {
                        RotateFlipType turn = OrientationFix(img);
                        if (turn == RotateFlipType.RotateNoneFlipNone) return path;
                        // The rotation is done on a copy, so the source file is never changed and
                        // is released when the using ends.
                        using (Bitmap upright = new Bitmap(img)) { upright.RotateFlip(turn); return SaveJpeg(upright); }
                    }
                }
                catch (OutOfMemoryException) { }   // not a picture System.Drawing understands
                catch (ArgumentException) { }
            }

            return ConvertWithWindowsImaging(path);
        }

        // What a camera recorded about which way up it was: EXIF tag 274, one of
        // eight codes.
        internal static RotateFlipType OrientationFix(Image image)
        {
            if (!image.PropertyIdList.Contains(274)) return RotateFlipType.RotateNoneFlipNone;
            var item = image.GetPropertyItem(274);
            // A missing or short value means no turn.
            if (item.Value == null || item.Value.Length < 2) return RotateFlipType.RotateNoneFlipNone;

            // The first two bytes hold the orientation code; 6, for example, turns the picture 90
            // degrees clockwise.
            return Flip(BitConverter.ToUInt16(item.Value, 0));
        }

        // HEIC, and anything else Windows Imaging Component will open but
        // System.Drawing will not - HEIC needs the HEVC extension installed.
        static string ConvertWithWindowsImaging(string path)
        {
            try
            {
                BitmapFrame frame;
                using (FileStream file = File.OpenRead(path))
                {
                    // OnLoad reads every pixel while the stream is open, so the frame stays usable
                    // after the file is closed here.
                    frame = BitmapDecoder.Create(file, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                }

                // 1 is the upright code. It stays in place when there is no metadata or the query
                // fails.
                int turn = 1;
                try
                {
                    var meta = frame.Metadata as BitmapMetadata;
                    object orientation = meta == null ? null : meta.GetQuery("System.Photo.Orientation");
                    if (orientation != null) turn = Convert.ToInt32(orientation);
                }
                catch (NotSupportedException) { }
                catch (InvalidOperationException) { }

                // The WPF JPEG encoder does not turn pixels, so the bytes are reloaded as a
                // System.Drawing Bitmap and turned there.
                var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
                encoder.Frames.Add(BitmapFrame.Create(frame));
                using (var buffer = new MemoryStream())
                {
                    encoder.Save(buffer);

                    // A Bitmap made from a stream needs that stream for its whole lifetime, so
                    // both stay open until SaveJpeg has written the file.
                    using (var upright = new MemoryStream(buffer.ToArray()))
                    using (Bitmap rotated = new Bitmap(upright))
                    {
                        rotated.RotateFlip(Flip(turn));
                        return SaveJpeg(rotated);
                    }
                }
            }
            catch (NotSupportedException) { return null; }      // no codec for this one either
            catch (FileFormatException) { return null; }
            catch (ArgumentException) { return null; }
        }

        static RotateFlipType Flip(int orientation)
        {
            // Any code outside 2–8, including 1, leaves the picture as it is.
            switch (orientation)
            {
                case 2: return RotateFlipType.RotateNoneFlipX;
                case 3: return RotateFlipType.Rotate180FlipNone;
                case 4: return RotateFlipType.Rotate180FlipX;
                case 5: return RotateFlipType.Rotate90FlipX;
                case 6: return RotateFlipType.Rotate90FlipNone;
                case 7: return RotateFlipType.Rotate270FlipX;
                case 8: return RotateFlipType.Rotate270FlipNone;
                default: return RotateFlipType.RotateNoneFlipNone;
            }
        }

        static string SaveJpeg(Image image)
        {
            // The timestamp plus four characters of a new GUID keep two saves in the same second
            // from colliding, and the folder is created if it is missing.
            string file = Path.Combine(Path.GetTempPath(), "ObleBex scans",
                "Photo-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4) + ".jpg");
            Directory.CreateDirectory(Path.GetDirectoryName(file));

            ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using (var settings = new EncoderParameters(1))
            {
                settings.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
                image.Save(file, jpeg, settings);
            }
            return file;
        }
    }
}
