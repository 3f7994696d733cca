using System.Collections.Generic;

namespace Docxpdf
{
    /// <summary>A rendered piece of an equation — a glyph, a stroke, or a
    /// multi-point path — already laid out on the page.</summary>
    public sealed class MathOp
    {
        public char Kind; // 't' text, 'l' line, 'p' polygon/path
        /// <summary>
        /// Fields apply per kind: X2 and Y2 for lines, W for lines and paths, Size for text; others
        /// stay zero.
        /// </summary>
        public double X, Y, X2, Y2, W, Size;
        public string Text = "", Font = "", Color = "";
        public List<(double x, double y)> Pts = new List<(double, double)>();
        public bool Closed;

        public static MathOp T(double x, double y, string text, string font, double size, string color)
            => new MathOp { Kind = 't', X = x, Y = y, Text = text, Font = font, Size = size, Color = color };
        public static MathOp L(double x1, double y1, double x2, double y2, double w)
            => new MathOp { Kind = 'l', X = x1, Y = y1, X2 = x2, Y2 = y2, W = w };
        /// <summary>
        /// Copies the points, so later changes to the caller's sequence leave this path unchanged.
        /// </summary>
        public static MathOp P(IEnumerable<(double x, double y)> pts, bool closed, double w)
            => new MathOp { Kind = 'p', Pts = new List<(double, double)>(pts), Closed = closed, W = w };
    }
}
