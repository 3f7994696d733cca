using System.Collections.Generic;
using Docxpdf.Fonts.Afm;
using Docxpdf.Util;

namespace Docxpdf.Fonts;

/// <summary>
/// One of the Helvetica standard PDF fonts, the fallback when no TrueType face is available. Text is
/// drawn in WinAnsiEncoding; characters WinAnsi lacks go to Symbol (Greek, math) or ZapfDingbats
/// (dingbats), each run under its own font, and characters none of the three has become '?'.
/// </summary>
public sealed class StandardFont
{
    // Obliques have the same widths as their upright faces.
    public static readonly StandardFont[] Helveticas =
    {
        new StandardFont("Helvetica", StandardMetrics.Helvetica),
        new StandardFont("Helvetica-Bold", StandardMetrics.HelveticaBold),
        new StandardFont("Helvetica-Oblique", StandardMetrics.Helvetica),
        new StandardFont("Helvetica-BoldOblique", StandardMetrics.HelveticaBold),
    };

    /// <summary>Unicode → byte for each of the three encodings (index = the Runs "Which").</summary>
    static readonly Dictionary<int, byte>[] Encodings = { WinAnsiMap(), PairMap(StandardMetrics.SymbolCodes), PairMap(StandardMetrics.DingbatCodes) };

    readonly short[] _widths;
    public string Name { get; }

    StandardFont(string name, short[] widths) { Name = name; _widths = widths; }

    static Dictionary<int, byte> WinAnsiMap()
    {
        var m = new Dictionary<int, byte>();
        // ASCII and Latin-1 map to themselves; 0x80..0x9F hold the Windows-1252 extras. Only codes
        // with a Helvetica glyph are taken, so 0x7F and the unassigned codes stay out.
        for (int c = StandardMetrics.FirstCode; c < 256; c++)
        {
            if (StandardMetrics.Helvetica[c - StandardMetrics.FirstCode] == 0) continue;
            int u = c >= 0x80 && c < 0xA0 ? StandardMetrics.WinAnsiHigh[c - 0x80] : c;
            m[u] = (byte)c;
        }
        return m;
    }

    static Dictionary<int, byte> PairMap(int[] pairs)
    {
        var m = new Dictionary<int, byte>();
        for (int i = 0; i < pairs.Length; i += 2) m.TryAdd(pairs[i], (byte)pairs[i + 1]);
        return m;
    }

    /// <summary>Which font (0 WinAnsi, 1 Symbol, 2 ZapfDingbats) and byte draw a code point.</summary>
    static (int Which, byte Code) Encode(int cp)
    {
        for (int w = 0; w < Encodings.Length; w++)
            if (Encodings[w].TryGetValue(cp, out var b)) return (w, b);
        return (0, (byte)'?');
    }

    /// <summary>Width in points; each character is measured in the font Runs draws it with.</summary>
    public double StringWidth(string text, double size)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        int units = 0;
        foreach (int cp in Py.CodePoints(text))
        {
            var (which, code) = Encode(cp);
            var table = which == 0 ? _widths : which == 1 ? StandardMetrics.Symbol : StandardMetrics.ZapfDingbats;
            units += table[code - StandardMetrics.FirstCode];
        }
        return units * size / 1000.0;
    }

    /// <summary>Whether the character is drawn with a real glyph (WinAnsi, Symbol or ZapfDingbats).</summary>
    public bool Encodes(int cp)
    {
        foreach (var e in Encodings) if (e.ContainsKey(cp)) return true;
        return false;
    }

    /// <summary>
    /// Splits text into runs of bytes for one font: 0 = the Helvetica face (WinAnsi), 1 = Symbol,
    /// 2 = ZapfDingbats. Example: "a α ✓" gives (0,"a "), (1,[0x61]), (0," "), (2,[0x33]).
    /// </summary>
    public static IEnumerable<(int Which, byte[] Bytes)> Runs(string text)
    {
        if (string.IsNullOrEmpty(text)) yield break;
        var buf = new List<byte>();
        int cur = -1;
        foreach (int cp in Py.CodePoints(text))
        {
            var (which, code) = Encode(cp);
            if (which != cur && buf.Count > 0)
            {
                yield return (cur, buf.ToArray());
                buf.Clear();
            }
            cur = which;
            buf.Add(code);
        }
        if (buf.Count > 0) yield return (cur, buf.ToArray());
    }
}
