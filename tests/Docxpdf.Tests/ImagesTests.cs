/*
 * Builds PNG, JPEG and TIFF bytes in memory and checks how they come out as PDF image objects,
 * either from RasterImage.Load(...).Source.ToPdf() or by drawing them with TestDocx.Pdf and
 * reading the page back with PdfPig. PNG streams come from Png, which wraps rows made by Filter in
 * chunks written by Chunk, each with a checksum from Crc. Prepare fails the test on any warning.
 * The damaged-input test instead collects warnings, so it can require null and a single "badimage"
 * for each input.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Docxpdf.Imaging;
using Docxpdf.Parser;
using Docxpdf.Pdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Xunit;

namespace Docxpdf.Tests;

/// <summary>Raster pictures: PNG, JPEG and TIFF read by RasterImage and written as PDF image objects.</summary>
public class ImagesTests
{
    // A 4x3 greyscale baseline JPEG made by cjpeg.
    const string Jpeg4x3 = "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABALDA4MChAODQ4SERATGCgaGBYWGDEjJR0oOjM9PDkzODdASFxOQERXRTc4UG1RV19iZ2hnPk1xeXBkeFxlZ2P/wAALCAADAAQBAREA/8QAFAABAAAAAAAAAAAAAAAAAAAABf/EABYQAQEBAAAAAAAAAAAAAAAAAAEAEf/aAAgBAQAAPwAUMv/Z";

    static uint Crc(byte[] b)
    {
        // Bitwise CRC-32 as PNG uses it, with the reflected polynomial 0xEDB88320, a start value
        // of all ones and a final inversion.
        uint c = 0xFFFFFFFF;
        foreach (byte x in b) { c ^= x; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ c >> 1 : c >> 1; }
        return ~c;
    }

    static void Chunk(MemoryStream o, string type, byte[] data)
    {
        // PNG stores integers big-endian, most significant byte first.
        void U32(uint v) { o.WriteByte((byte)(v >> 24)); o.WriteByte((byte)(v >> 16)); o.WriteByte((byte)(v >> 8)); o.WriteByte((byte)v); }
        var td = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        // The length field counts only the data, while the CRC covers the type bytes followed by
        // the data.
        U32((uint)data.Length); o.Write(td); U32(Crc(td));
    }

    /// <summary>A PNG whose image data is the given filtered rows (each with its filter byte).</summary>
    internal static byte[] Png(int w, int h, int depth, int type, byte[] rows, int interlace = 0, byte[] plte = null, byte[] trns = null)
    {
        var o = new MemoryStream();
        o.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        // Width and height take only the low byte of each field, so w and h must be below 256;
        // compression and filter method are 0, and interlace comes from the argument.
        Chunk(o, "IHDR", new byte[] { 0, 0, 0, (byte)w, 0, 0, 0, (byte)h, (byte)depth, (byte)type, 0, 0, (byte)interlace });
        if (plte != null) Chunk(o, "PLTE", plte);
        if (trns != null) Chunk(o, "tRNS", trns);
        var z = new MemoryStream();
        // leaveOpen keeps z usable after the zlib stream is disposed, and disposing it writes the
        // final block before ToArray.
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(rows);
        byte[] zb = z.ToArray();
        // the data split over two IDAT chunks
        Chunk(o, "IDAT", zb[..5]);
        // Splitting after byte 5 makes the reader join consecutive IDAT chunks; any zlib output is
        // longer than that, since it has a 2-byte header and a 4-byte checksum.
        Chunk(o, "IDAT", zb[5..]);
        Chunk(o, "IEND", Array.Empty<byte>());
        return o.ToArray();
    }

    /// <summary>Rows of 8-bit pixels of bpp bytes, each row filtered with the next of the given filters.</summary>
    static byte[] Filter(byte[][] rows, int bpp, params int[] filters)
    {
        var o = new List<byte>();
        for (int y = 0; y < rows.Length; y++)
        {
            // The filters repeat in turn, so a single filter applies to every row.
            int f = filters[y % filters.Length];
            o.Add((byte)f);
            for (int i = 0; i < rows[y].Length; i++)
            {
                // a is the byte bpp to the left, b the byte above and c the one above-left; any of
                // them outside the picture counts as 0.
                int a = i >= bpp ? rows[y][i - bpp] : 0, b = y > 0 ? rows[y - 1][i] : 0, c = i >= bpp && y > 0 ? rows[y - 1][i - bpp] : 0;
                int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                // Type 3 takes the floor of the average. Type 4 is Paeth, which picks whichever of
                // a, b or c is nearest to a+b-c, preferring a, then b, on ties.
                int pred = f switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 };
                // The cast wraps modulo 256, so for example 10 - 30 is stored as 236.
                o.Add((byte)(rows[y][i] - pred));
            }
        }
        return o.ToArray();
    }

    /// <summary>Draws each picture on one page and returns the PDF.</summary>
    static byte[] Draw(params RasterImage[] images)
        => TestDocx.Pdf(c => { for (int i = 0; i < images.Length; i++) c.DrawImage(images[i], 10 + 60 * i, 10, 50, 50); });

    /// <summary>
    /// The warning callback fails the test, so any warning, not just a null result, is an error.
    /// </summary>
    static RasterImage Prepare(byte[] data, Dictionary<string, double> crop = null)
        => Assert.IsType<RasterImage>(DrawingReader.PrepareImage(data, crop, (k, m) => Assert.Fail(k)));

    /// <summary>
    /// These are the decoded samples, not the stored stream bytes.
    /// </summary>
    static byte[] Pixels(IPdfImage im) { Assert.True(im.TryGetBytesAsMemory(out var m)); return m.ToArray(); }

    static byte[] Inflate(PdfImageData d)
    {
        // Checks that the data is Flate-encoded before inflating it.
        Assert.Contains("/FlateDecode", d.Dict);
        using var zs = new ZLibStream(new MemoryStream(d.Data), CompressionMode.Decompress);
        var o = new MemoryStream(); zs.CopyTo(o); return o.ToArray();
    }

    [Fact]
    public void RgbAndRgbaPngsBecomeImagesWithSoftMaskForAlpha()
    {
        // five rows of three RGB pixels, one row per filter type 0-4
        var rgbRows = Enumerable.Range(0, 5).Select(y => Enumerable.Range(0, 9).Select(i => (byte)(y * 40 + i * 23)).ToArray()).ToArray();
        // Colour type 2 is RGB at 3 bytes per pixel, and each row uses one of the five filter
        // types.
        var rgb = Png(3, 5, 8, 2, Filter(rgbRows, 3, 0, 1, 2, 3, 4));
        var rgbaRows = new[] { new byte[] { 255, 0, 0, 255, 0, 255, 0, 0 }, new byte[] { 0, 0, 255, 128, 9, 9, 9, 255 } };
        // Colour type 6 is RGBA at 4 bytes per pixel, and both rows use Paeth.
        var rgba = Png(2, 2, 8, 6, Filter(rgbaRows, 4, 4));

        using var doc = PdfDocument.Open(Draw(Prepare(rgb), Prepare(rgba)));
        var ims = doc.GetPage(1).GetImages().ToList();
        Assert.Equal(2, ims.Count);
        Assert.Equal((3, 5), (ims[0].WidthInSamples, ims[0].HeightInSamples));
        Assert.Equal(rgbRows.SelectMany(r => r).ToArray(), Pixels(ims[0]));
        Assert.Null(ims[0].MaskImage);
        // Alpha is split off: the image keeps three bytes per pixel and the soft mask gets the
        // alpha bytes 255, 0, 128, 255.
        Assert.Equal(new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255, 9, 9, 9 }, Pixels(ims[1]));
        Assert.Equal(new byte[] { 255, 0, 128, 255 }, Pixels(ims[1].MaskImage));
    }

    [Fact]
    public void PaletteLowBitDepthAndInterlacedPngs()
    {
        // 2-bit palette indices 0,1,2,3 in one byte; tRNS makes index 1 transparent, the rest opaque
        var pal = RasterImage.Load(Png(4, 1, 2, 3, new byte[] { 0, 0b00_01_10_11 },
            plte: new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, trns: new byte[] { 255, 0 })).Source.ToPdf();
        // The palette is expanded to RGB. Indices are packed most significant bits first, giving
        // 0, 1, 2, 3. The two-entry tRNS sets alpha 255 and 0 for indices 0 and 1, and the indices
        // beyond it come out opaque.
        Assert.Contains("/DeviceRGB", pal.Dict);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, Inflate(pal));
        Assert.Equal(new byte[] { 255, 0, 255, 255 }, pal.SMask);

        // a 3x3 16-bit grey picture in Adam7 order: passes 1, 4, 5, 6, 7 hold (0,0), (2,0), (0,2)(2,2),
        // (1,0)(1,2), then rows 1 whole; a grey picture takes the high byte of each sample
        byte[] S(params int[] v) => v.SelectMany(x => new byte[] { (byte)x, 0x77 }).ToArray();
        // Each element is one row of a reduced pass image, and pass 6 gives two rows. Passes 2 and
        // 3 start at column 4 and row 4, so they are empty for a 3x3 picture and contribute no
        // bytes at all.
        var passes = new[] { S(0), S(20), S(60, 80), S(10), S(70), S(30, 40, 50) };
        // Every reduced row is prefixed with filter byte 0.
        var data = passes.SelectMany(p => new byte[] { 0 }.Concat(p)).ToArray();
        var il = RasterImage.Load(Png(3, 3, 16, 0, data, interlace: 1)).Source.ToPdf();
        Assert.Contains("/DeviceGray", il.Dict);
        Assert.Equal(new byte[] { 0, 10, 20, 30, 40, 50, 60, 70, 80 }, Inflate(il));
        Assert.Null(il.SMask);
    }

    [Fact]
    public void JpegBytesPassThroughUnchanged()
    {
        byte[] jpg = Convert.FromBase64String(Jpeg4x3);
        using var doc = PdfDocument.Open(Draw(Prepare(jpg)));
        var im = doc.GetPage(1).GetImages().Single();
        Assert.Equal((4, 3), (im.WidthInSamples, im.HeightInSamples));
        // The stored bytes equal the input, so the JPEG is embedded without re-encoding.
        Assert.Equal(jpg, im.RawMemory.ToArray());
        Assert.Contains("DCTDecode", im.ImageDictionary.ToString());
    }

    [Fact]
    public void AdobeCmykJpegGetsInvertingDecodeArray()
    {
        // SOI, APP14 "Adobe", a baseline frame header 2x1 with four components, the start of a scan
        byte[] jpg = { 0xFF, 0xD8, 0xFF, 0xEE, 0, 14, (byte)'A', (byte)'d', (byte)'o', (byte)'b', (byte)'e', 0, 100, 0, 0, 0, 0, 2,
            0xFF, 0xC0, 0, 20, 8, 0, 1, 0, 2, 4, 1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0, 4, 0x11, 0, 0xFF, 0xDA, 0, 2, 0xFF, 0xD9 };
        // The frame header names four components and the APP14 marker is present; the expected
        // result is CMYK with each channel's decode range reversed.
        var d = RasterImage.Load(jpg).Source.ToPdf();
        Assert.Equal((2, 1), (d.Width, d.Height));
        Assert.Contains("/DeviceCMYK", d.Dict);
        Assert.Contains("/Decode [1 0 1 0 1 0 1 0]", d.Dict);
        // The data stays as JPEG and is not Flate-wrapped again.
        Assert.False(d.Compress);
    }

    [Fact]
    public void TiffStripsAreDecodedAndDeflateStopsAtTheStripSize()
    {
        // little-endian, nine IFD entries, then the bytes of a 2x1 RGB strip
        byte[] Tiff(int compression, byte[] strip)
        {
            var o = new MemoryStream();
            void U16(int v) { o.WriteByte((byte)v); o.WriteByte((byte)(v >> 8)); }
            void U32(int v) { U16(v); U16(v >> 16); }
            void Tag(int tag, int type, int value) { U16(tag); U16(type); U32(1); U32(value); }
            // The header is "II*\0" with the first IFD at offset 8, followed by a count of 9
            // entries.
            o.Write("II*\0"u8); U32(8); U16(9);
            // Every tag has count 1 and its value in the 4-byte slot. The tags give width 2,
            // height 1, 8 bits, the compression, photometric 2 (RGB), 3 samples, 1 row per strip
            // and the strip byte count.
            Tag(256, 3, 2); Tag(257, 3, 1); Tag(258, 3, 8); Tag(259, 3, compression); Tag(262, 3, 2);
            // The strip offset is 8 + 2 + 9 * 12 + 4 = 122, which lands right after the next-IFD
            // field.
            Tag(273, 4, 8 + 2 + 9 * 12 + 4); Tag(277, 3, 3); Tag(278, 3, 1); Tag(279, 4, strip.Length);
            U32(0);
            o.Write(strip);
            return o.ToArray();
        }

        using var doc = PdfDocument.Open(Draw(Prepare(Tiff(1, new byte[] { 10, 20, 30, 40, 50, 60 }))));
        var im = doc.GetPage(1).GetImages().Single();
        Assert.Equal((2, 1), (im.WidthInSamples, im.HeightInSamples));
        Assert.Equal(new byte[] { 10, 20, 30, 40, 50, 60 }, Pixels(im));

        // A Deflate strip that would inflate to 32 MB is read only as far as the six bytes it needs.
        var z = new MemoryStream();
        // 32 << 20 is 33,554,432 zero bytes, which compress to a small stream.
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(new byte[32 << 20]);
        byte[] deflated = Tiff(8, z.ToArray());
        long before = GC.GetAllocatedBytesForCurrentThread();
        Prepare(deflated);
        // The count covers only this thread, and a bound of 4 MB is far below the 32 MB a full
        // inflate would need.
        Assert.InRange(GC.GetAllocatedBytesForCurrentThread() - before, 0, 4 << 20);
    }

    [Fact]
    public void CroppedCopyAndSecondLoadShareOneImageObject()
    {
        // A 2x1 8-bit grey picture with filter 0 and pixels 0 and 255.
        var png = Png(2, 1, 8, 0, new byte[] { 0, 0, 255 });
        var full = Prepare(png);
        // "l" = 0.5 cuts off the left half of the picture.
        var half = Prepare(png, new Dictionary<string, double> { ["l"] = 0.5 });
        Assert.Equal(0.5, half.CropLeft);
        byte[] pdf = Draw(full, half);
        // Both the cropped and the full drawing refer to a single image XObject in the file.
        Assert.Equal(1, Regex.Count(Encoding.Latin1.GetString(pdf), "/Subtype /Image"));
        using var doc = PdfDocument.Open(pdf);
        Assert.Equal(2, doc.GetPage(1).GetImages().Count());
    }

    [Fact]
    public void DamagedOrUnknownBytesWarnBadImage()
    {
        var png = Png(2, 1, 8, 0, new byte[] { 0, 0, 255 });
        var inputs = new[]
        {
            png[..^20],                                       // cut short inside the image data
            Png(2, 1, 8, 2, new byte[] { 0, 1, 2, 3, 4, 5 }), // too little data for a 2x1 RGB picture
            Png(2, 1, 8, 0, new byte[] { 7, 0, 255 }),        // no filter type 7
            Convert.FromBase64String(Jpeg4x3)[..60],          // JPEG without a frame header
            Encoding.ASCII.GetBytes("GIF89a......"),
        };
        foreach (var data in inputs)
        {
            var warned = new List<string>();
            // Each bad input must give null and exactly one warning, with the key "badimage".
            Assert.Null(DrawingReader.PrepareImage(data, null, (k, m) => warned.Add(k)));
            Assert.Equal(new[] { "badimage" }, warned);
        }
    }
}
