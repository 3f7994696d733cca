namespace Docxpdf.Fonts;

/// <summary>One entry of a TrueType table directory.</summary>
public sealed class TableRec
{
    public uint Checksum { get; set; }
    public int Offset { get; set; }
    public int Length { get; set; }
}
