using System;
using System.Collections.Generic;

namespace Docxpdf.Fonts;

public sealed class StandardFont
{
    public static readonly StandardFont[] Helveticas = Array.Empty<StandardFont>();
    public string Name { get; }
    public double StringWidth(string text, double size) => throw new NotImplementedException();
    public bool Encodes(int cp) => throw new NotImplementedException();
    public static IEnumerable<(int Which, byte[] Bytes)> Runs(string text) => throw new NotImplementedException();
}
