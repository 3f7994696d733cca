/*
 * Tests the chart renderer end to end. Each test builds a chart part from XML fragments and parses
 * it with Charts.ParseChart or ParseChartEx. It then either draws the chart onto a 400 by 300 PDF
 * page and reads the words back with PdfPig, or inspects the drawing primitives directly.
 * ChartPart wraps a plot-area group in the chartSpace root using the namespaces in CNs, and Nums
 * builds the numeric caches for series values.
 */
using System.Text;
using Docxpdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Xunit;

namespace Docxpdf.Tests;

/// <summary>Chart parts parsed with Charts.ParseChart / ParseChartEx, drawn on a PdfCanvas and read
/// back with PdfPig.</summary>
public class ChartsTests
{
    /// <summary>
    /// Declares the c and a prefixes on the root element, so every fragment passed to ChartPart can
    /// use them without declaring them again.
    /// </summary>
    const string CNs = "xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\" " +
        "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"";

    /// <summary>A c:chartSpace part with one chart group and a title and legend.</summary>
    static byte[] ChartPart(string group, string extra = "") => Encoding.UTF8.GetBytes(
        $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><c:chartSpace {CNs}><c:chart>{extra}<c:plotArea>{group}</c:plotArea>" +
        "</c:chart></c:chartSpace>");

    /// <summary>
    /// Writes a numRef whose numCache has ptCount equal to the number of values and one pt per
    /// value, indexed from zero in argument order; tag names the element, such as val, xVal or
    /// yVal.
    /// </summary>
    static string Nums(string tag, params double[] v) =>
        $"<c:{tag}><c:numRef><c:numCache><c:ptCount val=\"{v.Length}\"/>" +
        string.Concat(v.Select((x, i) => $"<c:pt idx=\"{i}\"><c:v>{x}</c:v></c:pt>")) + $"</c:numCache></c:numRef></c:{tag}>";

    /// <summary>Draws the chart over a 400 x 300 page and returns the PDF.</summary>
    static byte[] Render(ChartVector chart)
        => TestDocx.Pdf(c => { c.SetPageSize(400, 300); chart.Draw(c, 0, 0, 400, 300); c.ShowPage(); });

    /// <summary>
    /// ToList runs before the using declaration disposes the document at return, so the words are
    /// read while the PDF is still open; only page 1 exists, since Render shows a single page.
    /// </summary>
    static List<Word> Words(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        return doc.GetPage(1).GetWords().ToList();
    }

    [Fact]
    public void ClusteredColumnChartDrawsTitleLegendCategoriesAndValueAxis()
    {
        // Builds one series with a cached name, a solid RGB fill and the shared categories Q1 and
        // Q2, so both series line up on the same two categories.
        string Ser(string name, string color, double a, double b) =>
            $"<c:ser><c:tx><c:strRef><c:strCache><c:ptCount val=\"1\"/><c:pt idx=\"0\"><c:v>{name}</c:v></c:pt></c:strCache></c:strRef></c:tx><c:spPr><a:solidFill><a:srgbClr val=\"{color}\"/></a:solidFill></c:spPr>" +
            "<c:cat><c:strRef><c:strCache><c:ptCount val=\"2\"/><c:pt idx=\"0\"><c:v>Q1</c:v></c:pt>" +
            "<c:pt idx=\"1\"><c:v>Q2</c:v></c:pt></c:strCache></c:strRef></c:cat>" + Nums("val", a, b) + "</c:ser>";
        var chart = Charts.ParseChart(ChartPart(
            "<c:barChart><c:barDir val=\"col\"/><c:grouping val=\"clustered\"/>" +
            Ser("North", "FF0000", 10, 35) + Ser("South", "0070C0", 20, 25) + "</c:barChart>",
            "<c:title><c:tx><c:rich><a:p><a:r><a:t>Sales</a:t></a:r></a:p></c:rich></c:tx></c:title><c:legend/>"));
        byte[] pdf = Render(chart);
        var words = Words(pdf).Select(w => w.Text).ToList();
        foreach (string t in new[] { "Sales", "North", "South", "Q1", "Q2", "0", "10", "20", "30", "40" })
            Assert.Contains(t, words);
        // Largest value 35: step 10 and one step of headroom, so the axis stops at 40.
        Assert.DoesNotContain("50", words);
        using var doc = PdfDocument.Open(pdf);
        var ops = doc.GetPage(1).Operations.Select(o => o.ToString()).ToList();
        // The North series is filled with FF0000, so a 1 0 0 rg fill operator shows the series
        // colour reached the PDF; newlines are replaced and the text trimmed because an operator's
        // text form may carry them.
        Assert.Contains(ops, o => o.Replace("\n", " ").Trim() == "1 0 0 rg");
    }

