using Docxpdf.Model;

namespace Docxpdf.Layout;

/// <summary>Flow source for headers, footers, footnotes and table cells: one fixed region.</summary>
public sealed class StaticSource : IFrameSource
{
    public bool Static => true;

    public bool HeaderFooter { get; set; }

    /// <summary>
    /// Never a continuation of an earlier region.
    /// </summary>
    public bool Continued => false;

    public Region RegionValue;

    public StaticSource(Region region)
    {
        RegionValue = region;
    }

    public Region First() => RegionValue;

    /// <summary>
    /// Every request returns the same region, so content never moves to another frame and overflow
    /// stays in this box.
    /// </summary>
    public Region? Next(string kind) => RegionValue;
}
