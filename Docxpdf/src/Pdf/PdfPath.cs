/*
 * Accumulates PDF path-construction operators as one space-separated string, which Code exposes.
 * _hasCurrent records whether a subpath has been opened, so that LineTo and CurveTo open one first
 * and Close emits nothing on an empty path. Ellipse, Circle and ArcTo get their cubic segments
 * from Geom.BezierArc and hand them to Curves. Curves starts at the first segment's start point,
 * then emits one curve operator per segment. RoundRect builds its outline from MoveTo, LineTo and
 * CurveTo calls.
 */
using System.Collections.Generic;
using System.Text;

namespace Docxpdf.Pdf;

/// <summary>
/// Build a PDF path using graphics state operators (NOT text operators).
/// </summary>
public sealed class PdfPath
{
    private readonly StringBuilder _code = new();
    /// <summary>
    /// Set by MoveTo and Rect and never cleared, so once any subpath exists, later LineTo calls
    /// always emit an l operator.
    /// </summary>
    private bool _hasCurrent;

    /// <summary>Path operators joined by spaces, without a trailing newline.</summary>
    internal string Code => _code.ToString();

    /// <summary>
    /// Puts a single space only between operators, so Code never starts or ends with a blank.
    /// </summary>
    private void Op(string s)
    {
        if (_code.Length > 0) _code.Append(' ');
        _code.Append(s);
    }

    public void MoveTo(double x, double y) { Op($"{PdfFmt.N(x)} {PdfFmt.N(y)} m"); _hasCurrent = true; }

    public void LineTo(double x, double y)
    {
        if (!_hasCurrent) { MoveTo(x, y); return; }   // avoid dangling-subpath invalid PDF
        Op($"{PdfFmt.N(x)} {PdfFmt.N(y)} l");
    }

    public void CurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
    {
        // With no current point, the subpath starts at the first control point and the curve is
        // still emitted.
        if (!_hasCurrent) MoveTo(x1, y1);
        Op($"{PdfFmt.N(x1)} {PdfFmt.N(y1)} {PdfFmt.N(x2)} {PdfFmt.N(y2)} {PdfFmt.N(x3)} {PdfFmt.N(y3)} c");
    }

    public void Close() { if (_hasCurrent) Op("h"); }

    public void Rect(double x, double y, double w, double h)
    {
        // The re operator opens a complete subpath of its own, so the flag is set as it is for a
        // move.
        Op($"{PdfFmt.N(x)} {PdfFmt.N(y)} {PdfFmt.N(w)} {PdfFmt.N(h)} re");
        _hasCurrent = true;
    }

    /// <summary>
    /// A 360-degree sweep from 0 gives four 90-degree segments, and lineTo false always starts a
    /// fresh subpath instead of joining the previous one.
    /// </summary>
    public void Ellipse(double x, double y, double w, double h)
        => Curves(Geom.BezierArc(x, y, x + w, y + h, 0, 360), lineTo: false);

    public void Circle(double cx, double cy, double r) => Ellipse(cx - r, cy - r, 2 * r, 2 * r);

    public void RoundRect(double x, double y, double w, double h, double r)
    {
        // Orders the corners so negative sizes still work; for example, x=10 and w=-4 give x1=6
        // and x2=10.
        double x1 = System.Math.Min(x, x + w), x2 = System.Math.Max(x, x + w);
        double y1 = System.Math.Min(y, y + h), y2 = System.Math.Max(y, y + h);
        const double C = 0.4472;
        double rk = C * r;
        // Walks the y1 edge, the x2 edge, the y2 edge and then the x1 edge, and each corner is one
        // cubic whose control points sit rk along the edges from the points where the straight
        // sides end.
        MoveTo(x1 + r, y1);
        LineTo(x2 - r, y1);
        CurveTo(x2 - rk, y1, x2, y1 + rk, x2, y1 + r);
        LineTo(x2, y2 - r);
        CurveTo(x2, y2 - rk, x2 - rk, y2, x2 - r, y2);
        LineTo(x1 + r, y2);
        CurveTo(x1 + rk, y2, x1, y2 - rk, x1, y2 - r);
        LineTo(x1, y1 + r);
        CurveTo(x1, y1 + rk, x1 + rk, y1, x1 + r, y1);
        Close();
    }

