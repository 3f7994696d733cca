/*
 * Embeds one TrueType face as a Type0 font using Identity-H encoding. Encode is called for each
 * shown string. It turns text into four-hex-digit glyph ids and records, for every glyph used, its
 * width and its Unicode text. Write must come after all Encode calls. It subsets the font file
 * down to the recorded glyphs and then writes five objects: the descriptor, the CIDFontType2, the
 * /W widths, the ToUnicode CMap and the top-level font. Those objects all use the state collected
 * during encoding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Docxpdf.Fonts;

namespace Docxpdf.Pdf;

/// <summary>
/// One embedded TrueType face as a PDF Type0/Identity-H program: subset
/// font file, CIDFontType2, /W widths, /ToUnicode CMap. Text is shown as
/// 4-digit glyph IDs.
/// </summary>
internal sealed class PdfTtfFont
{
    public readonly TtfData Data;
    public readonly string ResName;
    public readonly int FontObj;
    // gid → width in 1000ths of an em; 0 (.notdef) always present
    private readonly SortedDictionary<int, double> _widths = new SortedDictionary<int, double>();
    // gid → Unicode text (first mapping wins); feeds the /ToUnicode CMap
    private readonly Dictionary<int, string> _toUni = new Dictionary<int, string>();

    public PdfTtfFont(TtfData data, string resName, int fontObj)
    {
        Data = data; ResName = resName; FontObj = fontObj;
        // Glyph 0 is recorded up front. This keeps .notdef in the subset and the /W array even if
        // no text falls back to it.
        _widths[0] = data.GlyphWidth(0);
    }

    /// <summary>Map text → Identity-H hex string, recording used gids and
    /// width/ToUnicode mappings as a side effect.</summary>
    public string Encode(string text)
    {
        var sb = new System.Text.StringBuilder("<");
        for (int i = 0; i < text.Length; i++)
        {
            int cp = text[i];
            // A valid surrogate pair is combined into one code point, and the low half is skipped.
            // A lone surrogate goes through as its own code unit.
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            { cp = char.ConvertToUtf32(text[i], text[i + 1]); i++; }
            // A no-break space is drawn with the space glyph.
            if (cp == 0xA0) cp = ' ';
            int gid = Data.GlyphFor(cp);
            if (gid != 0 && !_widths.ContainsKey(gid)) _widths[gid] = Data.CharWidth(cp);
            // Glyph 0 and lone surrogates get no Unicode entry. The first code point seen for a
            // glyph keeps its mapping.
            if (gid != 0 && !_toUni.ContainsKey(gid) && !(cp >= 0xD800 && cp <= 0xDFFF)) _toUni[gid] = char.ConvertFromUtf32(cp);
            // For example, if 'A' maps to glyph 36, it is written as "0024". Unmapped characters
            // are written as "0000".
            sb.Append(gid.ToString("X4", CultureInfo.InvariantCulture));
        }
        return sb.Append('>').ToString();
    }

    /// <summary>Deterministic six-letter subset tag so unchanged input
    /// produces byte-identical output across runs.</summary>
    private string SubsetTag()
    {
        // This is FNV-1a style mixing over the PostScript name, the subfont index and the sorted
        // glyph ids, so a different glyph set gives a different tag.
        uint h = 2166136261u;
        void Mix(int v)
        {
            h ^= (uint)v;
            h *= 16777619u;
        }
        foreach (char ch in Data.PsName) Mix(ch);
        Mix(Data.SubfontIndex);
        foreach (int g in _widths.Keys) Mix(g);
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < 6; i++)
        {
            // Base-26 digits of the hash become letters from A to Z.
            sb.Append((char)(65 + (h % 26)));
            h /= 26;
            // Once the hash runs out, it is reseeded with a value that depends on the position.
            // This stops the remaining letters from all being 'A'.
            if (h == 0) h = unchecked((uint)(-1640531535 * (i + 7)));
        }
        return sb.ToString();
    }

    public void Write(PdfObjWriter w)
    {
        // Faces taken from a collection get their subfont index appended. Two faces from one file
        // then get different base font names.
        string baseFont = PdfFmt.Name(SubsetTag() + "+" + Data.PsName + (Data.IsCollection ? "-" + Data.SubfontIndex : ""));
        int desc = w.Alloc(), cidFont = w.Alloc(), cmap = w.Alloc();

        int fontFile = -1;
        try
        {
            byte[] sub = TtfSubset.Build(Data.ReadFileBytes(), Data, _widths.Keys);
            fontFile = w.Alloc();
            w.Stream(fontFile, "/Length1 " + sub.Length, sub, true);
        }
        catch { fontFile = -1; }

        // Nonsymbolic (32) cleared, Symbolic (4) set.
        int flags = (Data.Flags & ~32) | 4;
        double[] bb = Data.Bbox;
        var desb = new System.Text.StringBuilder(
            $"<< /Type /FontDescriptor /FontName {baseFont} /Flags {flags} " +
            $"/FontBBox [{PdfFmt.N(bb[0])} {PdfFmt.N(bb[1])} {PdfFmt.N(bb[2])} {PdfFmt.N(bb[3])}] " +
            $"/ItalicAngle {PdfFmt.N(Data.ItalicAngle)} /Ascent {PdfFmt.N(Data.Ascent)} /Descent {PdfFmt.N(Data.Descent)} " +
            $"/CapHeight {PdfFmt.N(Data.CapHeight)} /StemV {Data.StemV}");
        // fontFile stays -1 after a failure. Real object numbers start at 1, so this check is
        // enough.
        if (fontFile > 0) desb.Append($" /FontFile2 {fontFile} 0 R");
        desb.Append(" >>");
        w.Obj(desc, desb.ToString());

        // /W array: runs of consecutive gids share one "c [w w w ...]" entry.
        var wsb = new System.Text.StringBuilder("[");
        int runStart = -2, last = -2;
        foreach (var kv in _widths)
        {
            // A gap in glyph ids closes the current bracket and starts a new one. For widths
            // {0:500, 3:250, 4:260, 10:600} the output is "[0 [500] 3 [250 260] 10 [600]]".
            if (kv.Key != last + 1) { if (runStart >= 0) wsb.Append("] "); wsb.Append(kv.Key).Append(" ["); runStart = kv.Key; }
            else wsb.Append(' ');
            wsb.Append(PdfFmt.N(kv.Value));
            last = kv.Key;
        }
        if (runStart >= 0) wsb.Append(']');
        wsb.Append(']');
        w.Obj(cidFont, $"<< /Type /Font /Subtype /CIDFontType2 /BaseFont {baseFont} " +
            $"/CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> " +
            $"/FontDescriptor {desc} 0 R /DW {PdfFmt.N(Data.GlyphWidth(0))} /W {wsb} /CIDToGIDMap /Identity >>");

        w.Stream(cmap, "", System.Text.Encoding.ASCII.GetBytes(ToUnicodeCMap()), true);
        w.Obj(FontObj, $"<< /Type /Font /Subtype /Type0 /BaseFont {baseFont} " +
            $"/Encoding /Identity-H /DescendantFonts [{cidFont} 0 R] /ToUnicode {cmap} 0 R >>");
    }

    private string ToUnicodeCMap()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n"
            + "/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n"
            + "/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n"
            + "1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        var gids = new List<int>(_toUni.Keys); gids.Sort();
        // bfchar blocks hold at most 100 entries, as the CMap format requires. For example, 250
        // mapped glyphs give blocks of 100, 100 and 50.
        for (int i = 0; i < gids.Count; i += 100)
        {
            int n = Math.Min(100, gids.Count - i);
            sb.Append(n).Append(" beginbfchar\n");
            for (int j = i; j < i + n; j++)
            {
                sb.Append('<').Append(gids[j].ToString("X4", CultureInfo.InvariantCulture)).Append("> <");
                // Targets are written as UTF-16 code units. A character beyond the BMP therefore
                // comes out as eight hex digits from its surrogate pair.
                foreach (char c in _toUni[gids[j]]) sb.Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                sb.Append(">\n");
            }
            sb.Append("endbfchar\n");
        }
        sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return sb.ToString();
    }
}
