/*
 * Defines a paragraph's inline content: text runs, images, fields, note references and marks,
 * bookmarks, and anchors for floating objects. Each type derives from the empty Inline base, so a
 * paragraph keeps them all in one ordered list.
 */
namespace Docxpdf.Model;

public abstract class Inline {}

public sealed class Run : Inline
{
    public string Text, Link;
    public RunProps Props;
    public Run(string text, RunProps props, string link = null) { Text = text; Props = props; Link = link; }
}

public sealed class InlineImage : Inline
{
    public object Data;
    public double Width, Height, Descent;
    public RunProps Props;
    public string Link;
    /// <summary>
    /// Descent defaults to 0 and Link to null, so callers can leave both out.
    /// </summary>
    public InlineImage(object data, double width, double height, RunProps props, string link = null, double descent = 0)
    { Data = data; Width = width; Height = height; Props = props; Link = link; Descent = descent; }
}

public sealed class FieldRun : Inline
{
    public string Field, Fmt;
    public RunProps Props;
    public FieldRun(string field, RunProps props, string fmt = null) { Field = field; Props = props; Fmt = fmt; }
}

public sealed class NoteRef : Inline
{
    public string NoteId, Kind;
    public RunProps Props;
    public NoteRef(string noteId, string kind, RunProps props) { NoteId = noteId; Kind = kind; Props = props; }
}

public sealed class NoteMark : Inline
{
    public RunProps Props;
    public NoteMark(RunProps props) { Props = props; }
}

public sealed class Bookmark : Inline
{
    public string Name;
    public Bookmark(string name) { Name = name; }
}

public sealed class AnchorRun : Inline
{
    /// <summary>
    /// Wraps a floating object so it can sit in a paragraph's run list at the point where it is
    /// anchored.
    /// </summary>
    public Floating Floating;
    public AnchorRun(Floating floating) { Floating = floating; }
}
