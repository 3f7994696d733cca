using System;
using System.Collections.Generic;
using Docxpdf.Model;

namespace Docxpdf.Layout;

internal sealed class LineBreaker
{
    public LineBreaker(TextLayout tl, List<Atom> atoms, ParagraphProps props) => throw new NotImplementedException();
    public bool Finished => throw new NotImplementedException();
    public Line NextLine(double left, double right) => throw new NotImplementedException();
    public BreakerState State() => throw new NotImplementedException();
    public void Restore(BreakerState state) => throw new NotImplementedException();
}
