using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Docxpdf.Imaging;
using Docxpdf.Parser;
using UglyToad.PdfPig;
using Xunit;

namespace Docxpdf.Tests;

/// <summary>EMF and WMF pictures made in code, played by Metafile onto a PdfCanvas and read back.</summary>
public class MetafileTests
{
    /// <summary>A record: ints are 32-bit, shorts 16-bit, strings UTF-16, byte arrays raw; padded to a multiple of 4.</summary>
    internal static byte[] R(int type, params object[] parts)
    {
        var b = new MemoryStream();
        foreach (var p in parts)
        {
            if (p is int i) b.Write(BitConverter.GetBytes(i));
            else if (p is short s) b.Write(BitConverter.GetBytes(s));
            else if (p is string t) b.Write(Encoding.Unicode.GetBytes(t));
            else b.Write((byte[])p);
        }
        while (b.Length % 4 != 0) b.WriteByte(0);
        return BitConverter.GetBytes(type).Concat(BitConverter.GetBytes((int)b.Length + 8)).Concat(b.ToArray()).ToArray();
    }

    /// <summary>
    /// An EMF whose frame is 100 x 50 mm on a device of one pixel per millimetre, so MM_TEXT
    /// units are millimetres; drawn into a 200 x 100 pt box each unit is 2 pt.
    /// </summary>
    internal static byte[] Emf(params byte[][] records)
    {
        var eof = R(14, 0, 16, 20);
        int total = 88 + records.Sum(r => r.Length) + eof.Length;
        var head = R(1, 0, 0, 99, 49, 0, 0, 10000, 5000, 0x464D4520, 0x10000, total, records.Length + 2,
            (short)8, (short)0, 0, 0, 0, 100, 100, 100, 100);
        return head.Concat(records.SelectMany(r => r)).Concat(eof).ToArray();
    }

    /// <summary>A WMF record: 16-bit values, byte arrays raw and padded to a word.</summary>
    static byte[] W(int func, params object[] parts)
    {
        var b = new MemoryStream();
        foreach (var p in parts)
        {
            if (p is int i) b.Write(BitConverter.GetBytes((short)i));
            else { var a = (byte[])p; b.Write(a); if (a.Length % 2 != 0) b.WriteByte(0); }
        }
        return BitConverter.GetBytes((int)(b.Length / 2 + 3)).Concat(BitConverter.GetBytes((short)func)).Concat(b.ToArray()).ToArray();
    }

    /// <summary>A placeable WMF with the bounding box 0,0-1000,500 at 1000 units per inch.</summary>
    static byte[] Wmf(params byte[][] records)
    {
        var o = new MemoryStream();
        o.Write(BitConverter.GetBytes(0x9AC6CDD7));
        foreach (short v in new short[] { 0, 0, 0, 1000, 500, 1000, 0, 0, 0 }) o.Write(BitConverter.GetBytes(v));
        var body = records.SelectMany(r => r).Concat(W(0)).ToArray();
        foreach (short v in new short[] { 1, 9, 0x300 }) o.Write(BitConverter.GetBytes(v));
        o.Write(BitConverter.GetBytes(9 + body.Length / 2));
        o.Write(BitConverter.GetBytes((short)4)); o.Write(BitConverter.GetBytes(64)); o.Write(BitConverter.GetBytes((short)0));
        o.Write(body);
        return o.ToArray();
    }

    internal static byte[] LogFontW(int height, string face)
        => BitConverter.GetBytes(height).Concat(new byte[12]).Concat(BitConverter.GetBytes(400)).Concat(new byte[8])
            .Concat(Encoding.Unicode.GetBytes(face.PadRight(32, '\0'))).ToArray();

    static Metafile Load(byte[] data, Dictionary<string, double> crop = null)
        => Assert.IsType<Metafile>(DrawingReader.PrepareImage(data, crop, (k, m) => Assert.Fail(k)));

    /// <summary>Plays the picture into the box (100, 200, 200 x 100) of a page and returns the PDF.</summary>
    static byte[] Draw(Metafile m)
        => TestDocx.Pdf(c => m.Draw(c, 100, 200, 200, 100));

