/*
 * Exercises the shared text, numbering, shape and chart helpers directly with fixed inputs and
 * expected outputs. Bidi is checked for character and string direction, Arabic shaping and word
 * reordering; NumFmt for Roman, letter and ordinal-text list numbers; Geometry for preset shape
 * paths and number parsing; ChartPy for Python-style number formatting.
 */
using Xunit;

namespace Docxpdf.Tests;

/// <summary>The shared helpers at work through the code that uses them.</summary>
public class SharedHelpersTests
{
    [Fact]
    public void MixedArabicHebrewEnglishLineIsShapedAndReordered()
    {
        // "abc" then Hebrew shalom then Arabic salam, in an RTL paragraph.
        string line = "abc \u05E9\u05DC\u05D5\u05DD \u0633\u0644\u0627\u0645";
        // The line begins with Latin letters and is expected to read left to right overall.
        Assert.Equal('L', Bidi.TextDir(line));
        Assert.Equal('R', Bidi.CharDir(0x05E9));
        Assert.Equal('R', Bidi.CharDir(0x0633));
        Assert.Equal('N', Bidi.CharDir('5'));
        // A digit on its own is neutral, yet a string of digits alone is expected to resolve to
        // left to right.
        Assert.Equal('L', Bidi.TextDir("123"));

        // Seen isolated-initial, lam-alef ligature final: three glyphs for four letters.
        Assert.Equal("\uFEB3\uFEFC", Bidi.ShapeArabic("\u0633\u0644\u0627").Substring(0, 2));

        // Each word is paired with its own direction before reordering.
        var words = line.Split(' ').Select(w => (Bidi.TextDir(w), w)).ToList();
        // In a right-to-left paragraph the whole word order is reversed; in a left-to-right one
        // "abc" stays first and only the run of right-to-left words is reversed.
        Assert.Equal(new[] { "\u0633\u0644\u0627\u0645", "\u05E9\u05DC\u05D5\u05DD", "abc" }, Bidi.Reorder(words, true));
        Assert.Equal(new[] { "abc", "\u0633\u0644\u0627\u0645", "\u05E9\u05DC\u05D5\u05DD" }, Bidi.Reorder(words, false));
    }

    [Fact]
    public void ListNumberFormats()
    {
        Assert.Equal("xiv", NumFmt.FormatNumber(14, "lowerRoman"));
        Assert.Equal("MCMXC", NumFmt.FormatNumber(1990, "upperRoman"));
        // Letters repeat once past Z, so 27 is "AA" and 28 is "BB".
        Assert.Equal("BB", NumFmt.FormatNumber(28, "upperLetter"));
        // An unknown format falls back to plain decimal.
        Assert.Equal("7", NumFmt.FormatNumber(7, "nonsense"));
        Assert.Equal("Twenty-first", NumFmt.FormatNumber(21, "ordinalText"));
        Assert.Equal("One hundred twelfth", NumFmt.FormatNumber(112, "ordinalText"));
        Assert.Equal("Fortieth", NumFmt.FormatNumber(40, "ordinalText"));
    }

    [Fact]
    public void PentagonFlaggedAsHomePlateIsDrawnAsOne()
    {
        var flag = new Dictionary<string, double> { ["_homeplate"] = 1 };
        // Joins every path command's coordinates into one string so that two whole paths can be
        // compared.
        string Points(string name, Dictionary<string, double> adj = null) =>
            string.Join(" ", Geometry.PresetPath(name, 100, 50, adj).SelectMany(c => c.A));
        Assert.Equal(Points("homePlate", flag), Points("pentagon", flag));
        // Without the flag, the two presets give different outlines.
        Assert.NotEqual(Points("homePlate"), Points("pentagon"));
    }

    [Fact]
    public void ChartNumbersFormatLikePython()
    {
        Assert.Equal("1e-05", ChartPy.Pct12g(0.00001));
        Assert.Equal("1234567", ChartPy.Pct12g(1234567));
        // Python rounds 2.5 half to even, giving "2" rather than "3".
        Assert.Equal("2", ChartPy.Pct0f(2.5));
        // Like Python's float(), surrounding whitespace is ignored and non-numeric text throws.
        Assert.Equal(1.5, Geometry.PyFloat(" 1.5 "));
        Assert.Throws<FormatException>(() => Geometry.PyFloat("x"));
    }
}
