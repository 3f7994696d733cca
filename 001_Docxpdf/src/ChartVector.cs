using Docxpdf.Pdf;

namespace Docxpdf;

public abstract class ChartVector : Vector
{
    public string Font { get; set; } = "Helvetica";
}
