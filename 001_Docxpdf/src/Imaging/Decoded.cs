namespace Docxpdf.Imaging;

public enum ColorKind { Gray, Rgb, Cmyk }

public sealed class Decoded
{
    public int Width, Height;
    public ColorKind Kind;
    public byte[] Pixels;
    public byte[] Alpha;
}
