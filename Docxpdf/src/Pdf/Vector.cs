namespace Docxpdf.Pdf;

/// <summary>A picture drawn as PDF vector operations into a box; (x, y) is the box's bottom-left.</summary>
public abstract class Vector
{
    public abstract void Draw(PdfCanvas canvas, double x, double y, double w, double h);
}