    /// <summary>All flate streams of the PDF inflated, which includes the page content.</summary>
    static string Content(byte[] pdf)
    {
        string s = Encoding.Latin1.GetString(pdf);
        var sb = new StringBuilder();
        foreach (Match mt in Regex.Matches(s, "stream\r?\n(.*?)endstream", RegexOptions.Singleline))
        {
            try
            {
                using var z = new ZLibStream(new MemoryStream(Encoding.Latin1.GetBytes(mt.Groups[1].Value)), CompressionMode.Decompress);
                var o = new MemoryStream(); z.CopyTo(o);
                sb.Append(Encoding.Latin1.GetString(o.ToArray())).Append('\n');
            }
            catch (InvalidDataException) { }
        }
        return sb.ToString();
    }

    [Fact]
    public void EmfPolygonLineAndTextArePlayedIntoTheBox()
    {
        var emf = Emf(
            R(39, 1, 0, 0x0000FF, 0),                       // red solid brush
            R(37, 1),
            R(38, 2, 0, 0, 0, 0xFF0000),                    // blue pen
            R(37, 2),
            R(86, 0, 0, 0, 0, 3, (short)10, (short)10, (short)90, (short)10, (short)50, (short)40),
            R(27, 0, 45), R(54, 100, 45),
            R(18, 1), R(22, 24), R(24, 0x00FF00),           // transparent, baseline alignment, green text
            R(82, 3, LogFontW(-10, "Arial")), R(37, 3),
            R(84, 0, 0, 0, 0, 1, 0, 0, 10, 20, 5, 76, 0, 0, 0, 0, 0, 0, "Hello"));
        byte[] pdf = Draw(Load(emf));

        string c = Content(pdf);
        Assert.Contains("1 0 0 rg", c);
        Assert.Contains("0 0 1 RG", c);
        // unit (10,10) is 20 pt right of the box and 20 pt below its top; ALTERNATE fills even-odd
        Assert.Matches(@"120 280 m 280 280 l 200 220 l h B\*", c);
        Assert.Contains("100 210 m 300 210 l S", c);
        Assert.Contains("0 1 0 rg", c);
        using var doc = PdfDocument.Open(pdf);
        var letters = doc.GetPage(1).Letters;
        Assert.Equal("Hello", string.Concat(letters.Select(l => l.Value)));
        Assert.Equal(120, letters[0].StartBaseLine.X, 1);
        Assert.Equal(260, letters[0].StartBaseLine.Y, 1);
        Assert.Equal(20, letters[0].PointSize, 1);
    }

    [Fact]
    public void WmfWindowMapsOntoTheBoxAndTextTopAlignedInSymbolFont()
    {
        var wmf = Wmf(
            W(0x020B, 0, 0), W(0x020C, 500, 1000),          // window 1000 x 500 units: 0.2 pt each
            W(0x02FC, 0, new byte[] { 0, 0, 0xFF, 0 }, 0),  // blue brush
            W(0x012D, 0),
            W(0x02FA, 5, 0, 0, new byte[4]),                 // null pen
            W(0x012D, 1),
            W(0x0324, 4, 0, 0, 500, 0, 500, 250, 0, 250),   // polygon over the top-left quarter
            W(0x0102, 1),
            W(0x02FB, -100, 0, 0, 0, 400, 0, 0, 0, 0, Encoding.ASCII.GetBytes("Symbol\0")),
            W(0x012D, 2),
            W(0x0521, 1, new byte[] { (byte)'a' }, 300, 200)); // TEXTOUT "a" at (200, 300), top-left aligned
        byte[] pdf = Draw(Load(wmf));

        string c = Content(pdf);
        Assert.Contains("0 0 1 rg", c);
        Assert.Contains("100 300 m 200 300 l 200 250 l 100 250 l h f*", c);
        using var doc = PdfDocument.Open(pdf);
        var l = Assert.Single(doc.GetPage(1).Letters);
        // Symbol's "a" is alpha; the cell top is at y 300 - 60 = 240, the baseline an ascent lower
        Assert.Equal("α", l.Value);
        Assert.Equal(140, l.StartBaseLine.X, 1);
        Assert.InRange(l.StartBaseLine.Y, 240 - 20, 240 - 12);
        Assert.Equal(20, l.PointSize, 1);
    }

