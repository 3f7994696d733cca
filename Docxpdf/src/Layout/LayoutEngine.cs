using System.Collections.Generic;
using Docxpdf.Model;

namespace Docxpdf.Layout;

/// <summary>Pagination: a region provider yields page geometry, then <see cref="FlowEngine"/> flows blocks into it.</summary>
public static class LayoutEngine
{
    /// <summary>
    /// Flow's object ids are reset before each document so ids do not carry over from an earlier
    /// run.
    /// </summary>
    private static List<Page> RunImpl(Document doc)
    {
        Flow.ResetObjectIds();
        return new DocumentLayout(doc).Run();
    }

    /// <summary>Paginate a <see cref="Document"/> into rendered pages.</summary>
    public static List<Page> Run(Document doc)
    {
        return RunImpl(doc);
    }
}
