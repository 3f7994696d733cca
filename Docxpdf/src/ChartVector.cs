using Docxpdf.Pdf;

namespace Docxpdf;

/// <summary>A chart drawn as vector primitives: the base of ChartSpec (c:chartSpace) and ChartExSpec
/// (cx:chartSpace), each drawing itself through a ChartCanvas.</summary>
public abstract class ChartVector : Vector
{
    /// <summary>Registered font name for every chart text; the reader sets the theme's minor font
    /// when the font library knows it.</summary>
    public string Font { get; set; } = "Helvetica";
}
