using System;
using System.Collections.Generic;

namespace Docxpdf.Fonts;

/// <summary>
/// Builds the standalone TrueType program embedded as /FontFile2. Glyph ids stay as in the original
/// face (the PDF shows text as glyph ids through /CIDToGIDMap /Identity), so unused glyphs are left
/// empty instead of being renumbered, and glyphs past the highest used one are dropped.
/// </summary>
internal static class TtfSubset
{
    // Composite glyph flags (glyf table).
    const int ArgsAreWords = 0x0001, HaveScale = 0x0008, MoreComponents = 0x0020, HaveXYScale = 0x0040, HaveTwoByTwo = 0x0080;

    /// <summary>Copied tables besides the rebuilt glyf/loca/hmtx; hinting tables only when present.</summary>
    static readonly string[] Copied = { "head", "hhea", "maxp", "cvt ", "fpgm", "prep" };

    /// <param name="file">the whole font file (a .ttc included: table offsets are from its start)</param>
    /// <param name="data">the loaded face, for its table directory and glyph count</param>
    /// <param name="gids">glyph ids to keep; .notdef (0) is always kept</param>
    public static byte[] Build(byte[] file, TtfData data, IEnumerable<int> gids)
    {
        var dir = data.Dir;
        int numGlyphs = data.NumGlyphs;
        var loca = ReadLoca(file, dir, data.IndexToLocFormat, numGlyphs);
        var glyfRec = dir.Tables["glyf"];

        // Keep set: the requested glyphs plus, recursively, the parts of composite glyphs.
        var keep = new SortedSet<int> { 0 };
        var todo = new Stack<int>();
        foreach (var g in gids) if (g >= 0 && g < numGlyphs && keep.Add(g)) todo.Push(g);
        todo.Push(0);
        while (todo.Count > 0)
        {
            int g = todo.Pop();
            foreach (var part in Components(file, glyfRec.Offset + loca[g], loca[g + 1] - loca[g]))
                if (part < numGlyphs && keep.Add(part)) todo.Push(part);
        }
        int count = keep.Max + 1;

        // glyf with long loca offsets; each kept glyph is copied as-is and padded to 4 bytes.
        var glyf = new List<byte>();
        var newLoca = new byte[(count + 1) * 4];
        for (int g = 0; g < count; g++)
        {
            PutU32(newLoca, g * 4, (uint)glyf.Count);
            if (!keep.Contains(g)) continue;
            int len = loca[g + 1] - loca[g];
            glyf.AddRange(new ArraySegment<byte>(file, glyfRec.Offset + loca[g], len));
            while (glyf.Count % 4 != 0) glyf.Add(0);
        }
        PutU32(newLoca, count * 4, (uint)glyf.Count);

        // hmtx: a full (advance, lsb) pair for every remaining glyph.
        var hm = dir.Tables["hmtx"];
        int nhm = Math.Min(BeReader.U16(file, dir.Tables["hhea"].Offset + 34), numGlyphs);
        var hmtx = new byte[count * 4];
        for (int g = 0; g < count; g++)
        {
            int adv = BeReader.U16(file, hm.Offset + 4 * Math.Min(g, nhm - 1));
            // Glyphs past numberOfHMetrics keep only their lsb, stored after the long metrics.
            int lsbAt = g < nhm ? hm.Offset + 4 * g + 2 : hm.Offset + 4 * nhm + 2 * (g - nhm);
            int lsb = lsbAt + 2 <= hm.Offset + hm.Length ? BeReader.U16(file, lsbAt) : 0;
            PutU16(hmtx, g * 4, adv);
            PutU16(hmtx, g * 4 + 2, lsb);
        }

        var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["glyf"] = glyf.ToArray(),
            ["loca"] = newLoca,
            ["hmtx"] = hmtx,
        };
        foreach (var tag in Copied)
            if (dir.Tables.TryGetValue(tag, out var rec))
            {
                var b = new byte[rec.Length];
                Buffer.BlockCopy(file, rec.Offset, b, 0, rec.Length);
                tables[tag] = b;
            }
        // head: checksum adjustment cleared (set below), long loca offsets.
        PutU32(tables["head"], 8, 0);
        PutU16(tables["head"], 50, 1);
        PutU16(tables["hhea"], 34, count);
        PutU16(tables["maxp"], 4, count);

