/*
 * Holds a font's ascent, descent and line gap as immutable doubles, set once by the constructor.
 */
namespace Docxpdf.Fonts
{
    public readonly struct FontMetrics
    {
        public readonly double Ascent;
        public readonly double Descent;
        public readonly double LineGap;
        public FontMetrics(double ascent, double descent, double lineGap)
        {
            Ascent = ascent;
            Descent = descent;
            LineGap = lineGap;
        }
    }
}
