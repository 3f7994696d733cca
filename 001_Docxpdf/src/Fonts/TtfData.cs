using System;
using System.Collections.Generic;

namespace Docxpdf.Fonts;

public sealed class TtfData
{
    public string FileName { get; private set; }
    public int SubfontIndex { get; private set; }
    public bool IsCollection { get; private set; }
    public string PsName { get; private set; }
    public Dictionary<int, int> CharToGlyph { get; } = new();
    public double Ascent, Descent, CapHeight, ItalicAngle;
    public int Flags, StemV;
    public double[] Bbox;
    public static TtfData Load(string path, int index) => throw new NotImplementedException();
    public int GlyphFor(int cp) => throw new NotImplementedException();
    public double GlyphWidth(int gid) => throw new NotImplementedException();
    public double CharWidth(int cp) => throw new NotImplementedException();
    public double StringWidth(string text, double size) => throw new NotImplementedException();
    public byte[] ReadFileBytes() => throw new NotImplementedException();
}
