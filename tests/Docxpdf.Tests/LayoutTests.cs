/*
 * Layout tests that build a small document from body XML under a Letter section, parse it, run the
 * layout engine and inspect the placed items on each page. The helpers flatten nested groups into
 * plain text items and measure each item's right edge with the same font metrics the engine uses.
 * Each test then checks geometry: wrapping and justification against the 72 to 540 body, column
 * and page breaks, trailing breaks, overflow onto further pages, right tabs with dot leaders, and
 * words split inside a narrow table cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Docxpdf.Fonts;
using Docxpdf.Layout;
using Docxpdf.Parser;
using Xunit;

namespace Docxpdf.Tests;

public class LayoutTests
{
    // Letter page with one-inch margins: the body runs from x 72 to 540.
    const string Sect = "<w:sectPr><w:pgSz w:w=\"12240\" w:h=\"15840\"/>" +
        "<w:pgMar w:top=\"1440\" w:right=\"1440\" w:bottom=\"1440\" w:left=\"1440\"/>{0}</w:sectPr>";

    /// <summary>
    /// The body XML is placed before the section properties, and sectExtra is substituted into the
    /// {0} slot so a test can add settings such as columns; body itself is never passed through
    /// string.Format, so braces in it are kept as written.
    /// </summary>
    static List<Page> Lay(string body, string sectExtra = "")
        => LayoutEngine.Run(DocxParser.Parse(TestDocx.Docx(body + string.Format(Sect, sectExtra))));

    /// <summary>
    /// Recurses into GroupItem so that text nested at any depth is found alongside top-level items.
    /// </summary>
    static IEnumerable<Item> Flat(IEnumerable<Item> items)
        => items.SelectMany(it => it is GroupItem g ? Flat(g.Items) : new[] { it });

    static List<TextItem> Texts(Page p) => Flat(p.Items).OfType<TextItem>().ToList();

    /// <summary>
    /// Right edge of a placed string, from its X plus its measured width in its font and size.
    /// </summary>
    static double End(TextItem t) => t.X + FontRegistry.StringWidth(t.Text, t.Font, t.Size);

    static string Words(int n) => string.Join(" ", Enumerable.Range(0, n).Select(i => "word" + i));

    [Fact]
    public void JustifiedParagraphWrapsToTheRightMargin()
    {
        var pages = Lay("<w:p><w:pPr><w:jc w:val=\"both\"/></w:pPr><w:r><w:t>" + Words(120) + "</w:t></w:r></w:p>");
        // Items sharing a Y form one visual line; grouping on the exact value relies on every word
        // of a line getting the same baseline.
        var lines = Texts(pages[0]).GroupBy(t => t.Y).OrderBy(g => g.Key).ToList();
        Assert.True(lines.Count > 3);
        foreach (var ln in lines)
        {
            Assert.True(ln.Min(t => t.X) >= 72 - 0.01);
            Assert.True(ln.Max(End) <= 540 + 0.05);
        }
        // Every line but the last is stretched to the margin; the last one is not.
        foreach (var ln in lines.Take(lines.Count - 1)) Assert.Equal(540, ln.Max(End), 1);
        Assert.True(lines[^1].Max(End) < 530);
        // Rejoining the words in X order, line by line, shows that wrapping neither dropped,
        // duplicated nor reordered any word.
        var words = string.Join(" ", lines.SelectMany(l => l.OrderBy(t => t.X)).Select(t => t.Text))
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(Words(120).Split(' '), words);
    }

    [Fact]
    public void ColumnAndPageBreaksMoveTheTextOn()
    {
        var pages = Lay("<w:p><w:r><w:t>one</w:t><w:br w:type=\"column\"/><w:t>two</w:t>" +
                        "<w:br w:type=\"page\"/><w:t>three</w:t></w:r></w:p>",
                        "<w:cols w:num=\"2\" w:space=\"720\"/>");
        Assert.Equal(2, pages.Count);
        var p1 = Texts(pages[0]);
        var one = p1.Single(t => t.Text == "one");
        var two = p1.Single(t => t.Text == "two");
        Assert.Equal(72, one.X, 2);
        Assert.Equal(324, two.X, 2);     // (468 - 36) / 2 + 36 past the left margin
        Assert.Equal(one.Y, two.Y, 2);   // the second column starts at the top
        Assert.Equal("three", Texts(pages[1]).Single().Text);
    }

    [Fact]
    public void TrailingLineBreakKeepsALineForTheMarkButAPageBreakDoesNot()
    {
        var pages = Lay("<w:p><w:r><w:t>a</w:t><w:br/></w:r></w:p>" + TestDocx.Paras("b") +
                        "<w:p><w:r><w:t>c</w:t><w:br w:type=\"page\"/></w:r></w:p>" + TestDocx.Paras("d"));
        var p1 = Texts(pages[0]);
        double a = p1.Single(t => t.Text == "a").Y, b = p1.Single(t => t.Text == "b").Y,
            c = p1.Single(t => t.Text == "c").Y;
        // The trailing plain break leaves an empty line after "a", so the a-to-b step is two line
        // heights while b-to-c is one.
        Assert.Equal(2 * (c - b), b - a, 2);
        Assert.Equal(2, pages.Count);
        // The page break adds no empty line, and "d" starts at the same top position that "a" had
        // on the first page.
        Assert.Equal(a, Texts(pages[1]).Single(t => t.Text == "d").Y, 2);
    }

    [Fact]
    public void LongParagraphContinuesOnTheNextPage()
    {
        var pages = Lay("<w:p><w:r><w:t>" + Words(1500) + "</w:t></w:r></w:p>");
        Assert.True(pages.Count >= 2);
        // Reading each page top to bottom, then left to right, must give back all 1500 words in
        // order.
        var all = pages.SelectMany(p => Texts(p).OrderBy(t => t.Y).ThenBy(t => t.X)).Select(t => t.Text);
        Assert.Equal(Words(1500).Split(' '),
            string.Join(" ", all).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // 792 less the 72-point bottom margin; no text may sit below the body.
        Assert.All(pages, p => Assert.All(Texts(p), t => Assert.True(t.Y < 792 - 72)));
    }

    [Fact]
    public void RightTabWithDotLeaderEndsAtTheStop()
    {
        var pages = Lay("<w:p><w:pPr><w:tabs><w:tab w:val=\"right\" w:leader=\"dot\" w:pos=\"9360\"/></w:tabs></w:pPr>" +
                        "<w:r><w:t>Chapter</w:t><w:tab/><w:t>12</w:t></w:r></w:p>");
        var texts = Texts(pages[0]);
        var num = texts.Single(t => t.Text == "12");
        Assert.Equal(540, End(num), 2);
        // The leader is drawn as a dotted LineItem in the gap between "Chapter" and the number.
        var leader = Flat(pages[0].Items).OfType<LineItem>().Single(l => l.Style == "dotted");
        Assert.True(leader.X1 > End(texts.Single(t => t.Text == "Chapter")));
        Assert.True(leader.X2 < num.X);
    }

    [Fact]
    public void WordWiderThanANarrowCellIsSplit()
    {
        const string word = "Pneumonoultramicroscopicsilicovolcanoconiosis";
        var pages = Lay("<w:tbl><w:tblGrid><w:gridCol w:w=\"1000\"/></w:tblGrid><w:tr><w:tc>" +
                        "<w:tcPr><w:tcW w:w=\"1000\" w:type=\"dxa\"/></w:tcPr>" +
                        "<w:p><w:r><w:t>" + word + "</w:t></w:r></w:p></w:tc></w:tr></w:tbl><w:p/>");
        var pieces = Texts(pages[0]).OrderBy(t => t.Y).ToList();
        Assert.True(pieces.Count > 2);
        Assert.Equal(word, string.Concat(pieces.Select(t => t.Text)));
        // 1000 twips less the default cell margins of 5.4 on each side.
        Assert.All(pieces, t => Assert.True(End(t) <= pieces[0].X + 50 - 10.8 + 0.05));
    }
}
