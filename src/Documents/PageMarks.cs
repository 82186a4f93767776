/*
 * Holds plain placement data for drawing on form pages. FieldPlacement gives a text box's edges,
 * baseline, line count and line spacing. PageMarks collects strike-through strokes and text lines
 * for one page, and whatever draws them reads them through Strokes, Texts and IsEmpty.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using OBLEBEX.Data;

namespace OBLEBEX.Documents
{
    /// <summary>One box on a form page: where the text goes (points, 1 pt = 1/72 inch) and how
    /// tall the lines are. A bigger line height spreads the text out.</summary>
    internal sealed class FieldPlacement
    {
        // x1..x2 = left/right edge of the writing area.
        // baseline = the line the text sits on.
        // MaxLines = how many lines fit.
        public double X1 { get; set; }
        public double X2 { get; set; }
        public double Baseline { get; set; }
        public int MaxLines { get; set; }
        public double LineHeight { get; set; }
        public bool GrowUp { get; set; }
        /// <summary>
        /// The defaults give a single line with 14.8-point spacing and GrowUp off, so only the
        /// edges and the baseline are required.
        /// </summary>
        public FieldPlacement(double x1, double x2, double baseline, int maxLines = 1, double lineHeight = 14.8, bool growUp = false)
        {
            X1 = x1; X2 = x2; Baseline = baseline; MaxLines = maxLines; LineHeight = lineHeight; GrowUp = growUp;
        }
    }

    /// <summary>Marks for ONE page - strike-through lines and text, optionally red.
    /// Coordinates are in points. An empty collection means there is nothing to draw.</summary>
    internal sealed class PageMarks
    {
        public void StrikeThrough(double x1, double x2, double baseline, double fontSize = 10)
        {
            // The stroke is placed a fixed fraction of the font size off the baseline so that it
            // crosses the letters: at size 10 it sits 3 points from the baseline, with a width of
            // 1.1.
            double yy = baseline + fontSize * 0.30;
            Strokes.Add(new Stroke { X1 = x1, Y1 = yy, X2 = x2, Y2 = yy, Width = 1.1 });
        }

        public void Text(double x, double baseline, double size, string text, bool red = false)
        {
            // Texts are kept in call order. Red only flags the line, and the actual color is left
            // to whatever draws it.
            Texts.Add(new TextLine { X = x, Baseline = baseline, Size = size, Text = text, Red = red });
        }

        public List<Stroke> Strokes { get; } = new List<Stroke>();
        public List<TextLine> Texts { get; } = new List<TextLine>();

        /// <summary>
        /// True until the first StrikeThrough or Text call, since nothing here ever removes items.
        /// </summary>
        public bool IsEmpty { get { return Strokes.Count == 0 && Texts.Count == 0; } }

        internal sealed class Stroke { public double X1, Y1, X2, Y2, Width; }
        internal sealed class TextLine { public double X, Baseline, Size; public string Text; public bool Red; }
    }
}
