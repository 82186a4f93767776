/*
 * Encodes text, non-ASCII characters included, as a QR code drawn at scale 8, and decodes it with
 * ZXing to check the text comes back unchanged. Text longer than the largest QR code can hold is
 * refused with ArgumentException.
 */
using System;
using System.Drawing;
using OBLEBEX.Documents;
using Xunit;
using ZXing;

namespace OBLEBEX.Tests.Documents
{
    public class QrCodeTests
    {
        [Fact]
        public void The_picture_reads_back_as_the_text()
        {
            const string text = "SMSTO:+15551234567:Your car is ready – café at 5";
            using (var picture = (Bitmap)QrCode.FromText(text).ToBitmap(8))
                Assert.Equal(text, new BarcodeReader().Decode(picture).Text);
        }

        [Fact]
        public void Text_too_long_for_a_code_is_refused()
        {
            Assert.Throws<ArgumentException>(() => QrCode.FromText(new string('x', 8000)));
        }
    }
}