    [Fact]
    public void StretchDibitsBecomesAnImageAndCropClipsTheBox()
    {
        // a 2x2 24-bit bottom-up DIB: bottom row red, green; top row blue, white
        var bmi = new byte[40];
        BitConverter.GetBytes(40).CopyTo(bmi, 0); BitConverter.GetBytes(2).CopyTo(bmi, 4); BitConverter.GetBytes(2).CopyTo(bmi, 8);
        BitConverter.GetBytes((short)1).CopyTo(bmi, 12); BitConverter.GetBytes((short)24).CopyTo(bmi, 14);
        var bits = new byte[] { 0, 0, 255, 0, 255, 0, 0, 0, 255, 0, 0, 255, 255, 255, 0, 0 };
        var emf = Emf(R(81, 0, 0, 0, 0, 50, 0, 0, 0, 2, 2, 80, 40, 120, 16, 0, 0x00CC0020, 50, 25, bmi, bits));
        var m = Load(emf, new Dictionary<string, double> { ["l"] = 0.5 });
        byte[] pdf = Draw(m);

        // the left half is cut: the whole picture is 400 pt wide from x -100, clipped to the box; the
        // bitmap at unit 50 starts at x 100
        Assert.Contains("100 200 200 100 re W n", Content(pdf));
        using var doc = PdfDocument.Open(pdf);
        var im = doc.GetPage(1).GetImages().Single();
        Assert.Equal((2, 2), (im.WidthInSamples, im.HeightInSamples));
        Assert.Equal(100, im.Bounds.Left, 1);
        Assert.Equal(200, im.Bounds.Width, 1);
        Assert.Equal(250, im.Bounds.Bottom, 1);
        Assert.True(im.TryGetBytesAsMemory(out var px));
        Assert.Equal(new byte[] { 0, 0, 255, 255, 255, 255, 255, 0, 0, 0, 255, 0 }, px.ToArray());
    }

    [Fact]
    public void SaveDcRestoresClipAndPenAndWorldTransformScales()
    {
        var emf = Emf(
            R(33),                                          // SaveDC
            R(30, 0, 0, 50, 50),                            // IntersectClipRect
            R(38, 1, 0, 4, 0, 0x0000FF), R(37, 1),          // red pen 4 units wide
            R(35, BitConverter.GetBytes(2f), BitConverter.GetBytes(0f), BitConverter.GetBytes(0f),
                BitConverter.GetBytes(2f), BitConverter.GetBytes(0f), BitConverter.GetBytes(0f)),
            R(27, 0, 0), R(54, 10, 0),                      // doubled by the world transform: 20 units
            R(34, -1),                                      // RestoreDC: no clip, black pen, no transform
            R(27, 0, 5), R(54, 10, 5));
        string c = Content(Draw(Load(emf)));
        Assert.Matches(@"q\n100 300 m 200 300 l 200 200 l 100 200 l h W n\n1 0 0 RG\n16 w", c);
        Assert.Contains("100 300 m 140 300 l S\nQ", c);
        Assert.Matches(@"(?s)Q\n0 0 0 RG\n2 w\n.*100 290 m 120 290 l S", c);
    }

    [Fact]
    public void TruncatedOrDamagedFilesGiveNull()
    {
        var emf = Emf(R(27, 0, 0), R(54, 10, 10));
        var wmf = Wmf(W(0x0214, 0, 0), W(0x0213, 10, 10));
        Assert.NotNull(Metafile.LoadMetafile(emf, null));
        Assert.NotNull(Metafile.LoadMetafile(wmf, null));
        Assert.Null(Metafile.LoadMetafile(emf[..^10], null));           // cut inside the last record
        Assert.Null(Metafile.LoadMetafile(emf[..^20], null));           // cut before EOF
        Assert.Null(Metafile.LoadMetafile(wmf[..^4], null));
        var badSize = (byte[])wmf.Clone();
        BitConverter.GetBytes(1).CopyTo(badSize, 22 + 18);             // a record shorter than its header
        Assert.Null(Metafile.LoadMetafile(badSize, null));
        var warned = new List<string>();
        Assert.Null(DrawingReader.PrepareImage(emf[..60], null, (k, m) => warned.Add(k)));
        Assert.Equal(new[] { "emf" }, warned);
    }
}
