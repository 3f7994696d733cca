/*
 * Wraps DeflateStream in the zlib container. Compress writes the two-byte header, the deflate data
 * and a big-endian Adler-32 of the input. Decompress checks and skips the header and inflates the
 * rest, returning null instead of throwing on damage. InflateAny lets callers such as the TIFF
 * decoder accept both zlib and headerless deflate data, optionally capped at an expected size.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Docxpdf.Imaging
{
    internal static class Zlib
    {
        public static uint Adler32(byte[] data, int offset, int count)
        {
            uint a = 1, b = 0;
            int end = offset + count;
            while (offset < end)
            {
                // 5552 bytes is the longest run whose sums cannot overflow a uint before the
                // modulo by 65521 is taken.
                int chunk = Math.Min(5552, end - offset);
                for (int i = 0; i < chunk; i++)
                {
                    a += data[offset++];
                    b += a;
                }
                a %= 65521;
                b %= 65521;
            }
            return b << 16 | a;
        }

        public static byte[] Compress(byte[] data) => Compress(data, 0, data.Length);

        public static byte[] Compress(byte[] data, int offset, int count)
        {
            var o = new MemoryStream(count / 2 + 64);
            o.WriteByte(0x78); // 32K window, default
            o.WriteByte(0x9C);
            // Inputs over 4 MiB use the fastest level, to bound compression time.
            var level = count > 4 << 20 ? CompressionLevel.Fastest : CompressionLevel.Optimal;
            using (var d = new DeflateStream(o, level, true))
                d.Write(data, offset, count);
            // The checksum covers the uncompressed input, and the trailer stores it
            // most-significant byte first.
            uint ad = Adler32(data, offset, count);
            o.WriteByte((byte)(ad >> 24)); o.WriteByte((byte)(ad >> 16)); o.WriteByte((byte)(ad >> 8)); o.WriteByte((byte)ad);
            return o.ToArray();
        }

        // Returns null on a damaged stream rather than throwing.
        public static byte[] Decompress(byte[] data, int offset, int count, long expected = -1L)
        {
            try
            {
                if (count < 2) return null;
                int cmf = data[offset], flg = data[offset + 1];
                // Requires compression method 8 and a 16-bit header value that is divisible by 31.
                if ((cmf & 0x0F) != 8 || ((cmf << 8 | flg) % 31) != 0) return null;
                // When the preset-dictionary flag is set, the four dictionary-id bytes after the
                // header are skipped as well.
                int skip = (flg & 0x20) != 0 ? 6 : 2;
                using var src = new MemoryStream(data, offset + skip, count - skip, false);
                using var df = new DeflateStream(src, CompressionMode.Decompress);
                // With a known size, the output array is allocated up front and trimmed if the
                // stream ends early.
                if (expected > 0 && expected < int.MaxValue)
                {
                    var dest = new byte[expected];
                    int got = 0;
                    while (got < dest.Length)
                    {
                        int n = df.Read(dest, got, dest.Length - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    if (got < dest.Length) Array.Resize(ref dest, got);
                    return dest;
                }
                else
                {
                    var o = new MemoryStream();
                    var buf = new byte[65536];
                    while (true)
                    {
                        int n = df.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        o.Write(buf, 0, n);
                        // This branch runs for sizes too large for one array, and it stops within
                        // one buffer past expected.
                        if (expected > 0 && o.Length >= expected) break;
                    }
                    return o.ToArray();
                }
            }
            catch { return null; }
        }
        public static byte[] Decompress(byte[] data) => Decompress(data, 0, data.Length, -1);

        // Tries the zlib form first and falls back to a raw deflate stream without the two-byte header.
        // With an expected size, inflating stops once that much has come out.
        public static byte[] InflateAny(byte[] data, int offset, int count, long expected = -1L)
        {
            var r = Decompress(data, offset, count, expected);
            if (r != null) return r;
            try
            {
                using var src = new MemoryStream(data, offset, count, false);
                // Any failure, including data that is not deflate, gives null.
                using var df = new DeflateStream(src, CompressionMode.Decompress);
                var o = new MemoryStream();
                var buf = new byte[65536];
                int n;
                while ((expected <= 0 || o.Length < expected) && (n = df.Read(buf, 0, buf.Length)) > 0) o.Write(buf, 0, n);
                return o.ToArray();
            }
            catch { return null; }
        }
    }
}
