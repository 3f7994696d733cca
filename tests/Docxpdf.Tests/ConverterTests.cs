/*
 * Builds small Word packages with the TestDocx helpers, runs them through DocxConverter and reads
 * the resulting PDF back with PdfPig. The checks cover text, fonts, positions, pages, annotations
 * and metadata. Each test supplies only the parts it needs, as a dictionary from package path to
 * content, plus relationship entries from Rel. Expected positions are in PDF points with y growing
 * upward, worked from twips (twentieths of a point) and EMU (914400 per inch) in the source XML.
 * The last tests cover strict and malformed XML and the messages for files that are not Word
 * documents.
 */
using System.IO.Compression;
using System.Text;
using UglyToad.PdfPig;
using Xunit;
using static Docxpdf.Tests.TestDocx;

namespace Docxpdf.Tests;

/// <summary>Documents made here go through DocxConverter, and the PDF is read back.</summary>
public class ConverterTests
{
    /// <summary>
    /// Returns an open PdfDocument that the caller must dispose; the conversion result comes back
    /// through r.
    /// </summary>
    static PdfDocument Open(byte[] docx, out ConversionResult r) => PdfDocument.Open(DocxConverter.Convert(docx, out r));

    /// <summary>
    /// Separates pages with newlines and words with single spaces, so a pattern can be counted
    /// across the whole document.
    /// </summary>
    static string AllText(PdfDocument pdf) => string.Join("\n", pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));

    const string Styles = "word/styles.xml";

    [Fact]
    public void ConvertsFromPathFromStreamAndFromBytes()
    {
        byte[] docx = Docx(Paras("Hello world"));
        string dir = Directory.CreateTempSubdirectory().FullName;
        string src = Path.Combine(dir, "in.docx");
        File.WriteAllBytes(src, docx);

        // The path overload writes beside the input, replacing .docx with .pdf.
        ConversionResult r = DocxConverter.Convert(src);
        Assert.Equal(Path.Combine(dir, "in.pdf"), r.OutputPath);
        Assert.Equal(1, r.Pages);
        Assert.Contains("Hello world", PageTexts(File.ReadAllBytes(r.OutputPath))[0]);

        var output = new MemoryStream();
        // The stream overload writes only to the given stream, so OutputPath is null; matching the
        // length of the file written above shows both overloads emit the same number of bytes for
        // the same input.
        r = DocxConverter.Convert(new MemoryStream(docx), output);
        Assert.Null(r.OutputPath);
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "in.pdf")).Length, output.Length);

        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(DocxConverter.Convert(docx), 0, 4));
        // Assert.Throws needs the exact type, so a missing path must surface as
        // ConversionException itself.
        Assert.Throws<ConversionException>(() => DocxConverter.Convert(Path.Combine(dir, "missing.docx")));
    }

    [Fact]
    public void StylesThemeFontsAndRunFormatting()
    {
        // The theme maps major fonts to Cambria and minor fonts to Calibri; styles reach them
        // through majorHAnsi and minorHAnsi.
        string theme = "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"t\"><a:themeElements>" +
            "<a:fontScheme name=\"f\"><a:majorFont><a:latin typeface=\"Cambria\"/></a:majorFont><a:minorFont><a:latin typeface=\"Calibri\"/></a:minorFont></a:fontScheme>" +
            "</a:themeElements></a:theme>";
        // Document defaults use the minor font at 22 half-points, which is 11 pt; Heading1
        // switches to the major font, bold, at 32 half-points, which is 16 pt.
        string styles = Part("styles",
            "<w:docDefaults><w:rPrDefault><w:rPr><w:rFonts w:asciiTheme=\"minorHAnsi\" w:hAnsiTheme=\"minorHAnsi\"/><w:sz w:val=\"22\"/></w:rPr></w:rPrDefault></w:docDefaults>" +
            "<w:style w:type=\"paragraph\" w:styleId=\"Heading1\"><w:name w:val=\"heading 1\"/><w:pPr><w:outlineLvl w:val=\"0\"/></w:pPr>" +
            "<w:rPr><w:rFonts w:asciiTheme=\"majorHAnsi\" w:hAnsiTheme=\"majorHAnsi\"/><w:b/><w:sz w:val=\"32\"/></w:rPr></w:style>");
        string body = "<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr><w:r><w:t>Title</w:t></w:r></w:p>" +
            "<w:p><w:r><w:t xml:space=\"preserve\">plain </w:t></w:r><w:r><w:rPr><w:i/><w:u w:val=\"single\"/><w:color w:val=\"FF0000\"/></w:rPr><w:t>red</w:t></w:r></w:p>";
        using var pdf = Open(Docx(body, new() { [Styles] = styles, ["word/theme/theme1.xml"] = theme },
            Rel("rS", "styles", "styles.xml") + Rel("rT", "theme", "theme/theme1.xml")), out var r);

        var words = pdf.GetPage(1).GetWords().ToList();
        var title = words.First(w => w.Text == "Title").Letters[0];
        // Cambria and Calibri are expected to be replaced by Caladea and Carlito; Contains allows
        // for anything added around the embedded font name.
        Assert.Contains("Caladea-Bold", title.FontName);
        Assert.Equal(16, title.PointSize, 1);
        var red = words.First(w => w.Text == "red").Letters[0];
        Assert.Contains("Carlito-Italic", red.FontName);
        Assert.Equal(11, red.PointSize, 1);
        // Colour FF0000 comes back as RGB 1, 0, 0.
        Assert.Equal((1.0, 0.0, 0.0), red.Color.ToRGBValues());
        // The result records each substitution under the requested family.
        Assert.Equal("Carlito", r.FontSubstitutions["Calibri"]);
    }

    [Fact]
    public void AlignmentSpacingAndLists()
    {
        // numId 1 maps to abstract list 0 (decimal, %1.) and numId 2 to abstract list 1 (bullet);
        // both indent the text 720 twips, or 36 pt, with a 360 twip hanging space for the number.
        string numbering = Part("numbering",
            "<w:abstractNum w:abstractNumId=\"0\"><w:lvl w:ilvl=\"0\"><w:start w:val=\"1\"/><w:numFmt w:val=\"decimal\"/><w:lvlText w:val=\"%1.\"/><w:pPr><w:ind w:left=\"720\" w:hanging=\"360\"/></w:pPr></w:lvl></w:abstractNum>" +
            "<w:abstractNum w:abstractNumId=\"1\"><w:lvl w:ilvl=\"0\"><w:numFmt w:val=\"bullet\"/><w:lvlText w:val=\"\u2022\"/><w:pPr><w:ind w:left=\"720\" w:hanging=\"360\"/></w:pPr></w:lvl></w:abstractNum>" +
            "<w:num w:numId=\"1\"><w:abstractNumId w:val=\"0\"/></w:num><w:num w:numId=\"2\"><w:abstractNumId w:val=\"1\"/></w:num>");
        string Item(int num, string text) => $"<w:p><w:pPr><w:numPr><w:ilvl w:val=\"0\"/><w:numId w:val=\"{num}\"/></w:numPr></w:pPr><w:r><w:t>{text}</w:t></w:r></w:p>";
        string body = "<w:p><w:pPr><w:jc w:val=\"center\"/><w:spacing w:after=\"1440\"/></w:pPr><w:r><w:t>Centred</w:t></w:r></w:p>" +
            Item(1, "first") + Item(1, "second") + Item(2, "bullet");
        using var pdf = Open(Docx(body, new() { ["word/numbering.xml"] = numbering }, Rel("rN", "numbering", "numbering.xml")), out _);
        var words = pdf.GetPage(1).GetWords().ToList();
        var centred = words.First(w => w.Text == "Centred").BoundingBox;
        // 306 is the middle of the text area between the 72 and 540 pt margins: (72 + 540) / 2.
        Assert.Equal(306, (centred.Left + centred.Right) / 2, 0);
        string text = string.Join(" ", words.Select(w => w.Text));
        Assert.Contains("1. first 2. second \u2022 bullet", text);
        // 72 pt spacing after the centred paragraph.
        var first = words.First(w => w.Text == "first").BoundingBox;
        // after=1440 twips is 72 pt; the range allows for the glyph heights between the two
        // measured edges.
        Assert.InRange(centred.Bottom - first.Top, 70, 90);
        // Item text starts at the 72 pt margin plus the 36 pt indent, 108 pt, with the number in
        // the hanging space before it.
        Assert.Equal(72 + 36, words.First(w => w.Text == "first").BoundingBox.Left, 0);
    }

    [Fact]
    public void TablesWithMergedCellsAndRepeatedHeaderRow()
    {
        // Each cell is 2000 twips, or 100 pt, wide; pr adds cell properties such as a span or a
        // vertical merge.
        string Cell(string text, string pr = "") => $"<w:tc><w:tcPr><w:tcW w:w=\"2000\" w:type=\"dxa\"/>{pr}</w:tcPr><w:p><w:r><w:t>{text}</w:t></w:r></w:p></w:tc>";
        // The header row is marked tblHeader, and its only cell spans both grid columns.
        var rows = new StringBuilder("<w:tr><w:trPr><w:tblHeader/></w:trPr>" + Cell("Head", "<w:gridSpan w:val=\"2\"/>") + "</w:tr>");
        rows.Append("<w:tr>" + Cell("tall", "<w:vMerge w:val=\"restart\"/>") + Cell("r1") + "</w:tr>");
        // A vMerge without a value continues the merge begun by restart, so its empty text joins
        // the tall cell above.
        rows.Append("<w:tr>" + Cell("", "<w:vMerge/>") + Cell("r2") + "</w:tr>");
        // Rows 3 to 59 make the table long enough to break onto a second page.
        for (int i = 3; i < 60; i++) rows.Append("<w:tr>" + Cell("a" + i) + Cell("b" + i) + "</w:tr>");
        string body = "<w:tbl><w:tblPr><w:tblBorders><w:insideH w:val=\"single\" w:sz=\"4\"/></w:tblBorders></w:tblPr>" +
            "<w:tblGrid><w:gridCol w:w=\"2000\"/><w:gridCol w:w=\"2000\"/></w:tblGrid>" + rows + "</w:tbl>";
        using var pdf = Open(Docx(body), out var r);
        Assert.True(r.Pages >= 2);
        var p1 = pdf.GetPage(1).GetWords().ToList();
        // The merged header spans both columns, the merged cell's rows hold one text.
        Assert.Single(p1, w => w.Text == "tall");
        // The merged cell's text sits in the first row of the merge, level with r1.
        Assert.Equal(p1.First(w => w.Text == "r1").BoundingBox.Bottom - 0, p1.First(w => w.Text == "tall").BoundingBox.Bottom, 0);
        var p2 = pdf.GetPage(2).GetWords().ToList();
        // The header row repeats at the top of page 2, so its text comes first there.
        Assert.Equal("Head", p2[0].Text);
        Assert.Contains(p2, w => w.Text == "b59");
    }

    [Fact]
    public void SectionsOrientationAndColumns()
    {
        // A sectPr inside a paragraph ends the first, portrait section; the body-level sectPr at
        // the end describes the last section, landscape with two columns.
        string body = Paras("portrait") +
            "<w:p><w:pPr><w:sectPr><w:pgSz w:w=\"12240\" w:h=\"15840\"/><w:pgMar w:top=\"1440\" w:right=\"1440\" w:bottom=\"1440\" w:left=\"1440\"/></w:sectPr></w:pPr></w:p>" +
            Paras("left") + "<w:p><w:r><w:br w:type=\"column\"/><w:t>right</w:t></w:r></w:p>" +
            "<w:sectPr><w:pgSz w:w=\"15840\" w:h=\"12240\" w:orient=\"landscape\"/><w:pgMar w:top=\"1440\" w:right=\"1440\" w:bottom=\"1440\" w:left=\"1440\"/><w:cols w:num=\"2\" w:space=\"720\"/></w:sectPr>";
        using var pdf = Open(Docx(body), out var r);
        Assert.Equal(2, r.Pages);
        // 12240 by 15840 twips is 612 by 792 pt; the landscape section swaps the two.
        Assert.Equal((612.0, 792.0), (pdf.GetPage(1).Width, pdf.GetPage(1).Height));
        var p2 = pdf.GetPage(2);
        Assert.Equal((792.0, 612.0), (p2.Width, p2.Height));
        var right = p2.GetWords().First(w => w.Text == "right").BoundingBox;
        // The text width is 792 - 144 = 648 pt; two columns with a 36 pt gap are (648 - 36) / 2 =
        // 306 pt each, so the right column starts at 72 + 306 + 36 = 414.
        Assert.Equal(72 + (648 - 36) / 2 + 36, right.Left, 0);
        // The column break puts right at the top of the second column, level with left.
        Assert.Equal(p2.GetWords().First(w => w.Text == "left").BoundingBox.Top, right.Top, 0);
    }

    [Fact]
    public void HeadersFootersAndPageFields()
    {
        string Hdr(string root, string text) => Part(root, $"<w:p><w:r><w:t>{text}</w:t></w:r></w:p>");
        // The footer holds a simple PAGE field and a complex NUMPAGES field, whose stale cached
        // results 1 and 9 must be replaced by real numbers.
        string footer = Part("ftr", "<w:p><w:r><w:t xml:space=\"preserve\">Page </w:t></w:r><w:fldSimple w:instr=\" PAGE \"><w:r><w:t>1</w:t></w:r></w:fldSimple>" +
            "<w:r><w:t xml:space=\"preserve\"> of </w:t></w:r><w:r><w:fldChar w:fldCharType=\"begin\"/></w:r><w:r><w:instrText>NUMPAGES</w:instrText></w:r>" +
            "<w:r><w:fldChar w:fldCharType=\"separate\"/></w:r><w:r><w:t>9</w:t></w:r><w:r><w:fldChar w:fldCharType=\"end\"/></w:r></w:p>");
        string brk = "<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>";
        // Two page breaks give three pages; titlePg selects the first header for page 1, and
        // evenAndOddHeaders in settings selects the even header for page 2 and the default header
        // for page 3.
        string body = Paras("one") + brk + Paras("two") + brk + Paras("three") +
            "<w:sectPr><w:headerReference w:type=\"first\" r:id=\"h1\"/><w:headerReference w:type=\"default\" r:id=\"h2\"/><w:headerReference w:type=\"even\" r:id=\"h3\"/>" +
            "<w:footerReference w:type=\"default\" r:id=\"f1\"/><w:footerReference w:type=\"first\" r:id=\"f1\"/><w:footerReference w:type=\"even\" r:id=\"f1\"/><w:titlePg/></w:sectPr>";
        var parts = new Dictionary<string, object>
        {
            ["word/header1.xml"] = Hdr("hdr", "FirstHeader"), ["word/header2.xml"] = Hdr("hdr", "OddHeader"),
            ["word/header3.xml"] = Hdr("hdr", "EvenHeader"), ["word/footer1.xml"] = footer,
            ["word/settings.xml"] = Part("settings", "<w:evenAndOddHeaders/>"),
        };
        string rels = Rel("h1", "header", "header1.xml") + Rel("h2", "header", "header2.xml") + Rel("h3", "header", "header3.xml") +
            Rel("f1", "footer", "footer1.xml") + Rel("s", "settings", "settings.xml");
        using var pdf = Open(Docx(body, parts, rels), out var r);
        var texts = pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
        Assert.Equal(3, texts.Count);
        Assert.Contains("FirstHeader", texts[0]);
        Assert.Contains("EvenHeader", texts[1]);
        Assert.Contains("OddHeader", texts[2]);
        // Both fields are worked out per page, giving 2 of 3 rather than the cached 1 of 9.
        Assert.Contains("Page 2 of 3", texts[1]);
        Assert.Contains("Page 3 of 3", texts[2]);
    }

    [Fact]
    public void FootnotesAndEndnotes()
    {
        // Builds a note whose first run holds its own reference mark, followed by the note text.
        string Note(string kind, string id, string text) =>
            $"<w:{kind} w:id=\"{id}\"><w:p><w:r><w:rPr><w:vertAlign w:val=\"superscript\"/></w:rPr><w:{kind}Ref/></w:r><w:r><w:t xml:space=\"preserve\"> {text}</w:t></w:r></w:p></w:{kind}>";
        string body = "<w:p><w:r><w:t>Body</w:t></w:r><w:r><w:rPr><w:vertAlign w:val=\"superscript\"/></w:rPr><w:footnoteReference w:id=\"1\"/></w:r>" +
            "<w:r><w:t xml:space=\"preserve\"> more</w:t></w:r><w:r><w:endnoteReference w:id=\"1\"/></w:r></w:p>";
        var parts = new Dictionary<string, object>
        {
            ["word/footnotes.xml"] = Part("footnotes", Note("footnote", "1", "FootText")),
            ["word/endnotes.xml"] = Part("endnotes", Note("endnote", "1", "EndText")),
        };
        using var pdf = Open(Docx(body, parts, Rel("fn", "footnotes", "footnotes.xml") + Rel("en", "endnotes", "endnotes.xml")), out _);
        var words = pdf.GetPage(1).GetWords().ToList();
        var foot = words.First(w => w.Text.Contains("FootText")).BoundingBox;
        var end = words.First(w => w.Text.Contains("EndText")).BoundingBox;
        // With y growing upward, the footnote sits near the bottom of the page, while the endnote
        // follows the short body text near the top.
        Assert.True(foot.Bottom < 150, "footnote at the foot of the page");
        Assert.True(end.Bottom > 500, "endnote after the body text");
        // Joining the words without spaces checks that the reference number 1 is drawn right
        // before the note text.
        Assert.Contains("1FootText", string.Concat(words.Select(w => w.Text)));
    }

    [Fact]
    public void LinksBookmarksOutlineAndDocumentInfo()
    {
        string styles = Part("styles", "<w:style w:type=\"paragraph\" w:styleId=\"Heading1\"><w:name w:val=\"heading 1\"/><w:pPr><w:outlineLvl w:val=\"0\"/></w:pPr></w:style>" +
            "<w:style w:type=\"paragraph\" w:styleId=\"Heading2\"><w:name w:val=\"heading 2\"/><w:pPr><w:outlineLvl w:val=\"1\"/></w:pPr></w:style>");
        string core = "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">" +
            "<dc:title>The Title</dc:title><dc:creator>Ann Author</dc:creator></cp:coreProperties>";
        string H(string style, string text, string mark) =>
            $"<w:p><w:pPr><w:pStyle w:val=\"{style}\"/></w:pPr><w:bookmarkStart w:id=\"0\" w:name=\"{mark}\"/><w:r><w:t>{text}</w:t></w:r><w:bookmarkEnd w:id=\"0\"/></w:p>";
        // One hyperlink leads outside through relationship L1, and the other leads to the bookmark
        // later on page 2.
        string body = "<w:p><w:hyperlink r:id=\"L1\"><w:r><w:t>site</w:t></w:r></w:hyperlink><w:r><w:t xml:space=\"preserve\"> </w:t></w:r>" +
            "<w:hyperlink w:anchor=\"later\"><w:r><w:t>jump</w:t></w:r></w:hyperlink></w:p>" +
            H("Heading1", "Chapter", "ch") + "<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>" + H("Heading2", "Section", "later");
        // The package relationships are replaced to add the core-properties part, which supplies
        // the PDF title and author.
        var parts = new Dictionary<string, object>
        {
            [Styles] = styles, ["docProps/core.xml"] = core,
            ["_rels/.rels"] = "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>" +
                "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties\" Target=\"docProps/core.xml\"/></Relationships>",
        };
        using var pdf = Open(Docx(body, parts, Rel("rS", "styles", "styles.xml") + Rel("L1", "hyperlink", "https://example.org/", true)), out _);
        Assert.Equal("The Title", pdf.Information.Title);
        Assert.Equal("Ann Author", pdf.Information.Author);
        var links = pdf.GetPage(1).GetHyperlinks();
        Assert.Contains(links, l => l.Uri == "https://example.org/" && l.Text.Contains("site"));
        // The internal link becomes an annotation with a GoTo action.
        Assert.Contains(pdf.GetPage(1).ExperimentalAccess.GetAnnotations(), a => a.Action is UglyToad.PdfPig.Actions.GoToAction);
        Assert.True(pdf.TryGetBookmarks(out var bookmarks));
        // Headings at outline levels 0 and 1 build an outline with one root and one child.
        var chapter = Assert.Single(bookmarks.Roots);
        Assert.Equal("Chapter", chapter.Title);
        Assert.Equal("Section", Assert.Single(chapter.Children).Title);
    }

    /// <summary>
    /// Wraps inner in an inline drawing of cx by cy EMU; 914400 EMU is one inch, or 72 pt.
    /// </summary>
    static string Graphic(string uri, string inner, long cx = 914400, long cy = 914400) =>
        $"<w:p><w:r><w:drawing><wp:inline><wp:extent cx=\"{cx}\" cy=\"{cy}\"/><wp:docPr id=\"1\" name=\"g\"/><a:graphic><a:graphicData uri=\"{uri}\">{inner}</a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>";

    /// <summary>
    /// A rectangular picture whose blip points at relationship rid.
    /// </summary>
    static string Picture(string rid) => Graphic("http://schemas.openxmlformats.org/drawingml/2006/picture",
        $"<pic:pic><pic:nvPicPr><pic:cNvPr id=\"1\" name=\"p\"/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed=\"{rid}\"/></pic:blipFill>" +
        "<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"914400\" cy=\"914400\"/></a:xfrm><a:prstGeom prst=\"rect\"/></pic:spPr></pic:pic>");

    [Fact]
    public void PicturesMetafilesChartsAndEquations()
    {
        string chart = "<c:chartSpace xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><c:chart>" +
            "<c:title><c:tx><c:rich><a:p><a:r><a:t>Sales</a:t></a:r></a:p></c:rich></c:tx></c:title><c:plotArea><c:barChart><c:barDir val=\"col\"/><c:grouping val=\"clustered\"/>" +
            "<c:ser><c:idx val=\"0\"/><c:tx><c:strRef><c:f>S!B1</c:f><c:strCache><c:ptCount val=\"1\"/><c:pt idx=\"0\"><c:v>North</c:v></c:pt></c:strCache></c:strRef></c:tx><c:cat><c:strLit><c:ptCount val=\"2\"/><c:pt idx=\"0\"><c:v>Q1</c:v></c:pt><c:pt idx=\"1\"><c:v>Q2</c:v></c:pt></c:strLit></c:cat>" +
            "<c:val><c:numLit><c:ptCount val=\"2\"/><c:pt idx=\"0\"><c:v>10</c:v></c:pt><c:pt idx=\"1\"><c:v>35</c:v></c:pt></c:numLit></c:val></c:ser></c:barChart></c:plotArea>" +
            "<c:legend><c:legendPos val=\"b\"/></c:legend></c:chart></c:chartSpace>";
        string math = "<w:p><m:oMath><m:f><m:num><m:r><m:t>a</m:t></m:r></m:num><m:den><m:r><m:t>b</m:t></m:r></m:den></m:f><m:r><m:t>+x</m:t></m:r></m:oMath></w:p>";
        // An EMF built with the MetafileTests helpers, whose text record draws Vectors; the test
        // expects that text on the page.
        byte[] emf = MetafileTests.Emf(MetafileTests.R(82, 1, MetafileTests.LogFontW(-10, "Arial")), MetafileTests.R(37, 1),
            MetafileTests.R(84, 0, 0, 0, 0, 1, 0, 0, 10, 20, 7, 76, 0, 0, 0, 0, 0, 0, "Vectors"));
        // The same chart again inside a drawing group, as a graphicFrame with its own xfrm.
        string group = Graphic("http://schemas.microsoft.com/office/word/2010/wordprocessingGroup",
            "<wpg:wgp xmlns:wpg=\"http://schemas.microsoft.com/office/word/2010/wordprocessingGroup\"><wpg:grpSpPr/><wpg:graphicFrame>" +
            "<wpg:cNvPr id=\"2\" name=\"c\"/><wpg:cNvFrPr/><wpg:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"914400\" cy=\"685800\"/></wpg:xfrm>" +
            "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/chart\"><c:chart r:id=\"ch\"/></a:graphicData></a:graphic>" +
            "</wpg:graphicFrame></wpg:wgp>", 914400, 685800);
        // Picture img appears twice, and bad and emf once each; the chart appears inside the group
        // and again inline at 3657600 by 2743200 EMU, which is 288 by 216 pt.
        string body = group + Picture("img") + Picture("img") + Picture("bad") + Picture("emf") +
            Graphic("http://schemas.openxmlformats.org/drawingml/2006/chart", "<c:chart r:id=\"ch\"/>", 3657600, 2743200) + math;
        var parts = new Dictionary<string, object>
        {
            ["word/media/a.png"] = ImagesTests.Png(4, 3, 8, 0, new byte[15]), ["word/media/b.png"] = new byte[] { 137, 80, 78, 71, 1, 2, 3 },
            ["word/charts/chart1.xml"] = chart, ["word/media/c.emf"] = emf,
        };
        string rels = Rel("img", "image", "media/a.png") + Rel("emf", "image", "media/c.emf") + Rel("bad", "image", "media/b.png") + Rel("ch", "chart", "charts/chart1.xml");
        using var pdf = Open(Docx(body, parts, rels), out var r);
        var page = pdf.GetPage(1);
        var images = page.GetImages().ToList();
        // Only the two a.png pictures become images: bad is dropped with a warning, and the EMF
        // adds no image.
        Assert.Equal(2, images.Count);
        // One inch, or 72 pt, wide, keeping the PNG's own four samples across.
        Assert.Equal(72, images[0].Bounds.Width, 0);
        Assert.Equal(4, images[0].WidthInSamples);
        Assert.Contains("Some images could not be read and were left out.", r.Warnings);
        string text = string.Join(" ", page.GetWords().Select(w => w.Text));
        Assert.Contains("Sales", text);
        Assert.Contains("Vectors", text);
        Assert.Contains("North", text);
        Assert.Contains("Q2", text);
        var letters = page.Letters.Select(l => l.Value).ToList();
        // LastIndexOf picks the equation's letters, which come after the chart text that also
        // contains an a.
        int a = letters.LastIndexOf("a"), b = letters.LastIndexOf("b");
        Assert.True(page.Letters[a].GlyphRectangle.Bottom > page.Letters[b].GlyphRectangle.Top, "numerator above denominator");
        // Sales appears twice, once for the grouped chart and once for the inline chart.
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Count(AllText(pdf), "Sales"));
    }

    [Fact]
    public void RightToLeftParagraph()
    {
        // bidi makes the paragraph right-to-left, and rtl marks the run.
        string body = "<w:p><w:pPr><w:bidi/></w:pPr><w:r><w:rPr><w:rtl/></w:rPr><w:t>\u05E9\u05DC\u05D5\u05DD \u05E2\u05D5\u05DC\u05DD</w:t></w:r></w:p>";
        using var pdf = Open(Docx(body), out _);
        var words = pdf.GetPage(1).GetWords().ToList();
        var letters = pdf.GetPage(1).Letters;
        // Right-aligned at the right margin, the first logical word drawn rightmost.
        Assert.Equal(540, letters.Max(l => l.GlyphRectangle.Right), 0);
        Assert.True(letters.First(l => l.Value == "\u05E9").GlyphRectangle.Left > letters.First(l => l.Value == "\u05E2").GlyphRectangle.Left);
    }

    [Fact]
    public void StrictOoxmlAndMalformedXmlAreRead()
    {
        // Strict OOXML uses its own namespaces for both the document element and the
        // officeDocument relationship type.
        byte[] strict = Docx("", new()
        {
            ["word/document.xml"] = "<?xml version=\"1.0\"?><w:document xmlns:w=\"http://purl.oclc.org/ooxml/wordprocessingml/main\"><w:body><w:p><w:r><w:t>Strict</w:t></w:r></w:p></w:body></w:document>",
            ["_rels/.rels"] = "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://purl.oclc.org/ooxml/officeDocument/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>",
        });
        Assert.Contains("Strict", PageTexts(DocxConverter.Convert(strict))[0]);

        byte[] broken = Docx("", new()
        {
            ["word/document.xml"] = $"<?xml version=\"1.0\"?><w:document xmlns:w=\"{W}\"><w:body><w:p><w:r><w:t>Broken & bent</w:t></w:r></w:p><w:p><w:r><w:t>tail</w:t></w:body>",
        });
        string text = PageTexts(DocxConverter.Convert(broken))[0];
        Assert.Contains("Broken", text);
        Assert.Contains("tail", text);

        // A DOCTYPE declares w:jc's w:val a token after an attribute with a plain default, so its
        // blanks are trimmed and the paragraph is centred.
        byte[] declared = Docx("", new()
        {
            ["word/document.xml"] = $"<?xml version=\"1.0\"?><!DOCTYPE w:document [<!ATTLIST w:jc w:x CDATA \"d\" w:val NMTOKEN #IMPLIED>]>" +
                $"<w:document xmlns:w=\"{W}\"><w:body><w:p><w:pPr><w:jc w:val=\"  center \"/></w:pPr><w:r><w:t>Mid</w:t></w:r></w:p></w:body></w:document>",
        });
        using var pdf = PdfDocument.Open(DocxConverter.Convert(declared));
        var mid = pdf.GetPage(1).GetWords().Single().BoundingBox;
        // The trimmed center value centres the single word at 306.
        Assert.Equal(306, (mid.Left + mid.Right) / 2, 0);

        // Xml.Find locates an element by its prefixed name in a diagram drawing part.
        var drawing = Docxpdf.Parser.Xml.ParseXml(Encoding.UTF8.GetBytes(
            "<dsp:drawing xmlns:dsp=\"http://schemas.microsoft.com/office/drawing/2008/diagram\"><dsp:spTree/></dsp:drawing>"));
        Assert.NotNull(Docxpdf.Parser.Xml.Find(drawing, "dsp:spTree"));
    }

    [Fact]
    public void ValidatorMessages()
    {
        // Returns the message of the ConversionException thrown for the given bytes.
        string Message(byte[] data) => Assert.Throws<ConversionException>(() => DocxConverter.Convert(data)).Message;
        // These leading bytes must be reported as a legacy or password-protected document.
        byte[] ole = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0, 0, 0, 0 };
        Assert.Contains("legacy .doc file or a password-protected document", Message(ole));
        // An EncryptedPackage entry in an otherwise valid package is reported as password
        // protection.
        Assert.Equal("The document is password-protected.", Message(Docx(Paras("x"), new() { ["EncryptedPackage"] = new byte[] { 1, 2 } })));
        // Bytes passed without a file name are called document in the message.
        Assert.Equal("Not a .docx file (not a ZIP package): document", Message(Encoding.ASCII.GetBytes("plain text, not a package")));
        var zip = new MemoryStream();
        // A valid ZIP holding only other.txt has no main document part.
        using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true)) z.CreateEntry("other.txt");
        Assert.Equal("No main document part found; not a Word document.", Message(zip.ToArray()));
    }
}
