namespace Docxpdf.Fonts;

/// <summary>Big-endian reads from a font file buffer.</summary>
internal static class BeReader
{
    public static uint U32(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
    public static int U16(byte[] b, int o) => b[o] << 8 | b[o + 1];
    public static int S16(byte[] b, int o) => (short)(b[o] << 8 | b[o + 1]);
}
