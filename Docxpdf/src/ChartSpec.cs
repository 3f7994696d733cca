/*
 * Turns a chart description (kind, grouping, series, palette, legend position) into a list of
 * chart primitives sized to a given width and height, which Draw then renders onto a PdfCanvas at
 * an offset. Primitives draws the frame and optional title, reserves room for a legend, works out
 * the plot rectangle, hands it to one drawing routine chosen by Kind, and finally lays out the
 * legend. The bar, line and radar routines read dense, padded values from GetData, while scatter
 * and pie read the series directly. Axis objects are positioned and configured before Scale is
 * called on them. All colours pass through ColorOf, which prefers a series colour and otherwise
 * cycles through the palette.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Docxpdf.Pdf;

// Native charts, spec-driven: kind, one or more numeric series, inline
// category labels, colours and legend. Everything is laid out inside the
// drawing's extent.
namespace Docxpdf {
public sealed class ChartSpec : ChartVector {
    public string Kind;                     // bar|barh|line|area|pie|doughnut|scatter|radar
    public string Grouping = "clustered";   // clustered|stacked|percentStacked
    public string Title;
    public bool VaryColors;
    public List<ChartSeries> Series = new List<ChartSeries>();
    /// <summary>
    /// Null or empty turns the legend off; "b" and "t" draw one row under the plot, and any other
    /// value draws a column on the right.
    /// </summary>
    public string Legend = "r";             // b|r|t
    /// <summary>
    /// Each instance gets its own list built from the default colours, so editing it affects only
    /// this chart.
    /// </summary>
    public List<string> Palette = Charts.DefaultColors.ToList();

    public ChartSpec(string kind, string grouping = "clustered") {
        Kind = kind;
        Grouping = grouping;
    }

    /// <summary>
    /// Primitives are built with the origin at 0,0 and the given size, and x and y only shift where
    /// they are rendered.
    /// </summary>
    public override void Draw(PdfCanvas canvas, double x, double y, double w, double h) {
        ChartCanvas.Render(Primitives(w, h), canvas, x, y);
    }

    static double StringWidth(string s, string font, double size)
        => Docxpdf.Fonts.FontRegistry.StringWidth(s, font, size);

    /// <summary>
    /// Layout example: with w = 400 and a title, top = h - 32, and a right legend whose longest
    /// name is 12 long takes min(140, 18 + 60) = 78, so plotW = 312 and the plot spans 276 wide
    /// starting at 36. Plot width and height never drop below 20.
    /// </summary>
    public List<ChartPrim> Primitives(double w, double h) {
        var c = new ChartCanvas();
        c.Rect(0, 0, w, h, "FFFFFF", "D9D9D9", 0.5, null, 0, 0);
        double top = h - 10;
        if (!string.IsNullOrEmpty(Title)) {
            c.String(w / 2, h - 22, ChartPy.Head(Title, 80), Font, 14, "595959", "middle");
            top = h - 32;
        }
        double legW = 0;
        var lnames = LegendNames();
        if (!string.IsNullOrEmpty(Legend) && lnames.Count > 0) {
            int maxn = lnames.Max(n => ChartPy.Len(n));
            legW = Math.Min(w * 0.35, 18 + maxn * 5.0);
        }
        double plotX = 36, plotY = 26;
        double plotW = w - 10 - ((Legend == "r" || Legend == null) && lnames.Count > 0 ? legW : 0);
        if (Legend == "b" || Legend == "t") {
            // A row legend takes 14 units at the bottom of the plot area, whether "b" or "t".
            if (lnames.Count > 0) plotY += 14;
        }
        double pw = Math.Max(plotW - plotX, 20), ph = Math.Max(top - plotY - 4, 20);
        switch (Kind) {
            case "pie": case "doughnut": DrawPie(c, plotX, plotY, pw, ph); break;
            case "scatter": DrawScatter(c, plotX, plotY, pw, ph); break;
            case "radar": DrawRadar(c, plotX, plotY, pw, ph); break;
            case "line": case "area": DrawLine(c, plotX, plotY, pw, ph); break;
            default: DrawBar(c, plotX, plotY, pw, ph); break;
        }
        if (!string.IsNullOrEmpty(Legend) && lnames.Count > 0) {
            var colors = LegendColors();
            if (Legend == "b" || Legend == "t") {
                var ws = lnames.Select(n => StringWidth(n, Font, 7) + 16).ToList();
                // A top legend is drawn along the bottom too, in the room left under the plot.
                // Each entry takes its text width plus 16 for the swatch and gap. The row is
                // centred but never starts left of 4.
                double lx = Math.Max(4, (w - PyF.Sum(ws)) / 2);
                for (int i = 0; i < Math.Min(colors.Count, lnames.Count); i++) {
                    c.Rect(lx, 11, 5, 5, colors[i], null, 1, null, 0, 0);
                    c.String(lx + 8, 11, lnames[i], Font, 7, "595959", "start");
                    lx += ws[i];
                }
            } else {
                // The right column starts 6 per entry above the plot's middle and steps down 12
                // per entry. With three names, plotY 26 and ph 238 the rows sit at 163, 151 and
                // 139.
                double ly = plotY + ph / 2 + lnames.Count * 6;
                for (int i = 0; i < Math.Min(colors.Count, lnames.Count); i++) {
                    c.Rect(plotW + 10, ly, 5, 5, colors[i], null, 1, null, 0, 0);
                    c.String(plotW + 18, ly, ChartPy.Head(lnames[i], 40), Font, 7, "595959", "start");
                    ly -= 12;
                }
            }
        }
        return c.Prims;
    }

    /// <summary>
    /// Slices and per-category bar colours call this without a series, so they always come from the
    /// palette, wrapping by index; a series colour wins only when set.
    /// </summary>
    string ColorOf(int i, ChartSeries s = null) {
        string col = s != null && !string.IsNullOrEmpty(s.Color) ? s.Color : null;
        if (string.IsNullOrEmpty(col)) col = Palette[Docxpdf.Util.Py.Mod(i, Palette.Count)];
        return ChartPy.HexColor(col);
    }

    /// <summary>
    /// Pie and doughnut legends list the first series' categories, one per slice; with no series
    /// the result is empty and no legend is drawn.
    /// </summary>
    List<string> LegendNames() {
        if (Kind == "pie" || Kind == "doughnut") {
            if (Series.Count > 0) return Series[0].Categories.ToList();
        }
        return Series.Select(s => s.Name).ToList();
    }

    /// <summary>
    /// Only called when LegendNames returned entries, which for pie and doughnut means Series[0]
    /// exists.
    /// </summary>
    List<string> LegendColors() {
        if (Kind == "pie" || Kind == "doughnut")
            return Enumerable.Range(0, Series[0].Categories.Count).Select(i => ColorOf(i)).ToList();
        return Series.Select((s, i) => ColorOf(i, s)).ToList();
    }

    // Dense data values padded to the longest series (zip_longest fill 0).
    (List<List<double>> data, List<string> cats) GetData() {
        int n = Series.Max(s => s.Values.Count);
        var data = Series.Select(s => s.Values.Select(v => v ?? 0.0)
            .Concat(Enumerable.Repeat(0.0, n - s.Values.Count)).ToList()).ToList();
        if (Grouping == "percentStacked") {          // normalize each category to 100
            // Each category column is scaled so its absolute values sum to 100: values 1 and 3
            // become 25 and 75. An all-zero column divides by 1 and stays zero.
            for (int k = 0; k < n; k++) {
                double tot = PyF.Sum(data.Select(row => Math.Abs(row[k])));
                if (tot == 0) tot = 1;
                foreach (var row in data) row[k] = row[k] * 100.0 / tot;
            }
        }
        // Labels come from the first series, or "1".."n" when it has none, and are padded with
        // empty strings up to n.
        var cats = Series[0].Categories.Count > 0
            ? Series[0].Categories
            : Enumerable.Range(0, n).Select(i => (i + 1).ToString(CultureInfo.InvariantCulture)).ToList();
        var catsOut = cats.ToList();
        for (int i = cats.Count; i < n; i++) catsOut.Add("");
        return (data, catsOut);
    }

    void AxisFonts(RLCategoryAxis cA, RLValueAxis vA) {
        foreach (var lab in new[] { cA.labels, vA.labels }) { lab.FontName = Font; lab.FontSize = 7; lab.FillColor = "595959"; }
        cA.strokeColor = "D9D9D9"; vA.strokeColor = "D9D9D9"; vA.visibleGrid = true;
        vA.visibleAxis = false; vA.visibleTicks = false; cA.visibleTicks = false;
        vA.gridStrokeColor = "D9D9D9"; vA.gridStrokeWidth = 0.4;
    }

    /// <summary>
    /// For stacked grouping the range covers each category's sum of positives and sum of negatives
    /// rather than single values.
    /// </summary>
    void ValueRange(RLValueAxis vA, List<List<double>> data) {
        List<double> all = data.SelectMany(r => r).ToList();
        if (Grouping == "stacked" && data.Count > 0) {
            int k = data[0].Count;
            all = Enumerable.Range(0, k).Select(i => PyF.Sum(data.Select(row => ChartPy.Max2(row[i], 0)))).ToList();
            all.AddRange(Enumerable.Range(0, k).Select(i => PyF.Sum(data.Select(row => ChartPy.Min2(row[i], 0)))));
        }
        double mx = ChartPy.Max(all.Concat(new[] { 0.0 }));
        double mn = ChartPy.Min(all.Concat(new[] { 0.0 }));
        if (Grouping == "percentStacked") { mx = 100; mn = Math.Min(mn, 0); }
        // When all values are zero the range falls back to 1 for step sizing only; min and max
        // stay at 0.
        double vrange = mx - mn; if (vrange == 0) vrange = Math.Abs(mx); if (vrange == 0) vrange = 1;
        // The step is the smallest of 1, 2, 5 or 10 times the power of ten at or below a fifth of
        // the range. Example: max 87, min 0 gives exact 17.4, basic 10, step 20.
        double exact = vrange / 5.0;
        double basic = ChartPy.Pow10(ChartPy.PyMathFloor(Math.Log10(exact)));
        double stepv = double.NaN;
        foreach (int m in new[] { 1, 2, 5, 10 }) {
            if (m * basic >= exact) { stepv = m * basic; break; }
        }
        if (double.IsNaN(stepv)) throw new InvalidOperationException("StopIteration");
        // The top always lands one step above the floor multiple: 87 gives floor(4.35) * 20 + 20 =
        // 100, and exactly 100 gives 120. The 1e-9 keeps rounding from dropping a whole multiple.
        double vmax = mx > 0 ? ChartPy.PyMathFloor(mx / stepv + 1e-9) * stepv + stepv : 0;
        if (Grouping == "percentStacked") vmax = 100;
        // Negative minimums round down to a step multiple: -13 with step 20 gives -20.
        double vmin = mn < 0 ? ChartPy.PyMathFloor(mn / stepv) * stepv : 0;
        vA.valueMin = vmin; vA.valueMax = vmax; vA.valueStep = stepv;
    }

    /// <summary>
    /// Widens the values to nullable lists, the form the value axis Configure takes.
    /// </summary>
    static List<IList<double?>> Dims(List<List<double>> data) =>
        data.Select(r => (IList<double?>)r.Select(v => (double?)v).ToList()).ToList();

    void DrawBar(ChartCanvas d, double x, double y, double w, double h) {
        var (data, cats) = GetData();
        // Any other kind reaching here, including "barh" and unknown kinds, draws vertical columns
        // with categories along X.
        bool horizontal = Kind == "bar";        // bar: categories along Y, values along X
        var cA = new RLCategoryAxis(horizontal); var vA = new RLValueAxis(!horizontal);
        cA.categoryNames = cats;
        if (Grouping == "stacked" || Grouping == "percentStacked") cA.style = "stacked";
        AxisFonts(cA, vA);
        ValueRange(vA, data);
        var cols = new List<string>();
        for (int i = 0; i < Series.Count; i++) cols.Add(ColorOf(i, Series[i]));
        Dictionary<int, string> ptcols = null;
        // With VaryColors and a single series, each category takes its own palette colour instead
        // of the series colour.
        if (VaryColors && Series.Count == 1) { ptcols = new Dictionary<int, string>(); for (int i = 0; i < cats.Count; i++) ptcols[i] = ColorOf(i); }
        double barSpacing = 1;
        // A third of the per-category width, but at least 4. A plot 300 wide with 5 categories
        // gives 18, which then sets the gap around each bar.
        double groupSpacing = Math.Max(4, w / Math.Max(cats.Count, 1) * 0.3);
        vA.joinBottom = !vA.IsY;
        // The lambda reads cA._y when called, so it sees the category axis position set further
        // down.
        vA.joinY = () => cA._y;                 // value axis joins at the category axis Y
        // Zero of the value axis when it lies within [org, org + length], else org.
        double ZeroOrOrigin(double org, double length) {
            // The value axis is placed and configured from the stacked negative and positive
            // totals here, so that Scale(0) already gives a drawing position.
            vA.SetPosition(x, y, length);
            vA.Configure(Dims(ConfigureData(data, cA.style)));
            double zero = vA.Scale(0);
            return zero >= org && zero <= org + length ? zero : org;
        }
        // Position axes BEFORE configure (scales are drawing-absolute).
        if (horizontal) { cA.SetPosition(ZeroOrOrigin(x, w), y, h); }
        else { cA.SetPosition(x, ZeroOrOrigin(y, h), w); }
        // Unless the style is parallel, this is two rows, negative totals and positive totals, so
        // the axis sees the full stacked extent.
        var ds = ConfigureData(data, cA.style);
        cA.Configure(ds.Select(r => (IList<double>)r).ToList());
        // Arguments land as barWidth 10, barSpacing and groupSpacing; all three are layout
        // units that CalcBarPositions scales by dy.
        var bars = CalcBarPositions(data, cA, vA, horizontal, 10, barSpacing, groupSpacing);
        // Gridlines are added before any bar, so bars paint over them.
        vA.MakeGrid(d, cA.GetGridDims());
        for (int i = 0; i < bars.Count; i++) {
            var seriesBars = bars[i];
            for (int k = 0; k < seriesBars.Count; k++) {
                var (bx, by, bwv, bhv) = seriesBars[k];
                // Per-point colours apply only to the first series.
                string fillc = ptcols != null && i == 0 && ptcols.TryGetValue(k, out var pc) ? pc : cols[i];
                // Zero values come back from CalcBarPositions with height ±1e-8, which is below
                // 1e-7, so they draw nothing.
                if (Math.Abs(bwv) > 1e-7 && Math.Abs(bhv) >= 1e-7)
                    d.Rect(bx, by, bwv, bhv, fillc, null, 1, null, 0, 0);
            }
        }
        cA.Draw(d); vA.Draw(d);
    }

    /// <summary>
    /// Values at or below -1e-6 add to the negative total and all others, tiny negatives included,
    /// to the positive one. A column of 5, -3, 2 gives neg -3 and pos 7.
    /// </summary>
    static List<List<double>> ConfigureData(List<List<double>> data, string style) {
        if (style == "parallel" || style == "parallel_3d") return data;
        int n = data.Max(r => r.Count);
        var pos = Enumerable.Repeat(0.0, n).ToList(); var neg = pos.ToList();
        foreach (var row in data) for (int k = 0; k < row.Count; k++) {
            double v = row[k];
            double LIMIT = -1e-6;
            if (v <= LIMIT) neg[k] += v; else pos[k] += v;
        }
        return new List<List<double>>() { neg, pos };
    }

    // Returns bars[grouping][category] = (x,y,w,h), stacked or parallel.
    static List<List<(double x, double y, double w, double h)>> CalcBarPositions(
        List<List<double>> data, RLCategoryAxis cA, RLValueAxis vA, bool flipXY,
        double barWidth, double barSpacing, double groupSpacing) {
        int seriesCount = data.Count, rowLength = data.Max(r => r.Count);
        double barsWidth, gapsWidth, stepWidth, stepSpacing;
        List<double> negTotals, posTotals = null;
        string style = cA.style;
        // Parallel bars sit side by side with barSpacing between them; any other style puts every
        // series in one bar slot per category.
        if (style == "parallel" || style == "parallel_3d") {
            barsWidth = seriesCount * barWidth; gapsWidth = (seriesCount - 1) * barSpacing; stepWidth = barWidth; stepSpacing = barSpacing; negTotals = null;
        } else {
            negTotals = Enumerable.Repeat(0.0, rowLength).ToList(); posTotals = negTotals.ToList();
            barsWidth = barWidth; gapsWidth = 0; stepWidth = 0; stepSpacing = 0;
        }
        double barSpace = groupSpacing + barsWidth + gapsWidth;
        // Rescales the unit layout (groupSpacing plus bar widths and spacings) so that one barSpace
        // fills cA.Scale(0).Item2. Example: a slot of 60 with groupSpacing = 18 in stacked style gives
        // barSpace = 28 and dy ≈ 2.14, so each bar is 21.4 wide with 19.3 of gap on each side.
        double dy = (cA.Scale(0).Item2 - 0) / barSpace;
        // zeroY = valueAxisLength + valueaxisPosition when range straddles 0.
        double vlo = vA._valueMin, vhi = vA._valueMax, zeroYabs;
        // The baseline is the scaled zero when the range spans zero, otherwise the range end
        // nearest zero.
        if (vlo <= 0 && 0 <= vhi) { zeroYabs = vA.Scale(0); }
        else if (0 < vlo) { zeroYabs = vA.Scale(vlo); }
        else { zeroYabs = vA.Scale(vhi); }
        double scaledBarWidth = barWidth * dy;
        double halfGap = 0.5 * groupSpacing * dy;
        double seriesStep = stepWidth * dy + stepSpacing * dy;
        var accbars = new List<List<(double, double, double, double)>>();
        for (int i = 0; i < data.Count; i++) {
            var row = data[i];
            var seriesBars = new List<(double, double, double, double)>();
            // Bars start half a group gap into each slot; in stacked styles seriesStep is 0, so
            // every series shares one position.
            double seriesOffset = halfGap + i * seriesStep;
            seriesOffset -= 0 * seriesStep;
            for (int k = 0; k < rowLength; k++) {
                double catPos = cA.Scale(k).Item1 + seriesOffset;
                double cval = row[k], barBase;
                if (style != "parallel" && style != "parallel_3d") {
                    // Negatives stack down from the running negative total negTotals[k] and positives
                    // stack up from posTotals[k]. Each bar starts at its own stack end, clamped so it
                    // never starts on the wrong side of the baseline.
                    if (cval <= -1e-6) {                       // negative
                        barBase = vA.Scale(negTotals[k]);
                        if (barBase > zeroYabs) barBase = zeroYabs;
                        // After the update cval holds the new running total, so each bar spans
                        // from the previous total to the new one: values 4 then 3 give bars 0 to 4
                        // and 4 to 7.
                        negTotals[k] += cval; cval = negTotals[k];
                    } else {                                   // positive
                        barBase = vA.Scale(posTotals[k]);
                        if (barBase < zeroYabs) barBase = zeroYabs;
                        posTotals[k] += cval; cval = posTotals[k];
                    }
                } else barBase = zeroYabs;
                double height = vA.Scale(cval) - barBase;
                // A zero height becomes ±1e-8, keeping the sign of the value.
                if (-1e-8 < height && height <= 1e-8) { height = 1e-8; if (cval < -1e-8) height = -1e-8; }
                // For horizontal bars the tuple swaps, so the value runs along x as the bar's
                // width and the category slot along y.
                seriesBars.Add(flipXY ? (barBase, catPos, height, scaledBarWidth) : (catPos, barBase, scaledBarWidth, height));
            }
            accbars.Add(seriesBars);
        }
        return accbars;
    }

    /// <summary>
    /// Draws each series as a polyline through the middle of each category slot. The value axis is
    /// placed first so the category axis can sit at the value zero when it falls inside the plot.
    /// </summary>
    void DrawLine(ChartCanvas d, double x, double y, double w, double h) {
        var (data, cats) = GetData();
        var cA = new RLCategoryAxis(false); var vA = new RLValueAxis(true);
        cA.categoryNames = cats;
        AxisFonts(cA, vA);
        ValueRange(vA, data);
        // Stacked lines plot each series on top of the ones before it: the running totals.
        if (Grouping == "stacked" || Grouping == "percentStacked")
            for (int i = 1; i < data.Count; i++) for (int k = 0; k < data[i].Count; k++) data[i][k] += data[i - 1][k];
        var cols = Series.Select((s, i) => ColorOf(i, s)).ToList();
        vA.SetPosition(x, y, h);
        vA.Configure(Dims(data));
        double originY = y; double zy = vA.Scale(0);
        if (!(zy > y + h) && !(zy < y)) originY = zy;
        cA.SetPosition(x, originY, w);
        cA.Configure(data.Select(r => (IList<double>)r).ToList());
        // Item2 of Scale(0) serves as the slot width, and half of it centres each point in its
        // slot.
        double length = cA.Scale(0).Item2 / 1.0;
        double halfSlot = 0.5 * length;
        var lines = data.Select(row => row.Select((datum, colNo) =>
            (cA.Scale(colNo).Item1 + halfSlot, vA.Scale(datum))).ToList()).ToList();
        cA.Draw(d);
        vA.Draw(d);
        // Gridlines are added after both axes here, and the series lines after them, so lines sit
        // on top.
        vA.MakeGrid(d, cA.GetGridDims());
        for (int k = 0; k < lines.Count; k++) {
            var pts = lines[k]; var col = cols[k];
            d.PolyLine(pts.SelectMany(p => new[] { p.Item1, p.Item2 }).ToArray(), col, 1.75, null, 1, 0);
        }
    }

    void DrawRadar(ChartCanvas d, double x, double y, double w, double h) {
        var (data, cats) = GetData();
        int n = cats.Count;
        // Fewer than three categories cannot form a polygon, so the chart falls back to a line
        // chart.
        if (n < 3) { DrawLine(d, x, y, w, h); return; }
        // Radius is half the shorter side less 14, leaving room for category labels at 112% of the
        // rings.
        double r = Math.Min(w, h) / 2 - 14, cx = x + w / 2, cy = y + h / 2;
        double gmax = ChartPy.Max(data.Select(row => ChartPy.Max(row)));
        if (gmax == 0) gmax = 1;
        // Rings step by the smallest of 1, 2, 5 or 10 times a power of ten that reaches gmax /
        // 2.5. Example: gmax 87 gives basic 10 and step 50, so top = ceil(1.74) * 50 = 100 with
        // rings at 50 and 100.
        double basic = gmax > 0 ? ChartPy.Pow10(ChartPy.PyMathFloor(Math.Log10(gmax / 2))) : 1, step = double.NaN;
        foreach (int m in new[] { 1, 2, 5, 10 }) if (m * basic >= gmax / 2.5) { step = m * basic; break; }
        if (double.IsNaN(step)) throw new InvalidOperationException("StopIteration");
        double top = Math.Ceiling(gmax / step) * step;
        if (top == 0) throw new DivideByZeroException();
        (double, double) SpokePoint(int i, double v) {
            // Spoke 0 points straight up and later spokes go clockwise; values map linearly from
            // the centre (0) to the outer ring (top).
            double ang = Math.PI / 2 - 2 * Math.PI * i / n;
            return (cx + Math.Cos(ang) * r * v / top, cy + Math.Sin(ang) * r * v / top);
        }
        // The 1e-9 tolerance keeps the outer ring from being lost to float drift while adding up
        // steps.
        for (double ringValue = step; ringValue <= top + 1e-9; ringValue += step) {
            var ringPts = new List<double>();
            for (int i = 0; i < n; i++) { var (a, b) = SpokePoint(i, ringValue); ringPts.Add(a); ringPts.Add(b); }
            // Repeating the first point closes the ring.
            var closedRing = ringPts.Concat(ringPts.Take(2)).ToArray();
            d.PolyLine(closedRing, "D9D9D9", 0.5, null, 0, 0);
            d.String(cx + 2, SpokePoint(0, ringValue).Item2 - 3, PyF.G(ringValue, 6), Font, 6, "595959", "start");
        }
        for (int i = 0; i < n; i++) {
            var (ax, ay) = SpokePoint(i, top);
            d.Line(cx, cy, ax, ay, "D9D9D9", 0.5, null, 0, 0);
            var (lx, ly) = SpokePoint(i, top * 1.12);
            // Labels within 5 of the centre's x are centred, and the rest anchor away from the
            // chart so the text runs outward.
            var anchor = Math.Abs(lx - cx) < 5 ? "middle" : (lx > cx ? "start" : "end");
            d.String(lx, ly - 3, ChartPy.Head(cats[i], 20), Font, 7, "595959", anchor);
        }
        for (int si = 0; si < Math.Min(data.Count, Series.Count); si++) {
            var pts = new List<double>();
            for (int i = 0; i < data[si].Count; i++) { var (a, b) = SpokePoint(i, data[si][i]); pts.Add(a); pts.Add(b); }
            d.PolyLine(pts.Concat(pts.Take(2)).ToArray(), ColorOf(si, Series[si]), 1.75, null, 0, 0);
        }
    }

    /// <summary>
    /// X values come from XValues or default to 1..n. A pair with a null on either side is dropped,
    /// and a series left empty gets one point at (0,0) so both axes can still be configured.
    /// </summary>
    void DrawScatter(ChartCanvas d, double x, double y, double w, double h) {
        var allrows = new List<List<(double, double)>>();
        foreach (var s in Series) {
            var xvals = s.XValues != null && s.XValues.Count > 0 ? s.XValues
                : Enumerable.Range(1, s.Values.Count).Select(i => (double?)i).ToList();
            var tups = new List<(double, double)>();
            for (int i = 0; i < Math.Min(xvals.Count, s.Values.Count); i++) {
                if (xvals[i].HasValue && s.Values[i].HasValue) tups.Add((xvals[i].Value, s.Values[i].Value));
            }
            allrows.Add(tups);
        }
        allrows = allrows.Select(row => row.Count > 0 ? row : new List<(double, double)>() { (0, 0) }).ToList();
        var xA = new RLValueAxis(false); var yA = new RLValueAxis(true);
        xA.labels.FontName = yA.labels.FontName = Font;
        xA.labels.FontSize = yA.labels.FontSize = 7;
        var cols = Series.Select((s, i) => ColorOf(i, s)).ToList();
        yA.SetPosition(x, y, h);
        xA.joinBottom = true; xA.joinY = () => yA._y;
        yA.Configure(allrows.Select(r => (IList<double?>)r.Select(p => (double?)p.Item2).ToList()).ToList());
        // The Y axis is configured first so the X axis can sit at y = 0 when that lies inside the
        // plot.
        double zy = yA.Scale(0); double originY = (zy > y + h || zy < y) ? y : zy;
        xA.SetPosition(x, originY, w);
        xA.Configure(allrows.Select(r => (IList<double?>)r.Select(p => (double?)p.Item1).ToList()).ToList());
        var pdata = allrows.Select(row => row.Select(p => (xA.Scale(p.Item1), yA.Scale(p.Item2))).ToList()).ToList();
        xA.Draw(d); yA.Draw(d);
        for (int si = 0; si < pdata.Count; si++) {
            var row = pdata[si]; var col = cols[si];
            var pts = row.SelectMany(p => new[] { p.Item1, p.Item2 }).ToArray();
            // A 0.01-wide line joins each series' points in order, and a circle of radius 2 marks
            // each point.
            d.PolyLine(pts, col, 0.01, null, 1, 0);
            foreach (var (px, py) in row) d.Circle(px + 0, py + 0, 2, col, "000000", 0.1);
        }
    }

    void DrawPie(ChartCanvas d, double x, double y, double w, double h) {
        // Only the first series is used; null, zero and negative values become 0, and nothing is
        // drawn when every value is 0.
        var vals = Series[0].Values.Select(v => ChartPy.Max2(v.HasValue && v.Value != 0 ? v.Value : 0, 0)).ToList();
        if (!vals.Any(v => v != 0)) return;
        // The pie fills the largest square centred in the plot; a doughnut's hole is half the
        // radius.
        double side = Math.Min(w, h);
        double x0 = x + (w - side) / 2, y0 = y + (h - side) / 2;
        double ew = side, eh = side;
        var cols = Enumerable.Range(0, vals.Count).Select(i => ColorOf(i)).ToList();
        double? iradius = Kind == "doughnut" ? 0.5 : null;
        double startAngle = Docxpdf.Util.Py.Mod(90d, 360d);
        double direction = -1;
        var absVals = vals.Select(Math.Abs).ToList();
        double total = PyF.Sum(absVals);
        double angleBy = total != 0 ? Math.Min(360, 360) / total : 1;
        var spans = new List<(double, double?)>();
        // Slices start at 90 degrees (top) and run clockwise, each taking 360 * value / total.
        // Values 1, 1, 2 give spans 90 to 0, 0 to -90 and -90 to -270, each stored as (larger,
        // smaller).
        foreach (var val in absVals.Select(v => angleBy * v)) {
            double endAngle = startAngle + val * direction;
            (double, double?) sp;
            if (Math.Abs(val) < 1e-7) sp = (startAngle, null);
            else sp = startAngle < endAngle ? (endAngle, startAngle) : (startAngle, endAngle);
            startAngle = endAngle;
            spans.Add(sp);
        }
        double rX = ew * 0.5, rY = eh * 0.5, cxp = x0 + rX, cyp = y0 + rY;
        for (int i = 0; i < spans.Count; i++) {
            var (a2, a1) = spans[i];
            // Zero slices are skipped but still used up their colour index, so colours stay
            // aligned with the legend entries.
            if (a1 == null) continue;
            double lo = Math.Min(a1.Value, a2), hi = Math.Max(a1.Value, a2);
            string fill = cols[i];
            if (iradius != null)
                d.Wedge(cxp, cyp, rX, a1.Value, a2, rY, rX * iradius.Value, rY * iradius.Value,
                    fill, "FFFFFF", 1, 1, 0, null);
            else if (Math.Abs(hi - lo) >= 359.9999999)
                d.Ellipse(cxp, cyp, rX, rY, fill, "FFFFFF", 1, 1, 0, null);
            else
                d.Wedge(cxp, cyp, rX, a1.Value, a2, rY, null, null, fill,
                    "FFFFFF", 1, 1, 0, null);
        }
    }
}
}
