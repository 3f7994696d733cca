namespace Docxpdf.Layout;

/// <summary>
/// Hands a flow engine the regions it fills: the body's columns and pages (BodySource) or one
/// fixed box (StaticSource).
/// </summary>
public interface IFrameSource
{
    /// <summary>True when the flow never moves to another region (headers, footers, cells).</summary>
    bool Static { get; }

    /// <summary>True for header and footer content; its floating objects go on the lowest layer.</summary>
    bool HeaderFooter { get; }

    /// <summary>True when the first region carries on below content already on the page.</summary>
    bool Continued { get; }

    /// <summary>The region the flow starts in.</summary>
    Region First();

    /// <summary>The region after a "column" or "page" break.</summary>
    Region? Next(string kind);
}
