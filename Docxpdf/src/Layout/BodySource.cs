/*
 * Hands out the body regions of one section. First places the section either on the current page
 * or on a new one, and each Next call moves to the next column or, after the last column, to a new
 * page. MakeRegion turns the current column and Top into a region that ends at the canvas body
 * bottom. An optional height limit clips only the first page and records when content spills past
 * it.
 */
using System.Collections.Generic;
using Docxpdf.Model;

namespace Docxpdf.Layout;

// Supplies the body-flow regions of one section, column by column and page by page.
public sealed class BodySource : IFrameSource
{
    readonly DocumentLayout driver;
    readonly Section section;
    readonly int index;
    /// <summary>
    /// Index into Columns(); it is reset to 0 whenever a page is opened.
    /// </summary>
    int column;
    public double Top;
    /// <summary>
    /// Caps the region height on the first page only, measured down from Top.
    /// </summary>
    readonly double? limit;
    public bool Overflowed;
    public bool Static => false;
    public bool HeaderFooter => false;
    bool onFirstPage = true;
    public bool Continued { get; private set; }

    public BodySource(DocumentLayout driver, Section section, int index, double? limit = null)
    { this.driver = driver; this.section = section; this.index = index; this.limit = limit; }

    public List<(double x, double width)> Columns()
    {
        var page = section.Page;
        var cols = section.Columns;
        double left = page.MarginLeft, full = page.ContentWidth;
        if (cols.Count <= 1) return new List<(double, double)> { (left, full) };
        // Explicit widths are used only when there is one per column. The gap after column i is
        // Spaces[i], or Space when that list is too short.
        if (cols.Widths.Count > 0 && cols.Widths.Count == cols.Count)
        {
            var result = new List<(double, double)>();
            double x = left;
            for (int i = 0; i < cols.Widths.Count; i++)
            {
                double w = cols.Widths[i];
                result.Add((x, w));
                x += w + (i < cols.Spaces.Count ? cols.Spaces[i] : cols.Space);
            }
            return result;
        }
        // Example: a content width of 468 with two columns and Space 36 gives (468 - 36) / 2 = 216
        // each, at x = 72 and x = 72 + 252 = 324.
        double w2 = (full - cols.Space * (cols.Count - 1)) / cols.Count;
        var result2 = new List<(double, double)>();
        for (int i = 0; i < cols.Count; i++)
            result2.Add((left + i * (w2 + cols.Space), w2));
        return result2;
    }

    public Region MakeRegion()
    {
        var canvas = driver.Canvas;
        var page = section.Page;
        var cols = Columns();
        var (x, w) = cols[column];
        double bottom = canvas.BodyBottom;
        if (limit != null && onFirstPage)
            bottom = System.Math.Min(bottom, Top + limit.Value);
        return new Region(canvas, x, w, Top, bottom,
            0, page.Width, page.MarginTop, page.MarginBottom,
            page.MarginLeft, page.MarginRight);
    }

    void Rules()
    {
        var columns = Columns();
        if (section.Columns.Separator && columns.Count > 1)
        {
            var canvas = driver.Canvas;
            for (int i = 0; i + 1 < columns.Count; i++)
            {
                var (left, width) = columns[i];
                double right = columns[i + 1].x;
                // Each rule sits midway between the right edge of one column and the left edge of
                // the next, stored with the region top and the section index.
                canvas.Separators.Add(((left + width + right) / 2, Top, index));
            }
        }
    }

    public Region First()
    {
        var driver = this.driver;
        var section = this.section;
        var page = section.Page;
        bool sameSize = driver.Canvas != null && driver.Canvas.Width == page.Width && driver.Canvas.Height == page.Height;
        // A continuous section stays on the current page only if the page size is the same and
        // more than 12 units of body remain below the used area.
        if (section.Start == "continuous" && driver.Canvas != null && sameSize && driver.Canvas.UsedBottom < driver.Canvas.BodyBottom - 12)
        {
            Continued = true;
            Top = driver.Canvas.UsedBottom;
            driver.Canvas.CurrentSection = index;
        }
        else
        {
            driver.NewPage(section, this, true);
            if (section.Start == "oddPage" || section.Start == "evenPage")
            {
                if (driver.Pages.Count > 1)
                {
                    bool wantOdd = section.Start == "oddPage";
                    // Example: for oddPage with Pages.Count at 4, the parity does not match, so
                    // one more page is added, making 5.
                    if ((driver.Pages.Count % 2 == 1) != wantOdd)
                        driver.NewPage(section, this, false);
                }
            }
            Top = driver.CanvasTop;
        }
        column = 0;
        Rules();
        return MakeRegion();
    }

    public Region Next(string kind)
    {
        var cols = Columns();
        // Any kind other than "column", or a column break in the last column, falls through to a
        // new page.
        if (kind == "column" && column < cols.Count - 1)
        {
            column++;
            return MakeRegion();
        }
        // Leaving the first page while a limit is set means the content did not fit in the limited
        // height.
        if (limit != null && onFirstPage)
            Overflowed = true;
        onFirstPage = false;
        driver.NewPage(section, this, false);
        Top = driver.CanvasTop;
        column = 0;
        Rules();
        return MakeRegion();
    }
}
