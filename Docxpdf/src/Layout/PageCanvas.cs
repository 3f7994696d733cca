using System.Collections.Generic;
using System.Linq;

namespace Docxpdf.Layout;

/// <summary>A box that floating text must flow around.</summary>
public sealed class ExclRect
{
    /// <summary>Left edge.</summary>
    public double X1;

    /// <summary>Top edge.</summary>
    public double Y1;

    /// <summary>Right edge.</summary>
    public double X2;

    /// <summary>Bottom edge.</summary>
    public double Y2;

    /// <summary>Create an exclusion rectangle.</summary>
    public ExclRect(double x1, double y1, double x2, double y2)
    {
        X1 = x1;
        Y1 = y1;
        X2 = x2;
        Y2 = y2;
    }
}

/// <summary>A laid-out footnote body plus the height it occupies.</summary>
public sealed class FootnoteEntry
{
    public string NoteId;
    public List<Item> Items;
    /// <summary>
    /// Vertical space the note takes; FootnoteArea sums these.
    /// </summary>
    public double Height;

    public FootnoteEntry(string noteId, List<Item> items, double height)
    {
        NoteId = noteId;
        Items = items;
        Height = height;
    }
}

/// <summary>One page being composed. Every item lands here.</summary>
public sealed class PageCanvas
{
    public double Width;
    public double Height;
    public Page? Page;
    public List<Item> Items = new();
    public List<ExclRect> Exclusions = new();

    /// <summary>Bottom of the text body, above any footer or footnote area.</summary>
    public double BodyBottom;

    /// <summary>
    /// Lowest point used so far; NewPage starts it at the header bottom.
    /// </summary>
    public double UsedBottom;
    public int CurrentSection;
    public double ContentWidth;

    /// <summary>
    /// FinalizeCanvas stacks these in list order.
    /// </summary>
    public List<FootnoteEntry> Footnotes = new();
    public HashSet<string> FootnoteIds = new();

    /// <summary>(x, y0, section) column boundary segments to draw in FinalizeCanvas.</summary>
    public List<(double X, double Y0, int Section)> Separators = new();

    /// <summary>
    /// Keyed by section index, the y where that section's column separators stop. A missing section
    /// falls back to BodyBottom.
    /// </summary>
    public Dictionary<int, double> SectionBottoms = new();
    /// <summary>
    /// Stays 72 until NewPage sets the section margin; footnotes start at this x.
    /// </summary>
    public double MarginLeft = 72.0;

    public PageCanvas(double width, double height, Page? page = null)
    {
        Width = width;
        Height = height;
        Page = page;
        // Full page height until NewPage sets it to the footer top.
        BodyBottom = height;
    }

    /// <summary>
    /// 12pt for the rule band plus every note height, or zero with no footnotes: notes of 20 and 30
    /// take 62.
    /// </summary>
    public double FootnoteArea()
    {
        if (Footnotes.Count == 0)
            return 0.0;
        return Flow.FootnoteSeparator + PyText.Sum(Footnotes.Select(f => f.Height));
    }

    public double BottomLimit()
    {
        return BodyBottom - FootnoteArea();
    }
}
