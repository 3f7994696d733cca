/*
 * Turns DrawingML shape geometry into lists of path commands (M, L, C, Z) in a box whose origin is
 * the top-left corner, with y growing downward. Preset shape names are built from shared helpers
 * that make closed polygons, four-curve ellipses, rounded rectangles and stars, with adjustment
 * values read from a dictionary. Custom geometry is read from path XML and scaled from each path's
 * own coordinate space into the target width and height. A null result means no path was built,
 * for native presets, unknown names and empty custom geometry alike. Flipping mirrors any of these
 * paths inside the same box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Docxpdf.Model;
using Docxpdf.Parser;
using Docxpdf.Util;
using X = Docxpdf.Parser.Xml;

namespace Docxpdf
{
    /// <summary>Path builders - preset + custGeom DrawingML shapes as path commands. Shared shape geometry.</summary>
    public static class Geometry
    {
        /// <summary>
        /// Offset of each control point from its arc end, as a fraction of the radius, when one
        /// cubic Bézier stands in for a quarter of an ellipse. It is used by _ellipse and by the
        /// lower edge of "can".
        /// </summary>
        private const double K = 0.5523; // bezier circle constant

        /// <summary>
        /// PresetPathImpl tests this set before any other name. A name listed here gets null even
        /// if a geometry branch further down also matches it.
        /// </summary>
        static readonly HashSet<string> NativePresets = new HashSet<string> { "rect", "flowChartProcess",
            "flowChartPredefinedProcess", "frame", "bevel", "snip1Rect", "snip2SameRect", "round1Rect",
            "round2SameRect", "textNoShape", "plaque", "foldedCorner" };
        /// <summary>
        /// Inner vertex radius as a fraction of the outer radius, keyed by the number of star
        /// points. Any count not listed falls back to 0.6 in the star branch.
        /// </summary>
        static readonly Dictionary<int, double> StarInner = new Dictionary<int, double> { { 4, 0.25 }, { 5, 0.38 },
            { 6, 0.58 }, { 7, 0.6 }, { 8, 0.7 }, { 10, 0.81 }, { 12, 0.75 }, { 16, 0.8 }, { 24, 0.8 }, { 32, 0.8 } };
        /// <summary>
        /// These presets produce paths that are not closed with Z at the end: arc and both bent
        /// connectors are plain polylines, and the multidocument's back sheets end in open
        /// segments.
        /// </summary>
        public static readonly HashSet<string> OpenPresets = new HashSet<string>
            { "arc", "bentConnector2", "bentConnector3", "flowChartMultidocument" };

        /// <summary>
        /// Needs at least one point, because an empty list fails at the first index. The last point
        /// is joined back to the first by the closing Z.
        /// </summary>
        static List<PathCmd> _poly(IList<(double x, double y)> points)
        {
            var path = new List<PathCmd> { PathCmd.M(points[0].x, points[0].y) };
            for (int i = 1; i < points.Count; i++) path.Add(PathCmd.L(points[i].x, points[i].y));
            path.Add(PathCmd.Z);
            return path;
        }

        /// <summary>
        /// The curve starts at the rightmost point and runs right → bottom → left → top, which is
        /// clockwise on a y-down page. For a 100×100 box at the origin the centre is (50,50), the
        /// radius is 50, and the first control point is (100, 77.615).
        /// </summary>
        static List<PathCmd> _ellipse(double x, double y, double w, double h)
        {
            double cx = x + w / 2, cy = y + h / 2, rx = w / 2, ry = h / 2;
            return new List<PathCmd>
            {
                PathCmd.M(cx + rx, cy),
                PathCmd.C(cx + rx, cy + K * ry, cx + K * rx, cy + ry, cx, cy + ry),
                PathCmd.C(cx - K * rx, cy + ry, cx - rx, cy + K * ry, cx - rx, cy),
                PathCmd.C(cx - rx, cy - K * ry, cx - K * rx, cy - ry, cx, cy - ry),
                PathCmd.C(cx + K * rx, cy - ry, cx + rx, cy - K * ry, cx + rx, cy),
                PathCmd.Z,
            };
        }

        static List<PathCmd> _round_rect(double w, double h, double r)
        {
            // The radius is clamped to half of each side so that opposite corners never overlap.
            // For example, w=100, h=40, r=30 gives r=20.
            r = PyMin(PyMin(r, w / 2), h / 2);
            // Each control point lies r - d = r*0.5523 from its tangent point, which is the same
            // kappa offset as K.
            double d = r * 0.4477;
            return new List<PathCmd>
            {
                PathCmd.M(r, 0), PathCmd.L(w - r, 0), PathCmd.C(w - d, 0, w, d, w, r),
                PathCmd.L(w, h - r), PathCmd.C(w, h - d, w - d, h, w - r, h),
                PathCmd.L(r, h), PathCmd.C(d, h, 0, h - d, 0, h - r),
                PathCmd.L(0, r), PathCmd.C(0, d, d, 0, r, 0), PathCmd.Z,
            };
        }

        /// <summary>
        /// Builds 2n vertices that alternate between the outer radius (w/2, h/2) and the inner
        /// radius scaled by inner. They step π/n apart, starting straight up. For n=5 this gives 10
        /// vertices 36° apart, and the first one is (w/2, 0).
        /// </summary>
        static List<PathCmd> _star(double w, double h, int n = 5, double inner = 0.38)
        {
            var pts = new List<(double, double)>();
            for (int i = 0; i < n * 2; i++)
            {
                double ang = -Math.PI / 2 + i * Math.PI / n;
                double f = i % 2 == 0 ? 1.0 : inner;
                pts.Add((w / 2 + Math.Cos(ang) * w / 2 * f, h / 2 + Math.Sin(ang) * h / 2 * f));
            }
            return _poly(pts);
        }

        internal static double Rad(double deg) => deg * (Math.PI / 180.0);

        // ------------------------------------------------------------------ preset geometry (prstGeom [ECMA-376 20.1.9.18])
        public static List<PathCmd> PresetPath(string name, double w, double h, IDictionary<string, double> adj = null)
            => PresetPathImpl(name, w, h, adj);

        private static (double, double) P(double x, double y) => (x, y);

        /// <summary>
        /// Returns a unless b is strictly smaller, so a tie returns a, and so does a NaN b.
        /// </summary>
        static double PyMin(double a, double b) => b < a ? b : a;

        private static List<PathCmd> PresetPathImpl(string name, double w, double h, IDictionary<string, double> adjIn)
        {
            // A null adjustment dictionary becomes an empty one, so every lookup below falls back
            // to its default.
            var box = new { adj = adjIn ?? new Dictionary<string, double>(), w = w, h = h };
            // Adjustment values count in 100000ths, so 25000 gives 0.25 and 50000 gives 0.5.
            double AdjFraction(string key, double dflt) => Py.Get(box.adj, key, dflt) / 100000.0;
            // Most insets scale with the shorter side, so corners and arrowheads keep their
            // proportions in long, thin boxes.
            double shortSide = PyMin(box.w, box.h);

            if (NativePresets.Contains(name)) return null; // drawn as rect or native rounded-rect

            // The default 16667 gives a radius of about a sixth of the short side. For a 120×60
            // box that is r ≈ 10.
            if (name == "roundRect" || name == "flowChartAlternateProcess")
                return _round_rect(box.w, box.h, shortSide * AdjFraction("adj", 16667));
            // A radius of half the short side gives fully rounded ends, and _round_rect's clamp
            // keeps it within the box.
            if (name == "flowChartTerminator") return _round_rect(box.w, box.h, PyMin(box.w, box.h) / 2);
            if (name == "ellipse" || name == "flowChartConnector") return _ellipse(0, 0, box.w, box.h);

            if (name == "triangle" || name == "flowChartExtract" || name == "flowChartMerge")
            {
                // flowChartMerge is a downward-pointing triangle and ignores adj.
                if (name == "flowChartMerge") return _poly(new[] { P(0, 0), P(box.w, 0), P(box.w / 2, box.h) });
                // The apex x comes from the full width, not the short side. The default 50000
                // centres it, and flowChartExtract takes the same apex.
                double x = box.w * AdjFraction("adj", 50000);
                return _poly(new[] { P(x, 0), P(box.w, box.h), P(0, box.h) });
            }
            if (name == "rtTriangle") return _poly(new[] { P(0, 0), P(box.w, box.h), P(0, box.h) });
            if (name == "diamond" || name == "flowChartDecision")
                return _poly(new[] { P(box.w / 2, 0), P(box.w, box.h / 2), P(box.w / 2, box.h), P(0, box.h / 2) });
            if (name == "parallelogram" || name == "flowChartInputOutput")
            {
                // flowChartInputOutput ignores adj and always uses a slant of one fifth of the
                // width.
                double x = name == "parallelogram" ? shortSide * AdjFraction("adj", 25000) : box.w / 5;
                return _poly(new[] { P(x, 0), P(box.w, 0), P(box.w - x, box.h), P(0, box.h) });
            }
            if (name == "trapezoid")
            {
                double x = shortSide * AdjFraction("adj", 25000);
                return _poly(new[] { P(x, 0), P(box.w - x, 0), P(box.w, box.h), P(0, box.h) });
            }
            if (name == "pentagon")
            {
                // A missing "_homeplate" key or a value of zero keeps the five-vertex pentagon.
                // Only a nonzero value falls through to the home-plate branch.
                if (!box.adj.TryGetValue("_homeplate", out double hp) || hp == 0)
                    return _poly(new[] { P(box.w / 2, 0), P(box.w, box.h * 0.38), P(box.w * 0.81, box.h),
                        P(box.w * 0.19, box.h), P(0, box.h * 0.38) });
            }
            // A pentagon flagged _homeplate is drawn as a home plate.
            if (name == "homePlate" || name == "pentagon")
            {
                // x is the depth of the point. For a 200×50 box with the default, x = 25, so the
                // point starts at x=175.
                double x = shortSide * AdjFraction("adj", 50000);
                return _poly(new[] { P(0, 0), P(box.w - x, 0), P(box.w, box.h / 2), P(box.w - x, box.h), P(0, box.h) });
            }
            if (name == "chevron")
            {
                double x = shortSide * AdjFraction("adj", 50000);
                // This is the home-plate outline with an extra notch vertex at (x, h/2) on the
                // left edge.
                return _poly(new[] { P(0, 0), P(box.w - x, 0), P(box.w, box.h / 2), P(box.w - x, box.h), P(0, box.h), P(x, box.h / 2) });
            }
            if (name == "hexagon")
            {
                double x = shortSide * AdjFraction("adj", 25000);
                return _poly(new[] { P(x, 0), P(box.w - x, 0), P(box.w, box.h / 2), P(box.w - x, box.h), P(x, box.h), P(0, box.h / 2) });
            }
            if (name == "octagon")
            {
                // The same cut x is used on both axes, so every corner is cut at 45°.
                double x = shortSide * AdjFraction("adj", 29289);
                return _poly(new[] { P(x, 0), P(box.w - x, 0), P(box.w, x), P(box.w, box.h - x), P(box.w - x, box.h),
                    P(x, box.h), P(0, box.h - x), P(0, x) });
            }
            if (name == "plus")
            {
                // The arms are inset by x from every side. The twelve vertices trace the cross
                // clockwise from the top-left of the upper arm.
                double x = shortSide * AdjFraction("adj", 25000);
                return _poly(new[] { P(x, 0), P(box.w - x, 0), P(box.w - x, x), P(box.w, x), P(box.w, box.h - x),
                    P(box.w - x, box.h - x), P(box.w - x, box.h), P(x, box.h), P(x, box.h - x), P(0, box.h - x),
                    P(0, x), P(x, x) });
            }
            // The point count comes from the text after "star", so "star5" gives n=5. A name only
            // reaches int.Parse if that suffix passes Py.IsDigits.
            if (name.StartsWith("star", StringComparison.Ordinal) && Py.IsDigits(name.Substring(4)))
            {
                int n = int.Parse(name.Substring(4), System.Globalization.CultureInfo.InvariantCulture);
                double inner = Py.Get(StarInner, n, 0.6);
                return _star(box.w, box.h, n, inner);
            }
            if (name == "donut")
            {
                // The inner ellipse is inset by x on all four sides.
                double x = shortSide * AdjFraction("adj", 25000);
                var inner = _ellipse(x, x, box.w - 2 * x, box.h - 2 * x);
                var outer = _ellipse(0, 0, box.w, box.h);
                // Both ellipses go into one list as two closed subpaths that run in the same
                // direction.
                outer.AddRange(inner);
                return outer;
            }
            if (name == "arc" || name == "blockArc")
            {
                // Angles are in 60000ths of a degree. The defaults are 270° for the start
                // (straight up) and 0° for the end (right).
                double a1 = Py.Get(box.adj, "adj1", 270.0 * 60000) / 60000.0;
                double a2 = Py.Get(box.adj, "adj2", 0.0) / 60000.0;
                double sweep = Py.Mod(a2 - a1, 360.0);
                // A zero sweep from Py.Mod is treated as a full circle.
                if (sweep == 0) sweep = 360.0;
                // The arc uses one segment per 10° of sweep, with at least two. A 90° sweep gives
                // 9 segments and 10 points.
                int n = Math.Max(2, (int)(sweep / 10));
                var pts = new List<(double, double)>();
                for (int i = 0; i < n + 1; i++)
                {
                    // Angles run from the positive x axis, and with y pointing down a growing
                    // angle turns clockwise on the page. blockArc shares this open polyline, and
                    // no Z is added.
                    double ang = Rad(a1 + sweep * i / n);
                    pts.Add((box.w / 2 + (box.w / 2) * Math.Cos(ang), box.h / 2 + (box.h / 2) * Math.Sin(ang)));
                }
                var path = new List<PathCmd> { PathCmd.M(pts[0].Item1, pts[0].Item2) };
                for (int i = 1; i < pts.Count; i++) path.Add(PathCmd.L(pts[i].Item1, pts[i].Item2));
                return path;
            }
            if (name == "moon")
                return new List<PathCmd>
                {
                    PathCmd.M(box.w, 0), PathCmd.C(-box.w * 0.33, 0, -box.w * 0.33, box.h, box.w, box.h),
                    PathCmd.C(box.w * 0.17, box.h * 0.75, box.w * 0.17, box.h * 0.25, box.w, 0), PathCmd.Z,
                };
            if (name == "bentConnector3" || name == "bentConnector2")
            {
                if (name == "bentConnector2")
                    return new List<PathCmd> { PathCmd.M(0, 0), PathCmd.L(box.w, 0), PathCmd.L(box.w, box.h) };
                // The vertical leg sits at w*adj1, which is mid-width by default.
                double x = box.w * AdjFraction("adj1", 50000);
                return new List<PathCmd> { PathCmd.M(0, 0), PathCmd.L(x, 0), PathCmd.L(x, box.h), PathCmd.L(box.w, box.h) };
            }
            if (name == "flowChartMultidocument")
                return new List<PathCmd>
                {
                    PathCmd.M(0, box.h * 0.2), PathCmd.L(box.w * 0.8, box.h * 0.2),
                    PathCmd.L(box.w * 0.8, box.h * 0.85), PathCmd.C(box.w * 0.6, box.h * 0.75, box.w * 0.4, box.h * 1.05, 0, box.h * 0.95),
                    PathCmd.Z, PathCmd.M(box.w * 0.1, box.h * 0.1), PathCmd.L(box.w * 0.9, box.h * 0.1),
                    PathCmd.L(box.w * 0.9, box.h * 0.75), PathCmd.M(box.w * 0.2, 0), PathCmd.L(box.w, 0), PathCmd.L(box.w, box.h * 0.65)
                };
            if (name == "rightArrow" || name == "leftArrow" || name == "notchedRightArrow")
            {
                // ah is the shaft thickness as a fraction of h, and aw is the head length as a
                // fraction of the short side. For a 200×100 box with defaults, ah=50 and aw=50, so
                // the shaft runs from y=25 to y=75 and the head base is at x=150.
                double ah = box.h * AdjFraction("adj1", 50000), aw = shortSide * AdjFraction("adj2", 50000);
                double y1 = (box.h - ah) / 2, y2 = (box.h + ah) / 2;
                var pts = new List<(double, double)> { P(0, y1), P(box.w - aw, y1), P(box.w - aw, 0), P(box.w, box.h / 2),
                    P(box.w - aw, box.h), P(box.w - aw, y2), P(0, y2) };
                // leftArrow mirrors every x about the width. notchedRightArrow keeps the
                // rightArrow outline.
                if (name == "leftArrow") pts = pts.Select(p => (box.w - p.Item1, p.Item2)).ToList();
                return _poly(pts);
            }
            if (name == "downArrow" || name == "upArrow")
            {
                // The axes are swapped from the horizontal arrows: aw is the shaft width as a
                // fraction of w, and ah is the head length as a fraction of the short side.
                // upArrow mirrors every y.
                double aw = box.w * AdjFraction("adj1", 50000), ah = shortSide * AdjFraction("adj2", 50000);
                double x1 = (box.w - aw) / 2, x2 = (box.w + aw) / 2;
                var pts = new List<(double, double)> { P(x1, 0), P(x2, 0), P(x2, box.h - ah), P(box.w, box.h - ah),
                    P(box.w / 2, box.h), P(0, box.h - ah), P(x1, box.h - ah) };
                if (name == "upArrow") pts = pts.Select(p => (p.Item1, box.h - p.Item2)).ToList();
                return _poly(pts);
            }
            if (name == "leftRightArrow")
            {
                // Each end carries a head aw long, and the shaft between them is ah thick, centred
                // vertically.
                double ah = box.h * AdjFraction("adj1", 50000), aw = shortSide * AdjFraction("adj2", 50000);
                double y1 = (box.h - ah) / 2, y2 = (box.h + ah) / 2;
                return _poly(new[] { P(0, box.h / 2), P(aw, 0), P(aw, y1), P(box.w - aw, y1), P(box.w - aw, 0),
                    P(box.w, box.h / 2), P(box.w - aw, box.h), P(box.w - aw, y2), P(aw, y2), P(aw, box.h) });
            }
            if (name == "can" || name == "flowChartMagneticDisk")
            {
                // The top ellipse is 2*dy tall, with dy being 10% of the height.
                double dy = box.h * 0.1;
                var pts = _ellipse(0, 0, box.w, 2 * dy);
                // This drops the top ellipse's Z. The body then starts a new subpath at the left
                // end of the ellipse's middle line.
                pts.RemoveAt(pts.Count - 1);
                pts.Add(PathCmd.M(0, dy));
                pts.Add(PathCmd.L(0, box.h - dy));
                // A single cubic bulging below h - dy forms the bottom edge. The body is then left
                // open at the top right, where it meets the ellipse.
                pts.Add(PathCmd.C(0, box.h - dy + K * dy * 2, box.w, box.h - dy + K * dy * 2, box.w, box.h - dy));
                pts.Add(PathCmd.L(box.w, dy));
                return pts;
            }
            if (name == "flowChartDocument")
                return new List<PathCmd> { PathCmd.M(0, 0), PathCmd.L(box.w, 0), PathCmd.L(box.w, box.h * 0.83),
                    PathCmd.C(box.w * 0.75, box.h * 0.7, box.w * 0.5, box.h * 1.05, 0, box.h * 0.92), PathCmd.Z };
            // Cloud shapes are drawn as a plain ellipse filling the box.
            if (name == "cloud" || name == "cloudCallout") return _ellipse(0, 0, box.w, box.h);
            // Wedge callouts and any name not matched above return null, the same result as the
            // native presets.
            if (name == "wedgeRectCallout" || name == "wedgeRoundRectCallout")
                return null;
            return null;
        }

        // ------------------------------------------------------------------ custGeom path [ECMA-376 20.1.9.8]
        public static List<PathCmd> CustomPath(XElement cust, Func<string, double?> emu, double w, double h,
            IDictionary<string, string> ns)
            => CustomPathImpl(cust, emu, w, h, ns);

        internal static double PyFloat(string s) => PyF.Parse(s);

        /// <summary>
        /// Null and zero both count as missing and give the default, so a path width of 0 falls
        /// back to the shape width.
        /// </summary>
        static double Or(double? v, double dflt) => (v == null || v == 0) ? dflt : v.Value;

        private static List<PathCmd> CustomPathImpl(XElement cust, Func<string, double?> emu, double w, double h,
            IDictionary<string, string> ns)
        {
            // All a:path children of a:pathLst are read in order, and their commands are joined
            // into one list.
            var paths = X.FindAll(cust, "a:pathLst/a:path", ns);
            var commands = new List<PathCmd>();
            foreach (var path in paths)
            {
                // Each path declares its own coordinate space. For example, pw=1000 and w=200 give
                // sx=0.2, so x=500 maps to 100. The zero guards only matter when w or h is itself
                // 0.
                double pw = Or(emu(X.Get(path, "w")), w), ph = Or(emu(X.Get(path, "h")), h);
                double sx = pw != 0 ? w / pw : 1, sy = ph != 0 ? h / ph : 1;
                // A path is skipped only when it has both stroke="0" and fill="none".
                if (X.Get(path, "stroke") == "0" && X.Get(path, "fill") == "none") continue;

                (double, double) cur = (0, 0);
                // cur tracks the pen, reset to the origin for each path. quadBezTo and arcTo need
                // it because their curves start from the current point.
                foreach (var cmd in path.Elements())
                {
                    string tag = cmd.Name.LocalName;
                    // A missing or zero coordinate becomes 0 before scaling.
                    var pts = X.FindAll(cmd, "a:pt", ns)
                        .Select(pt => (Or(emu(X.Get(pt, "x")), 0) * sx, Or(emu(X.Get(pt, "y")), 0) * sy)).ToList();
                    // A command with the wrong number of points adds nothing and leaves cur
                    // unchanged.
                    if (tag == "moveTo" && pts.Count > 0)
                    {
                        commands.Add(PathCmd.M(pts[0].Item1, pts[0].Item2));
                        cur = pts[0];
                    }
                    else if (tag == "lnTo" && pts.Count > 0)
                    {
                        commands.Add(PathCmd.L(pts[0].Item1, pts[0].Item2));
                        cur = pts[0];
                    }
                    else if (tag == "cubicBezTo" && pts.Count == 3)
                    {
                        commands.Add(PathCmd.C(pts[0].Item1, pts[0].Item2, pts[1].Item1, pts[1].Item2,
                            pts[2].Item1, pts[2].Item2));
                        cur = pts[2];
                    }
                    else if (tag == "quadBezTo" && pts.Count == 2)
                    {
                        double qx = pts[0].Item1, qy = pts[0].Item2, ex = pts[1].Item1, ey = pts[1].Item2;
                        // This raises the quadratic to a cubic: each control point lies two thirds
                        // of the way from an end point toward q. For cur (0,0), q (30,60) and end
                        // (90,0), the controls are (20,40) and (50,40).
                        double c1x = cur.Item1 + 2.0 / 3 * (qx - cur.Item1), c1y = cur.Item2 + 2.0 / 3 * (qy - cur.Item2);
                        double c2x = ex + 2.0 / 3 * (qx - ex), c2y = ey + 2.0 / 3 * (qy - ey);
                        commands.Add(PathCmd.C(c1x, c1y, c2x, c2y, ex, ey));
                        cur = (ex, ey);
                    }
                    else if (tag == "arcTo")
                    {
                        // The radii are scaled like the points, and the angles are in 60000ths of
                        // a degree.
                        double rx = Or(emu(X.Get(cmd, "wR")), 0) * sx, ry = Or(emu(X.Get(cmd, "hR")), 0) * sy;
                        string st = X.Get(cmd, "stAng", "0"), swp = X.Get(cmd, "swAng", "0");
                        // A missing or empty angle attribute counts as 0.
                        double start = ((string.IsNullOrEmpty(st) ? 0 : PyFloat(st))) / 60000.0;
                        double sweep = ((string.IsNullOrEmpty(swp) ? 0 : PyFloat(swp))) / 60000.0;
                        // the ellipse centre is placed so that cur lies on the curve at the start angle
                        double ocx = cur.Item1 - rx * Math.Cos(Rad(start));
                        double ocy = cur.Item2 - ry * Math.Sin(Rad(start));
                        // The arc is flattened into one line segment per 15° of |sweep|, with at
                        // least two, so 90° gives 6 segments. For cur (100,50), rx=ry=50 and start
                        // 0, the centre is (50,50), and a 90° sweep ends at (50,100). A negative
                        // sweep turns the other way.
                        int n = Math.Max(2, (int)(Math.Abs(sweep) / 15));
                        for (int i = 1; i < n + 1; i++)
                        {
                            double a = Rad(start + sweep * i / n);
                            cur = (ocx + rx * Math.Cos(a), ocy + ry * Math.Sin(a));
                            commands.Add(PathCmd.L(cur.Item1, cur.Item2));
                        }
                    }
                    else if (tag == "close") commands.Add(PathCmd.Z);
                }
            }
            // An empty result gives null, the same "no path" value that PresetPath uses.
            return commands.Count > 0 ? commands : null;
        }

        // ------------------------------------------------------------------ flip a geometry path [ECMA-376 a:xfrm]
        public static List<PathCmd> FlipPath(List<PathCmd> path, double w, double h, bool flipH, bool flipV)
            => FlipPathImpl(path, w, h, flipH, flipV);

        private static List<PathCmd> FlipPathImpl(List<PathCmd> path, double w, double h, bool flipH, bool flipV)
        {
            // With no flip the same list instance comes back. Otherwise a new list is built, and
            // each argument array is cloned so the input commands stay untouched.
            if (!(flipH || flipV)) return path;
            var list = new List<PathCmd>();
            foreach (var c in path)
            {
                // Z carries no coordinates.
                if (c.Op == 'Z') { list.Add(c); continue; }
                // Arguments are read as x,y pairs, which covers M, L and every control point of C.
                // With w=100 and flipH set, x=20 becomes 80.
                var a = (double[])c.A.Clone();
                for (int i = 0; i < a.Length; i += 2)
                {
                    if (flipH) a[i] = w - a[i];
                    if (flipV) a[i + 1] = h - a[i + 1];
                }
                list.Add(new PathCmd(c.Op, a));
            }
            return list;
        }
    }
}