        byte[] font = Assemble(tables, out int headOffset);
        // The whole-font checksum plus the adjustment gives the constant 0xB1B0AFBA.
        PutU32(font, headOffset + 8, unchecked(0xB1B0AFBA - Checksum(font, 0, font.Length)));
        return font;
    }

    /// <summary>loca as byte offsets into glyf, numGlyphs + 1 entries.</summary>
    static int[] ReadLoca(byte[] file, SfntDir dir, int format, int numGlyphs)
    {
        var rec = dir.Tables["loca"];
        var loca = new int[numGlyphs + 1];
        int glyfLen = dir.Tables["glyf"].Length;
        for (int i = 0; i <= numGlyphs; i++)
        {
            int v = format == 0 ? BeReader.U16(file, rec.Offset + 2 * i) * 2 : (int)BeReader.U32(file, rec.Offset + 4 * i);
            // An offset past the glyf table, or going backwards, makes the glyph empty.
            loca[i] = Math.Min(Math.Max(v, i > 0 ? loca[i - 1] : 0), glyfLen);
        }
        return loca;
    }

    /// <summary>Glyph ids a composite glyph refers to (none for a simple or empty glyph).</summary>
    static IEnumerable<int> Components(byte[] file, int at, int len)
    {
        if (len < 10 || BeReader.S16(file, at) >= 0) yield break;
        int p = at + 10, end = at + len;
        int flags;
        do
        {
            if (p + 4 > end) yield break;
            flags = BeReader.U16(file, p);
            yield return BeReader.U16(file, p + 2);
            p += 4 + ((flags & ArgsAreWords) != 0 ? 4 : 2);
            if ((flags & HaveScale) != 0) p += 2;
            else if ((flags & HaveXYScale) != 0) p += 4;
            else if ((flags & HaveTwoByTwo) != 0) p += 8;
        } while ((flags & MoreComponents) != 0);
    }

    /// <summary>Writes the sfnt: directory sorted by tag, each table 4-byte aligned, with checksums.</summary>
    static byte[] Assemble(SortedDictionary<string, byte[]> tables, out int headOffset)
    {
        int n = tables.Count;
        int size = 12 + 16 * n;
        foreach (var t in tables.Values) size += (t.Length + 3) & ~3;
        var font = new byte[size];
        PutU32(font, 0, 0x00010000);
        // searchRange = 16 * the largest power of two ≤ n; entrySelector = its log2.
        int pow = 1, log = 0;
        while (pow * 2 <= n) { pow *= 2; log++; }
        PutU16(font, 4, n);
        PutU16(font, 6, pow * 16);
        PutU16(font, 8, log);
        PutU16(font, 10, n * 16 - pow * 16);
        int rec = 12, off = 12 + 16 * n;
        headOffset = 0;
        foreach (var kv in tables)
        {
            for (int i = 0; i < 4; i++) font[rec + i] = (byte)kv.Key[i];
            Buffer.BlockCopy(kv.Value, 0, font, off, kv.Value.Length);
            PutU32(font, rec + 4, Checksum(font, off, kv.Value.Length));
            PutU32(font, rec + 8, (uint)off);
            PutU32(font, rec + 12, (uint)kv.Value.Length);
            if (kv.Key == "head") headOffset = off;
            rec += 16;
            off += (kv.Value.Length + 3) & ~3;
        }
        return font;
    }

    /// <summary>Sum of big-endian 32-bit words, the last one zero-padded.</summary>
    static uint Checksum(byte[] b, int off, int len)
    {
        uint sum = 0;
        for (int i = 0; i < len; i += 4)
        {
            uint w = 0;
            for (int k = 0; k < 4; k++) w = w << 8 | (i + k < len ? b[off + i + k] : 0u);
            sum = unchecked(sum + w);
        }
        return sum;
    }

    static void PutU16(byte[] b, int o, int v) { b[o] = (byte)(v >> 8); b[o + 1] = (byte)v; }
    static void PutU32(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
}
