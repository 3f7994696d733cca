using System.Text;
using Docxpdf.Fonts;
using UglyToad.PdfPig;
using Xunit;

namespace Docxpdf.Tests;

/// <summary>TrueType faces, subset embedding and the standard-font fallback, through FontRegistry and PdfCanvas.</summary>
[Collection("FontLibrary")]
public class FontsTests
{
    const string DejaVu = "/usr/share/fonts/truetype/dejavu";
    const string DejaVuSans = DejaVu + "/DejaVuSans.ttf";

    /// <summary>One page with one line of text in the given registered font.</summary>
    static byte[] DrawLine(string font, string text)
        => TestDocx.Pdf(c => { c.SetPageSize(300, 100); c.SetFont(font, 12); c.DrawString(10, 50, text); c.ShowPage(); });

    [Fact]
    public void InstalledFaceMeasuresWithItsAdvanceWidths()
    {
        var face = new FontLibrary(new[] { DejaVu }).Find("DejaVu Sans", false, false);
        string name = face.Register();
        // DejaVu Sans advances (units of 2048): H 1540, e 1260, l 569, o 1253, space 651, é 1260.
        Assert.Equal((1540 + 1260 + 569 * 2 + 1253 + 651 + 1260) / 2048.0 * 10,
            FontRegistry.StringWidth("Hello é", name, 10), 9);
    }

    [Fact]
    public void EmbeddedSubsetIsSmallAndReadsBack()
    {
        string name = new FontLibrary(new[] { DejaVu }).Find("DejaVu Sans", false, false).Register();
        var pdf = DrawLine(name, "Café olé");
        string raw = Encoding.Latin1.GetString(pdf);
        int at = raw.IndexOf("/Length1 ", StringComparison.Ordinal);
        Assert.True(at > 0, "no /FontFile2 stream");
        long length1 = long.Parse(raw.Substring(at + 9, raw.IndexOfAny(new[] { ' ', '/', '>' }, at + 9) - at - 9));
        Assert.InRange(length1, 1000, new FileInfo(DejaVuSans).Length / 20);
        Assert.Equal("Café olé", TestDocx.PageTexts(pdf)[0]);
    }

    [Fact]
    public void SubsetPullsInCompositeParts()
    {
        var data = TtfData.Load(DejaVuSans, 0);
        // "é" is a composite of "e" (gid 72) and "acute"; "H" (gid 43) is not used.
        var sub = TtfSubset.Build(data.ReadFileBytes(), data, new[] { data.GlyphFor('é') });
        int Table(string tag)
        {
            for (int i = 0; i < BeReader.U16(sub, 4); i++)
                if (Encoding.ASCII.GetString(sub, 12 + 16 * i, 4) == tag) return (int)BeReader.U32(sub, 12 + 16 * i + 8);
            return -1;
        }
        int loca = Table("loca");
        uint GlyphLength(int gid) => BeReader.U32(sub, loca + 4 * gid + 4) - BeReader.U32(sub, loca + 4 * gid);
        Assert.True(GlyphLength(data.GlyphFor('e')) > 0);
        Assert.True(GlyphLength(data.GlyphFor('é')) > 0);
        Assert.Equal(0u, GlyphLength(data.GlyphFor('H')));
        // The whole-file checksum of a font with a correct checkSumAdjustment is 0xB1B0AFBA.
        uint sum = 0;
        for (int i = 0; i < sub.Length; i += 4) sum = unchecked(sum + BeReader.U32(sub, i));
        Assert.Equal(0xB1B0AFBAu, sum);
        Assert.Equal(sub, TtfSubset.Build(data.ReadFileBytes(), data, new[] { data.GlyphFor('é') }));
    }

    [Fact]
    public void WithoutInstalledFontsTextFallsBackToStandardFonts()
    {
        var empty = Directory.CreateTempSubdirectory("fonts-empty").FullName;
        var saved = FontRegistry.Library;
        try
        {
            FontRegistry.SetLibrary(new FontLibrary(new[] { empty }));
            Assert.Null(FontRegistry.Library.Find("Arial", false, false));
            string font = FontRegistry.Builtin(false, false);
            Assert.Equal(27.336, FontRegistry.StringWidth("Hello", font, 12), 9);

            using var doc = PdfDocument.Open(DrawLine(font, "a α ✓"));
            var letters = doc.GetPage(1).Letters.Where(l => l.Value != " ").ToList();
            Assert.Equal("aα✓", string.Concat(letters.Select(l => l.Value)));
            Assert.Equal(new[] { "Helvetica", "Symbol", "ZapfDingbats" }, letters.Select(l => l.FontName).ToArray());
        }
        finally
        {
            FontRegistry.SetLibrary(saved);
            Directory.Delete(empty);
        }
    }

    [Fact]
    public void MissingFamilyIsSubstitutedAndRecorded()
    {
        var lib = new FontLibrary(new[] { DejaVu });
        // Verdana has a metric-compatible entry; Times New Roman falls to the serif class default
        // since neither Liberation Serif nor Tinos is in the folder.
        Assert.Equal("DejaVu Sans", lib.Find("Verdana", false, false).Family);
        var serif = lib.Find("Times New Roman", true, false);
        Assert.Equal("DejaVu Serif", serif.Family);
        Assert.True(serif.Bold);
        Assert.Equal("DejaVu Serif", lib.Substitutions["Times New Roman"]);
        Assert.Equal("DejaVu Sans", lib.Substitutions["Verdana"]);
    }

    [Fact]
    public void CffFontIsRejected()
    {
        // A minimal OpenType header with a single 'CFF ' table and no 'glyf'.
        var otf = new byte[12 + 16];
        Encoding.ASCII.GetBytes("OTTO").CopyTo(otf, 0);
        otf[5] = 1;
        Encoding.ASCII.GetBytes("CFF ").CopyTo(otf, 12);
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, otf);
        try
        {
            var e = Assert.Throws<FontLoadException>(() => new FontFace("Cff", false, false, path).Register());
            Assert.Contains("glyf", e.Message);
        }
        finally { File.Delete(path); }
    }
}
