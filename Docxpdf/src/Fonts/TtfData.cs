using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Docxpdf.Util;

namespace Docxpdf.Fonts;

/// <summary>
/// One loaded TrueType face (a .ttf or one face of a .ttc): character map, advance widths and the PDF
/// font-descriptor values. Read-only after Load, so one instance is shared by parallel conversions.
/// </summary>
public sealed class TtfData
{
    public string FileName { get; private set; }
    public int SubfontIndex { get; private set; }
    public bool IsCollection { get; private set; }
    /// <summary>PostScript name (name ID 6), or one made from the file name when the font has none.</summary>
    public string PsName { get; private set; }
    /// <summary>Unicode code point → glyph id; only glyphs that exist (1..numGlyphs-1) are kept.</summary>
    public Dictionary<int, int> CharToGlyph { get; } = new();
    /// <summary>Descriptor values in 1000ths of an em (Descent negative); ItalicAngle in degrees.</summary>
    public double Ascent, Descent, CapHeight, ItalicAngle;
    /// <summary>PDF descriptor flags, and a stem width estimated from the weight class.</summary>
    public int Flags, StemV;
    /// <summary>Font bounding box (xMin, yMin, xMax, yMax) in 1000ths of an em.</summary>
    public double[] Bbox;

    /// <summary>Table directory of this face; offsets are from the start of the file (also in a .ttc).</summary>
    internal SfntDir Dir { get; private set; }
    internal int UnitsPerEm { get; private set; }
    internal int NumGlyphs { get; private set; }
    /// <summary>head.indexToLocFormat: 0 = short (offset/2) loca entries, 1 = long.</summary>
    internal int IndexToLocFormat { get; private set; }
    /// <summary>Advance widths in font units from hmtx; glyphs past the last entry repeat it.</summary>
    ushort[] _advances;

    TtfData() { }