    /// <summary>
    /// lineTo true joins the current point to the arc start with a straight segment rather than
    /// starting a new subpath.
    /// </summary>
    public void ArcTo(double x1, double y1, double x2, double y2, double startAng, double extent)
        => Curves(Geom.BezierArc(x1, y1, x2, y2, startAng, extent), lineTo: true);

    private void Curves(List<double[]> curves, bool lineTo)
    {
        // An empty list, from a zero extent or a NaN kappa, emits nothing and leaves _hasCurrent
        // unchanged.
        if (curves.Count == 0) return;
        var first = curves[0];
        if (lineTo && _hasCurrent)
            LineTo(first[0], first[1]);
        else
            MoveTo(first[0], first[1]);
        // Each array's first two values are skipped, because every segment starts where the
        // previous one ended.
        foreach (var c in curves)
            CurveTo(c[2], c[3], c[4], c[5], c[6], c[7]);
    }

    public bool IsEmpty => _code.Length == 0;
}

/// <summary>Geometry helpers.</summary>
internal static class Geom
{
    /// <summary>
    /// Bezier control points approximating the arc bounded by the oval (x1,y1,x2,y2).
    /// startAng is measured counter-clockwise from 3 o'clock; returns a list of
    /// (sx,sy,c1x,c1y,c2x,c2y,ex,ey) arrays.
    /// </summary>
    public static List<double[]> BezierArc(double x1, double y1, double x2, double y2, double startAng, double extent)
    {
        double xMin = System.Math.Min(x1, x2), yMax = System.Math.Max(y1, y2);
        // yMax is the larger y, so ry below is negative; with cy - ry*sin, angles grow
        // counter-clockwise in y-up space.
        double xMax = System.Math.Max(x1, x2), yMin = System.Math.Min(y1, y2);
        // Sweeps wider than 90 degrees are split into equal pieces: 270 gives 3 segments of 90,
        // 100 gives 2 of 50, and -45 stays as 1 segment of -45.
        int splits; double frac;
        if (System.Math.Abs(extent) <= 90) { frac = extent; splits = 1; }
        else { splits = (int)System.Math.Ceiling(System.Math.Abs(extent) / 90.0); frac = extent / splits; }
        double cx = (xMin + xMax) / 2, cy = (yMax + yMin) / 2;
        double rx = (xMax - xMin) / 2, ry = (yMin - yMax) / 2;
        // Half the per-segment sweep, in radians.
        double halfRad = frac * System.Math.PI / 360.0;
        // (1-cos h)/sin h equals tan(h/2), so kappa is 4/3·tan(frac/4), about 0.5523 for 90
        // degrees; the Abs makes it the same for either sweep direction.
        double kappa = System.Math.Abs((4.0 / 3.0) * (1 - System.Math.Cos(halfRad)) / System.Math.Sin(halfRad));
        var curves = new List<double[]>();
        // A zero frac makes sin zero and kappa NaN (0/0), so no segments are produced.
        if (frac == 0 || double.IsNaN(kappa)) return curves;
        for (int i = 0; i < splits; i++)
        {
            double th0 = (startAng + i * frac) * System.Math.PI / 180.0;
            double th1 = (startAng + (i + 1) * frac) * System.Math.PI / 180.0;
            double cos0 = System.Math.Cos(th0), sin0 = System.Math.Sin(th0);
            double cos1 = System.Math.Cos(th1), sin1 = System.Math.Sin(th1);
            // The control points lie along the tangent in the direction of travel, and that
            // direction flips when the sweep is negative.
            if (frac > 0)
                curves.Add(new[] { cx + rx * cos0, cy - ry * sin0,
                                   cx + rx * (cos0 - kappa * sin0), cy - ry * (sin0 + kappa * cos0),
                                   cx + rx * (cos1 + kappa * sin1), cy - ry * (sin1 - kappa * cos1),
                                   cx + rx * cos1, cy - ry * sin1 });
            else
                curves.Add(new[] { cx + rx * cos0, cy - ry * sin0,
                                   cx + rx * (cos0 + kappa * sin0), cy - ry * (sin0 - kappa * cos0),
                                   cx + rx * (cos1 - kappa * sin1), cy - ry * (sin1 + kappa * cos1),
                                   cx + rx * cos1, cy - ry * sin1 });
        }
        return curves;
    }
}
