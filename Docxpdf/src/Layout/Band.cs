using System.Collections.Generic;

namespace Docxpdf.Layout;

/// <summary>A horizontal band where text must avoid an exclusion rect.</summary>
public sealed class Band
{
    /// <summary>
    /// Top and Bottom bound the band vertically; Items hold what is laid out in it.
    /// </summary>
    public double Top;
    public double Bottom;
    public List<Item> Items;

    public Band(double top, double bottom, List<Item> items)
    {
        Top = top;
        Bottom = bottom;
        Items = items;
    }
}
