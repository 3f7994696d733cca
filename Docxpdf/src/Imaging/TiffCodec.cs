/*
 * Decodes the first image directory of a TIFF file into a Decoded bitmap. The tag values are read
 * through the bounds-checked Rd reader and checked against the supported cases. Each strip or tile
 * is then decompressed, bit-reversed and un-predicted, and its samples are unpacked into a buffer
 * of 8-bit bytes per pixel. A final pass expands palette indexes to RGB, inverts white-is-zero
 * grey and divides out premultiplied alpha. Unsupported or inconsistent input returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Docxpdf.Imaging
{
    // TIFF bitmaps as used by scanned documents: 1/2/4/8/16-bit grey, RGB, CMYK, palette colour; none/PackBits/LZW/Deflate;
    // strips or tiles; horizontal-predictor differencing; LSB-/MSB-first bit order. Other compressions (CCITT, JPEG) are not
    // handled and come back null.
    internal static class TiffCodec
    {
        /// <summary>
        /// Indexed by an entry's field type to give the bytes per value. A zero entry, or a type
        /// beyond the table, makes Values return no values.
        /// </summary>
        private static readonly int[] TypeSize = { 0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8, 4 };

        /// <summary>
        /// Every read outside D throws InvalidDataException. Le selects the byte order for all
        /// multi-byte reads.
        /// </summary>
        private sealed class Rd
        {
            public byte[] D = Array.Empty<byte>();
            public bool Le;
            public int U16(long p)
            {
                if (p < 0 || p + 2 > D.Length) throw new InvalidDataException();
                return Le ? D[p] | D[p + 1] << 8 : D[p] << 8 | D[p + 1];
            }
            public uint U32(long p)
            {
                if (p < 0 || p + 4 > D.Length) throw new InvalidDataException();
                return Le ? (uint)D[p] | (uint)D[p + 1] << 8 | (uint)D[p + 2] << 16 | (uint)D[p + 3] << 24
                         : (uint)D[p] << 24 | (uint)D[p + 1] << 16 | (uint)D[p + 2] << 8 | D[p + 3];
            }
        }

        // A tag read raises on a malformed file; the caller wants "absent" (and the TIFF defaults) rather than a page lost to it.
        private static long[] Values(Rd r, long entry)
        {
            // An entry is 12 bytes: the tag, then the type at +2, the count at +4 and the value or
            // offset at +8.
            int type = r.U16(entry + 2);
            long cnt = r.U32(entry + 4);
            int ts = type < TypeSize.Length ? TypeSize[type] : 0;
            // The count cap of 2^24 bounds the array allocated below.
            if (ts == 0 || cnt <= 0 || cnt > 1 << 24) return Array.Empty<long>();
            // Values that fit in four bytes sit inline at +8; otherwise +8 holds their file
            // offset. For example, two SHORTs (4 bytes) are inline, while three (6 bytes) are read
            // from the offset.
            long at = ts * cnt <= 4 ? entry + 8 : r.U32(entry + 8);
            var v = new long[cnt];
            for (long k = 0; k < cnt; k++)
            {
                long p = at + k * ts;
                switch (type)
                {
                    case 1: case 2: case 6: case 7: v[k] = r.D[p]; break;
                    case 3: case 8: v[k] = r.U16(p); break;
                    case 4: case 9: case 13: v[k] = r.U32(p); break;
                    case 5: case 10:
                        long n = r.U32(p), d = r.U32(p + 4);
                        // A rational becomes its integer quotient, and a zero denominator yields
                        // 0.
                        v[k] = d == 0 ? 0 : n / d; break;
                    default: v[k] = 0; break;
                }
            }
            return v;
        }

        public static Decoded Decode(byte[] data)
        {
            // A first byte of 0x49 selects little-endian reads; any other byte selects big-endian.
            var r = new Rd { D = data, Le = data[0] == 0x49 };
            // Only the directory named at byte 4 is read. Header and directory reads here are not
            // caught, so a truncated file throws out of Decode.
            long ifd = r.U32(4);
            int n = r.U16(ifd);
            var tags = new Dictionary<int, long[]>();
            // A tag whose values fail to read is left out, so T falls back to its default. A
            // repeated tag keeps its last entry.
            for (int k = 0; k < n; k++) { long e = ifd + 2 + 12 * k; int t = r.U16(e); try { tags[t] = Values(r, e); } catch { } }
            long T(int tag, long dflt) => tags.TryGetValue(tag, out var v) && v.Length > 0 ? v[0] : dflt;

            int width = (int)T(256, 0), height = (int)T(257, 0);
            // The limit of 2^28 pixels bounds the output buffers before anything is allocated.
            if (width <= 0 || height <= 0 || (long)width * height > 1 << 28) return null;
            int spp = (int)T(277, 1), bps = (int)T(258, 1);
            // Every listed bit depth must equal the first one; mixed depths are rejected.
            if (tags.TryGetValue(258, out var bits)) foreach (var b in bits) if (b != bps) return null;
            int comp = (int)T(259, 1), photo = (int)T(262, spp >= 3 ? 2 : 1), planar = (int)T(284, 1);
            int predictor = (int)T(317, 1), fill = (int)T(266, 1);
            if (bps != 1 && bps != 2 && bps != 4 && bps != 8 && bps != 16) return null;
            if (comp != 1 && comp != 8 && comp != 5 && comp != 32773 && comp != 32946) return null;
            // Maps the photometric value to its colour channels: 0, 1 and 3 (palette indexes) use
            // one, 2 uses three, 5 uses four. Any other value gives 0 and is rejected.
            int colours = photo switch { 0 => 1, 1 => 1, 2 => 3, 3 => 1, 5 => 4, _ => 0 };
            if (colours == 0) return null;
            if (spp < colours) return null;

            bool alpha = false;
            // Alpha is kept only when a sample exists beyond the colour channels and the first
            // extra-sample value is 1 or 2. Any other extra samples are dropped.
            if (spp > colours && tags.TryGetValue(338, out var ex) && ex.Length > 0 && (ex[0] == 1 || ex[0] == 2)) alpha = true;
            bool premul = alpha && tags[338][0] == 1;
            // only the colour samples and the associated/unassociated alpha are kept per pixel
            int keep = colours + (alpha ? 1 : 0);

            bool tiled = tags.ContainsKey(322);
            int tw = tiled ? (int)T(322, width) : width;
            // Strips span the full width, and their height is the rows-per-strip value capped at
            // the image height. Example: 100 rows at 32 rows per strip gives 4 strips, and the
            // last strip holds 4 rows.
            int th = tiled ? (int)T(323, height) : (int)Math.Min(T(278, height), height);
            if (tw <= 0 || th <= 0 || (long)tw * th > 1 << 28) return null;
            var offsets = tiled ? (tags.TryGetValue(324, out var to) ? to : Array.Empty<long>()) : (tags.TryGetValue(273, out var so) ? so : Array.Empty<long>());
            var counts = tiled ? (tags.TryGetValue(325, out var tc) ? tc : Array.Empty<long>()) : (tags.TryGetValue(279, out var sc) ? sc : Array.Empty<long>());
            if (offsets.Length == 0) return null;
            // With separate planes, each sample has its own plane of blocks, and offsets list
            // plane 0's blocks first. With interleaved samples there is one plane holding spp
            // components.
            int planes = planar == 2 ? spp : 1;
            int comps = planar == 2 ? 1 : spp;
            int across = (width + tw - 1) / tw, down = (height + th - 1) / th;
            int perPlane = tiled ? across * down : down;
            if ((long)tw * comps > int.MaxValue) return null;
            // Row bytes are rounded up to a whole byte. For example, a 10-pixel 1-bit
            // single-sample row takes 2 bytes.
            long tileRow = ((long)tw * comps * bps + 7) / 8;
            var pixels = new byte[(long)width * height * keep];

            for (int p = 0; p < planes; p++)
            for (int blk = 0; blk < perPlane; blk++)
            {
                // Planes beyond the kept samples hold only dropped extra samples, so decoding
                // stops there.
                if (planar == 2 && p >= keep) break;
                int idx = p * perPlane + blk;
                if (idx >= offsets.Length) return null;
                // A missing byte count means the block runs to the end of the file. Any length is
                // clipped at the file end.
                long off = offsets[idx], len = idx < counts.Length ? counts[idx] : data.Length - off;
                if (off < 0 || off >= data.Length) return null;
                len = Math.Min(len, data.Length - off);
                int bx = tiled ? blk % across * tw : 0;
                int by = tiled ? blk / across * th : blk * th;
                // Tiles always hold th rows even past the image bottom, while the last strip holds
                // only the rows that remain.
                int ph = tiled ? th : Math.Min(th, height - by);
                long blockBytes = tileRow * ph;
                if (blockBytes > int.MaxValue) return null;
                // The compression values 8 and 32946 both reach the default arm, because the
                // earlier check admits nothing else.
                byte[] raw = comp switch
                {
                    1 => Slice(data, off, len),
                    32773 => PackBits(data, off, len, blockBytes),
                    5 => Lzw(data, off, len, blockBytes),
                    _ => Zlib.InflateAny(data, (int)off, (int)len, blockBytes),
                };
                if (raw == null) return null;
                // A compressed block that comes out short is padded with zeros; short uncompressed data means a damaged file.
                if (raw.Length < blockBytes) { if (comp == 1) return null; else Array.Resize(ref raw, (int)blockBytes); }
                // Fill order 2 stores bits least-significant first, so every byte is reversed
                // before samples are unpacked.
                if (fill == 2) for (int k = 0; k < raw.Length; k++) raw[k] = Rev(raw[k]);
                for (int y = 0; y < ph; y++)
                {
                    int oy = by + y;
                    long rp = y * tileRow;
                    // The predictor is undone in place, row by row, before any sample of that row
                    // is read.
                    if (predictor == 2) Predict(raw, rp, tw, comps, bps, r.Le);
                    // Rows and columns of a tile that lie beyond the image edge are decoded but
                    // not stored.
                    if (oy >= height) continue;
                    for (int x = 0; x < tw; x++)
                    {
                        int ox = bx + x;
                        if (ox >= width) break;
                        for (int c = 0; c < comps; c++)
                        {
                            long i = (long)x * comps + c;
                            int v;
                            // 16-bit samples keep only their high byte, which comes second in
                            // little-endian files.
                            if (bps == 8) v = raw[rp + i];
                            else if (bps == 16) v = r.Le ? raw[rp + 2 * i + 1] : raw[rp + 2 * i];
                            else
                            {
                                long bi = i * bps;
                                // Sub-byte samples are packed most-significant first. Example:
                                // with 4 bits and i=3, bi=12 reads byte 1 shifted by 0, which
                                // gives its low nibble.
                                v = raw[rp + (bi >> 3)] >> 8 - bps - (int)(bi & 7) & (1 << bps) - 1;
                                // Grey and colour samples are stretched to 0..255 (2-bit 1 becomes
                                // 85), but palette indexes stay raw.
                                if (photo != 3) v = v * 255 / ((1 << bps) - 1);
                            }
                            // In separate planes, the plane number is the component number.
                            int cc = planar == 2 ? p : c;
                            if (cc >= keep) continue;
                            pixels[((long)oy * width + ox) * keep + cc] = (byte)v;
                        }
                    }
                }
            }

            int px = width * height;
            var d = new Decoded { Width = width, Height = height };
            if (alpha) d.Alpha = new byte[px];
            if (photo == 3)
            {
                // The colour map holds all reds, then all greens, then all blues, as 16-bit
                // values; the top byte of each is kept. A pixel index beyond the palette stays
                // black.
                if (!tags.TryGetValue(320, out var cmap) || cmap.Length < 3) return null;
                int per = cmap.Length / 3;
                var pal = new byte[per * 3];
                for (int i = 0; i < per; i++) { pal[3 * i] = (byte)(cmap[i] >> 8); pal[3 * i + 1] = (byte)(cmap[per + i] >> 8); pal[3 * i + 2] = (byte)(cmap[2 * per + i] >> 8); }
                d.Kind = ColorKind.Rgb;
                d.Pixels = new byte[px * 3];
                for (int i = 0; i < px; i++)
                {
                    int idx = pixels[(long)i * keep];
                    if (idx < per) { d.Pixels[3 * i] = pal[3 * idx]; d.Pixels[3 * i + 1] = pal[3 * idx + 1]; d.Pixels[3 * i + 2] = pal[3 * idx + 2]; }
                    if (alpha) d.Alpha[i] = pixels[(long)i * keep + 1];
                }
            }
            else
            {
                // Four channels (photometric 5) become Cmyk.
                d.Kind = colours == 3 ? ColorKind.Rgb : colours == 1 ? ColorKind.Gray : ColorKind.Cmyk;
                d.Pixels = new byte[(long)px * colours];
                for (int i = 0; i < px; i++)
                {
                    byte a = alpha ? pixels[(long)i * keep + colours] : (byte)255;
                    if (alpha) d.Alpha[i] = a;
                    for (int c = 0; c < colours; c++)
                    {
                        int v = pixels[(long)i * keep + c];
                        if (photo == 0) v = 255 - v; // WhiteIsZero greys are inverted to black-is-zero
                        // Premultiplied colour is divided by alpha, for example 64 at alpha 128
                        // gives 127. Alpha 0 and 255 leave the value unchanged.
                        if (premul && a > 0 && a < 255) v = Math.Min(255, v * 255 / a);
                        d.Pixels[(long)i * colours + c] = (byte)v;
                    }
                }
            }
            return d;
        }

        private static byte Rev(byte b)
        {
            // Mirrors the eight bits, so bit k moves to bit 7-k; for example 0x01 becomes 0x80.
            int o = 0; for (int k = 0; k < 8; k++) if ((b & 1 << k) != 0) o |= 1 << 7 - k; return (byte)o;
        }

        private static void Predict(byte[] c, long rp, int w, int spp, int bps, bool le)
        {
            // Horizontal differencing is undone by adding the same component of the previous
            // pixel, wrapping within a byte. Example: the stored row 10, 5, 250 becomes 10, 15, 9.
            if (bps == 8) { for (long i = spp; i < (long)w * spp; i++) c[rp + i] += c[rp + i - spp]; return; }
            if (bps == 16)
            {
                for (long i = spp; i < (long)w * spp; i++)
                {
                    long q = rp + 2 * i, p = rp + 2 * (i - spp);
                    int a = le ? c[q] | c[q + 1] << 8 : c[q] << 8 | c[q + 1];
                    int b = le ? c[p] | c[p + 1] << 8 : c[p] << 8 | c[p + 1];
                    // 16-bit samples are summed modulo 65536 and written back in the file's byte
                    // order.
                    int s = a + b & 0xffff;
                    if (le) { c[q] = (byte)s; c[q + 1] = (byte)(s >> 8); }
                    else { c[q] = (byte)(s >> 8); c[q + 1] = (byte)s; }
                }
            }
        }

        /// <summary>
        /// The caller has already clipped cnt to the end of data.
        /// </summary>
        private static byte[] Slice(byte[] d, long off, long cnt) { var o = new byte[cnt]; Buffer.BlockCopy(d, (int)off, o, 0, (int)cnt); return o; }

        private static byte[] PackBits(byte[] d, long off, long cnt, long need)
        {
            // A header byte n from 0 to 127 copies n+1 literal bytes, clipped at the input end. A
            // header from -1 to -127 repeats the next byte 1-n times. -128 is skipped. Output
            // stops once need bytes exist, but the last run may overshoot.
            var o = new MemoryStream((int)Math.Min(need, int.MaxValue / 2));
            long p = off, end = off + cnt;
            while (p < end && o.Length < need)
            {
                int b = (sbyte)d[p++];
                if (b >= 0) { int k = (int)Math.Min(b + 1, end - p); o.Write(d, (int)p, k); p += k; }
                else if (b != -128)
                {
                    if (p >= end) break;
                    byte v = d[p++];
                    for (int k = 0; k < 1 - b; k++) o.WriteByte(v);
                }
            }
            return o.ToArray();
        }

        private static byte[] Lzw(byte[] d, long off, long cnt, long need)
        {
            var o = new MemoryStream((int)Math.Min(need, int.MaxValue / 2));
            // The table holds the 256 single bytes, then two empty entries for the clear code 256
            // and the end code 257, so new strings start at code 258.
            var dict = new List<byte[]>(4096);
            void Reset() { dict.Clear(); for (int i = 0; i < 256; i++) dict.Add(new[] { (byte)i }); dict.Add(Array.Empty<byte>()); dict.Add(Array.Empty<byte>()); }
            Reset();
            int bits = 9;
            long bp = off * 8, end = (off + cnt) * 8;
            byte[] prev = null;
            while (bp + bits <= end)
            {
                int code = 0;
                // Codes are read most-significant bit first and may straddle byte boundaries.
                for (int k = 0; k < bits; k++) { long q = bp + k; code = code << 1 | d[q >> 3] >> 7 - (int)(q & 7) & 1; }
                bp += bits;
                if (code == 256) { Reset(); bits = 9; prev = null; continue; }
                if (code == 257) break;
                byte[] e;
                if (code < dict.Count) e = dict[code];
                else if (code == dict.Count && prev != null) { e = new byte[prev.Length + 1]; Buffer.BlockCopy(prev, 0, e, 0, prev.Length); e[prev.Length] = prev[0]; }
                else break;
                o.Write(e, 0, e.Length);
                if (prev != null && dict.Count < 4096)
                {
                    var ne = new byte[prev.Length + 1]; Buffer.BlockCopy(prev, 0, ne, 0, prev.Length); ne[prev.Length] = e[0]; dict.Add(ne);
                }
                prev = e;
                // The width grows one entry early. For example, once the table reaches 511
                // entries, codes become 10 bits wide. Widths stop at 12 bits, and the table stops
                // growing at 4096 entries.
                if (dict.Count + 1 >= 1 << bits && bits < 12) bits++;
                if (o.Length >= need) break;
            }
            return o.ToArray();
        }
    }
}
