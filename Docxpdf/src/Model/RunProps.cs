/*
 * Holds a run's character formatting, with 11-point Calibri in black on the baseline as the
 * defaults.
 */
namespace Docxpdf.Model;

public sealed class RunProps
{
    public bool Bold, Italic, Underline, DoubleUnderline, Strike, Caps, SmallCaps;
    public double Position;
    public double CharSpacing;
    public string Highlight;
    public bool Rtl;
    public string CsFont;
    public double? CsSize;
    public bool? CsBold, CsItalic;
    public string Font = "Calibri";
    public double Size = 11;
    public string Color = "000000";
    public string VertAlign = "baseline";

    /// <summary>
    /// All fields are values or strings, so the clone shares nothing with the original.
    /// </summary>
    public RunProps Copy() => (RunProps)MemberwiseClone();
}
