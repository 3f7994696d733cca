using System.Collections.Generic;
using Docxpdf.Model;

namespace Docxpdf.Layout;

/// <summary>Consecutive paragraphs sharing a border, frame and orientation.</summary>
public sealed class BorderGroup
{
    /// <summary>
    /// Paragraphs join a group only when their Key matches.
    /// </summary>
    public string Key;
    public Region Region;
    public ParagraphProps Props;

    /// <summary>First paragraph's padded top edge.</summary>
    public double Top;

    /// <summary>Last padded bottom edge.</summary>
    public double Bottom;

    /// <summary>True until the first group member draws its top edge.</summary>
    public bool StartsHere = true;

    /// <summary>Internal padded edges: bottom of paragraph i, top of paragraph i+1.</summary>
    public List<double> Between = new();

    /// <summary>
    /// Pass startsHere as false when the group's top edge is already drawn. Top and Bottom are
    /// padded edges, like the Between entries.
    /// </summary>
    public BorderGroup(
        string key,
        Region region,
        ParagraphProps props,
        double top,
        double bottom,
        bool startsHere = true)
    {
        Key = key;
        Region = region;
        Props = props;
        Top = top;
        Bottom = bottom;
        StartsHere = startsHere;
    }
}
