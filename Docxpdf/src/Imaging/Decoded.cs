namespace Docxpdf.Imaging;

public enum ColorKind { Gray, Rgb, Cmyk }

/// <summary>A decoded bitmap: 8-bit samples, top row first, and an optional alpha byte per pixel.</summary>
public sealed class Decoded
{
    public int Width, Height;
    public ColorKind Kind;
    public byte[] Pixels;
    public byte[] Alpha;
}
