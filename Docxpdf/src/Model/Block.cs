/*
 * Defines the block-level document model: paragraphs with their formatting, list labels, tables
 * built from rows and cells, floating objects, and column breaks. Paragraph, Table and ColumnBreak
 * derive from Block, so a section body, a cell or a floating object can hold them in one ordered
 * list. The formatting classes offer Copy methods, so a caller can change a copy and leave the
 * source unchanged.
 */
using System.Collections.Generic;

namespace Docxpdf.Model;

public sealed class TabStop
{
    public double Pos;
    public string Align = "left";
    public string Leader;
    public TabStop(double pos, string align = "left", string leader = null)
    { Pos = pos; Align = align; Leader = leader; }
}

public sealed class Border
{
    public string Style = "single";
    public double Width = 0.5, Space;
    public string Color = "000000";
    public Border() { }
    public Border(string style, double width, double space, string color)
    { Style = style; Width = width; Space = space; Color = color; }
    /// <summary>
    /// Every field is a value or a string, so the clone shares nothing with the original.
    /// </summary>
    public Border Copy() => (Border)MemberwiseClone();
}

public sealed class ParagraphProps
{
    public string Alignment = "left";
    public double SpaceBefore, SpaceAfter, IndentLeft, IndentRight, IndentFirst;
    public string LineRule = "auto";
    public double LineSpacing = 1;
    public bool WidowControl = true, KeepNext, KeepLines, PageBreakBefore, ContextualSpacing;
    public List<TabStop> Tabs = new();
    public Dictionary<string, Border> Borders = new();
    public string Shading;
    public int? OutlineLevel;
    public bool Bidi;
    public string StyleId;
    public ParagraphProps Copy()
    {
        var p = (ParagraphProps)MemberwiseClone();
        // Tabs and Borders get new containers, but the TabStop and Border objects inside them are
        // still shared with the original.
        p.Tabs = new List<TabStop>(Tabs);
        p.Borders = new Dictionary<string, Border>(Borders);
        return p;
    }
}

public sealed class ListLabel
{
    public string Text;
    public RunProps Props;
    public string Suffix = "tab";
    public string Align = "left";
    public ListLabel(string text, RunProps props, string suffix = "tab", string align = "left")
    { Text = text; Props = props; Suffix = suffix; Align = align; }
}

/// <summary>
/// The base is empty, so any block type can be stored in the same List&lt;Block&gt;.
/// </summary>
public abstract class Block {}

public sealed class Paragraph : Block
{
    public List<Inline> Runs;
    public ParagraphProps Props;
    public ListLabel Label;
    public RunProps MarkProps = new();
    public Dictionary<string, string> Frame;
    public Paragraph(List<Inline> runs, ParagraphProps props) { Runs = runs; Props = props; }
}

public sealed class Cell
{
    public List<Block> Blocks;
    /// <summary>
    /// Defaults to 1, so a cell covers a single grid column unless set otherwise.
    /// </summary>
    public int Span = 1;
    public string VMerge;
    public Dictionary<string, Border> Borders = new();
    public string Shading;
    public string VAlign = "top";
    public double? Width;
    public Dictionary<string, double> Margins = new();
    public string TextDirection = "lrTb";
    public Cell(List<Block> blocks) { Blocks = blocks; }
}

public sealed class Row
{
    public List<Cell> Cells;
    public double Height;
    public string HeightRule = "auto";
    public bool Header, CantSplit;
    public int GridBefore, GridAfter;
    public Row(List<Cell> cells) { Cells = cells; }
}

public sealed class Table : Block
{
    public List<double> Grid;
    public List<Row> Rows;
    public double Indent;
    public double? Width;
    public double? WidthPct;
    public string Alignment = "left";
    public Dictionary<string, Border> Borders = new();
    /// <summary>
    /// By default there is no margin above or below a cell and 5.4 on each side.
    /// </summary>
    public Dictionary<string, double> CellMargins = new() { ["top"] = 0, ["bottom"] = 0, ["left"] = 5.4, ["right"] = 5.4 };
    public double CellSpacing;
    public Table(List<double> grid, List<Row> rows) { Grid = grid; Rows = rows; }
}

public sealed class GradientStop
{
    public double Pos;
    public string Color;
    public GradientStop(double pos, string color) { Pos = pos; Color = color; }
}

public sealed class Gradient
{
    public string Type = "linear";
    public double Angle = 90;
    public List<GradientStop> Stops = new();
}

public sealed class Floating
{
    public string Kind;
    public double Width, Height;
    public string HAlign, VAlign;
    public double HOffset, VOffset;
    public string HRelative = "column", VRelative = "paragraph";
    public string Wrap = "square";
    /// <summary>
    /// By default there are 9 units of clearance on the left and right and none above or below.
    /// </summary>
    public Dictionary<string, double> Dist = new() { ["top"] = 0, ["bottom"] = 0, ["left"] = 9, ["right"] = 9 };
    public bool Behind, NoWrap;
    public List<Block> Blocks = new();
    public object Image;
    /// <summary>
    /// These default insets give 3.6 at the top and bottom and 7.2 at each side.
    /// </summary>
    public Dictionary<string, double> Insets = new() { ["top"] = 3.6, ["bottom"] = 3.6, ["left"] = 7.2, ["right"] = 7.2 };
    public string Geometry = "rect", Fill, LineColor;
    public double LineWidth = 0.75;
    public List<PathCmd> Path;
    public double Rotation;
    public bool FlipH, FlipV;
    public string Vertical;
    public double Stack;
    public string ChainId, ChainNext;
    public string VAnchorText = "top";
    public bool AutoWidth, AutoHeight;
    public double? HPct, VPct;
    public Gradient Gradient;
    public bool ArrowHead, ArrowTail, Sized;
    public List<Floating> Children = new();

    public Floating(string kind, double width, double height) { Kind = kind; Width = width; Height = height; }

    /// <summary>
    /// This clone shares Dist, Insets, Blocks, Path, Gradient and Children with the original, so
    /// changing those collections on the copy also changes the source.
    /// </summary>
    public Floating Copy() => (Floating)MemberwiseClone();
}

/// <summary>
/// Carries no data; only its position in a block list matters.
/// </summary>
public sealed class ColumnBreak : Block {}