    /// <summary>Loads face <paramref name="index"/> of a collection, or the font of a plain .ttf.</summary>
    public static TtfData Load(string path, int index)
    {
        using var f = new FontScan.FileSrc(path);
        var t = new TtfData { FileName = path, SubfontIndex = index };
        var head = f.Read(0, 12);
        long dirOffset = 0;
        if (head.Length >= 12 && Encoding.ASCII.GetString(head, 0, 4) == "ttcf")
        {
            // A collection header lists the offset of every face's table directory.
            int n = (int)BeReader.U32(head, 8);
            if (index < 0 || index >= n) throw new FontLoadException($"{path}: font number {index} is not in the collection ({n} fonts)");
            var rec = f.Read(12 + 4L * index, 4);
            if (rec.Length < 4) throw new FontLoadException($"{path}: truncated collection header");
            dirOffset = BeReader.U32(rec, 0);
            t.IsCollection = true;
        }
        var dir = FontScan.ReadDir(f, dirOffset);
        t.Dir = dir;
        if (!dir.Tables.ContainsKey("glyf"))
            throw new FontLoadException($"{path}: no 'glyf' table (only TrueType outlines are supported, not CFF)");
        foreach (var tag in new[] { "head", "hhea", "maxp", "hmtx", "cmap", "loca" })
            if (!dir.Tables.ContainsKey(tag)) throw new FontLoadException($"{path}: required table '{tag}' is missing");

        byte[] Table(string tag, int minLength)
        {
            var rec = dir.Tables[tag];
            var b = f.Read(rec.Offset, rec.Length);
            if (b.Length < minLength) throw new FontLoadException($"{path}: table '{tag}' is truncated");
            return b;
        }

        var hd = Table("head", 54);
        t.UnitsPerEm = BeReader.U16(hd, 18);
        if (t.UnitsPerEm == 0) throw new FontLoadException($"{path}: unitsPerEm is 0");
        t.IndexToLocFormat = BeReader.S16(hd, 50);
        int macStyle = BeReader.U16(hd, 44);
        double scale = 1000.0 / t.UnitsPerEm;
        t.Bbox = new[] { BeReader.S16(hd, 36) * scale, BeReader.S16(hd, 38) * scale, BeReader.S16(hd, 40) * scale, BeReader.S16(hd, 42) * scale };

        t.NumGlyphs = BeReader.U16(Table("maxp", 6), 4);
        if (t.NumGlyphs == 0) throw new FontLoadException($"{path}: the font has no glyphs");

        var hhea = Table("hhea", 36);
        t.Ascent = BeReader.S16(hhea, 4) * scale;
        t.Descent = BeReader.S16(hhea, 6) * scale;
        // numberOfHMetrics is at least 1 and at most numGlyphs; hmtx holds that many (advance, lsb)
        // pairs.
        int nhm = Math.Min(BeReader.U16(hhea, 34), t.NumGlyphs);
        if (nhm == 0) throw new FontLoadException($"{path}: hhea has no horizontal metrics");
        var hmtx = Table("hmtx", nhm * 4);
        t._advances = new ushort[nhm];
        for (int i = 0; i < nhm; i++) t._advances[i] = (ushort)BeReader.U16(hmtx, i * 4);

        t.ReadCmap(Table("cmap", 4), out bool symbolic);

        // OS/2 and post are optional: without them the face counts as regular weight and upright.
        int weight = 400, familyClass = 0;
        bool italic = (macStyle & 0x02) != 0;
        t.CapHeight = t.Ascent;
        if (dir.Tables.ContainsKey("OS/2"))
        {
            var os2 = Table("OS/2", 0);
            if (os2.Length >= 78)
            {
                weight = BeReader.U16(os2, 4);
                familyClass = BeReader.S16(os2, 30) >> 8;
                italic |= (BeReader.U16(os2, 62) & 0x01) != 0;
                // sCapHeight exists from OS/2 version 2 on; 0 there means unset.
                if (BeReader.U16(os2, 0) >= 2 && os2.Length >= 90 && BeReader.S16(os2, 88) != 0)
                    t.CapHeight = BeReader.S16(os2, 88) * scale;
            }
        }
        bool fixedPitch = false;
        if (dir.Tables.ContainsKey("post"))
        {
            var post = Table("post", 16);
            // italicAngle is a 16.16 fixed-point number.
            t.ItalicAngle = (int)BeReader.U32(post, 4) / 65536.0;
            fixedPitch = BeReader.U32(post, 12) != 0;
        }
        // Flags: FixedPitch 1, Serif 2 (IBM family classes 1-5 and 7), Symbolic 4, Script 8
        // (class 10), Nonsymbolic 32, Italic 64.
        int flags = 0;
        if (fixedPitch) flags |= 1;
        if (familyClass >= 1 && familyClass <= 7 && familyClass != 6) flags |= 2;
        if (familyClass == 10) flags |= 8;
        flags |= symbolic ? 4 : 32;
        if (italic || t.ItalicAngle != 0) flags |= 64;
        t.Flags = flags;
        // No outline analysis: a usual estimate from the weight class (400 → 88, 700 → 166).
        t.StemV = (int)Math.Round(50 + Math.Pow(weight / 65.0, 2));

        string ps = null;
        if (dir.Tables.ContainsKey("name"))
        {
            try { ps = FontScan.PickName(FontScan.ReadNames(f, dir), 6); }
            catch (Exception e) when (e is InvalidDataException || e is ArgumentException) { }
        }
        if (string.IsNullOrWhiteSpace(ps))
        {
            // The file name without spaces stands in, e.g. "My Font.ttf" → "MyFont".
            var sb = new StringBuilder();
            foreach (char c in Path.GetFileNameWithoutExtension(path)) if (c > ' ' && c < 0x7F) sb.Append(c);
            ps = sb.Length > 0 ? sb.ToString() : "Font";
        }
        t.PsName = ps.Trim();
        return t;
    }

