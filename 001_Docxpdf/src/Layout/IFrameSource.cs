namespace Docxpdf.Layout;

public interface IFrameSource
{
    bool Static { get; }
    bool HeaderFooter { get; }
    bool Continued { get; }
    Region First();
    Region? Next(string kind);
}
