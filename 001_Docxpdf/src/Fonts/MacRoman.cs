namespace Docxpdf.Fonts;

internal static class MacRoman
{
    public static string Decode(byte[] bytes) => throw new System.NotImplementedException();
}
