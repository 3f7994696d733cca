/*
 * Reads TrueType/OpenType files straight from disk with positioned reads instead of loading whole
 * files. ReadDir parses a table directory at a given offset. IndexFile uses it for a plain file or
 * for each subfont of a .ttc collection, then reads the OS/2, name and head tables to build one
 * FaceInfo per usable subfont. Name strings are decoded by ToUnicode, which maps a record's
 * platform, encoding and language to a decoder and repairs several malformed UTF-16 layouts.
 * ReadVerticalMetrics reopens a file on its own to turn hhea or OS/2 typo values into em
 * fractions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Docxpdf.Fonts;

/// <summary>Table directory of one SFNT font.</summary>
internal sealed class SfntDir
{
    /// <summary>
    /// Keyed by the four-character table tag; if a tag repeats, the later record overwrites the
    /// earlier one.
    /// </summary>
    public readonly Dictionary<string, TableRec> Tables = new();
}

/// <summary>One record of a 'name' table with its raw string bytes.</summary>
internal sealed class NameRec
{
    /// <summary>
    /// Raw identifiers from the name record; EncodingName uses the first three to choose a decoder.
    /// </summary>
    public int PlatformId, EncodingId, LanguageId, NameId;
    public byte[] Bytes = Array.Empty<byte>();
}

/// <summary>Raw SFNT file reading: table directory, name/OS2/head record parsing, name decoding.</summary>
internal static class FontScan
{
    static bool _providerRegistered;

    /// <summary>
    /// Registers the code-page provider at most once per process; the flag is set even if
    /// registration throws, so it is not retried.
    /// </summary>
    internal static void EnsureCodePages()
    {
        if (_providerRegistered) return;
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }
        catch { /* ignore */ }
        _providerRegistered = true;
    }

    // ------------------------------------------------------------------
    // File access with positioned reads.
    internal sealed class FileSrc : IDisposable
    {
        readonly FileStream _fs;
        public FileSrc(string path)
        {
            // FileShare.Read lets other readers open the same font concurrently; RandomAccess
            // hints that reads jump between tables.
            _fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.RandomAccess);
        }
        public long Length => _fs.Length;
        public byte[] Read(long pos, int len)
        {
            // Out-of-range requests return an empty array instead of throwing, and reads past the
            // end are shortened, e.g. on a 100-byte file Read(90, 20) returns 10 bytes.
            if (pos < 0 || len < 0) return Array.Empty<byte>();
            if (pos >= _fs.Length) return Array.Empty<byte>();
            len = (int)Math.Min(len, _fs.Length - pos);
            var buf = new byte[len];
            _fs.Position = pos;
            int got = 0;
            // FileStream.Read may return fewer bytes than asked, so it loops until the buffer is
            // full or the stream ends.
            while (got < len)
            {
                int n = _fs.Read(buf, got, len - got);
                if (n <= 0) break;
                got += n;
            }
            if (got < len) Array.Resize(ref buf, got);
            return buf;
        }
        public void Dispose() => _fs.Dispose();
    }

    // ------------------------------------------------------------------
    // Table directory.
    internal static SfntDir ReadDir(FileSrc f, long offset)
    {
        // The 12-byte offset subtable holds the sfnt version as a 32-bit value and the table count
        // as a 16-bit value at byte 4.
        var head = f.Read(offset, 12);
        if (head.Length < 12) throw new InvalidDataException("bad sfnt header");
        uint tag = BeReader.U32(head, 0);
        // Only these three sfnt version values are accepted; anything else is rejected as a
        // non-font.
        if (tag != 0x00010000 && tag != 0x4F54544F && tag != 0x74727565)
            throw new InvalidDataException("Not a TrueType or OpenType font (bad sfntVersion)");
        int numTables = BeReader.U16(head, 4);
        // Each directory record is 16 bytes (tag, checksum, offset, length) right after the
        // header, e.g. 10 tables need 160 bytes starting at offset + 12.
        var dir = f.Read(offset + 12, numTables * 16);
        if (dir.Length < numTables * 16) throw new InvalidDataException("truncated table directory");
        var d = new SfntDir();
        for (int i = 0; i < numTables; i++)
        {
            int rec = i * 16;
            // Latin-1 maps each byte to one character, so tags such as "OS/2" come through
            // unchanged.
            string tagName = Encoding.Latin1.GetString(dir, rec, 4);
            d.Tables[tagName] = new TableRec
            {
                Checksum = BeReader.U32(dir, rec + 4),
                Offset = (int)BeReader.U32(dir, rec + 8),
                Length = (int)BeReader.U32(dir, rec + 12),
            };
        }
        return d;
    }

    // ------------------------------------------------------------------
    // File-level indexing: one FaceInfo per named, usable subfont.
    internal sealed class FaceInfo
    {
        /// <summary>
        /// Position of the subfont within the file, which is the index later passed back to load or
        /// measure it.
        /// </summary>
        public int Index;
        public string Family = "";
        public int Weight;
        public bool Bold;
        public bool Italic;
        public HashSet<string> AllNames = new();   // family name variants (legacy / typographic)
        public List<string> AllNamesOrdered = new(); // AllNames in name-record order
    }

    /// <summary>Lists every named face in a font file (one per subfont index).</summary>
    public static List<FaceInfo> IndexFile(string path)
    {
        // Any failure while opening or reading directories returns an empty list; a failure within
        // one subfont only skips that subfont.
        var faces = new List<FaceInfo>();
        FileSrc? f = null; List<SfntDir> dirs;
        try
        {
            f = new FileSrc(path);
            dirs = new List<SfntDir>();
            // A collection is recognised by its .ttc extension; a file with another extension that
            // still starts with the collection tag is rejected and yields no faces.
            if (path.ToLowerInvariant().EndsWith(".ttc"))
            {
                var h = f.Read(0, 12);
                if (h.Length < 12 || Encoding.ASCII.GetString(h, 0, 4) != "ttcf")
                    throw new InvalidDataException("not a TTC");
                // The subfont count is at byte 8; counts above 10000 are refused before allocating
                // the offset array.
                int n = (int)BeReader.U32(h, 8);
                if (n < 0 || n > 10000) throw new InvalidDataException("bad TTC");
                var offs = f.Read(12, n * 4);
                if (offs.Length < n * 4) throw new InvalidDataException("bad TTC");
                // Each subfont's table directory starts at an absolute file offset listed as a
                // 32-bit value after the 12-byte collection header.
                for (int i = 0; i < n; i++) dirs.Add(ReadDir(f, BeReader.U32(offs, i * 4)));
            }
            else
            {
                var head = f.Read(0, 4);
                if (head.Length == 4 && Encoding.ASCII.GetString(head, 0, 4) == "ttcf")
                    throw new InvalidDataException("specify a font number");
                dirs.Add(ReadDir(f, 0));
            }
        }
        catch { f?.Dispose(); return faces; }
        using (f)
        {
            for (int idx = 0; idx < dirs.Count; idx++)
            {
                try
                {
                    var dir = dirs[idx];
                    if (!dir.Tables.ContainsKey("glyf")) continue; // CFF not parsed by us
                    var os2 = Os2.Read(f, dir);
                    if (os2.WidthClass != 5) continue;             // normal width only
                    var names = ReadNames(f, dir);
                    // Name ID 16 (typographic family) is preferred, and name ID 1 (legacy family)
                    // is used when it is absent or empty; a face with neither is skipped.
                    string? family = PickName(names, 16);
                    if (string.IsNullOrEmpty(family)) family = PickName(names, 1);
                    if (string.IsNullOrEmpty(family)) continue;
                    int macStyle = ReadHeadMacStyle(f, dir);
                    var fi = new FaceInfo
                    {
                        Index = idx, Family = family!, Weight = os2.WeightClass,
                        Bold = os2.WeightClass >= 600 || (os2.FsSelection & 0x20) != 0,
                        Italic = (os2.FsSelection & 0x01) != 0 || (macStyle & 0x02) != 0,
                    };
                    // Collects every decodable family string (IDs 1 and 16) across all platforms
                    // and languages; the set drops duplicates while the list keeps first-seen
                    // order.
                    foreach (var nr in names)
                    {
                        if (nr.NameId != 1 && nr.NameId != 16) continue;
                        string s; try { s = ToUnicode(nr); } catch { continue; }
                        if (fi.AllNames.Add(s)) fi.AllNamesOrdered.Add(s);
                    }
                    // Makes sure the chosen family is present in both collections.
                    if (fi.AllNames.Add(family!)) fi.AllNamesOrdered.Add(family!);
                    faces.Add(fi);
                }
                catch { /* skip unusable subfont */ }
            }
        }
        return faces;
    }

    internal struct Os2
    {
        public int Version, WeightClass, WidthClass, FsSelection;
        public int TypoAscender, TypoDescender, TypoLineGap;
        /// <summary>
        /// Fields are read at fixed OS/2 offsets once 78 bytes are present, then the length is
        /// checked against the version's size: 78 for v0, 86 for v1, 96 for v2–4, 100 for v5; any
        /// other version is rejected.
        /// </summary>
        public static Os2 FromBytes(byte[] b)
        {
            if (b.Length < 78) throw new InvalidDataException("OS/2 too short");
            var r = new Os2
            {
                Version = BeReader.U16(b, 0),
                WeightClass = BeReader.U16(b, 4),
                WidthClass = BeReader.U16(b, 6),
                FsSelection = BeReader.U16(b, 62),
                TypoAscender = BeReader.S16(b, 68),
                TypoDescender = BeReader.S16(b, 70),
                TypoLineGap = BeReader.S16(b, 72)
            };
            int need = r.Version == 0 ? 78 : r.Version == 1 ? 86 : r.Version >= 2 && r.Version <= 4 ? 96 : r.Version == 5 ? 100 : -1;
            if (need < 0 || b.Length < need) throw new InvalidDataException("bad OS/2");
            return r;
        }
        public static Os2 Read(FileSrc f, SfntDir dir)
        {
            if (!dir.Tables.TryGetValue("OS/2", out var rec))
                throw new KeyNotFoundException("OS/2");
            return FromBytes(f.Read(rec.Offset, rec.Length));
        }
    }

    /// <summary>
    /// macStyle sits at byte 44 of the 54-byte head table.
    /// </summary>
    static int ReadHeadMacStyle(FileSrc f, SfntDir dir)
    {
        if (!dir.Tables.TryGetValue("head", out var rec)) throw new KeyNotFoundException("head");
        var data = f.Read(rec.Offset, rec.Length);
        if (data.Length < 54) throw new InvalidDataException("head too short");
        return BeReader.U16(data, 44);
    }

    internal static List<NameRec> ReadNames(FileSrc f, SfntDir dir)
    {
        if (!dir.Tables.TryGetValue("name", out var rec)) throw new KeyNotFoundException("name");
        return ParseNameTable(f.Read(rec.Offset, rec.Length));
    }

    /// <summary>
    /// The header gives the record count at byte 2 and the string storage offset at byte 4, with
    /// 12-byte records from byte 6. A truncated record list stops early, and string ranges are
    /// clamped to the table, e.g. with 200 bytes, storage offset 150, record offset 40 and length
    /// 20, only bytes 190–199 are kept.
    /// </summary>
    internal static List<NameRec> ParseNameTable(byte[] data)
    {
        var list = new List<NameRec>();
        if (data.Length < 6) throw new InvalidDataException("name too short");
        int count = BeReader.U16(data, 2);
        int stringOffset = BeReader.U16(data, 4);
        int p = 6;
        for (int i = 0; i < count; i++)
        {
            if (data.Length - p < 12) { p = data.Length; break; }
            var nr = new NameRec
            {
                PlatformId = BeReader.U16(data, p),
                EncodingId = BeReader.U16(data, p + 2),
                LanguageId = BeReader.U16(data, p + 4),
                NameId = BeReader.U16(data, p + 6)
            };
            int len = BeReader.U16(data, p + 8);
            int so = BeReader.U16(data, p + 10);
            p += 12;
            long start = (long)stringOffset + so;
            long end = Math.Min(start + len, data.Length);
            if (start > data.Length) start = data.Length;
            if (stringOffset > data.Length) start = end = data.Length;
            var bytes = new byte[Math.Max(0, end - start)];
            if (bytes.Length > 0) Buffer.BlockCopy(data, (int)start, bytes, 0, bytes.Length);
            nr.Bytes = bytes;
            list.Add(nr);
        }
        return list;
    }

    /// <summary>
    /// Returns the first match in table order; a negative langId matches any language.
    /// </summary>
    static NameRec? GetName(List<NameRec> names, int nameId, int platformId, int encId, int langId = -1)
    {
        foreach (var n in names)
            if (n.NameId == nameId && n.PlatformId == platformId && n.EncodingId == encId)
                if (langId < 0 || n.LanguageId == langId) return n;
        return null;
    }

    /// <summary>
    /// Preference order is Windows Unicode BMP in US English (1033), then Mac Roman language 0,
    /// then those two platforms in any language; null if none match, while decoding errors
    /// propagate to the caller.
    /// </summary>
    internal static string? PickName(List<NameRec> names, int nameId)
    {
        var n = GetName(names, nameId, 3, 1, 1033) ?? GetName(names, nameId, 1, 0, 0)
             ?? GetName(names, nameId, 3, 1, -1) ?? GetName(names, nameId, 1, 0, -1);
        return n != null ? ToUnicode(n) : null;
    }

    // ------------------------------------------------------------------
    // Encoding decoding.

    /// <summary>
    /// Encoding name and code page for a name record's platform, encoding and language
    /// (null if unknown).
    /// </summary>
    static string EncodingName(int platformId, int encId, int langId, out int codePage)
    {
        // The code page is set only for encodings decoded through Encoding.GetEncoding; UTF-16BE,
        // Mac Roman and ASCII leave it at 0 because ToUnicode decodes them by other means.
        codePage = 0;
        switch (platformId)
        {
            case 0:
                if (encId >= 0 && encId <= 6) return "utf_16_be";
                break;
            case 1: // Mac
                switch (encId)
                {
                    case 0: // Roman
                        // Mac Roman records in certain languages are decoded with that language's
                        // Mac code page instead of plain Mac Roman.
                        switch (langId)
                        {
                            case 15: codePage = 10079; return "mac_iceland";
                            case 17: codePage = 10081; return "mac_turkish";
                            case 18: codePage = 10082; return "mac_croatian";
                            case 24: case 25: case 26: case 27: case 28: case 36: case 38: case 39: case 40:
                                codePage = 10029; return "mac_latin2";
                            case 37: codePage = 10010; return "mac_romanian";
                            default: return "mac_roman";
                        }
                    case 1: codePage = 10001; return "x_mac_japanese";
                    case 2: codePage = 10002; return "x_mac_trad_chinese";
                    case 3: codePage = 10003; return "x_mac_korean";
                    case 6: codePage = 10006; return "mac_greek";
                    case 7: codePage = 10007; return "mac_cyrillic";
                    case 25: codePage = 10008; return "x_mac_simp_chinese";
                    case 29: codePage = 10029; return "mac_latin2";
                    case 35: codePage = 10081; return "mac_turkish";
                    case 37: codePage = 10079; return "mac_iceland";
                }
                break;
            case 2: // ISO
                if (encId == 0) return "ascii";
                if (encId == 1) return "utf_16_be";
                if (encId == 2) { codePage = 28591; return "latin1"; }
                break;
            case 3: // Windows
                switch (encId)
                {
                    case 0: case 1: case 10: return "utf_16_be";
                    case 2: codePage = 932; return "shift_jis";
                    case 3: codePage = 936; return "gb2312";
                    case 4: codePage = 950; return "big5";
                    case 5: codePage = 949; return "euc_kr";
                    case 6: codePage = 1361; return "johab";
                }
                break;
        }
        return null!;
    }

    /// <summary>
    /// Printable ASCII plus tab, LF and CR; NUL counts as non-ASCII, which the repair and unwrap
    /// checks rely on.
    /// </summary>
    static bool IsAscii(int b) => b >= 0x20 && b <= 0x7E || b == 9 || b == 10 || b == 13;

    /// <summary>Decodes name-record bytes to a .NET string.</summary>
    internal static string ToUnicode(NameRec rec)
    {
        // Unknown platform/encoding combinations are decoded as strict ASCII.
        string enc = EncodingName(rec.PlatformId, rec.EncodingId, rec.LanguageId, out int cp) ?? "ascii";
        var bytes = rec.Bytes;
        // Repair an odd-length UTF-16BE string: a trailing NUL is dropped; if the
        // leading zero byte is missing (ASCII at even, zero at odd positions) one is
        // prepended; if after a leading zero all bytes are ASCII, each is widened to
        // a two-byte character.
        if (enc == "utf_16_be" && bytes.Length % 2 == 1)
        {
            bool allAscii = true;
            for (int i = 0; i < bytes.Length; i++)
                if (i % 2 == 1 ? bytes[i] != 0 : !IsAscii(bytes[i])) { allAscii = false; break; }
            bool zeroThenAscii = bytes.Length > 0 && bytes[0] == 0;
            if (zeroThenAscii)
                for (int i = 1; i < bytes.Length; i++)
                    if (!IsAscii(bytes[i])) { zeroThenAscii = false; break; }
            if (bytes[bytes.Length - 1] == 0)
            {
                var b2 = new byte[bytes.Length - 1];
                Buffer.BlockCopy(bytes, 0, b2, 0, b2.Length);
                bytes = b2;
            }
            else if (allAscii)
            {
                var b2 = new byte[bytes.Length + 1];
                Buffer.BlockCopy(bytes, 0, b2, 1, bytes.Length);
                bytes = b2;
            }
            else if (zeroThenAscii)
            {
                var b2 = new byte[(bytes.Length - 1) * 2];
                for (int i = 1; i < bytes.Length; i++) { b2[(i - 1) * 2] = 0; b2[(i - 1) * 2 + 1] = bytes[i]; }
                bytes = b2;
            }
        }
        string s;
        if (enc == "utf_16_be")
            s = new UnicodeEncoding(bigEndian: true, byteOrderMark: false, throwOnInvalidBytes: true).GetString(bytes);
        else if (enc == "mac_roman")
            s = MacRoman.Decode(bytes);
        else if (enc == "ascii")
        {
            // Strict ASCII: any high byte throws instead of becoming a substitute character.
            foreach (var b in bytes) if (b >= 0x80) throw new DecoderFallbackException("ascii");
            s = Encoding.ASCII.GetString(bytes);
        }
        else
        {
            // Pure-ASCII bytes skip the code-page lookup entirely; otherwise the exception
            // fallback makes undecodable bytes throw.
            bool allAscii = true;
            foreach (var b in bytes) if (b >= 0x80) { allAscii = false; break; }
            if (allAscii) s = Encoding.ASCII.GetString(bytes);
            else
            {
                EnsureCodePages();
                s = Encoding.GetEncoding(cp, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetString(bytes);
            }
        }
        // Unwrap a UTF-16 string wrongly used as a single-byte name (every
        // other character null, the rest ASCII) back to the real text.
        bool wide = true;
        // For example, "\0A\0B" becomes "AB"; an empty string passes the test unchanged.
        for (int i = 0; i < s.Length; i++)
            if (i % 2 == 0 ? s[i] != 0 : !IsAscii(s[i])) { wide = false; break; }
        if (wide)
        {
            var sb = new StringBuilder();
            for (int i = 1; i < s.Length; i += 2) sb.Append(s[i]);
            s = sb.ToString();
        }
        return s;
    }

    /// <summary>Ascent/descent of a face from its hhea/OS2 as fractions of the em (vertical line height).</summary>
    public static FontMetrics ReadVerticalMetrics(string path, int fontNumber)
    {
        // Unlike IndexFile, a collection is recognised here by its content rather than the
        // extension, and fontNumber must lie within the subfont count.
        using var f = new FileSrc(path);
        var head = f.Read(0, 12);
        SfntDir dir;
        if (head.Length >= 4 && Encoding.ASCII.GetString(head, 0, 4) == "ttcf")
        {
            if (head.Length < 12) throw new InvalidDataException("bad TTC");
            int n = (int)BeReader.U32(head, 8);
            if (fontNumber < 0 || fontNumber >= n) throw new InvalidDataException("bad font number");
            var offRec = f.Read(12 + fontNumber * 4, 4);
            if (offRec.Length < 4) throw new InvalidDataException("bad TTC");
            dir = ReadDir(f, BeReader.U32(offRec, 0));
        }
        else dir = ReadDir(f, 0);
        if (!dir.Tables.TryGetValue("head", out var headT)) throw new KeyNotFoundException("head");
        var headData = f.Read(headT.Offset, headT.Length);
        if (headData.Length < 54) throw new InvalidDataException("head");
        // unitsPerEm is read at byte 18 of head.
        int upem = BeReader.U16(headData, 18);
        var os2 = Os2.Read(f, dir);
        if (!dir.Tables.TryGetValue("hhea", out var hheaT)) throw new KeyNotFoundException("hhea");
        var hhea = f.Read(hheaT.Offset, hheaT.Length);
        if (hhea.Length < 36) throw new InvalidDataException("hhea");
        int ascent, descent, gap;
        // With this flag the OS/2 typo values are used; otherwise hhea's ascender, descender and
        // lineGap at bytes 4, 6 and 8. The descender is negated so it becomes a positive distance.
        if ((os2.FsSelection & 0x80) != 0) // USE_TYPO_METRICS
        {
            ascent = os2.TypoAscender; descent = -os2.TypoDescender; gap = os2.TypoLineGap;
        }
        else
        {
            ascent = BeReader.S16(hhea, 4); descent = -BeReader.S16(hhea, 6); gap = BeReader.S16(hhea, 8);
        }
        // MetricsFor catches this along with any other failure and falls back to the face's stored
        // ascent and descent.
        if (upem == 0) throw new DivideByZeroException();
        // The line gap is folded into the ascent, and the third value is always 0, e.g. upem 2048,
        // ascent 1854, gap 67, descent 434 give 1921/2048 ≈ 0.938 and 434/2048 ≈ 0.212.
        return new FontMetrics((ascent + gap) / (double)upem, descent / (double)upem, 0.0);
    }
}
