using System;
using Docxpdf.Pdf;

namespace Docxpdf.Imaging;

public sealed class RasterImage
{
    public int PixelWidth { get; private set; }
    public int PixelHeight { get; private set; }
    public double CropLeft, CropTop, CropRight, CropBottom;
    public ImageSource Source { get; private set; }
    public object SourceKey => Source;
    public static RasterImage Load(byte[] data) => throw new NotImplementedException();
    public RasterImage WithCrop(double l, double t, double r, double b) => throw new NotImplementedException();
}

public abstract class ImageSource
{
    public abstract PdfImageData ToPdf();
}
