using System;
using Docxpdf.Imaging;

namespace Docxpdf.Pdf;

/// <summary>
/// Writes a raster image as a PDF image XObject into an object number the caller has already
/// allocated. When the image has an alpha channel, it also writes a separate grey soft mask and
/// links it.
/// </summary>
internal static class PdfImages
{
    public static void Write(PdfObjWriter w, int obj, RasterImage img)
    {
        PdfImageData d = null;
        // Any failure during conversion counts as unrenderable. The image falls through to the
        // placeholder and does not abort the document.
        try { d = img.Source.ToPdf(); } catch { }
        if (d == null)
        {
            // unrenderable pixels: tiny transparent box so the box model survives
            int smask = w.Alloc();
            w.Stream(smask, "/Type /XObject /Subtype /Image /Width 1 /Height 1 " +
                "/ColorSpace /DeviceGray /BitsPerComponent 8", new byte[] { 0 }, false);
            // The placeholder is a white 1×1 pixel whose mask byte is 0. It draws nothing, but the
            // image object still exists for any references to obj.
            w.Stream(obj, "/Type /XObject /Subtype /Image /Width 1 /Height 1 " +
                "/ColorSpace /DeviceGray /BitsPerComponent 8 /SMask " + smask + " 0 R", new byte[] { 255 }, false);
            return;
        }
        string smaskRef = "";
        if (d.SMask != null)
        {
            int smask = w.Alloc();
            w.Stream(smask, $"/Type /XObject /Subtype /Image /Width {d.Width} /Height {d.Height} " +
                $"/ColorSpace /DeviceGray /BitsPerComponent 8", d.SMask, true);
            smaskRef = $" /SMask {smask} 0 R";
        }
        w.Stream(obj, $"/Type /XObject /Subtype /Image /Width {d.Width} /Height {d.Height} {d.Dict}{smaskRef}",
            d.Data, d.Compress);
    }
}
