using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Docxpdf.Pdf;

namespace Docxpdf.Imaging
{
    /// <summary>
    /// A bitmap picture (PNG, JPEG or TIFF) read from a document part, with an optional crop given as
    /// fractions of the full picture cut from each edge.
    /// </summary>
    public sealed class RasterImage
    {
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }
        public double CropLeft, CropTop, CropRight, CropBottom;
        public ImageSource Source { get; private set; }
        // Crop copies share their source, and the key is a hash of the file bytes, so the same picture
        // loaded twice (a logo in every header) still becomes one image object.
        public object SourceKey => Source.Key;

        /// <summary>Reads PNG, JPEG or TIFF bytes, recognised by their magic bytes; anything else or a
        /// damaged file gives null.</summary>
        public static RasterImage Load(byte[] data)
        {
            if (data == null || data.Length < 8) return null;
            try
            {
                PdfImageData pdf;
                if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47 &&
                    data[4] == 0x0D && data[5] == 0x0A && data[6] == 0x1A && data[7] == 0x0A)
                    pdf = FromDecoded(PngCodec.Decode(data));
                else if (data[0] == 0xFF && data[1] == 0xD8)
                    pdf = Jpeg(data);
                else if (data[0] == 0x49 && data[1] == 0x49 && data[2] == 42 && data[3] == 0 ||
                         data[0] == 0x4D && data[1] == 0x4D && data[2] == 0 && data[3] == 42)
                    pdf = FromDecoded(TiffCodec.Decode(data));
                else
                    return null;
                return Make(Convert.ToHexString(SHA256.HashData(data)), pdf);
            }
            catch
            {
                // The decoders index into the data freely; a file cut short shows up as an exception here.
                return null;
            }
        }

        /// <summary>A picture from pixels already decoded (a metafile's bitmap), keyed by its size and
        /// samples; null when there are too few pixels.</summary>
        internal static RasterImage FromPixels(Decoded d)
        {
            var pdf = FromDecoded(d);
            if (pdf == null) return null;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(d.Pixels);
            if (d.Alpha != null) hash.AppendData(d.Alpha);
            return Make(d.Width + "x" + d.Height + ":" + Convert.ToHexString(hash.GetHashAndReset()), pdf);
        }

        private static RasterImage Make(string key, PdfImageData pdf)
            => pdf == null ? null : new RasterImage { PixelWidth = pdf.Width, PixelHeight = pdf.Height, Source = new ImageSource(key, pdf) };

        /// <summary>A copy with the crop fractions replaced, sharing this picture's source.</summary>
        public RasterImage WithCrop(double l, double t, double r, double b) => new RasterImage
        {
            PixelWidth = PixelWidth, PixelHeight = PixelHeight, Source = Source,
            CropLeft = l, CropTop = t, CropRight = r, CropBottom = b,
        };

        // Decoded pixels become a Flate stream compressed here once, so a large picture is held
        // compressed until the PDF is saved; the alpha goes to the soft mask only when some pixel is
        // not fully opaque.
        private static PdfImageData FromDecoded(Decoded d)
        {
            if (d == null || d.Width <= 0 || d.Height <= 0 || d.Pixels == null) return null;
            string cs = d.Kind switch { ColorKind.Gray => "/DeviceGray", ColorKind.Cmyk => "/DeviceCMYK", _ => "/DeviceRGB" };
            int comps = d.Kind switch { ColorKind.Gray => 1, ColorKind.Cmyk => 4, _ => 3 };
            if (d.Pixels.Length < (long)d.Width * d.Height * comps) return null;
            byte[] mask = d.Alpha != null && Array.Exists(d.Alpha, a => a != 255) ? d.Alpha : null;
            return new PdfImageData
            {
                Width = d.Width, Height = d.Height,
                Dict = "/ColorSpace " + cs + " /BitsPerComponent 8 /Filter /FlateDecode",
                Data = Zlib.Compress(d.Pixels, 0, d.Width * d.Height * comps),
                SMask = mask, Compress = false,
            };
        }

        // JPEG bytes go into the PDF unchanged; only the frame header is read for the size and the
        // number of components. Adobe's APP14 marker on a four-component file means inverted CMYK,
        // which the /Decode array turns back.
        private static PdfImageData Jpeg(byte[] data)
        {
            bool adobe = false;
            int w = 0, h = 0, nc = 0;
            int p = 2;
            bool scan = false;
            // The markers are read up to the first scan, as APP14 may also come after the frame header.
            while (p + 4 <= data.Length)
            {
                if (data[p] != 0xFF) return null;
                int m = data[p + 1];
                // fill bytes before a marker
                if (m == 0xFF) { p++; continue; }
                // markers without a length
                if (m == 0x01 || m >= 0xD0 && m <= 0xD7) { p += 2; continue; }
                if (m == 0xD9) break;
                if (m == 0xDA) { scan = true; break; }
                int len = data[p + 2] << 8 | data[p + 3];
                if (len < 2 || p + 2 + len > data.Length) return null;
                if (m == 0xEE && len >= 7 && data[p + 4] == 'A' && data[p + 5] == 'd' && data[p + 6] == 'o' &&
                    data[p + 7] == 'b' && data[p + 8] == 'e')
                    adobe = true;
                // SOF0..SOF15, less DHT (C4), JPG (C8) and DAC (CC)
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    if (len < 8) return null;
                    h = data[p + 5] << 8 | data[p + 6]; w = data[p + 7] << 8 | data[p + 8]; nc = data[p + 9];
                }
                p += 2 + len;
            }
            string cs = nc switch { 1 => "/DeviceGray", 3 => "/DeviceRGB", 4 => "/DeviceCMYK", _ => null };
            // a file without a scan, or with one before any frame header, has no picture to show
            if (cs == null || w == 0 || h == 0 || !scan) return null;
            string dict = "/ColorSpace " + cs + " /BitsPerComponent 8";
            if (nc == 4 && adobe) dict += " /Decode [1 0 1 0 1 0 1 0]";
            return new PdfImageData { Width = w, Height = h, Dict = dict + " /Filter /DCTDecode", Data = data, Compress = false };
        }
    }

    /// <summary>The picture's data ready for the PDF, with the key under which it is written once.</summary>
    public sealed class ImageSource
    {
        private readonly PdfImageData _pdf;
        internal ImageSource(string key, PdfImageData pdf) { Key = key; _pdf = pdf; }
        public string Key { get; }
        public PdfImageData ToPdf() => _pdf;
    }

    // PNG: all colour types and bit depths, palette and tRNS transparency, Adam7 interlace. Samples are
    // reduced to 8 bits and palettes expanded to RGB; the alpha, from an alpha channel or tRNS, is
    // one byte per pixel.
    internal static class PngCodec
    {
        // Adam7 passes: x start, y start, x step, y step
        private static readonly int[][] Passes =
        {
            new[] { 0, 0, 8, 8 }, new[] { 4, 0, 8, 8 }, new[] { 0, 4, 4, 8 }, new[] { 2, 0, 4, 4 },
            new[] { 0, 2, 2, 4 }, new[] { 1, 0, 2, 2 }, new[] { 0, 1, 1, 2 },
        };

        private static int U32(byte[] d, int p) => d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3];

        public static Decoded Decode(byte[] data)
        {
            int width = 0, height = 0, depth = 0, type = -1, interlace = 0;
            byte[] plte = null, trns = null;
            var idat = new List<(int Off, int Len)>();
            long idatLen = 0;
            int p = 8;
            bool end = false;
            while (!end && p + 12 <= data.Length)
            {
                int len = U32(data, p);
                if (len < 0 || len > data.Length - p - 12) return null;
                string t = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int at = p + 8;
                // IHDR must come first
                if (type < 0 && t != "IHDR") return null;
                switch (t)
                {
                    case "IHDR":
                        if (len < 13) return null;
                        width = U32(data, at); height = U32(data, at + 4);
                        depth = data[at + 8]; type = data[at + 9]; interlace = data[at + 12];
                        if (data[at + 10] != 0 || data[at + 11] != 0 || interlace > 1) return null;
                        break;
                    case "PLTE": plte = data.AsSpan(at, len).ToArray(); break;
                    case "tRNS": trns = data.AsSpan(at, len).ToArray(); break;
                    case "IDAT": idat.Add((at, len)); idatLen += len; break;
                    case "IEND": end = true; break;
                }
                p += 12 + len;
            }
            bool okDepth = type switch
            {
                0 => depth is 1 or 2 or 4 or 8 or 16,
                3 => depth is 1 or 2 or 4 or 8,
                2 or 4 or 6 => depth is 8 or 16,
                _ => false,
            };
            if (!okDepth || width <= 0 || height <= 0 || (long)width * height > 1 << 28 || idat.Count == 0) return null;
            if (type == 3 && (plte == null || plte.Length < 3)) return null;

            int chans = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };
            int bpp = chans * depth;                // bits per pixel
            int fbpp = Math.Max(1, bpp / 8);        // filter byte distance
            long expected = 0;
            if (interlace == 0) expected = height * (1 + ((long)width * bpp + 7) / 8);
            else
                foreach (var ps in Passes)
                {
                    long pw = (width - ps[0] + ps[2] - 1) / ps[2], ph = (height - ps[1] + ps[3] - 1) / ps[3];
                    if (pw > 0 && ph > 0) expected += ph * (1 + (pw * bpp + 7) / 8);
                }
            if (expected > int.MaxValue) return null;

            byte[] z;
            if (idat.Count == 1) z = data.AsSpan(idat[0].Off, idat[0].Len).ToArray();
            else
            {
                z = new byte[idatLen];
                int q = 0;
                foreach (var (o, l) in idat) { Buffer.BlockCopy(data, o, z, q, l); q += l; }
            }
            byte[] raw = Zlib.Decompress(z, 0, z.Length, expected);
            if (raw == null || raw.Length < expected) return null;

            bool gray = type == 0 || type == 4;
            int oc = gray ? 1 : 3;
            var d = new Decoded { Width = width, Height = height, Kind = gray ? ColorKind.Gray : ColorKind.Rgb };
            d.Pixels = new byte[(long)width * height * oc];
            bool hasAlpha = type == 4 || type == 6 || trns != null && (type != 0 || trns.Length >= 2) && (type != 2 || trns.Length >= 6);
            if (hasAlpha) d.Alpha = new byte[(long)width * height];

            int max = (1 << depth) - 1;
            var s = new int[4];
            int pos = 0;
            foreach (var ps in interlace == 0 ? new[] { new[] { 0, 0, 1, 1 } } : Passes)
            {
                int pw = (width - ps[0] + ps[2] - 1) / ps[2], ph = (height - ps[1] + ps[3] - 1) / ps[3];
                if (pw <= 0 || ph <= 0) continue;
                int rowLen = (int)(((long)pw * bpp + 7) / 8);
                // Each pass starts with a fresh previous row of zeros.
                for (int y = 0; y < ph; y++)
                {
                    int cur = pos + 1, prev = y == 0 ? -1 : cur - rowLen - 1;
                    if (!Unfilter(raw, raw[pos], cur, prev, rowLen, fbpp)) return null;
                    int oy = ps[1] + y * ps[3];
                    for (int x = 0; x < pw; x++)
                    {
                        for (int c = 0; c < chans; c++)
                        {
                            long bit = ((long)x * chans + c) * depth;
                            s[c] = depth == 16 ? raw[cur + bit / 8] << 8 | raw[cur + bit / 8 + 1]
                                : depth == 8 ? raw[cur + bit / 8]
                                : raw[cur + (bit >> 3)] >> (8 - depth - (int)(bit & 7)) & max;
                        }
                        long i = (long)oy * width + ps[0] + x * ps[2];
                        Pixel(d, i, type, depth, max, s, plte, trns);
                    }
                    pos += rowLen + 1;
                }
            }
            return d;
        }

        // One pixel's samples at their original depth into 8-bit colour and alpha. The tRNS key colour
        // is compared at the original depth, before any reduction.
        private static void Pixel(Decoded d, long i, int type, int depth, int max, int[] s, byte[] plte, byte[] trns)
        {
            byte Scale(int v) => depth == 16 ? (byte)(v >> 8) : depth == 8 ? (byte)v : (byte)(v * 255 / max);
            switch (type)
            {
                case 0:
                    d.Pixels[i] = Scale(s[0]);
                    if (d.Alpha != null) d.Alpha[i] = (byte)(s[0] == (trns[0] << 8 | trns[1]) ? 0 : 255);
                    break;
                case 4:
                    d.Pixels[i] = Scale(s[0]);
                    d.Alpha[i] = Scale(s[1]);
                    break;
                case 3:
                    // An index past the palette's end is drawn black.
                    int k = s[0];
                    if (3 * k + 2 < plte.Length) { d.Pixels[3 * i] = plte[3 * k]; d.Pixels[3 * i + 1] = plte[3 * k + 1]; d.Pixels[3 * i + 2] = plte[3 * k + 2]; }
                    if (d.Alpha != null) d.Alpha[i] = k < trns.Length ? trns[k] : (byte)255;
                    break;
                default:
                    d.Pixels[3 * i] = Scale(s[0]); d.Pixels[3 * i + 1] = Scale(s[1]); d.Pixels[3 * i + 2] = Scale(s[2]);
                    if (type == 6) d.Alpha[i] = Scale(s[3]);
                    else if (d.Alpha != null)
                        d.Alpha[i] = (byte)(s[0] == (trns[0] << 8 | trns[1]) && s[1] == (trns[2] << 8 | trns[3]) &&
                                            s[2] == (trns[4] << 8 | trns[5]) ? 0 : 255);
                    break;
            }
        }

        // Reverses one row's filter in place; prev is the start of the previous row's bytes, or -1 on
        // a pass's first row.
        private static bool Unfilter(byte[] r, int f, int cur, int prev, int n, int bpp)
        {
            switch (f)
            {
                case 0: return true;
                case 1:
                    for (int i = bpp; i < n; i++) r[cur + i] += r[cur + i - bpp];
                    return true;
                case 2:
                    if (prev >= 0) for (int i = 0; i < n; i++) r[cur + i] += r[prev + i];
                    return true;
                case 3:
                    for (int i = 0; i < n; i++)
                    {
                        int a = i >= bpp ? r[cur + i - bpp] : 0, b = prev >= 0 ? r[prev + i] : 0;
                        r[cur + i] += (byte)((a + b) >> 1);
                    }
                    return true;
                case 4:
                    for (int i = 0; i < n; i++)
                    {
                        int a = i >= bpp ? r[cur + i - bpp] : 0, b = prev >= 0 ? r[prev + i] : 0;
                        int c = i >= bpp && prev >= 0 ? r[prev + i - bpp] : 0;
                        int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                        r[cur + i] += (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c);
                    }
                    return true;
                default: return false;
            }
        }
    }
}
