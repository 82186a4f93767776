/*
 * A QR code for a piece of text, made with ZXing at error correction level M in UTF-8, and drawn
 * as a black-on-white picture with the standard four-module quiet zone around it. Text that no QR
 * code can hold is refused with ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ZXing;
using ZXing.QrCode.Internal;

namespace OBLEBEX.Documents
{
    internal sealed class QrCode
    {
        const int QuietZone = 4;
        readonly ZXing.QrCode.Internal.QRCode code;

        QrCode(ZXing.QrCode.Internal.QRCode code) { this.code = code; }

        public static QrCode FromText(string text)
        {
            try
            {
                return new QrCode(Encoder.encode(text, ErrorCorrectionLevel.M,
                    new Dictionary<EncodeHintType, object> { { EncodeHintType.CHARACTER_SET, "UTF-8" } }));
            }
            catch (WriterException ex)
            {
                throw new ArgumentException("This text is too long for a QR code: " + ex.Message, ex);
            }
        }

        public Image ToBitmap(int pixelsPerModule)
        {
            var matrix = code.Matrix;
            int side = (matrix.Width + 2 * QuietZone) * pixelsPerModule;
            Bitmap bitmap = new Bitmap(side, side);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                for (int y = 0; y < matrix.Height; y++)
                    for (int x = 0; x < matrix.Width; x++)
                        if (matrix[x, y] == 1)
                            g.FillRectangle(Brushes.Black, (x + QuietZone) * pixelsPerModule, (y + QuietZone) * pixelsPerModule,
                                            pixelsPerModule, pixelsPerModule);
            }
            return bitmap;
        }
    }
}