    /// <summary>
    /// Fills CharToGlyph from the Unicode subtables (platform 0, or Windows encodings 1 and 10):
    /// format 12 first (full code points), then format 4 for what is still unmapped. A font with only
    /// a Windows symbol subtable (3,0) is read from that one and marked symbolic.
    /// </summary>
    void ReadCmap(byte[] cmap, out bool symbolic)
    {
        symbolic = false;
        int n = BeReader.U16(cmap, 2);
        var uni12 = new List<int>();
        var uni4 = new List<int>();
        var sym4 = new List<int>();
        for (int i = 0; i < n && 4 + i * 8 + 8 <= cmap.Length; i++)
        {
            int p = 4 + i * 8;
            int platform = BeReader.U16(cmap, p), encoding = BeReader.U16(cmap, p + 2);
            long off = BeReader.U32(cmap, p + 4);
            if (off + 4 > cmap.Length) continue;
            int format = BeReader.U16(cmap, (int)off);
            bool unicode = platform == 0 || platform == 3 && (encoding == 1 || encoding == 10);
            if (unicode && format == 12) uni12.Add((int)off);
            else if (unicode && format == 4) uni4.Add((int)off);
            else if (platform == 3 && encoding == 0 && format == 4) sym4.Add((int)off);
        }
        foreach (var off in uni12) ReadFormat12(cmap, off);
        foreach (var off in uni4) ReadFormat4(cmap, off);
        if (uni12.Count == 0 && uni4.Count == 0)
        {
            if (sym4.Count == 0) throw new FontLoadException($"{FileName}: no Unicode character map (cmap format 4 or 12)");
            symbolic = true;
            foreach (var off in sym4) ReadFormat4(cmap, off);
        }
    }

    void Map(int cp, int gid)
    {
        // The first subtable that maps a character wins; glyph 0 means "missing".
        if (gid > 0 && gid < NumGlyphs) CharToGlyph.TryAdd(cp, gid);
    }

    void ReadFormat4(byte[] b, int s)
    {
        if (s + 14 > b.Length) return;
        int segX2 = BeReader.U16(b, s + 6);
        int ends = s + 14, starts = ends + segX2 + 2, deltas = starts + segX2, ranges = deltas + segX2;
        if (ranges + segX2 > b.Length) return;
        for (int k = 0; k < segX2 / 2; k++)
        {
            int end = BeReader.U16(b, ends + 2 * k), start = BeReader.U16(b, starts + 2 * k);
            int delta = BeReader.U16(b, deltas + 2 * k), ro = BeReader.U16(b, ranges + 2 * k);
            for (int c = start; c <= end && c != 0xFFFF; c++)
            {
                int gid;
                if (ro == 0) gid = (c + delta) & 0xFFFF;
                else
                {
                    // idRangeOffset counts bytes from its own slot to the glyph index array entry.
                    int a = ranges + 2 * k + ro + 2 * (c - start);
                    if (a + 2 > b.Length) break;
                    gid = BeReader.U16(b, a);
                    if (gid != 0) gid = (gid + delta) & 0xFFFF;
                }
                Map(c, gid);
            }
        }
    }

    void ReadFormat12(byte[] b, int s)
    {
        if (s + 16 > b.Length) return;
        long groups = BeReader.U32(b, s + 12);
        for (long g = 0; g < groups && s + 16 + g * 12 + 12 <= b.Length; g++)
        {
            int p = s + 16 + (int)g * 12;
            long start = BeReader.U32(b, p), end = BeReader.U32(b, p + 4), gid = BeReader.U32(b, p + 8);
            // Code points stop at U+10FFFF, which also bounds a bogus group.
            for (long c = start; c <= end && c <= 0x10FFFF; c++) Map((int)c, (int)(gid + c - start));
        }
    }

    /// <summary>Glyph for a code point; 0 (.notdef) when the face has none.</summary>
    public int GlyphFor(int cp) => CharToGlyph.TryGetValue(cp, out var g) ? g : 0;

    /// <summary>Advance width of a glyph in 1000ths of an em.</summary>
    public double GlyphWidth(int gid)
    {
        if (gid < 0 || gid >= NumGlyphs) gid = 0;
        return _advances[Math.Min(gid, _advances.Length - 1)] * 1000.0 / UnitsPerEm;
    }

    public double CharWidth(int cp) => GlyphWidth(GlyphFor(cp));

    /// <summary>
    /// Width in points of the glyphs PdfTtfFont.Encode shows for the text: surrogate pairs as one code
    /// point, no-break space as space, unmapped characters as .notdef.
    /// </summary>
    public double StringWidth(string text, double size)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        double w = 0;
        foreach (int cp in Py.CodePoints(text))
            w += CharWidth(cp == 0xA0 ? ' ' : cp);
        return w * size / 1000.0;
    }

    /// <summary>The whole font file (all faces of a collection), for subsetting.</summary>
    public byte[] ReadFileBytes() => File.ReadAllBytes(FileName);
}
