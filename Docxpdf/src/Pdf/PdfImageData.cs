namespace Docxpdf.Pdf;

/// <summary>An image ready for a PDF image XObject: the dictionary entries after the size, the
/// stream data, and a soft mask of one byte per pixel or null.</summary>
public sealed class PdfImageData
{
    public int Width, Height;
    public string Dict;
    public byte[] Data;
    public byte[] SMask;
    public bool Compress;
}
