using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using OBLEBEX.Documents;

namespace OBLEBEX.Tests.Documents
{
    // Files the tests read, made with large clear type so OCR reads them back.
    static class MadeFiles
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "OBLEBEX.Tests");

        static string NewPath(string extension)
        {
            Directory.CreateDirectory(Folder);
            return Path.Combine(Folder, Guid.NewGuid().ToString("N") + extension);
        }

        // A PDF with one page for each array of lines.
        public static string Pdf(params string[][] pages)
        {
            var made = new List<PdfPage>();
            foreach (string[] lines in pages)
            {
                var page = new PdfPage();
                for (int i = 0; i < lines.Length; i++) page.Text(lines[i], 72, 90 + i * 26, 15);
                made.Add(page);
            }
            string path = NewPath(".pdf");
            File.WriteAllBytes(path, PdfPage.ToPdf(made, "Test"));
            return path;
        }

        // A picture of the lines, as a phone or scanner would give it.
        public static string Picture(params string[] lines)
        {
            string path = NewPath(".png");
            using (var bitmap = new Bitmap(1700, 200 + lines.Length * 60))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font("Liberation Sans", 30, GraphicsUnit.Pixel))
            {
                bitmap.SetResolution(200, 200);
                g.Clear(Color.White);
                for (int i = 0; i < lines.Length; i++) g.DrawString(lines[i], font, Brushes.Black, 100, 100 + i * 60);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }
    }
}
