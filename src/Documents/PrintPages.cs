/*
 * Page-range and sizing helpers shared by the three print documents.
 */
using System.Drawing;
using System.Drawing.Printing;

namespace OBLEBEX.Documents
{
    internal static class PrintPages
    {
        // Which pages of the document to print, given what the Print dialog's page
        // options say - all of them, or a range.
        public static void Range(PrinterSettings settings, int pageCount, out int first, out int last)
        {
            first = 0;
            last = pageCount - 1;
            if (settings.PrintRange == PrintRange.SomePages)
            {
                // FromPage and ToPage are one-based; clamping keeps the range inside the document,
                // so 4 to 9 on 5 pages becomes indices 3 to 4, and a From page past the end leaves
                // first above last, which callers treat as nothing to print.
                first = System.Math.Max(0, settings.FromPage - 1);
                last = System.Math.Min(pageCount - 1, settings.ToPage - 1);
            }
        }

        // Draws a picture at its real size, centred on the paper, shrunk only if
        // it doesn't fit.
        public static void DrawActualSize(PrintPageEventArgs e, Image picture, float pageWidth, float pageHeight)
        {
            Rectangle paper = e.PageBounds;
            // Sizes are in hundredths of an inch, like PageBounds; capping scale at 1 means a page
            // is only ever shrunk evenly, never enlarged.
            float scale = System.Math.Min(1, System.Math.Min(paper.Width / pageWidth, paper.Height / pageHeight));
            float width = pageWidth * scale, height = pageHeight * scale;
            float left = (paper.Width - width) / 2 - e.PageSettings.HardMarginX;
            float top = (paper.Height - height) / 2 - e.PageSettings.HardMarginY;

            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(picture, left, top, width, height);
        }
    }
}
