/*
 * Turns extended chart series into a list of drawing primitives and renders them onto a PDF
 * canvas. Primitives draws the frame and optional title, fixes a plot area, then dispatches on the
 * first series' Layout to one handler. Every handler writes into the same ChartCanvas, and Draw
 * replays the collected primitives at the target position. Y grows upward: value axes map larger
 * values to larger y, and category labels sit just below the plot. Axis and Bars are shared by the
 * bar-like layouts, while funnel, treemap and sunburst compute their own geometry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Docxpdf.Pdf;
using Docxpdf.Util;

namespace Docxpdf
{
    /// <summary>Extended (cx:chartSpace) chart drawn as vector primitives:
    /// waterfall, funnel, histogram / pareto, box-and-whisker, treemap,
    /// sunburst and plain columns.</summary>
    public sealed class ChartExSpec : ChartVector
    {
        /// <summary>
        /// Layout is read from the first entry only; box-and-whisker is the one handler that also
        /// reads later series, drawing one box per series within each category.
        /// </summary>
        public List<ChartExSeries> Series;
        public string Title;
        /// <summary>
        /// Each instance gets its own list, so editing Palette does not change
        /// Charts.DefaultColors.
        /// </summary>
        public List<string> Palette = Charts.DefaultColors.ToList();

        public ChartExSpec(List<ChartExSeries> series, string title = null)
        {
            Series = series;
            Title = title;
        }

        private string ColorOf(int i) => ChartPy.HexColor(Palette[Py.Mod(i, Palette.Count)]);

        /// <summary>
        /// Primitives are built at the requested size with origin (0, 0), then ChartCanvas.Render
        /// places them at (x, y).
        /// </summary>
        public override void Draw(PdfCanvas canvas, double x, double y, double w, double h) =>
            ChartCanvas.Render(Primitives(w, h), canvas, x, y);

        /// <summary>Layout handlers as a primitive stream.</summary>
        public List<ChartPrim> Primitives(double w, double h)
        {
            var d = new ChartCanvas();
            d.Rect(0, 0, w, h, "FFFFFF", "D9D9D9", 0.5, null, 0, 0);
            // Without a title the plot may rise to 10 units below the top edge; a title reserves
            // 32 units instead.
            double height = h - 10;
            if (!string.IsNullOrEmpty(Title))
            {
                // The title is centred horizontally, 22 units below the top edge.
                d.String(w / 2.0, h - 22, ChartPy.Head(Title, 80), Font, 14, "595959", "middle");
                height = h - 32;
            }
            // The plot area leaves 30 units on the left for tick labels and 22 at the bottom for
            // category labels; for example w=400 and h=300 with a title give a 360 x 242 plot at
            // (30, 22).
            double x0 = 30, y0 = 22, w0 = w - 40, h0 = height - 26;
            // Series must be non-empty; a Layout that matches no case, including null, falls back
            // to plain columns.
            switch (Series[0].Layout)
            {
                case "waterfall": Waterfall(d, x0, y0, w0, h0); break;
                case "funnel": Funnel(d, x0, y0, w0, h0); break;
                case "clusteredColumn":
                case "paretoLine": Histogram(d, x0, y0, w0, h0); break;
                case "boxWhisker": Box(d, x0, y0, w0, h0); break;
                case "treemap": Treemap(d, x0, y0, w0, h0); break;
                case "sunburst": Sunburst(d, x0, y0, w0, h0); break;
                default: Columns(d, x0, y0, w0, h0); break;
            }
            return d.Prims;
        }

        // ----- helpers -----
        private static string PyStr(string s) => s ?? "None";

        private void Label(ChartCanvas d, double x, double y, string text, string anchor = "middle", double size = 7) =>
            d.String(x, y, ChartPy.Head(text, 24), Font, size, "595959", anchor);

        /// <summary>
        /// Draws horizontal gridlines with value labels and returns the widened range that callers
        /// must use for their own value-to-y mapping. The step is the smallest of 1, 2, 5 or 10
        /// times a power of ten that covers a fifth of the spread; e.g. lo=0 and hi=37 give rough
        /// 7.4, power 1, step 10, range 0..40 and five gridlines.
        /// </summary>
        private (double, double) Axis(ChartCanvas d, double x, double y, double w, double h, double lo, double hi)
        {
            // A zero spread, as when every value is equal, is treated as 1 so the step stays
            // positive.
            double spread = hi - lo; if (spread == 0) spread = 1;
            double rough = spread / 5.0;
            double powF = rough > 0 ? ChartPy.Pow10(ChartPy.PyMathFloor(Math.Log10(rough))) : 1;
            double step = double.NaN;
            foreach (int f in new[] { 1, 2, 5, 10 })
                if (f * powF >= rough) { step = f * powF; break; }
            // Thrown only if none of the four candidate steps reaches rough.
            if (double.IsNaN(step)) throw new InvalidOperationException("StopIteration");
            lo = ChartPy.PyMathFloor(lo / step) * step;
            hi = Math.Ceiling(hi / step) * step;
            // Half a step of slack lets the tick at hi still be drawn when repeated additions land
            // slightly above it.
            for (double t = lo; t <= hi + step / 2; t += step)
            {
                double s = hi - lo; if (s == 0) s = 1;
                double yy = y + (t - lo) / s * h;
                d.Line(x, yy, x + w, yy, "D9D9D9", 0.4, null, 0, 0);
                Label(d, x - 3, yy - 2.5, PyF.G(t, 6), "end");
            }
            return (lo, hi);
        }

        private Func<double, double> Bars(ChartCanvas d, double x, double y, double w, double h,
            List<string> labels, List<double> tops, List<double> bottoms, List<string> colors)
        {
            // Zero is included so the axis always contains the baseline, even when every bar lies
            // above or below it.
            var all = bottoms.Concat(tops).Concat(new double[] { 0 }).ToList();
            double lo = ChartPy.Min(all), hi = ChartPy.Max(all);
            (lo, hi) = Axis(d, x, y, w, h, lo, hi);
            // At least one slot, so an empty label list does not divide by zero.
            int n = Math.Max(labels.Count, 1);
            double bw = w / n;
            // Maps a value to y using the rounded axis range rather than the raw data range.
            double pl(double v) { double s = hi - lo; if (s == 0) s = 1; return y + (v - lo) / s * h; }
            // Only as many bars are drawn as the shortest of the four lists allows.
            int barCount = new[] { labels.Count, tops.Count, bottoms.Count, colors.Count }.Min();
            for (int i = 0; i < barCount; i++)
            {
                // Each bar fills the middle 60% of its slot, leaving 20% on either side.
                double px = x + i * bw + bw * 0.2;
                double bottomY = pl(bottoms[i]), topY = pl(tops[i]);
                double lo2 = Math.Min(bottomY, topY), hi2 = Math.Max(bottomY, topY);
                // pl(bottom)->pl(top) orientation decides which end is min
                if (topY < bottomY)
                { lo2 = topY; hi2 = bottomY; }
                else { lo2 = bottomY; hi2 = topY; }
                // A minimum height of 0.5 keeps zero-length bars visible as a thin line.
                d.Rect(px, lo2, bw * 0.6, Math.Max(hi2 - lo2, 0.5), colors[i], null, 1, null, 0, 0);
                Label(d, px + bw * 0.3, y - 10, labels[i]);
            }
            return pl;
        }

        /// <summary>
        /// Labels come from the last category level, with null entries shown as None; without
        /// levels, n labels are generated by dflt.
        /// </summary>
        private static List<string> LastLevel(ChartExSeries s, int n, Func<int, string> dflt) =>
            s.Levels.Count > 0 ? s.Levels[s.Levels.Count - 1].Select(PyStr).ToList()
                : Enumerable.Range(0, n).Select(dflt).ToList();

        // ----- handlers -----
        private void Columns(ChartCanvas d, double x, double y, double w, double h)
        {
            var s = Series[0];
            // Missing values become 0.
            var vals = s.Values.Select(v => v.HasValue && v.Value != 0 ? v.Value : 0).ToList();
            // Default labels are 1-based positions: 1, 2, 3 and so on.
            var labels = LastLevel(s, vals.Count, i => (i + 1).ToString(CultureInfo.InvariantCulture));
            Bars(d, x, y, w, h, labels, vals, Enumerable.Repeat(0.0, vals.Count).ToList(),
                Enumerable.Repeat(ColorOf(0), vals.Count).ToList());
        }

        /// <summary>
        /// Each bar floats from the running total before its value to the total after it; e.g.
        /// values 5, -2, 3 give bars 0 to 5, 5 to 3 and 3 to 6.
        /// </summary>
        private void Waterfall(ChartCanvas d, double x, double y, double w, double h)
        {
            var s = Series[0];
            var labels = LastLevel(s, s.Values.Count, i => (i + 1).ToString(CultureInfo.InvariantCulture));
            double rt = 0;
            var tops = new List<double>(); var bottoms = new List<double>(); var colors = new List<string>();
            foreach (var v in s.Values)
            {
                double delta = v.HasValue && v.Value != 0 ? v.Value : 0;
                bottoms.Add(rt);
                rt += delta;
                tops.Add(rt);
                // Decreases take palette colour 1; increases and zero take colour 0.
                colors.Add(ColorOf(!(delta >= 0) ? 1 : 0));
            }
            Bars(d, x, y, w, h, labels, tops, bottoms, colors);
        }

        private void Funnel(ChartCanvas d, double x, double y, double w, double h)
        {
            var s = Series[0];
            // Missing and negative values become 0 and draw zero-width bars.
            var vals = s.Values.Select(v => ChartPy.Max2(v.HasValue && v.Value != 0 ? v.Value : 0, 0.0)).ToList();
            var labels = s.Levels.Count > 0 ? s.Levels[s.Levels.Count - 1].Select(PyStr).ToList()
                : Enumerable.Repeat("", vals.Count).ToList();
            // Because 1 is included in the maximum, values that all lie below 1 are drawn as
            // fractions of that width rather than stretched to full width.
            double mx = ChartPy.Max(vals.Concat(new double[] { 1 }));
            int n = Math.Max(vals.Count, 1);
            double band = h / n;
            for (int i = 0; i < Math.Min(vals.Count, labels.Count); i++)
            {
                double value = vals[i];
                // Bar width is proportional to value over the maximum, within the width left after
                // a 60-unit label column.
                double bw = (w - 60) * value / mx;
                // Rows run downward from the top; with h=100 and four values, the first bar starts
                // at y+77.5 and is 20 tall.
                double ty = y + h - (i + 1) * band + band * 0.1;
                d.Rect(x + 60 + (w - 60 - bw) / 2, ty, bw, band * 0.8, ColorOf(0), null, 1, null, 0, 0);
                Label(d, x + 55, ty + band * 0.3, labels[i], "end");
                // Value text is centred on the bar column regardless of bar width.
                Label(d, x + 60 + (w - 60) / 2, ty + band * 0.3, PyF.G(value, 6));
            }
        }

        /// <summary>clusteredColumn / paretoLine — square-root binning.</summary>
        private void Histogram(ChartCanvas d, double x, double y, double w, double h)
        {
            // Only present values are binned; sorting makes the first and last entries the range.
            var vals = Series[0].Values.Where(v => v.HasValue).Select(v => v.Value).OrderBy(v => v).ToList();
            if (vals.Count == 0) return;
            // Square-root rule capped at 20 bins: 10 values give ceil(3.16) = 4 bins, and 1000
            // values give 20.
            int bins = Math.Max(1, Math.Min(20, (int)Math.Ceiling(Math.Sqrt(vals.Count))));
            double lo = vals[0], hi = vals[vals.Count - 1];
            double width = (hi - lo) / bins;
            // When every value is equal the width would be zero; a width of 1 puts them all in the
            // first bin.
            if (width == 0) width = 1;
            var counts = new int[bins];
            foreach (var v in vals)
                counts[Math.Min((int)Charts.PyIntOfFloat((v - lo) / width), bins - 1)]++;
            var labels = Enumerable.Range(0, bins)
                .Select(i => "[" + PyF.G(lo + i * width, 6) + ", " + PyF.G(lo + (i + 1) * width, 6) + "]").ToList();
            Bars(d, x, y, w, h, labels, counts.Select(c => (double)c).ToList(),
                Enumerable.Repeat(0.0, bins).ToList(),
                Enumerable.Repeat(ColorOf(0), bins).ToList());
            // The Pareto overlay re-sorts the bin counts from largest to smallest and plots their
            // cumulative share as a polyline across bin centres, with 100% at the top of the plot
            // rather than on the count axis; e.g. counts 2, 5, 3 give shares 0.5, 0.8 and 1.0.
            if (Series[0].Layout == "paretoLine")
            {
                // This guards the share division; with at least one binned value, tot is never 0
                // here.
                int tot = counts.Sum(); if (tot == 0) tot = 1;
                int cum = 0;
                var pl = new List<double>();
                var sc = counts.OrderByDescending(c => c).ToList();
                for (int i = 0; i < sc.Count; i++)
                {
                    cum += sc[i];
                    // pl holds flattened x, y pairs.
                    pl.Add(x + (i + 0.5) * w / bins);
                    pl.Add(y + (double)cum / tot * h);
                }
                for (int i = 0; i < pl.Count - 2; i += 2)
                    d.Line(pl[i], pl[i + 1], pl[i + 2], pl[i + 3], ColorOf(1), 1.5, null, 0, 0);
            }
        }

        /// <summary>
        /// Interpolates linearly between the two nearest ranks of a sorted, non-empty list; for 1,
        /// 2, 3, 4 and q=0.25, pos=0.75, so the result is 1 + (2 - 1) * 0.75 = 1.75.
        /// </summary>
        private static double Quantile(List<double> vals, double q)
        {
            double pos = (vals.Count - 1) * q;
            int lo = (int)Math.Floor(pos);
            // The clamp keeps q=1 from reading past the end.
            int hi = Math.Min(lo + 1, vals.Count - 1);
            return vals[lo] + (vals[hi] - vals[lo]) * (pos - lo);
        }

        private void Box(ChartCanvas d, double x, double y, double w, double h)
        {
            var labels = new List<string>();
            // Values are grouped by (series index, category label); labels fixes the x slots in
            // first-seen order across all series.
            var groups = new Dictionary<(int, string), List<double>>();
            var keys = new List<(int, string)>();
            for (int j = 0; j < Series.Count; j++)
            {
                var ser = Series[j];
                // A series without levels puts all its values under the empty label.
                var lvl = ser.Levels.Count > 0 ? ser.Levels[ser.Levels.Count - 1] : Enumerable.Repeat("", ser.Values.Count).ToList();
                for (int m = 0; m < Math.Min(lvl.Count, ser.Values.Count); m++)
                {
                    string lab = lvl[m];
                    var val = ser.Values[m];
                    // Missing values are dropped and do not create a category.
                    if (!val.HasValue) continue;
                    if (!labels.Contains(lab)) labels.Add(lab);
                    List<double> g;
                    if (!groups.TryGetValue((j, lab), out g)) { g = new List<double>(); groups[(j, lab)] = g; keys.Add((j, lab)); }
                    g.Add(val.Value);
                }
            }
            var all = keys.SelectMany(kk => groups[kk]).ToList();
            // Nothing is drawn, not even the axis, when no series has a value.
            if (all.Count == 0) return;
            (double lo, double hi) = Axis(d, x, y, w, h, ChartPy.Min(all), ChartPy.Max(all));
            // Uses the same mapping as Bars, over the range that Axis rounded to.
            Func<double, double> pl = v => { double s = hi - lo; if (s == 0) s = 1; return y + (v - lo) / s * h; };
            int ns = Series.Count;
            double bw = w / Math.Max(labels.Count, 1);
            // 70% of each category slot is shared among the series, so with 3 series each box gets
            // about 23% of the slot width.
            double sw = bw * 0.7 / ns;
            for (int i = 0; i < labels.Count; i++)
            {
                string lab = labels[i];
                Label(d, x + (i + 0.5) * bw, y - 10, PyStr(lab));
                for (int s = 0; s < ns; s++)
                {
                    // A series with no values in this category leaves its position empty.
                    var vals = groups.TryGetValue((s, lab), out var g2) ? g2.OrderBy(v => v).ToList() : new List<double>();
                    if (vals.Count == 0) continue;
                    double q1 = Quantile(vals, 0.25), med = Quantile(vals, 0.5), q3 = Quantile(vals, 0.75);
                    double px = x + i * bw + bw * 0.15 + s * sw;
                    string col = ColorOf(s);
                    // The box spans the first to the third quartile with a 0.5 minimum height, and
                    // the median is a white line across it.
                    d.Rect(px, pl(q1), sw * 0.9, Math.Max(pl(q3) - pl(q1), 0.5), col, "404040", 0.4, null, 0, 0);
                    double mid = px + sw * 0.45;
                    d.Line(px, pl(med), px + sw * 0.9, pl(med), "FFFFFF", 1, null, 0, 0);
                    // Whiskers reach the group's smallest and largest values, with no outlier
                    // cut-off.
                    d.Line(mid, pl(vals[0]), mid, pl(q1), "404040", 0.6, null, 0, 0);
                    d.Line(mid, pl(q3), mid, pl(vals[vals.Count - 1]), "404040", 0.6, null, 0, 0);
                }
            }
        }

        // Compares value, then label by code point, then index; a label
        // against a missing label throws
        private static int CompareItems((double v, string, int) a, (double v, string, int) b)
        {
            if (a.Item1 < b.Item1) return -1;
            if (a.Item1 > b.Item1) return 1;
            // Identical references, including two null labels, skip straight to the index.
            if (!ReferenceEquals(a.Item2, b.Item2))
            {
                if (a.Item2 is null || b.Item2 is null)
                    throw new InvalidOperationException("'<' not supported between instances of 'str' and 'NoneType'");
                var ca = Py.CodePoints(a.Item2).ToList();
                var cb = Py.CodePoints(b.Item2).ToList();
                // Comparison is ordinal by code point; a label that is a prefix of the other sorts
                // first.
                for (int k = 0; k < Math.Min(ca.Count, cb.Count); k++)
                    if (ca[k] != cb[k]) return ca[k] < cb[k] ? -1 : 1;
                if (ca.Count != cb.Count) return ca.Count < cb.Count ? -1 : 1;
            }
            return a.Item3.CompareTo(b.Item3);
        }

        /// <summary>
        /// Slice-and-dice treemap: items are placed largest first, and each takes its share of the
        /// remaining area as a strip cut across the longer side of what is left.
        /// </summary>
        private void Treemap(ChartCanvas d, double x, double y, double w, double h)
        {
            var s = Series[0];
            var items = new List<(double, string, int)>();
            for (int k = 0; k < s.Values.Count; k++)
            {
                // Only positive values become tiles; k records the original position used in
                // ordering.
                double v = s.Values[k].HasValue && s.Values[k].Value != 0 ? s.Values[k].Value : 0;
                if (v > 0)
                    items.Add((v, s.Levels.Count > 0 ? s.Levels[s.Levels.Count - 1][k] : "", k));
            }
            // The sort is descending on the whole key: larger values come first, and among equal
            // values labels are compared in reverse code-point order, then the later original
            // position comes first.
            var pairs = items.Select((it, idx) => (it, idx)).ToList();
            pairs.Sort((p, q) =>
            {
                // descending; ties fall back to input order
                int c = CompareItems(q.it, p.it);
                return c == 0 ? p.idx.CompareTo(q.idx) : c;
            });
            var sorted = pairs.Select(p => p.it).ToList();
            double total = PyF.Sum(sorted.Select(t => t.Item1)); if (total == 0) total = 1;
            // Tiles reuse the axis margins, since a treemap has no axis: 20 units on the left, 12
            // below, and 10 beyond the plot on the right and top.
            double tx = x - 20, ty = y - 12, tw = w + 30, th = h + 22;
            for (int n = 0; n < sorted.Count; n++)
            {
                var (v, lab, _) = sorted[n];
                double area = v / total;
                // rest is the share of the total still to place; the floor avoids dividing by
                // zero.
                double rest = Math.Max(1e-9, PyF.Sum(sorted.Skip(n).Select(t => t.Item1)) / total);
                // For example, values 6, 3, 1 in a 200 x 100 box: the first tile is 120 wide,
                // leaving 80 x 100; that is taller than wide, so the next tile takes 0.3/0.4 of
                // the height (75) from the top, leaving 80 x 25, which the last tile fills.
                if (tw >= th)
                {
                    double rw = tw * area / rest;
                    d.Rect(tx, ty, rw, th, ColorOf(n), "FFFFFF", 1, null, 0, 0);
                    // The label sits at the top-left corner of the tile.
                    Label(d, tx + 3, ty + th - 10, PyStr(lab), "start");
                    tx += rw; tw -= rw;
                }
                else
                {
                    double rh = th * area / rest;
                    // Vertical cuts take the top of the free area, so th shrinks and the remainder
                    // stays at the bottom.
                    d.Rect(tx, ty + th - rh, tw, rh, ColorOf(n), "FFFFFF", 1, null, 0, 0);
                    Label(d, tx + 3, ty + th - 10, PyStr(lab), "start");
                    th -= rh;
                }
            }
        }

        private void Sunburst(ChartCanvas d, double x, double y, double w, double h)
        {
            var s = Series[0];
            // The outer radius reaches 8 units beyond half the plot's smaller side.
            double r = Math.Min(w, h) / 2 + 8;
            double cx = x + w / 2, cy = y + h / 2;
            // Without levels there is one ring of empty labels; its segments are all skipped, so
            // nothing is drawn.
            var levels = s.Levels.Count > 0 ? s.Levels : new List<List<string>> { Enumerable.Repeat("", s.Values.Count).ToList() };
            // Missing and negative values count as 0.
            var vals = s.Values.Select(v => ChartPy.Max2(v.HasValue && v.Value != 0 ? v.Value : 0, 0.0)).ToList();
            double total = PyF.Sum(vals); if (total == 0) total = 1;
            int depth = levels.Count;
            // The inner 22% of the radius is left as a hole, and the rest is split evenly into one
            // ring per level.
            double rpad = r * 0.22;
            double dr = (r - rpad) / depth;
            // palette index of each point's top-level group
            var grp = new List<int>();
            var seen = new List<string>();
            for (int a = 0; a < vals.Count; a++)
            {
                // Each level must have at least as many entries as there are values.
                string g1 = levels[0][a];
                if (!seen.Contains(g1)) seen.Add(g1);
                grp.Add(seen.IndexOf(g1));
            }
            for (int lv = 0; lv < levels.Count; lv++)
            {
                var row = levels[lv];
                // Every ring starts at 90 degrees and proceeds by decreasing angle, which runs
                // clockwise in this y-up frame.
                double a0 = 90;
                int i = 0;
                while (i < vals.Count)
                {
                    int j = i;
                    // Merges a run of adjacent points that share this level's label and every
                    // outer level's label, so a segment never spans two parents.
                    while (j + 1 < vals.Count && row[j + 1] == row[i] &&
                           Enumerable.Range(0, lv).All(q => levels[q][j + 1] == levels[q][i])) j++;
                    double sv = PyF.Sum(vals.Skip(i).Take(j + 1 - i));
                    double sweep = 360 * sv / total;
                    // Runs with a zero sum or an empty label draw nothing, but a labelless run
                    // with a positive sum still advances the angle.
                    if (sv > 0 && !string.IsNullOrEmpty(row[i]))
                    {
                        string bhex = ColorOf(grp[i]);
                        // The base colour is read as three two-digit hex components, scaled to
                        // 0..1.
                        var comp = new[] { 0, 2, 4 }.Select(o => int.Parse(bhex.Substring(o, 2), NumberStyles.HexNumber) / 255.0);
                        double t = 0.18 * lv;
                        // Each deeper ring is blended 18% further toward white: a component of 100
                        // at level 2 (t=0.36) becomes 100 + 155 * 0.36 = 155.8, truncated to 155.
                        var ch = comp.Select(cc => (int)(cc * 255 + (255 - cc * 255) * t)).ToArray();
                        string col = ChartPy.HexColor(ch[0].ToString("X2") + ch[1].ToString("X2") + ch[2].ToString("X2"));
                        double r0 = rpad + dr * lv, r1 = rpad + dr * (lv + 1);
                        d.Wedge(cx, cy, r1, a0 - sweep, a0, null, r0, null, col, "FFFFFF", 0.8, 0, 0, null);
                        // Only segments wider than 14 degrees get a label, placed at the middle of
                        // the arc and of the ring.
                        if (sweep > 14)
                        {
                            double ang = Geometry.Rad(a0 - sweep / 2);
                            double rr = (r0 + r1) / 2;
                            Label(d, cx + Math.Cos(ang) * rr, cy + Math.Sin(ang) * rr - 2, PyStr(row[i]), "middle", 6);
                        }
                    }
                    a0 -= sweep;
                    i = j + 1;
                }
            }
        }
    }
}
