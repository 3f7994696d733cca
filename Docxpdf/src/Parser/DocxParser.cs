using Docxpdf.Model;

namespace Docxpdf.Parser;

/// <summary>Top-level entry — parses DOCX bytes into a <see cref="Document"/>.</summary>
public static class DocxParser
{
    /// <summary>
    /// Bytes are opened as a zip package before any document parsing.
    /// </summary>
    internal static Document ParseImpl(byte[] data) => new DocParser(ZipPackage.Open(data)).Parse();

    public static Document Parse(byte[] data) => ParseImpl(data);
}
