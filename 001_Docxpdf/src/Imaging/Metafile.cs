using System;
using System.Collections.Generic;
using Docxpdf.Pdf;

namespace Docxpdf.Imaging;

public sealed class Metafile : Vector
{
    public static Metafile LoadMetafile(byte[] data, Dictionary<string, double> crop) => throw new NotImplementedException();
    public override void Draw(PdfCanvas canvas, double x, double y, double w, double h) => throw new NotImplementedException();
}
