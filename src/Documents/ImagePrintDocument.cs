/*
 * Prints the caller's images one to a page, in list order, within the margin bounds. OnBeginPrint
 * turns the dialog's choice into the zero-based range next to last, and each OnPrintPage call
 * draws pictures[next] and then advances it. The images are drawn here but never disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;

namespace OBLEBEX.Documents
{
    // Prints a set of images, one a page, scaled to fit the page and turned to
    // match it.
    internal sealed class ImagePrintDocument : PrintDocument
    {
        readonly IList<Image> pictures;
        int next, last;

        public ImagePrintDocument(IList<Image> pictures, string documentName)
        {
            this.pictures = pictures;
            DocumentName = documentName;
            DefaultPageSettings.Margins = new Margins(25, 25, 25, 25);
        }

        public int PageCount { get { return pictures.Count; } }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);
            PrintPages.Range(PrinterSettings, pictures.Count, out next, out last);
            if (last < next) e.Cancel = true;
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            Image picture = pictures[next];
            Rectangle area = e.MarginBounds;

            // Turn the picture when its orientation differs from the page's.
            bool turn = (picture.Width > picture.Height) != (area.Width > area.Height);
            double width = turn ? picture.Height : picture.Width;
            double height = turn ? picture.Width : picture.Height;
            // Fits the turned size inside the margins while keeping proportions: a 4000 by 3000
            // picture on a 750 by 1000 area turns to 3000 by 4000 and scales by 0.25 to 750 by
            // 1000.
            double ratio = Math.Min(area.Width / width, area.Height / height);
            float drawnWidth = (float)(width * ratio);
            float drawnHeight = (float)(height * ratio);

            GraphicsState mark = e.Graphics.Save();
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.TranslateTransform(area.Left + (area.Width - drawnWidth) / 2,
                                          area.Top + (area.Height - drawnHeight) / 2);
            if (turn)
            {
                // Rotating 90 degrees swings the picture to the left of the origin, so shifting
                // right by drawnWidth first brings it back into the centred box; in the rotated
                // axes the picture's width runs down the page, hence the swapped sizes.
                e.Graphics.TranslateTransform(drawnWidth, 0);
                e.Graphics.RotateTransform(90);
                e.Graphics.DrawImage(picture, 0, 0, drawnHeight, drawnWidth);
            }
            else
            {
                e.Graphics.DrawImage(picture, 0, 0, drawnWidth, drawnHeight);
            }
            // Undoes the transforms so the next page starts untransformed.
            e.Graphics.Restore(mark);

            next++;
            e.HasMorePages = next <= last;
        }
    }
}
