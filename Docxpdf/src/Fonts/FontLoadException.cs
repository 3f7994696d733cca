using System;

namespace Docxpdf.Fonts;

/// <summary>A font file that cannot be used; the message names the file and the reason.</summary>
public sealed class FontLoadException : Exception
{
    public FontLoadException(string message) : base(message) { }
}