    [Fact]
    public void StackedLinesAddUpAndATopLegendStaysInTheChart()
    {
        string Ser(string name, double a, double b) =>
            $"<c:ser><c:tx><c:strRef><c:strCache><c:ptCount val=\"1\"/><c:pt idx=\"0\"><c:v>{name}</c:v></c:pt></c:strCache></c:strRef></c:tx>" +
            Nums("val", a, b) + "</c:ser>";
        // IsType both checks that the line group parses to a ChartSpec and casts it, so Legend and
        // Primitives can be used directly.
        var chart = Assert.IsType<ChartSpec>(Charts.ParseChart(ChartPart(
            "<c:lineChart><c:grouping val=\"stacked\"/>" + Ser("Low", 10, 20) + Ser("High", 5, 5) + "</c:lineChart>", "<c:legend/>")));
        // Moves the legend to the top after parsing, so the test can check that its entries stay
        // inside the 400 wide chart.
        chart.Legend = "t";
        var prims = chart.Primitives(400, 300);
        // Only polylines at stroke width 1.75 are kept, which the test takes as the two series
        // lines in series order; Points holds x, y pairs, so indexes 1 and 3 are the y values at
        // the two categories.
        var lines = prims.Where(p => p.Kind == "polyline" && p.StrokeWidth == 1.75).ToList();
        // The second series rides on the first: 15 and 25 lie above 10 and 20.
        Assert.True(lines[1].Points[1] > lines[0].Points[1] && lines[1].Points[3] > lines[0].Points[3]);
        // Legend entries must start between 0 and 360, which leaves room for their text inside the
        // 400 wide area.
        Assert.All(prims.Where(p => p.Kind == "string" && (p.Text == "Low" || p.Text == "High")), p => Assert.InRange(p.X, 0, 360));
    }

    [Fact]
    public void ScatterAxesFollowTheDataAndTheXAxisJoinsTheBottom()
    {
        // One series with four x, y pairs; its Y values cross zero, which the axis placement check
        // below depends on.
        var chart = Charts.ParseChart(ChartPart(
            "<c:scatterChart><c:ser>" + Nums("xVal", 1, 2, 3, 4) + Nums("yVal", -3, 0, 4, 7) +
            "</c:ser></c:scatterChart>"));
        var words = Words(Render(chart));
        var texts = words.Select(w => w.Text).ToList();
        // Y runs -3..7 in steps of 2; only the whole steps inside the range are labelled.
        foreach (string t in new[] { "-2", "0", "2", "4", "6" }) Assert.Contains(t, texts);
        Assert.DoesNotContain("8", texts);
        // X runs 1..4 in steps of 0.5, so the labels need decimals.
        foreach (string t in new[] { "1", "1.5", "2.5", "3.5", "4" }) Assert.Contains(t, texts);
        // The X axis sits at zero when configured but is drawn at the bottom of the Y axis, under
        // its lowest label.
        double xLabel = words.First(w => w.Text == "2.5").BoundingBox.Bottom;
        // PDF y grows upward, so a smaller Bottom means lower on the page.
        double lowestY = words.First(w => w.Text == "-2").BoundingBox.Bottom;
        Assert.True(xLabel < lowestY);
    }

    [Fact]
    public void WaterfallChartDrawsItsCategoryLabels()
    {
        // A chartex part keeps its data in chartData, linked to the series by dataId 0; the strDim
        // gives three categories and the numDim their values 5, -2 and 4.
        string part = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><cx:chartSpace " +
            "xmlns:cx=\"http://schemas.microsoft.com/office/drawing/2014/chartex\" " +
            "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><cx:chartData><cx:data id=\"0\">" +
            "<cx:strDim type=\"cat\"><cx:lvl ptCount=\"3\"><cx:pt idx=\"0\">Start</cx:pt><cx:pt idx=\"1\">Cost</cx:pt>" +
            "<cx:pt idx=\"2\">Gain</cx:pt></cx:lvl></cx:strDim><cx:numDim type=\"val\"><cx:lvl ptCount=\"3\">" +
            "<cx:pt idx=\"0\">5</cx:pt><cx:pt idx=\"1\">-2</cx:pt><cx:pt idx=\"2\">4</cx:pt></cx:lvl></cx:numDim>" +
            "</cx:data></cx:chartData><cx:chart><cx:title><cx:tx><cx:rich><a:p><a:r><a:t>Flow</a:t></a:r></a:p>" +
            "</cx:rich></cx:tx></cx:title><cx:plotArea><cx:plotAreaRegion><cx:series layoutId=\"waterfall\">" +
            "<cx:dataId val=\"0\"/></cx:series></cx:plotAreaRegion></cx:plotArea></cx:chart></cx:chartSpace>";
        // The chartex part uses its own cx namespace, so it is passed as raw bytes to ParseChartEx
        // rather than built with ChartPart.
        var texts = Words(Render(Charts.ParseChartEx(Encoding.UTF8.GetBytes(part)))).Select(w => w.Text).ToList();
        foreach (string t in new[] { "Flow", "Start", "Cost", "Gain" }) Assert.Contains(t, texts);
    }
}
