/*
 * Describes the rectangle that one flow engine writes into on a PageCanvas, together with the page
 * width and margins used to place items relative to the page. Set assigns a field by string key.
 * It accepts the same keys as the marginVars list that DocumentLayout passes to LayoutStatic, plus
 * page_x, x, width, top and bottom. Any other key throws ArgumentException instead of being
 * ignored.
 */
using System;

namespace Docxpdf.Layout;

/// <summary>A rectangle for flow container output, with the enclosing page rect.</summary>
public sealed class Region
{
    public PageCanvas Canvas;
    public double X;
    public double Width;
    public double Top;

    /// <summary>1e9 for a flowing body, else the extent's bottom.</summary>
    public double Bottom;

    /// <summary>Enclosing page rect: alignment anchor and graphicFrame/@page CT_Rel.</summary>
    public double PageX;

    public double PageW;
    public double MarginTop;
    public double MarginBottom;
    public double MarginLeft;
    public double MarginRight;

    /// <summary>
    /// DocumentLayout passes Flow.INF as the bottom for header and footer regions, giving them no
    /// lower limit. The page rect and margin values default to 0 when they are omitted.
    /// </summary>
    public Region(
        PageCanvas canvas,
        double x,
        double width,
        double top,
        double bottom,
        double pageX = 0.0,
        double pageW = 0.0,
        double marginTop = 0.0,
        double marginBottom = 0.0,
        double marginLeft = 0.0,
        double marginRight = 0.0)
    {
        Canvas = canvas;
        X = x;
        Width = width;
        Top = top;
        Bottom = bottom;
        PageX = pageX;
        PageW = pageW;
        MarginTop = marginTop;
        MarginBottom = marginBottom;
        MarginLeft = marginLeft;
        MarginRight = marginRight;
    }

    public void Set(string key, double v)
    {
        switch (key)
        {
            case "page_x":
                PageX = v;
                break;

            case "page_w":
                PageW = v;
                break;

            case "margin_top":
                MarginTop = v;
                break;

            case "margin_bottom":
                MarginBottom = v;
                break;

            case "margin_left":
                MarginLeft = v;
                break;

            case "margin_right":
                MarginRight = v;
                break;

            case "x":
                X = v;
                break;

            case "width":
                Width = v;
                break;

            case "top":
                Top = v;
                break;

            case "bottom":
                Bottom = v;
                break;

            default:
                throw new ArgumentException("unknown region attribute " + key);
        }
    }
}
