/*
 * Opens a zip archive held in a byte array and extracts every entry into memory at once, keeping
 * name-to-bytes data plus an ordered name list and per-record sizes. Open memoizes by array
 * instance, then OpenUncached tries the central directory first: EndRecData finds the end record
 * (following a zip64 locator if present), ReadCentralDirectory parses each record, and ReadEntry
 * checks the matching local header, bounds, method and CRC before returning data. If that path
 * throws one of the caught exceptions or any entry fails to extract, ScanLocalHeaders salvages
 * entries by searching for local header signatures instead. When names repeat, the directory path
 * keeps the last record's data and the salvage path keeps the first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using Docxpdf.Util;

namespace Docxpdf.Parser
{
    /// <summary>
    /// Reads zip archives tolerantly. Falls back to scanning local file headers when the central directory is
    /// missing/corrupt. 
    /// </summary>
    public sealed class ZipPackage
    {
        /// <summary>
        /// Limit of 200 MiB on what Inflate keeps in its output buffer; output past the cap is
        /// either read and discarded or not read at all, and never returned.
        /// </summary>
        internal const int MaxEntry = 209715200;

        /// <summary>
        /// Standard zip record signatures, compared against little-endian U32 reads: end of central
        /// directory, zip64 locator, zip64 end record, central directory header and local file
        /// header.
        /// </summary>
        private const uint EndSig = 0x06054b50;
        private const uint End64LocSig = 0x07064b50;
        private const uint End64Sig = 0x06064b50;
        private const uint CentralSig = 0x02014b50;
        private const uint FileSig = 0x04034b50;
        /// <summary>
        /// Fixed-part byte sizes of those records; variable-length name, extra and comment fields
        /// follow each fixed part.
        /// </summary>
        private const int SizeEnd = 22;
        private const int SizeEnd64Loc = 20;
        private const int SizeEnd64 = 56;
        private const int SizeCentral = 46;
        private const int SizeFile = 30;

        /// <summary>
        /// The local header signature as a byte sequence, so Py.IndexOf can search for it during
        /// salvage.
        /// </summary>
        internal static readonly byte[] LocalSig = { 0x50, 0x4b, 0x03, 0x04 };

        /// <summary>
        /// Keyed by array reference, not content, and held weakly, so a cached package is dropped
        /// once its buffer is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<byte[], ZipPackage> Opened = new ConditionalWeakTable<byte[], ZipPackage>();
        /// <summary>
        /// Code page 437 decodes names whose UTF-8 flag (0x800) is clear, as the zip convention
        /// requires.
        /// </summary>
        private static readonly Encoding Cp437 = new Cp437Encoding();
        /// <summary>
        /// Eight tables let Crc32 process eight bytes per step.
        /// </summary>
        private static readonly uint[][] CrcTables = MakeCrcTables();

        /// <summary>
        /// Extracted bytes per distinct name; with duplicate names only one record's data is kept.
        /// </summary>
        private readonly Dictionary<string, byte[]> _entries = new Dictionary<string, byte[]>();
        /// <summary>
        /// One name per record in directory or salvage order, duplicates included, kept in step
        /// with _sizes.
        /// </summary>
        private readonly List<string> _nameList = new List<string>();
        /// <summary>
        /// Directory path stores the declared uncompressed size; salvage path stores the extracted
        /// length.
        /// </summary>
        private readonly List<long> _sizes = new List<long>();
        private readonly HashSet<string> _nameSet = new HashSet<string>();
        /// <summary>
        /// Buffer length recorded at build time and compared on each cache lookup in OpenImpl.
        /// </summary>
        private int _length;

        private ZipPackage()
        {
        }

        /// <summary>
        /// Throws InvalidDocumentException when neither the directory nor the local-header scan
        /// yields any entry.
        /// </summary>
        public static ZipPackage Open(byte[] data)
        {
            return OpenImpl(data);
        }

        /// <summary>
        /// Distinct names, with no ordering implied.
        /// </summary>
        public IReadOnlyCollection<string> Names => _nameSet;

        public IReadOnlyList<string> NameList => _nameList;

        /// <summary>
        /// True only for packages built by the local-header scan.
        /// </summary>
        public bool Recovered { get; private set; }

        /// <summary>
        /// Sums _sizes, so a name that appears in several records is counted once per record.
        /// </summary>
        public long TotalUncompressedSize
        {
            get
            {
                long total = 0;
                foreach (var size in _sizes)
                {
                    total += size;
                }

                return total;
            }
        }

        /// <summary>
        /// Unknown names give null; a known name gives the stored array itself.
        /// </summary>
        public byte[] Read(string name)
        {
            return _entries.TryGetValue(name, out var data) ? data : null;
        }

        // ----------------------------------------------------------- byte utilities

        private static uint U32(byte[] d, long o)
            => (uint)d[o] | ((uint)d[o + 1] << 8) | ((uint)d[o + 2] << 16) | ((uint)d[o + 3] << 24);

        /// <summary>
        /// Little-endian reads; U64 joins two U32 halves, low word first.
        /// </summary>
        private static ushort U16(byte[] d, long o) => (ushort)(d[o] | (d[o + 1] << 8));

        private static ulong U64(byte[] d, long o) => U32(d, o) | ((ulong)U32(d, o + 4) << 32);

        /// <summary>
        /// Bounds-checked, so a position outside the buffer yields false instead of throwing.
        /// </summary>
        private static bool Sig(byte[] d, long o, uint sig)
            => o >= 0 && o + 4 <= d.Length && U32(d, o) == sig;

        /// <summary>
        /// Fast path: an end record in the last 22 bytes whose final two bytes (the comment length)
        /// are zero. Otherwise it scans backward across at most 65535 comment bytes. Returns
        /// directory size (offset 12), directory offset (offset 16) and the position where the
        /// directory should end.
        /// </summary>
        private static (long sizeCd, long offsetCd, long dirEnd)? EndRecData(byte[] d)
        {
            long fileSize = d.Length;
            if (fileSize >= SizeEnd)
            {
                long start = fileSize - SizeEnd;
                if (Sig(d, start, EndSig) && d[fileSize - 2] == 0 && d[fileSize - 1] == 0)
                {
                    return EndRecData64(d, start, U32(d, start + 12), U32(d, start + 16));
                }
            }

            long backup = Math.Max(fileSize - 65535 - SizeEnd, 0);
            for (long p = fileSize - 4; p >= backup; p--)
            {
                if (Sig(d, p, EndSig))
                {
                    // A signature with fewer than 22 bytes after it cannot hold a whole record, so
                    // the search ends with null instead of looking further back.
                    if (p + SizeEnd > fileSize)
                    {
                        return null;
                    }

                    return EndRecData64(d, p, U32(d, p + 12), U32(d, p + 16));
                }
            }

            return null;
        }

        /// <summary>
        /// Without a zip64 locator 20 bytes before the end record, the 32-bit values pass through
        /// unchanged and the end record's position becomes dirEnd.
        /// </summary>
        private static (long sizeCd, long offsetCd, long dirEnd) EndRecData64(byte[] d, long offset, long sizeCd, long offsetCd)
        {
            long inferred = offset;
            offset -= SizeEnd64Loc;
            if (offset < 0)
            {
                return (sizeCd, offsetCd, inferred);
            }

            if (!Sig(d, offset, End64LocSig))
            {
                return (sizeCd, offsetCd, inferred);
            }

            uint diskNumber = U32(d, offset + 4);
            long offEnd = (long)U64(d, offset + 8);
            uint totalDisks = U32(d, offset + 16);
            if (diskNumber != 0 || totalDisks > 1)
            {
                throw new BadZip("zipfiles that span multiple disks are not supported");
            }

            // offset now marks where a zip64 end record placed right before the locator would
            // start; a recorded position beyond that cannot be valid.
            offset -= SizeEnd64;
            if (offEnd > offset)
            {
                throw new BadZip("Corrupt zip64 end of central directory locator");
            }

            long offset64 = offset;
            // diskOff counts bytes placed before the archive: if 100 bytes were prepended, offEnd
            // reads 100 less than offset64 and diskOff is 100.
            long diskOff = offset64 - offEnd;
            long posEnd = offEnd;
            if (posEnd < 0 || posEnd + SizeEnd64 > d.Length)
            {
                throw new EndOfStreamException();
            }

            // If no record is at the recorded position, the spot just before the locator is tried
            // instead, with no prefix assumed.
            if (!Sig(d, posEnd, End64Sig) && offEnd != offset64)
            {
                posEnd = offset64;
                diskOff = 0;
                if (posEnd < 0 || posEnd + SizeEnd64 > d.Length)
                {
                    throw new EndOfStreamException();
                }
            }

            if (!Sig(d, posEnd, End64Sig))
            {
                throw new BadZip("Zip64 end of central directory record not found");
            }

            long sizeEnd64 = (long)U64(d, posEnd + 4);
            long sizeCd64 = (long)U64(d, posEnd + 40);
            long offsetCd64 = (long)U64(d, posEnd + 48);
            // The directory must end exactly where the recorded zip64 record begins, and the size
            // field plus 12 must equal 56 plus diskOff, so with diskOff 0 only a size field of 44
            // passes.
            if (offsetCd64 + sizeCd64 != offEnd || sizeEnd64 + 12 != SizeEnd64 + diskOff)
            {
                throw new BadZip("Corrupt zip64 end of central directory record");
            }

            return (sizeCd64, offsetCd64, offset64 - diskOff);
        }
        // ------------------------------------------------------------ central dir

        private static string Sanitize(string name)
        {
            // Truncate at the first NUL character.
            int i = name.IndexOf('\0');
            // Example: "a\0b" becomes "a"; a name that starts with NUL becomes empty.
            return i >= 0 ? name.Substring(0, i) : name;
        }

        /// <summary>
        /// Private exception types caught only in OpenUncached, where either one routes the archive
        /// to the salvage scan.
        /// </summary>
        private sealed class BadZip : Exception
        {
            public BadZip(string m) : base(m)
            {
            }
        }

        private sealed class Unsupported : Exception
        {
            public Unsupported(string m) : base(m)
            {
            }
        }

        /// <summary>
        /// One central directory record. OrigName is the decoded raw name, matched against the
        /// local header; Name is the lookup key after NUL truncation and any Unicode path field.
        /// EndOffset bounds the entry's data.
        /// </summary>
        private sealed class Info
        {
            public string Name = "";
            public string OrigName = "";
            public int Flags;
            public int Method;
            public int ExtractVersion;
            public uint Crc;
            public long CSize;
            public long Size;
            public long HeaderOffset;
            public long? EndOffset;
        }

        /// <summary>
        /// Returns null when any kept entry fails extraction, so one bad entry sends the whole
        /// archive to the salvage scan.
        /// </summary>
        private static ZipPackage? ReadCentralDirectory(byte[] d)
        {
            var endRecord = EndRecData(d);
            if (endRecord == null)
            {
                throw new BadZip("File is not a zip file");
            }

            (long sizeCd, long recordedOffsetCd, long dirEnd) = endRecord.Value;

            long prefixLen = dirEnd - sizeCd - recordedOffsetCd;
            long offsetCd = recordedOffsetCd + prefixLen;
            if (offsetCd < 0)
            {
                throw new BadZip("Bad offset for central directory");
            }

            // Clamping to the buffer keeps every field read in range even when the declared size
            // runs past the end.
            long cdEnd = Math.Min(d.Length, offsetCd + sizeCd);
            var infos = new List<Info>();
            long pos = offsetCd;
            long bytesRead = 0;
            // The loop stops once the declared record lengths add up to the directory's byte
            // size.
            while (bytesRead < sizeCd)
            {
                if (pos + SizeCentral > cdEnd)
                {
                    throw new BadZip("Truncated central directory");
                }

                if (!Sig(d, pos, CentralSig))
                {
                    throw new BadZip("Bad magic number for central directory");
                }

                int flags = U16(d, pos + 8);
                int fnLen = U16(d, pos + 28);
                int exLen = U16(d, pos + 30);
                int cmLen = U16(d, pos + 32);
                long postFixed = pos + SizeCentral;
                int rawNameLen = (int)Math.Max(0, Math.Min(fnLen, cdEnd - postFixed));
                var rawName = Py.Slice(d, checked((int)postFixed), rawNameLen);
                // The CRC of the raw name bytes is needed to accept or reject a 0x7075 Unicode
                // path field.
                uint rawNameCrc = Crc32(rawName, 0, rawName.Length);
                // Strict UTF-8 failure surfaces as ArgumentException, which OpenUncached catches
                // to fall back to salvage.
                string rawStr = (flags & 0x800) != 0 ? DecodeStrict(rawName) : Cp437.GetString(rawName);

                var zi = new Info
                {
                    OrigName = rawStr,
                    Name = Sanitize(rawStr),
                    Flags = flags,
                    ExtractVersion = d[pos + 6],
                    Method = U16(d, pos + 10),
                    Crc = U32(d, pos + 16),
                    CSize = U32(d, pos + 20),
                    Size = U32(d, pos + 24),
                    HeaderOffset = U32(d, pos + 42),
                };
                // Versions above 63 (6.3) are rejected as Unsupported.
                if (zi.ExtractVersion > 63)
                {
                    throw new Unsupported("zip file version");
                }

                long extraStart = postFixed + rawNameLen;
                int extraLen = (int)Math.Max(0, Math.Min(exLen, cdEnd - extraStart));
                DecodeExtra(d, extraStart, extraLen, zi, rawNameCrc);
                zi.HeaderOffset += prefixLen;
                infos.Add(zi);

                long commentStart = extraStart + extraLen;
                long commentLen = Math.Max(0, Math.Min(cmLen, cdEnd - commentStart));
                pos = commentStart + commentLen;
                // Declared lengths, not the clamped ones, drive the count, so a record cut short
                // still advances toward sizeCd.
                bytesRead += SizeCentral + fnLen + exLen + cmLen;
            }

            // Each entry's data may extend only to the next higher header offset; the highest may
            // extend to the directory start. Example: headers at 0 and 500 with the directory at
            // 900 give end offsets 500 and 900. If two records share an offset, the earlier one's
            // end offset equals its own header offset.
            var sorted = StableSortByOffset(infos);
            long vEnd = offsetCd;
            for (int i = sorted.Count - 1; i >= 0; i--)
            {
                sorted[i].EndOffset = vEnd;
                vEnd = sorted[i].HeaderOffset;
            }

            // With duplicate names the last record wins.
            var lastByName = new Dictionary<string, Info>();
            foreach (var zi in infos)
            {
                lastByName[zi.Name] = zi;
            }

            var zf = new ZipPackage();
            var dataCache = new Dictionary<Info, byte[]>();

            // Only the winning record per name is read, once each; any failure abandons the
            // directory path.
            foreach (var zi in infos)
            {
                var last = lastByName[zi.Name];
                if (!dataCache.ContainsKey(last))
                {
                    var data = ReadEntry(d, last);
                    if (data == null)
                    {
                        return null;
                    }

                    dataCache[last] = data;
                }
            }

            // The name list and sizes still cover every record, including duplicates that were not
            // extracted.
            foreach (var zi in infos)
            {
                zf._nameList.Add(zi.Name);
                zf._sizes.Add(zi.Size);
                zf._nameSet.Add(zi.Name);
            }

            foreach (var kv in lastByName)
            {
                zf._entries[kv.Key] = dataCache[kv.Value];
            }

            return zf;
        }

        /// <summary>
        /// List.Sort is not stable, so the original index breaks ties between equal offsets.
        /// </summary>
        private static List<Info> StableSortByOffset(List<Info> infos)
        {
            var withIndex = new List<(Info zi, int idx)>();
            for (int i = 0; i < infos.Count; i++)
            {
                withIndex.Add((infos[i], i));
            }

            withIndex.Sort((a, b) =>
            {
                int c = a.zi.HeaderOffset.CompareTo(b.zi.HeaderOffset);
                return c != 0 ? c : a.idx.CompareTo(b.idx);
            });
            var result = new List<Info>();
            foreach (var (zi, _) in withIndex)
            {
                result.Add(zi);
            }

            return result;
        }

        private static string DecodeStrict(byte[] raw)
        {
            // Strict UTF-8 decoding.
            try
            {
                return PyX.StrictUtf8.GetString(raw);
            }
            catch (DecoderFallbackException)
            {
                throw new ArgumentException("utf-8 decode");
            }
        }

        /// <summary>
        /// Walks tag/size blocks until fewer than 4 bytes remain; a block whose size overruns the
        /// field throws BadZip.
        /// </summary>
        private static void DecodeExtra(byte[] d, long o, int len, Info zi, uint nameCrc)
        {
            long ef = o + len;
            while (ef - o >= 4)
            {
                int tag = U16(d, o);
                int sz = U16(d, o + 2);
                if (sz + 4 > ef - o)
                {
                    throw new BadZip("Corrupt extra field");
                }

                long dataStart = o + 4;
                long next = o + 4 + sz;

                // Zip64 block: 8-byte values appear only for fields saturated to 0xFFFFFFFF, in
                // the fixed order size, compressed size, header offset.
                if (tag == 0x0001)
                {
                    if (zi.Size == 0xFFFFFFFF)
                    {
                        if (next - dataStart < 8)
                        {
                            throw new BadZip("Corrupt zip64 extra field. File size not found.");
                        }

                        zi.Size = (long)U64(d, dataStart);
                        dataStart += 8;
                    }

                    if (zi.CSize == 0xFFFFFFFF)
                    {
                        if (next - dataStart < 8)
                        {
                            throw new BadZip("Corrupt zip64 extra field. Compress size not found.");
                        }

                        zi.CSize = (long)U64(d, dataStart);
                        dataStart += 8;
                    }

                    if (zi.HeaderOffset == 0xFFFFFFFF)
                    {
                        if (next - dataStart < 8)
                        {
                            throw new BadZip("Corrupt zip64 extra field. Header offset not found.");
                        }

                        zi.HeaderOffset = (long)U64(d, dataStart);
                    }
                }
                else if (tag == 0x7075)
                {
                    // Unicode path block: version byte, CRC of the raw name, then UTF-8 name. The
                    // name is used only for version 1 with a matching CRC, and an empty name is
                    // ignored.
                    if (next - dataStart < 5)
                    {
                        throw new BadZip("Corrupt unicode path extra field (0x7075)");
                    }

                    byte version = d[dataStart];
                    uint pathCrc = U32(d, dataStart + 1);
                    if (version == 1 && pathCrc == nameCrc)
                    {
                        string unicodeName;
                        try
                        {
                            unicodeName = PyX.StrictUtf8.GetString(d, checked((int)(dataStart + 5)), checked((int)(next - dataStart - 5)));
                        }
                        catch (DecoderFallbackException)
                        {
                            throw new BadZip("Corrupt unicode path extra field (0x7075): invalid utf-8 bytes");
                        }

                        if (unicodeName.Length > 0)
                        {
                            zi.Name = Sanitize(unicodeName);
                        }
                    }
                }

                o = next;
            }
        }

        // -------------------------------------------------------------- entries

        private static byte[]? ReadEntry(byte[] d, Info zi)
        {
            // Every failed check returns null, except encryption, which throws
            // InvalidOperationException; OpenUncached does not catch that, so it propagates out of
            // Open.
            long hOffset = zi.HeaderOffset;
            if (hOffset < 0 || hOffset + SizeFile > d.Length)
            {
                return null;
            }

            if (!Sig(d, hOffset, FileSig))
            {
                return null;
            }

            int fnLen = U16(d, hOffset + 26);
            int exLen = U16(d, hOffset + 28);
            int flags = U16(d, hOffset + 6);
            long nameOff = hOffset + SizeFile;
            int fnReadLen = (int)Math.Max(0, Math.Min(fnLen, d.Length - nameOff));
            var rawFn = Py.Slice(d, checked((int)nameOff), fnReadLen);
            // The local header's own extra length is used here, which can differ from the central
            // directory's.
            long dataStart = nameOff + fnReadLen + exLen;
            // Flag bits 5 and 6 (patched data, strong encryption) reject the entry.
            if ((zi.Flags & 32) != 0)
            {
                return null;
            }

            if ((zi.Flags & 64) != 0)
            {
                return null;
            }

            string actualName;
            if ((flags & 0x800) != 0)
            {
                try
                {
                    actualName = PyX.StrictUtf8.GetString(rawFn);
                }
                catch (DecoderFallbackException)
                {
                    return null;
                }
            }
            else
            {
                actualName = Cp437.GetString(rawFn);
            }

            // Compared with OrigName, the raw decoded name before NUL truncation or Unicode path
            // replacement.
            if (actualName != zi.OrigName)
            {
                return null;
            }

            // Data running into the next header is rejected, except when EndOffset equals
            // HeaderOffset, the shared-offset case produced by the sort.
            if (zi.EndOffset != null && dataStart + zi.CSize > zi.EndOffset)
            {
                if (zi.EndOffset != zi.HeaderOffset)
                {
                    return null;
                }
            }

            if ((zi.Flags & 1) != 0)
            {
                throw new InvalidOperationException(
                    $"File '{zi.Name}' is encrypted, password required for extraction");
            }

            if (zi.Method != 0 && zi.Method != 8)
            {
                return null;
            }

            // Compressed length is clamped to the bytes actually available after dataStart.
            long csize = Math.Max(0, Math.Min(zi.CSize, d.Length - dataStart));
            byte[] data;
            if (zi.Method == 0)
            {
                // Stored entries need at least min(CSize, Size) bytes present, and the copy is
                // then cut to Size.
                if (csize < Math.Min(zi.CSize, zi.Size))
                {
                    return null;
                }

                data = Py.Slice(d, checked((int)dataStart), (int)Math.Min(csize, zi.Size));
            }
            else
            {
                // The declared size serves as both cap and initial buffer hint; the CRC check
                // below then rejects output that differs from the record.
                var inf = Inflate(d, dataStart, csize, zi.Size, true, zi.Size);
                if (inf == null)
                {
                    return null;
                }

                data = inf;
            }

            if (Crc32(data, 0, data.Length) != zi.Crc)
            {
                return null;
            }

            return data;
        }

        /// <summary>
        /// Inflate raw deflate data, tolerating a missing end-of-stream marker.
        /// </summary>
        // maxOut is the caller's known uncompressed size; the output buffer is
        // grown from actually-decoded bytes instead of being allocated up front
        // from the declared size.
        internal static byte[]? Inflate(byte[] d, long offset, long count, long maxOut, bool drain = true, long sizeHint = -1)
        {
            // An offset past the end becomes an empty input instead of an exception.
            if (offset > d.Length)
            {
                offset = d.Length;
                count = 0;
            }

            try
            {
                using var ms = new MemoryStream(d, checked((int)offset), checked((int)count), writable: false);
                using var def = new DeflateStream(ms, CompressionMode.Decompress);
                // Example: with no usable hint, count 10,000 starts at 64 KiB and count 100,000 at
                // 400,000 bytes. Both are then limited by the cap and by 64 MiB.
                long cap = Math.Min(maxOut, MaxEntry + 1);
                long sz = (sizeHint > 0 && sizeHint <= 0x4000000L) ? sizeHint : Math.Max(64 * 1024, count * 4);
                byte[] buf = new byte[Math.Max(0, Math.Min(cap, Math.Min(sz, 0x4000000L)))];
                int got = 0;
                long extra = 0;
                byte[]? scratch = null;
                while (true)
                {
                    int n;
                    // Reads into the free tail of the buffer; once the buffer is full, it is
                    // doubled (at least 64 KiB), never past the cap or the fixed array limit.
                    if (got < buf.Length) n = def.Read(buf, got, buf.Length - got);
                    else if (got < cap)
                    {
                        var nb = new byte[(int)Math.Min(cap, Math.Min(0x7fffffbfL, Math.Max((long)buf.Length * 2, 64 * 1024)))];
                        Buffer.BlockCopy(buf, 0, nb, 0, got);
                        buf = nb;
                        continue;
                    }
                    else
                    {
                        // At the cap, drain mode keeps decoding into a discarded scratch buffer
                        // until the stream ends or more than 1 GiB has been counted; otherwise
                        // decoding stops. Output stays cut at the cap either way.
                        if (!drain || extra > 1_073_741_824L) break;
                        if (scratch == null) scratch = new byte[65536];
                        n = def.Read(scratch, 0, scratch.Length);
                        if (n <= 0) break;
                        extra += n;
                        continue;
                    }
                    if (n <= 0) break;
                    got += n;
                    extra += n;
                }
                // An exactly full buffer is returned as is; otherwise a trimmed copy is returned.
                if (got == buf.Length) return buf;
                var cut = new byte[got];
                Buffer.BlockCopy(buf, 0, cut, 0, got);
                return cut;
            }
            catch (InvalidDataException)
            {
                // Decoder errors (InvalidDataException, IOException) become null so callers treat
                // the entry as unreadable.
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Exceptions from OpenUncached are not cached, so a failing buffer is parsed again on
        /// every call.
        /// </summary>
        private static ZipPackage? OpenImpl(byte[] data)
        {
            // memoize per buffer instance.
            if (Opened.TryGetValue(data, out var cached) && cached._length == data.Length)
            {
                return cached;
            }

            var fresh = OpenUncached(data);
            fresh._length = data.Length;
            try
            {
                // ConditionalWeakTable.Add throws if the key already exists, for example after
                // another thread stored a result. Remove-then-Add plus the swallowed
                // ArgumentException still returns this fresh package.
                _ = Opened.Remove(data);
                Opened.Add(data, fresh); 
            }
            catch (ArgumentException)
            {
            }

            return fresh;
        }

        /// <summary>
        /// A null result or any listed exception falls through to the scan; other exceptions, such
        /// as the encrypted-entry error, escape.
        /// </summary>
        private static ZipPackage OpenUncached(byte[] data)
        {
            try
            {
                var fromDirectory = ReadCentralDirectory(data);
                if (fromDirectory != null)
                {
                    return fromDirectory;
                }
            }
            catch (BadZip)
            {
            }
            catch (Unsupported)
            {
            }
            catch (EndOfStreamException)
            {
            }
            catch (InvalidDataException)
            {
            }
            catch (IndexOutOfRangeException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (OverflowException)
            {
            }

            var salvaged = ScanLocalHeaders(data);
            if (salvaged.Count == 0)
            {
                throw new InvalidDocumentException("The file is damaged and no content could be recovered.");
            }

            // Salvaged entries keep discovery order, and their sizes are the extracted lengths.
            var zf = new ZipPackage { Recovered = true };
            foreach (var kv in salvaged)
            {
                zf._entries[kv.Key] = kv.Value;
                zf._nameList.Add(kv.Key);
                zf._sizes.Add(kv.Value.Length);
                zf._nameSet.Add(kv.Key);
            }

            return zf;
        }

        /// <summary>
        /// t[0] is the standard reflected CRC-32 table (polynomial 0xEDB88320); each t[k] advances
        /// t[k-1] by one extra zero byte, which the slice-by-8 loop in Crc32 relies on.
        /// </summary>
        private static uint[][] MakeCrcTables()
        {
            var t = new uint[8][];
            for (int i = 0; i < 8; i++)
            {
                t[i] = new uint[256];
            }

            for (uint i = 0; i < 256; i++)
            {
                uint x = i;
                for (int j = 0; j < 8; j++)
                {
                    x = (x & 1) != 0 ? 0xedb88320u ^ (x >>> 1) : x >>> 1;
                }

                t[0][i] = x;
            }

            for (uint i = 0; i < 256; i++)
            {
                for (int k = 1; k < 8; k++)
                {
                    t[k][i] = (t[k - 1][i] >>> 8) ^ t[0][t[k - 1][i] & 0xff];
                }
            }

            return t;
        }

        /// <summary>
        /// Scan for PK\x03\x04 local headers; used when the central directory is unusable.
        /// Returns (name, data) candidates (deduplicated, first wins).
        /// </summary>
        internal static List<KeyValuePair<string, byte[]>> ScanLocalHeaders(byte[] data)
        {
            // Names are decoded as UTF-8 whatever the flags say, and invalid bytes become
            // replacement characters instead of failing.
            var results = new List<KeyValuePair<string, byte[]>>();
            var seen = new HashSet<string>();
            int idx = Py.IndexOf(data, LocalSig, 0);
            while (idx != -1 && idx + SizeFile <= data.Length)
            {
                ushort flags = U16(data, idx + 6);
                int method = U16(data, idx + 8);
                long csizeRaw = U32(data, idx + 18);
                int fnLen = U16(data, idx + 26);
                int exLen = U16(data, idx + 28);
                int pos = idx + SizeFile;
                int fnReadLen = Math.Max(0, Math.Min(fnLen, data.Length - pos));
                var fnRaw = new byte[fnReadLen];
                Buffer.BlockCopy(data, pos, fnRaw, 0, fnReadLen);
                string name = System.Text.Encoding.UTF8.GetString(fnRaw);
                long dataStart = (long)pos + fnLen + exLen;

                int next = dataStart <= data.Length ? Py.IndexOf(data, LocalSig, (int)dataStart) : -1;

                long dataEnd;
                // With the data-descriptor bit (0x8), a zero size or a size that overruns the
                // buffer, data runs to the next signature or the buffer end. Otherwise it ends at
                // dataStart plus the declared size.
                if ((flags & 0x8) != 0 || csizeRaw == 0 || dataStart + csizeRaw > data.Length)
                {
                    dataEnd = next != -1 ? next : data.Length;
                }
                else
                {
                    dataEnd = dataStart + csizeRaw;
                }

                long ds = Math.Min(dataStart, data.Length);
                long de = Math.Min(Math.Max(dataEnd, ds), data.Length);
                var blob = InflateSalvage(data, ds, de - ds, method);
                // Kept only if extraction succeeded, the name is non-empty, it is not a directory
                // (trailing slash) and it has not been seen before.
                if (blob != null && name.Length > 0 && !name.EndsWith("/", StringComparison.Ordinal) && seen.Add(name))
                {
                    results.Add(new KeyValuePair<string, byte[]>(name, blob));
                }

                // Searching resumes after the entry's data, so a signature inside a declared-size
                // entry's bytes is not taken as a header.
                long stepTo = Math.Max(dataEnd, dataStart);
                if (stepTo > data.Length)
                {
                    break;
                }

                idx = Py.IndexOf(data, LocalSig, (int)stepTo);
            }

            return results;
        }

        /// <summary>
        /// Attempt to inflate possibly-truncated data (method 0 or 8 only).
        /// </summary>
        private static byte[]? InflateSalvage(byte[] d, long offset, long count, int method)
        {
            // Stored data is returned as is and deflate data without draining, with no CRC check;
            // any other method yields null and the scan skips the entry.
            if (method == 0)
            {
                return Py.Slice(d, checked((int)offset), checked((int)count));
            }

            if (method == 8)
            {
                return Inflate(d, offset, count, MaxEntry, drain: false);
            }

            return null;
        }

        /// <summary>
        /// Slice-by-8 CRC-32: the current CRC is XORed into the first four bytes and all eight
        /// bytes are looked up at once, with leftover bytes done one at a time. Pre- and
        /// post-inversion give the value stored in zip headers; empty input returns 0.
        /// </summary>
        internal static uint Crc32(byte[] d, int offset, int count)
        {
            var t0 = CrcTables[0];
            var t1 = CrcTables[1];
            var t2 = CrcTables[2];
            var t3 = CrcTables[3];
            var t4 = CrcTables[4];
            var t5 = CrcTables[5];
            var t6 = CrcTables[6];
            var t7 = CrcTables[7];
            uint crc = 0xFFFFFFFFu;
            int p = offset;
            int end = offset + count;
            while (end - p >= 8)
            {
                uint a = crc ^ ((uint)d[p] | ((uint)d[p + 1] << 8) | ((uint)d[p + 2] << 16) | ((uint)d[p + 3] << 24));
                uint b = (uint)d[p + 4] | ((uint)d[p + 5] << 8) | ((uint)d[p + 6] << 16) | ((uint)d[p + 7] << 24);
                crc = t7[a & 0xff] ^ t6[(a >>> 8) & 0xff] ^ t5[(a >>> 16) & 0xff] ^ t4[a >>> 24]
                      ^ t3[b & 0xff] ^ t2[(b >>> 8) & 0xff] ^ t1[(b >>> 16) & 0xff] ^ t0[b >>> 24];
                p += 8;
            }

            while (p < end)
            {
                crc = t0[(crc ^ d[p]) & 0xff] ^ (crc >>> 8);
                p++;
            }

            return crc ^ 0xFFFFFFFFu;
        }
    }
}
