/*
 * Turns the XML of embedded chart parts into chart specs, and provides two drawing helpers for
 * them. ParseChart reads classic chart XML. It takes kind, grouping and color variation from the
 * first recognized chart group, then reads each series' name, categories, values, scatter x values
 * and color through Cache, FormatValue and Num, and finally sets the theme palette, title and
 * legend position. ParseChartEx reads the extended chart format: it first indexes each data block
 * by id through DimValues, then joins series to those blocks. Both parsers return null when no
 * series has values. RLLabel places multi-line text around an anchor point, and RLCategoryAxis
 * lays out equal category slots and draws the axis line, ticks and slot-centered labels through
 * RLLabel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Docxpdf.Fonts;
using Docxpdf.Parser;
using static Docxpdf.MathTypesetter;

namespace Docxpdf
{
    /// <summary>
    /// Stateless parsing entry points; the static fields below are fixed lookup data shared by
    /// every call.
    /// </summary>
    public static class Charts
    {
        /// <summary>
        /// Namespace of classic chart elements, used to build the cache element names below.
        /// </summary>
        private const string C = "http://schemas.openxmlformats.org/drawingml/2006/chart";
        private const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private const string CX = "http://schemas.microsoft.com/office/drawing/2014/chartex";
        /// <summary>
        /// Prebuilt names of the four point containers that Cache accepts: string and number caches
        /// plus their literal forms.
        /// </summary>
        private static readonly XName CStrCache = XName.Get("strCache", C);
        private static readonly XName CNumCache = XName.Get("numCache", C);
        private static readonly XName CStrLit = XName.Get("strLit", C);
        private static readonly XName CNumLit = XName.Get("numLit", C);
        // A series range spans at most one worksheet column, i.e. 1048576 rows.
        private const long MaxPoints = 1048576;

        private static readonly string[] MonthNames = { "January", "February", "March", "April", "May", "June",
            "July", "August", "September", "October", "November", "December" };
        private static readonly string[] DayNames = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday",
            "Saturday", "Sunday" };
        /// <summary>
        /// Removes quoted literals, backslash-escaped characters and bracketed sections from a
        /// number format, so that only the format tokens are left for FormatValue to inspect.
        /// </summary>
        private static readonly Regex FmtStrip = new Regex("\"[^\"]*\"|\\\\.|\\[[^\\]]*\\]");

        /// <summary>
        /// Maps the local name of a plot-area child to a drawing kind. A null entry means bar or
        /// column, which is decided later from barDir. Names missing from the map, such as axes,
        /// are skipped.
        /// </summary>
        private static readonly Dictionary<string, string> _KIND = new Dictionary<string, string>
        {
            {"barChart", null}, {"bar3DChart", null}, {"lineChart", "line"}, {"line3DChart", "line"},
            {"stockChart", "line"}, {"areaChart", "area"}, {"area3DChart", "area"}, {"pieChart", "pie"},
            {"pie3DChart", "pie"}, {"ofPieChart", "pie"}, {"doughnutChart", "doughnut"}, {"scatterChart", "scatter"},
            {"bubbleChart", "scatter"}, {"radarChart", "radar"}, {"surfaceChart", "line"}, {"surface3DChart", "line"},
        };

        /// <summary>
        /// Fallback palette of ten hex RGB strings without a leading '#'. Themed palettes reuse
        /// only its last four entries.
        /// </summary>
        public static readonly string[] DefaultColors = { "4472C4", "ED7D31", "A5A5A5", "FFC000", "5B9BD5", "70AD47",
            "264478", "9E480E", "636363", "997300" };

        /// <summary>
        /// Joins the text of every a:t run at or below the element, treating missing text as empty.
        /// </summary>
        private static string Texts(XElement el) => string.Concat(el.DescendantsAndSelf(XName.Get("t", A))
            .Select(t => Xml.Text(t) ?? ""));

        /// <summary>
        /// A null input becomes the string "None" before parsing. A trailing '%' is dropped without
        /// dividing, so "50%" yields 50, not 0.5. Any parse failure returns dflt.
        /// </summary>
        internal static double? ToFloat(string value, double? dflt)
        {
            if (!PyF.TryParse(PyStrip(value ?? "None").TrimEnd('%'), out double v)) return dflt;
            return v;
        }

        /// <summary>
        /// Truncates toward zero, so 2.9 gives 2 and -2.9 gives -2. NaN and infinities throw
        /// instead of producing a value.
        /// </summary>
        internal static long PyIntOfFloat(double v)
        {
            if (double.IsNaN(v)) throw new FormatException("cannot convert float NaN to integer");
            if (double.IsInfinity(v)) throw new OverflowException("cannot convert float infinity to integer");
            return (long)v;
        }

        /// <summary>
        /// Renders one cell value with a spreadsheet-style number format, using only the first ';'
        /// section. Null gives "", and text that is not a number comes back unchanged. The code is
        /// stripped by FmtStrip and lowercased. It is then treated as a date, a percent or a
        /// fixed-decimal pattern, in that order, and anything else falls back to six significant
        /// digits. For example, "General" becomes "general", which has no d, y, %, 0 or #, so the
        /// result is PyF.G(num, 6).
        /// </summary>
        public static string FormatValue(string value, string fmt)
        {
            if (value == null) return "";
            if (!PyF.TryParse(value, out double num)) return value;
            string code = (string.IsNullOrEmpty(fmt) ? "General" : fmt).Split(';')[0];
            string bare = FmtStrip.Replace(code, "").ToLowerInvariant();
            bool Has(string n) => bare.IndexOf(n, StringComparison.Ordinal) >= 0;

            // A 'd' or 'y' anywhere selects date formatting, so a code like "mm:ss", with no d or
            // y, is not treated as a date.
            if (Has("d") || Has("y") || (Has("m") && (Has("d") || Has("y"))))
            {
                DateTime when;
                int weekday;
                try
                {
                    // Magnitudes too large for the date path, and a date that AddDays cannot
                    // represent, both land in the catch, which prints the plain number.
                    if (double.IsNaN(num) || double.IsInfinity(num) || Math.Abs(num) > 9.99999999e8) throw new OverflowException();
                    // The serial is truncated to whole days counted from the epoch below, so the
                    // time-of-day fraction is ignored.
                    long serial = (long)num;
                    DateTime epoch = new DateTime(1899, 12, 30);
                    when = epoch.AddDays(serial);
                }
                catch (Exception) { return PyF.G(num, 6); }

                // Longer tokens are replaced first so that "yyyy" is not eaten by "yy", nor "mmmm"
                // by "mmm" or "mm". The lookarounds on single m and d keep letters inside already
                // inserted names, such as the m in "December", from being replaced.
                string outStr = Regex.Replace(bare, "yyyy", when.Year.ToString("D4", CultureInfo.InvariantCulture));
                outStr = Regex.Replace(outStr, "yy", (when.Year % 100).ToString("D2", CultureInfo.InvariantCulture));
                outStr = Regex.Replace(outStr, "mmmm", MonthNames[when.Month - 1]);
                outStr = Regex.Replace(outStr, "mmm", MonthNames[when.Month - 1].Substring(0, 3));
                outStr = Regex.Replace(outStr, "mm", when.Month.ToString("D2", CultureInfo.InvariantCulture));
                outStr = Regex.Replace(outStr, "(?<![a-z])m(?![a-z])", when.Month.ToString(CultureInfo.InvariantCulture));
                // DayOfWeek counts from Sunday as 0, but DayNames starts at Monday. Shifting by
                // six modulo seven maps Sunday 0 to 6 and Monday 1 to 0.
                weekday = ((int)when.DayOfWeek + 6) % 7;
                outStr = Regex.Replace(outStr, "dddd", DayNames[weekday]);
                outStr = Regex.Replace(outStr, "ddd", DayNames[weekday].Substring(0, 3));
                outStr = Regex.Replace(outStr, "dd", when.Day.ToString("D2", CultureInfo.InvariantCulture));
                outStr = Regex.Replace(outStr, "(?<![a-z])d(?![a-z])", when.Day.ToString(CultureInfo.InvariantCulture));
                // Separators and any other characters left in the stripped code stay as they are,
                // in lower case.
                return outStr;
            }
            if (Has("%"))
            {
                // Decimal places are the characters between '.' and '%'. With "0.0%" that is one
                // place, so 0.256 becomes "25.6%".
                int places = Has(".") ? bare.Split('.')[1].Split('%')[0].Length : 0;
                return PyF.Fixed(num * 100, places, false) + "%";
            }
            if (Has("0") || Has("#"))
            {
                // Places count only the 0 and # characters after the first '.'. For example,
                // "#,##0.00" gives 2, and its comma sets Fixed's flag.
                int places = Has(".") ? Regex.Replace(bare.Split('.')[1], "[^0#]", "").Length : 0;
                string body = Has(",") ? PyF.Fixed(num, places, true) : PyF.Fixed(num, places, false);
                // The prefix is the text before the first 0, #, comma or dot. It is kept only if
                // it is exactly one of these currency symbols: "$#,##0" keeps "$", while "€ 0.00"
                // gives "€ " and is dropped.
                string prefix = Regex.Match(bare.Replace("\"", ""), "^[^0#,.]*").Value;
                return (prefix == "$" || prefix == "€" || prefix == "£" || prefix == "¥" || prefix == "₩" ? prefix : "") + body;
            }
            return PyF.G(num, 6);
        }

        /// <summary>
        /// Reads the points of the first cache or literal container found at or below el, indexed
        /// by each point's idx. The list length is the larger of ptCount and the highest idx plus
        /// one, capped at MaxPoints, and missing indexes are null. For example, ptCount 3 with
        /// points 0 and 2 gives [v0, null, v2]. A duplicate idx keeps the last value, and a
        /// negative idx is never emitted.
        /// </summary>
        private static List<string> Cache(XElement el, bool formatted = false)
        {
            if (el == null) return new List<string>();
            var pts = new Dictionary<long, string>();
            long count = 0;
            foreach (XElement container in el.DescendantsAndSelf().Where(e =>
                e.Name == CStrCache || e.Name == CNumCache || e.Name == CStrLit || e.Name == CNumLit))
            {
                XElement pc = Xml.Find(container, "c:ptCount");
                if (pc != null) count = Math.Max(count, PyIntOfFloat(ToFloat(Xml.Get(pc, "val"), 0).Value));
                XElement fc = Xml.Find(container, "c:formatCode");
                string parentFmt = fc != null ? Xml.Text(fc) : null;
                string tag = Xml.Tag(container);
                bool numeric = tag.EndsWith("numCache") || tag.EndsWith("numLit");
                foreach (XElement pt in Xml.FindAll(container, "c:pt"))
                {
                    long idx = PyIntOfFloat(ToFloat(Xml.Get(pt, "idx"), 0).Value);
                    XElement v = Xml.Find(pt, "c:v");
                    string val = v != null ? Xml.Text(v) : null;
                    if (formatted && numeric)
                    {
                        // With formatted set, number points are rendered as text. A point's own
                        // formatCode attribute overrides the container's format code.
                        string ptFmt = Xml.Get(pt, "formatCode");
                        val = FormatValue(val, string.IsNullOrEmpty(ptFmt) ? parentFmt : ptFmt);
                    }
                    pts[idx] = val;
                }
                // Only the first matching container is read, even if el holds several.
                break;
            }
            long n = Math.Min(Math.Max(count, pts.Count > 0 ? pts.Keys.Max() + 1 : 0), MaxPoints);
            var outList = new List<string>();
            for (long i = 0; i < n; i++) outList.Add(pts.TryGetValue(i, out string s) ? s : null);
            return outList;
        }

        /// <summary>
        /// Parses each string into a nullable double, with null for null or non-numeric entries, so
        /// indexes stay aligned with the categories.
        /// </summary>
        private static List<double?> Num(List<string> values) => values.Select(v =>
        {
            if (v == null || !PyF.TryParse(v, out double d)) return (double?)null;
            return d;
        }).ToList();

        /// <summary>
        /// Local name of a namespaced element. An element with no namespace throws instead, which
        /// aborts the whole parse.
        /// </summary>
        private static string PyLocal(XElement e) => e.Name.NamespaceName.Length == 0
            ? throw new IndexOutOfRangeException("list index out of range") : e.Name.LocalName;

        /// <summary>
        /// Builds one ChartSpec from classic chart XML. The first recognized chart group fixes
        /// kind, grouping and varyColors, and the series of later groups are appended under that
        /// same kind. Returns null when there is no plotArea or no series with values.
        /// </summary>
        private static ChartSpec ParseChartImpl(byte[] data, Theme theme)
        {
            XElement root = Xml.ParseXml(data);
            XElement plot = Xml.Find(root, ".//c:plotArea");
            if (plot == null) return null;
            ChartSpec spec = null;
            foreach (XElement el in plot.Elements())
            {
                string tag = PyLocal(el);
                if (!_KIND.TryGetValue(tag, out string kind)) continue;
                if (kind == null)
                {
                    XElement bd = Xml.Find(el, "c:barDir");
                    // Bar families become "bar" only when barDir is "bar"; a missing barDir means
                    // "col".
                    kind = bd != null && Xml.Get(bd, "val") == "bar" ? "bar" : "col";
                }
                XElement grouping = Xml.Find(el, "c:grouping");
                XElement vary = Xml.Find(el, "c:varyColors");
                if (spec == null)
                {
                    spec = new ChartSpec(kind, grouping != null ? Xml.Get(grouping, "val", "clustered") : "clustered");
                    // An absent varyColors element means false, but an element without val
                    // defaults to "1", which means true.
                    string varyVal = vary != null ? Xml.Get(vary, "val", "1") : null;
                    spec.VaryColors = vary != null && (varyVal == "1" || varyVal == "true");
                }
                foreach (XElement ser in Xml.FindAll(el, "c:ser"))
                {
                    XElement tx = Xml.Find(ser, "c:tx");
                    string name = "";
                    if (tx != null)
                    {
                        List<string> c = Cache(tx);
                        // The series name comes from the first cached point, else from the tx
                        // rich-text runs.
                        string cv = (c.Count > 0 && !string.IsNullOrEmpty(c[0])) ? c[0] : Texts(tx);
                        name = string.IsNullOrEmpty(cv) ? "" : cv;
                    }
                    // The number counts only series already kept, so a series skipped for lacking
                    // values does not use up a number.
                    if (name.Length == 0) name = "Series " + (spec.Series.Count + 1).ToString(CultureInfo.InvariantCulture);
                    List<string> cats = Cache(Xml.Find(ser, "c:cat"), formatted: true);
                    // When a series has no c:cat, its x values serve as formatted category labels.
                    // The value list falls back from val to yVal in the same way.
                    if (cats.Count == 0) cats = Cache(Xml.Find(ser, "c:xVal"), formatted: true);
                    List<string> ys = Cache(Xml.Find(ser, "c:val"));
                    if (ys.Count == 0) ys = Cache(Xml.Find(ser, "c:yVal"));
                    List<double?> vals = Num(ys);
                    List<double?> xv = null;
                    if (kind == "scatter")
                    {
                        List<double?> raw = Num(Cache(Xml.Find(ser, "c:xVal")));
                        // Numeric x values are kept only if every one parses; a single gap or text
                        // entry leaves xv null.
                        xv = raw.Count > 0 && raw.All(v => v.HasValue) ? raw : null;
                    }
                    string color = null;
                    // An explicit RGB fill wins, then the line's RGB fill. A theme scheme color is
                    // looked up only when neither exists and a theme is given.
                    XElement cEl = Xml.Find(ser, "c:spPr/a:solidFill/a:srgbClr");
                    if (cEl == null) cEl = Xml.Find(ser, "c:spPr/a:ln/a:solidFill/a:srgbClr");
                    if (cEl != null) color = Xml.Get(cEl, "val");
                    else if (theme != null)
                    {
                        XElement sEl = Xml.Find(ser, "c:spPr/a:solidFill/a:schemeClr");
                        if (sEl != null) color = theme.Color(Xml.Get(sEl, "val", ""));
                    }
                    if (vals.Count > 0) spec.Series.Add(new ChartSeries(name, cats.Select(c => c ?? "").ToList(), vals, xv, color));
                }
            }
            if (spec == null || spec.Series.Count == 0) return null;
            if (theme != null)
            {
                // The palette is replaced only when all six theme accents resolve. It is then the
                // six accents plus the last four DefaultColors, ten in all.
                var accents = Enumerable.Range(1, 6).Select(i => theme.Color("accent" + i.ToString(CultureInfo.InvariantCulture))).ToList();
                if (accents.All(x => !string.IsNullOrEmpty(x))) spec.Palette = accents.Select(x => x).Concat(DefaultColors.Skip(6)).ToList();
            }
            XElement title = Xml.Find(root, "c:chart/c:title");
            if (title != null)
            {
                string txt = Texts(title);
                // A title element with no text of its own still yields a title: first cached text,
                // then the series name for a single-series pie or doughnut, otherwise "Chart
                // Title".
                if (string.IsNullOrEmpty(txt)) { List<string> c = Cache(title); txt = c.Count > 0 ? c[0] : null; }
                if (string.IsNullOrEmpty(txt))
                    txt = (spec.Series.Count == 1 && (spec.Kind == "pie" || spec.Kind == "doughnut"))
                        ? spec.Series[0].Name : "Chart Title";
                spec.Title = string.IsNullOrEmpty(txt) ? null : txt;
            }
            XElement legend = Xml.Find(root, "c:chart/c:legend");
            // A missing legend element means no legend is drawn.
            if (legend == null) spec.Legend = null;
            else
            {
                XElement lp = Xml.Find(legend, "c:legendPos");
                spec.Legend = lp != null ? Xml.Get(lp, "val", "r") : "r";
                // Positions are reduced to "r" or "b". Unknown values, left and top-right become
                // "r", and top becomes "b".
                if (!(spec.Legend == "r" || spec.Legend == "l" || spec.Legend == "t" || spec.Legend == "b" ||
                      spec.Legend == "tr")) spec.Legend = "r";
                if (spec.Legend == "l" || spec.Legend == "tr") spec.Legend = "r";
                if (spec.Legend == "t") spec.Legend = "b";
            }
            return spec;
        }

        private static string PyLocalEx(XElement e) => e.Name.NamespaceName.Length == 0
            ? throw new IndexOutOfRangeException("list index out of range") : e.Name.LocalName;

        /// <summary>
        /// Turns each cx:lvl of a dimension into one row, using the same gap filling and MaxPoints
        /// cap as Cache. A point without text becomes "", while an index with no point stays null.
        /// </summary>
        private static List<List<string>> DimValues(XElement dim)
        {
            var outList = new List<List<string>>();
            foreach (XElement lvl in Xml.FindAll(dim, "cx:lvl"))
            {
                long count = PyIntOfFloat(ToFloat(Xml.Get(lvl, "ptCount"), 0).Value);
                var pts = new Dictionary<long, string>();
                foreach (XElement pt in Xml.FindAll(lvl, "cx:pt"))
                    pts[PyIntOfFloat(ToFloat(Xml.Get(pt, "idx"), 0).Value)] = Xml.Text(pt) ?? "";
                long n = Math.Min(Math.Max(count, pts.Count > 0 ? pts.Keys.Max() + 1 : 0), MaxPoints);
                var row = new List<string>();
                for (long i = 0; i < n; i++) row.Add(pts.TryGetValue(i, out string s) ? s : null);
                outList.Add(row);
            }
            return outList;
        }

        /// <summary>
        /// Parses the extended chart format into a ChartExSpec. Returns null if any series uses the
        /// regionMap layout, or if no series has values.
        /// </summary>
        private static ChartExSpec ParseChartExImpl(byte[] data, Theme theme)
        {
            XElement root = Xml.ParseXml(data);
            var dataById = new Dictionary<string, (List<List<string>> cats, List<double?> vals)>();
            foreach (XElement dEl in Xml.FindAll(root, "cx:chartData/cx:data"))
            {
                List<List<string>> cats = new List<List<string>>();
                List<double?> vals = new List<double?>();
                foreach (XElement child in dEl.Elements())
                {
                    string local = PyLocalEx(child);
                    if (local == "strDim")
                    {
                        cats = DimValues(child);
                        // The level rows of a string dimension are reversed from their order in
                        // the file. A later strDim replaces an earlier one.
                        cats.Reverse();
                    }
                    else if (local == "numDim" && vals.Count == 0)
                    {
                        List<List<string>> levels = DimValues(child);
                        vals = (levels.Count > 0 ? levels[0] : new List<string>())
                            .Select(v => string.IsNullOrEmpty(v) ? null : ToFloat(v, null)).ToList();
                    }
                }
                // A data block without an id is stored under a sentinel key. A series whose dataId
                // has no val looks up the same sentinel, while a series with no dataId at all
                // looks up "0".
                dataById[Xml.Get(dEl, "id") ?? "\0None"] = (cats, vals);
            }
            var seriesList = new List<ChartExSeries>();
            foreach (XElement sEl in Xml.Iter(root, "cx:series"))
            {
                string layout = Xml.Get(sEl, "layoutId", "clusteredColumn");
                if (layout == "regionMap") return null;
                XElement dId = Xml.Find(sEl, "cx:dataId");
                string idKey = dId != null ? (Xml.Get(dId, "val") ?? "\0None") : "0";
                // An unmatched id gives empty lists, and the series is then dropped by the value
                // check below.
                var (cats, vals) = (dataById.TryGetValue(idKey, out var t) ? t : (new List<List<string>>(), new List<double?>()));
                // The name joins every cx:v text in the series; if none exists, the series is
                // numbered by the count already kept.
                string name = string.Concat(Xml.Iter(sEl, "cx:v").Select(t2 => Xml.Text(t2) ?? ""));
                if (name.Length == 0) name = "Series " + (seriesList.Count + 1).ToString(CultureInfo.InvariantCulture);
                if (vals.Count > 0) seriesList.Add(new ChartExSeries(layout, name, cats, vals));
            }
            if (seriesList.Count == 0) return null;
            XElement titleEl = Xml.Find(root, ".//cx:title");
            string title = null;
            if (titleEl != null)
            {
                // The title joins every a:t run of the first cx:title anywhere in the part; empty
                // text means no title.
                title = string.Concat(Xml.Iter(titleEl, "a:t").Select(t => Xml.Text(t) ?? ""));
                if (title.Length == 0) title = null;
            }
            ChartExSpec spec = new ChartExSpec(seriesList, title);
            if (theme != null)
            {
                var accents = Enumerable.Range(1, 6).Select(i => theme.Color("accent" + i.ToString(CultureInfo.InvariantCulture))).ToList();
                if (accents.All(x => !string.IsNullOrEmpty(x))) spec.Palette = accents.Select(x => x).Concat(DefaultColors.Skip(6)).ToList();
            }
            return spec;
        }
        /// <summary>
        /// Public entry points; each returns null when the part has nothing drawable.
        /// </summary>
        public static ChartVector ParseChart(byte[] data, Theme theme = null) => ParseChartImpl(data, theme);
        public static ChartVector ParseChartEx(byte[] data, Theme theme = null) => ParseChartExImpl(data, theme);
    }

    /// <summary>An anchorable text block for chart data labels (reportlab.graphics.charts.textlabels.Label).</summary>
    internal sealed class RLLabel
    {
        /// <summary>
        /// Compass point of the text box that sits on the drawing point: n, s, e, w, the four
        /// corners, or center for anything else.
        /// </summary>
        public string BoxAnchor = "c";
        /// <summary>
        /// Offsets added to the drawing point before the text is placed.
        /// </summary>
        public double Dx, Dy;
        public string FontName = "Times-Roman";
        public double FontSize = 10;
        public string FillColor = "000000";
        /// <summary>
        /// Horizontal alignment of each line within the box: "start", "middle", or anything else
        /// for the right edge.
        /// </summary>
        public string TextAnchor = "start";
        public bool Visible = true;

        /// <summary>
        /// Fields hold only strings, numbers and a bool, so the shallow copy can be changed without
        /// touching the original.
        /// </summary>
        public RLLabel Clone() => (RLLabel)MemberwiseClone();

        /// <summary>Draws the text lines at the offset anchor point on a ChartCanvas.</summary>
        public void Draw(ChartCanvas cc, double x, double y, string text)
        {
            // Split always returns at least one entry, so the width maximum has input even for
            // empty text.
            string[] lines = (text ?? "").Split('\n');
            double width = 0;
            if (lines.Length > 0)
            {
                width += ChartPy.Max(lines.Select(line => Docxpdf.Fonts.FontRegistry.StringWidth(line, FontName, FontSize)));
            }
            // Lines are spaced 1.2 times the font size apart. The pads are zero, so the box is
            // exactly the widest line by the total leading.
            double leading = FontSize * 1.2;
            double topPad = 0, leftPad = 0, rightPad = 0, bottomPad = 0;
            double height = leading * lines.Length + topPad + bottomPad;
            double boxW = width - leftPad - rightPad;
            double boxH = height - topPad - bottomPad;

            // North anchors hang the text below the point, south anchors stack it above, and
            // anything else centers it vertically.
            double yDown = BoxAnchor == "n" || BoxAnchor == "ne" || BoxAnchor == "nw" ? 0 : BoxAnchor == "s" || BoxAnchor == "sw" || BoxAnchor == "se" ? height - topPad : 0.5 * boxH;
            double xLeft = BoxAnchor == "ne" || BoxAnchor == "e" || BoxAnchor == "se" ? -width : BoxAnchor == "nw" || BoxAnchor == "w" || BoxAnchor == "sw" ? 0 : -boxW * 0.5;
            double xRight = xLeft + boxW;
            const double d = 0.8333333333333334;
            // Leading times this factor equals the font size. For "n" at size 10, the first
            // baseline is therefore 10 below the point; for a one-line "s", height 12 puts it 2
            // above.
            double yy = yDown - leading * d;
            double xx = TextAnchor == "start" ? xLeft : TextAnchor == "middle" ? (xLeft + boxW * 0.5) : xRight;
            // The fields are copied into locals before the drawing callback runs inside the
            // translated frame.
            string anchor = TextAnchor;
            string fill = FillColor, fn = FontName;
            double fs = FontSize;

            cc.Translated(x + Dx, y + Dy, () =>
            {
                foreach (string l in lines)
                { cc.String(xx, yy, l, fn, fs, fill, anchor); yy -= leading; }
            });
        }
    }

    /// <summary>Port of reportlab.graphics.charts.axes.CategoryAxis: the bar slot layout
    /// (_barWidth/_catCount) plus the axis-line / tick / label drawing, with one label per
    /// category and without the chart's titles or multi-row label staggering.</summary>
    internal sealed class RLCategoryAxis
    {
        /// <summary>
        /// True for an axis that runs vertically, with category slots stacked upward from _y; false
        /// for a horizontal axis running right from _x.
        /// </summary>
        public readonly bool IsY;
        public double _x = 50, _y = 50, _length = 100;
        public int _catCount;
        public double _barWidth;
        public bool visibleAxis = true, visibleTicks = true, visibleLabels = true, visibleGrid;
        public double strokeWidth = 1;
        public string strokeColor = "000000";
        public string style = "parallel";
        public List<string> categoryNames;
        public readonly RLLabel labels = new RLLabel();
        /// <summary>
        /// Tick lengths on each side. Only tickRight and tickLeft are used for a vertical axis, and
        /// only tickUp and tickDown for a horizontal one.
        /// </summary>
        public double tickUp, tickDown = 5, tickLeft = 5, tickRight;
        public List<double> _tickValues = new List<double>();

        /// <summary>
        /// All padding and overhang constants are zero, and labels sit at the middle of each slot.
        /// </summary>
        private const double loPad = 0, hiPad = 0, loLLen = 0, hiLLen = 0, labelPosFrac = 0.5;

        public RLCategoryAxis(bool isY)
        {
            IsY = isY;
            // Labels sit 5 units outside the axis: right-aligned to its left on a vertical axis,
            // hanging below a horizontal one.
            if (isY) { labels.BoxAnchor = "e"; labels.Dx = -5; }
            else { labels.BoxAnchor = "n"; labels.Dy = -5; }
        }

        /// <summary>
        /// Must run before Configure, because the slot width is derived from _length.
        /// </summary>
        public void SetPosition(double x, double y, double length) { _x = x; _y = y; _length = length; }

        /// <summary>Counts the categories from the series and lays out the bar slots.</summary>
        public void Configure(IList<IList<double>> multiSeries)
        {
            // The category count is the longest series, so an empty series list throws here. For
            // example, length 300 with 4 categories gives 75-unit slots and tick positions 0 to 4
            // on the slot boundaries.
            _catCount = multiSeries.Max(s => s.Count);
            // Zero categories divide by 1, so the single slot spans the whole length.
            _barWidth = (_length - loPad - hiPad) / (_catCount != 0 ? _catCount : 1);
            _tickValues = Enumerable.Range(0, _catCount + 1).Select(i => (double)i).ToList();
        }

        /// <summary>Low edge of category idx's slot along this axis.</summary>
        public double LoScale(int idx) => IsY ? (_y + idx * _barWidth) : (_x + loPad + idx * _barWidth);

        /// <summary>YCategoryAxis.scale/XCategoryAxis.scale: (lo, slot_length).</summary>
        public (double lo, double barWidth) Scale(int idx) => (LoScale(idx), _barWidth);

        /// <summary>CategoryAxis.getGridDims: the cat axis spans the value-axis extent.</summary>
        public (double start, double end) GetGridDims()
        {
            // Returns the full axis extent from its start point, regardless of the category count.
            double start = IsY ? _y : _x;
            return (start, start + _length);
        }

        /// <summary>CategoryAxis.draw (with tickShift false): the axis body, inside/flipped ticks
        /// at each integer position, and anchored category labels.</summary>
        public void Draw(ChartCanvas cc)
        {
            // Draws the axis line, then ticks, then labels; Configure must have run for the ticks
            // and labels to be placed.
            if (visibleAxis)
            {
                if (IsY) cc.Line(_x, _y - loLLen, _x, _y + _length + hiLLen, strokeColor, strokeWidth);
                else cc.Line(_x - loLLen, _y, _x + _length + hiLLen, _y, strokeColor, strokeWidth);
            }
            if (visibleTicks)
            {
                // With the default lengths, ticks point 5 units outward: left of a vertical axis,
                // below a horizontal one. If both lengths are zero, no ticks are drawn.
                double u = IsY ? tickRight : tickUp, v = IsY ? tickLeft : tickDown;
                if (u != 0 || v != 0)
                    foreach (double t in _tickValues)
                    {
                        double pos = LoScale((int)t);
                        if (IsY) { cc.Line(_x + u, pos, _x + -v, pos, strokeColor, strokeWidth); }
                        else { cc.Line(pos, _y + u, pos, _y + -v, strokeColor, strokeWidth); }
                    }
            }
            // Labels need both visibility and a name list. Names beyond _catCount are ignored, and
            // slots beyond the list are left blank.
            if (!visibleLabels || categoryNames == null) return;
            int n = categoryNames.Count;
            for (int i = 0; i < _catCount; i++)
            {
                if (i >= n) continue;
                if (IsY)
                {
                    // Slot centers fall at i + 0.5 slot widths. With 75-unit slots, category 1 is
                    // labeled 112.5 from the axis start.
                    double v = _y + (i + labelPosFrac) * _barWidth;
                    labels.Draw(cc, _x + loPad, v, categoryNames[i] ?? "");
                }
                else
                {
                    double v = _x + (i + labelPosFrac) * _barWidth;
                    labels.Draw(cc, v, _y + loPad, categoryNames[i] ?? "");
                }
            }
        }
    }
}
