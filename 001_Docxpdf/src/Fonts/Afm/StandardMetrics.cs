namespace Docxpdf.Fonts.Afm;

internal static class StandardMetrics
{
}
