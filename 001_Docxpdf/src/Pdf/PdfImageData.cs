namespace Docxpdf.Pdf;

public sealed class PdfImageData
{
    public int Width, Height;
    public string Dict;
    public byte[] Data;
    public byte[] SMask;
    public bool Compress;
}
