/*
 * Describes page geometry, column layout, sections and the whole document, plus path commands for
 * drawn shapes. Each Section owns its page setup, column settings, body blocks, and headers and
 * footers stored by key. The Document gathers the sections together with footnotes and endnotes
 * keyed by id.
 */
using System.Collections.Generic;

namespace Docxpdf.Model;

public readonly struct PathCmd
{
    public readonly char Op;
    public readonly double[] A;
    public static readonly PathCmd Z = new('Z');
    public static PathCmd M(double x, double y) => new('M', x, y);
    public static PathCmd L(double x, double y) => new('L', x, y);
    public static PathCmd C(double x1, double y1, double x2, double y2, double x, double y)
        => new('C', x1, y1, x2, y2, x, y);
    /// <summary>
    /// A null argument array becomes empty, so A is never null; Z relies on this because it takes
    /// no coordinates.
    /// </summary>
    public PathCmd(char op, params double[] a) { Op = op; A = a ?? System.Array.Empty<double>(); }
}

public sealed class PageSetup
{
    public double Width = 612, Height = 792;
    public double MarginTop = 72, MarginBottom = 72, MarginLeft = 72, MarginRight = 72;
    public double HeaderDistance = 36, FooterDistance = 36;
    /// <summary>
    /// With the defaults this is 612 - 72 - 72 = 468.
    /// </summary>
    public double ContentWidth => Width - MarginLeft - MarginRight;
    public PageSetup Copy() => (PageSetup)MemberwiseClone();
}

public sealed class Columns
{
    public int Count = 1;
    public double Space = 36;
    public bool Separator;
    /// <summary>
    /// Used only when the count equals Count; otherwise the columns share the content width
    /// equally.
    /// </summary>
    public List<double> Widths = new();
    public List<double> Spaces = new();
}

public sealed class Section
{
    public PageSetup Page;
    /// <summary>
    /// "continuous", "oddPage" and "evenPage" are checked for; any other value, including this
    /// default, starts a new page.
    /// </summary>
    public string Start = "nextPage";
    public Columns Columns = new();
    public List<Block> Blocks = new();
    public Dictionary<string, List<Block>> Headers = new();
    public Dictionary<string, List<Block>> Footers = new();
    public bool TitlePage;
    public int? PageNumberStart;
    public string PageNumberFormat = "decimal";
    public Dictionary<string, Border> PageBorders = new();
    public string PageBorderFrom = "text";
    public Section(PageSetup page) { Page = page; }
}

public sealed class Document
{
    public List<Section> Sections;
    public Dictionary<string, List<Block>> Footnotes = new();
    public Dictionary<string, List<Block>> Endnotes = new();
    public string FootnoteFormat = "decimal", EndnoteFormat = "lowerRoman";
    public int FootnoteStart = 1, EndnoteStart = 1;
    public string Title, Author;
    public double DefaultTab = 36;
    public bool EvenOddHeaders;
    public int CompatMode = 15;
    public List<string> Warnings = new();
    public Document(List<Section> sections) { Sections = sections; }
}
