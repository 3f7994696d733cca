/*
 * Builds a PDF file step by step. Drawing calls add content operators to the current page's buffer
 * and note each font, image, alpha state, shading and link the page uses. ShowPage writes that
 * page's content stream and page object, then resets the per-page state. Save writes the fonts and
 * images shared across pages, the pages tree, the outline, the catalog and the info dictionary,
 * then finishes the file. The catalog, pages and info objects get their numbers in the
 * constructor, so every page can point to its parent before that parent is written. Fonts, images
 * and alpha states are cached for the whole document, while each page keeps its own record of
 * which ones it refers to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Docxpdf.Fonts;
using Docxpdf.Imaging;

namespace Docxpdf.Pdf {
    // Draws pages.
    public sealed class PdfCanvas : IDisposable {
        /// <summary>
        /// All object numbers in this class come from this writer, which also writes every object
        /// and stream.
        /// </summary>
        readonly PdfObjWriter _w;
        /// <summary>
        /// These numbers are reserved before the first page, so page objects can give _pagesObj as
        /// /Parent; their bodies are written only in Save.
        /// </summary>
        readonly int _catalogObj, _pagesObj, _infoObj;

        // Output
        bool _saved;
        /// <summary>
        /// StartPage reserves this number before the page is written, so BookmarkPage can put it
        /// into destinations while the page is still being drawn.
        /// </summary>
        int _curPageObj;
        /// <summary>
        /// Only SaveState raises this and only RestoreState lowers it; RestoreState does nothing at
        /// zero, so the content never has more Q than q.
        /// </summary>
        int _qDepth;                   // unbalanced q count (closed at ShowPage)
        /// <summary>
        /// Set by BookmarkPage so that Save still writes a page that has a destination but no drawn
        /// content.
        /// </summary>
        bool _pageDirty;

        // Metadata
        string _title = "";
        string _author = "";
        string _creator = "";
        /// <summary>
        /// Default size in points, which is 210 × 297 mm at 72 pt per inch. ShowPage reads it for
        /// /MediaBox, so a new size applies to the page being ended next and stays for the pages
        /// after it.
        /// </summary>
        double _pageW = 595.2756, _pageH = 841.8898;

        // ---- Page content and resources (cleared after ShowPage) ----
        StringBuilder _code = new StringBuilder();
        // Fonts / names
        readonly SortedDictionary<string, int> _pgFonts = new SortedDictionary<string, int>(StringComparer.Ordinal); // resName -> objNum
        /// <summary>
        /// These per-page maps use ordinal sorting, so ShowPage writes resource dictionaries in a
        /// fixed name order.
        /// </summary>
        readonly SortedDictionary<string, int> _pgXObjects = new SortedDictionary<string, int>(StringComparer.Ordinal);
        readonly SortedDictionary<string, int> _pgGStates = new SortedDictionary<string, int>(StringComparer.Ordinal);
        readonly SortedDictionary<string, int> _pgShadings = new SortedDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Only the numbers are kept here; LinkAbsolute and LinkUrl write the annotation objects
        /// straight away.
        /// </summary>
        readonly List<int> _pgAnnots = new List<int>();
        /// <summary>
        /// The counters are never reset, so names like F3 or Im2 stay unique across the document,
        /// and a cached resource keeps the same name on every page.
        /// </summary>
        int _fontCounter, _imageCounter, _gsCounter, _shCounter;

        // ---- Text state ----
        string _fontName = "Helvetica";
        /// <summary>
        /// Used by the next DrawString. StartPage does not reset it, so the font carries over from
        /// one page to the next.
        /// </summary>
        double _fontSize = 12;
        /// <summary>
        /// Kept in step with q/Q: SaveState pushes the current font pair and RestoreState pops it
        /// back.
        /// </summary>
        readonly Stack<(string, double)> _stateStack = new Stack<(string, double)>();

        // ---- Resource de-duplication (shared across pages) ----
        readonly Dictionary<TtfData, PdfTtfFont> _ttfFonts = new Dictionary<TtfData, PdfTtfFont>();
        /// <summary>
        /// Maps a base font name to its resource name and reserved object number; the font
        /// dictionaries are written in Save.
        /// </summary>
        readonly Dictionary<string, (string Res, int Obj)> _stdFonts = new Dictionary<string, (string, int)>();
        /// <summary>
        /// Keyed by the image's SourceKey, so repeated drawings of one source share one XObject.
        /// </summary>
        readonly Dictionary<object, (string Res, int Obj)> _images = new Dictionary<object, (string, int)>();
        /// <summary>
        /// Records the first-use order and the image to write for each reserved number; Save writes
        /// the images in this order.
        /// </summary>
        readonly List<(RasterImage Im, int Obj)> _imageOrder = new List<(RasterImage Im, int Obj)>();
        /// <summary>
        /// The key is the operator plus the formatted alpha, such as "ca" followed by the text of
        /// 0.5; each ExtGState object is written at first use.
        /// </summary>
        readonly Dictionary<string, (string Res, int Obj)> _gstates = new Dictionary<string, (string, int)>();

        // ---- Navigation ----
        readonly List<int> _pageObjs = new List<int>();
        readonly Dictionary<string, string> _dests = new Dictionary<string, string>(StringComparer.Ordinal); // name -> "[p /XYZ ...]"
        /// <summary>
        /// Holds first-recorded order, so /Dests lists names in that order even when a name is
        /// later redefined.
        /// </summary>
        readonly List<string> _destOrder = new List<string>();
        /// <summary>
        /// A flat list whose levels are already clamped by AddOutlineEntry; WriteOutlines builds
        /// the tree from it.
        /// </summary>
        readonly List<(string Title, string Dest, int Level)> _outline = new List<(string, string, int)>();

        // ---- Construction / closing ----

        public PdfCanvas(Stream output) {
            if (output == null) throw new ArgumentNullException(nameof(output));
            _w = new PdfObjWriter(output);
            // The header must be the first bytes of the file, so it is written before any object
            // is reserved or written.
            _w.Raw("%PDF-1.4\n");
            // Binary comment (many tools rely on it to tell that the file is binary)
            _w.Raw(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });      //  %<binary>↵
            // Reserving these three before StartPage means the first page's number follows them.
            _catalogObj = _w.Alloc();
            _pagesObj = _w.Alloc();
            _infoObj = _w.Alloc();
            // A page is open from the start, so drawing can begin without an explicit page-begin
            // call.
            StartPage();
        }

        /// <summary>
        /// Runs after construction and after each ShowPage. It reserves the new page's number at
        /// once, so bookmarks can refer to it. The page size and the font state are kept.
        /// </summary>
        void StartPage() {
            _code = new StringBuilder();
            _curPageObj = _w.Alloc();
            _qDepth = 0;
            _pageDirty = false;
            _pgFonts.Clear(); _pgXObjects.Clear(); _pgGStates.Clear(); _pgShadings.Clear(); _pgAnnots.Clear();
            // Safe to clear, because ShowPage has already closed every open q.
            _stateStack.Clear();
        }

        /// <summary>
        /// Each operator group ends with a newline, so tokens from separate calls never run
        /// together.
        /// </summary>
        void Emit(string s) { _code.Append(s).Append('\n'); }

        // ============================================================
        //   Metadata
        // ============================================================

        public void SetTitle(string title) { _title = title ?? ""; }
        public void SetAuthor(string author) { _author = author ?? ""; }
        public void SetCreator(string creator) { _creator = creator ?? ""; }

        /// <summary>Current page size; written into the page about to be output.</summary>
        public void SetPageSize(double width, double height) { _pageW = width; _pageH = height; }

        // ============================================================
        //   Pages
        // ============================================================

        /// <summary>Ends the current page and starts a new one.</summary>
        public void ShowPage() {
            // Balance any unbalanced q
            while (_qDepth > 0) { Emit("Q"); _qDepth--; }

            // 1) Content stream
            int contentId = _w.Alloc();
            // Latin-1 turns each char up to U+00FF into one byte of the same value, so the content
            // bytes match the string that was built.
            byte[] code = Encoding.Latin1.GetBytes(_code.ToString());
            _w.Stream(contentId, "", code, true);

            // 2) Page object
            var page = new StringBuilder();
            // Writes one resource category as "/Key << /Name n 0 R ... >>" and skips empty ones.
            // For example, Font holding F1→7 gives " /Font << /F1 7 0 R >>".
            void WriteRes(string key, SortedDictionary<string, int> entries) {
                if (entries.Count == 0) return;
                page.Append(" /").Append(key).Append(" <<");
                foreach (var e in entries) page.Append(" /").Append(e.Key).Append(' ').Append(e.Value).Append(" 0 R");
                page.Append(" >>");
            }

            // Every reference in this class is an indirect reference "n 0 R" with generation 0.
            page.Append("<< /Type /Page /Parent ").Append(_pagesObj).Append(" 0 R");
            page.Append(" /MediaBox [0 0 ").Append(PdfFmt.N(_pageW)).Append(' ').Append(PdfFmt.N(_pageH)).Append(']');
            page.Append(" /Contents ").Append(contentId).Append(" 0 R");
            page.Append(" /Resources <<");
            page.Append(" /ProcSet [/PDF /Text /ImageB /ImageC /ImageI]");
            // Only resources registered on this page appear, because the caches add each resource
            // to the page maps every time it is used.
            WriteRes("Font", _pgFonts);
            WriteRes("XObject", _pgXObjects);
            WriteRes("ExtGState", _pgGStates);
            WriteRes("Shading", _pgShadings);
            page.Append(" >>");
            // /Annots is written only when LinkAbsolute or LinkUrl added links to this page.
            if (_pgAnnots.Count > 0) {
                page.Append(" /Annots [");
                foreach (int a in _pgAnnots) page.Append(' ').Append(a).Append(" 0 R");
                page.Append(" ]");
            }
            page.Append(" >>");
            _w.Obj(_curPageObj, page.ToString());
            // The number is added after the page object is written, so /Kids follows output order.
            _pageObjs.Add(_curPageObj);

            // ShowPage always leaves a fresh open page; Save writes it only if something was put
            // on it.
            StartPage();
        }

        // ============================================================
        //   Saving
        // ============================================================

        /// <summary>Writes all pending objects and completes the PDF.</summary>
        public void Save() {
            // Makes later calls do nothing once Finish has completed the file.
            if (_saved) return;
            _saved = true;

            // A blank document (no page drawn at all) still gets one page, so the output is usable
            if (_code.Length > 0 || _pageDirty || _pgAnnots.Count > 0 || _pageObjs.Count == 0) ShowPage();

            // Resource objects (last, after the pages)
            foreach (PdfTtfFont tf in _ttfFonts.Values) tf.Write(_w);
            foreach (var kv in _stdFonts) {
                // Symbol and ZapfDingbats get no /Encoding and keep their built-in encodings;
                // every other standard font gets WinAnsiEncoding.
                bool sym = kv.Key == "Symbol" || kv.Key == "ZapfDingbats";
                _w.Obj(kv.Value.Obj, sym
                    ? "<< /Type /Font /Subtype /Type1 /BaseFont /" + kv.Key + " >>"
                    : "<< /Type /Font /Subtype /Type1 /BaseFont /" + kv.Key + " /Encoding /WinAnsiEncoding >>");
            }
            // Each image uses the number DrawImage reserved for it.
            foreach (var (im, obj) in _imageOrder) PdfImages.Write(_w, obj, im);

            // Pages tree (one level)
            var pages = new StringBuilder("<< /Type /Pages /Kids [");
            // A one-level tree: every page is a direct kid of the pages object, and /Count is the
            // number of written pages.
            foreach (int p in _pageObjs) pages.Append(' ').Append(p).Append(" 0 R");
            pages.Append(" ] /Count ").Append(_pageObjs.Count).Append(" >>");
            _w.Obj(_pagesObj, pages.ToString());

            // Outline
            int outlinesObj = WriteOutlines();

            // Named destinations (the Catalog's /Dests dictionary, inlined)
            var cat = new StringBuilder("<< /Type /Catalog /Pages ").Append(_pagesObj).Append(" 0 R");
            if (_destOrder.Count > 0) {
                cat.Append(" /Dests <<");
                // Each value is the array from the latest BookmarkPage call for that name.
                foreach (string n in _destOrder) cat.Append(' ').Append(PdfFmt.Name(n)).Append(' ').Append(_dests[n]);
                cat.Append(" >>");
            }
            if (outlinesObj > 0) cat.Append(" /Outlines ").Append(outlinesObj).Append(" 0 R");
            cat.Append(" >>");
            _w.Obj(_catalogObj, cat.ToString());

            // Document information
            var info = new StringBuilder("<< /Producer (Docxpdf)");
            if (_title.Length > 0) info.Append(" /Title ").Append(PdfFmt.Text(_title));
            if (_author.Length > 0) info.Append(" /Author ").Append(PdfFmt.Text(_author));
            if (_creator.Length > 0) info.Append(" /Creator ").Append(PdfFmt.Text(_creator));
            info.Append(" >>");
            _w.Obj(_infoObj, info.ToString());

            // The catalog and info numbers are passed to Finish for the end of the file.
            _w.Finish(_catalogObj, _infoObj, _w.ContentId());
        }

        /// <summary>Releases resources (the caller manages the underlying stream).</summary>
        public void Dispose() { /* the caller manages the stream */ }

        // =====================================================================
        //   Drawing (graphics / fonts / images / navigation)
        // =====================================================================

        // ============================================================
        //   Graphics state and transforms
        // ============================================================

        public void SaveState() { Emit("q"); _qDepth++; _stateStack.Push((_fontName, _fontSize)); }

        /// <summary>
        /// With no open q this does nothing, so extra calls neither write Q nor change the font
        /// state. Otherwise the pop brings back the font pair that the matching SaveState pushed.
        /// </summary>
        public void RestoreState() {
            if (_qDepth <= 0) return;
            Emit("Q"); _qDepth--;
            if (_stateStack.Count > 0) { var t = _stateStack.Pop(); _fontName = t.Item1; _fontSize = t.Item2; }
        }

        /// <summary>
        /// Adds a translation by (dx, dy) to the current matrix; it lasts until the enclosing Q.
        /// </summary>
        public void Translate(double dx, double dy) => Emit("1 0 0 1 " + PdfFmt.N(dx) + " " + PdfFmt.N(dy) + " cm");

        /// <summary>Rotates counter-clockwise about the origin by <paramref name="deg"/> degrees.</summary>
        public void Rotate(double deg) {
            // Example: deg = 90 gives c ≈ 0 and s = 1, so the matrix [0 1 -1 0 0 0] maps (1,0) to
            // (0,1). That is counter-clockwise in PDF's y-up space.
            double r = deg * Math.PI / 180.0, c = Math.Cos(r), s = Math.Sin(r);
            Emit(PdfFmt.N(c) + " " + PdfFmt.N(s) + " " + PdfFmt.N(-s) + " " + PdfFmt.N(c) + " 0 0 cm");
        }

        public void Scale(double sx, double sy) => Emit(PdfFmt.N(sx) + " 0 0 " + PdfFmt.N(sy) + " 0 0 cm");

        /// <summary>
        /// The six numbers are written as given, in PDF matrix order a b c d e f.
        /// </summary>
        public void Transform(double a, double b, double c, double d, double e, double f)
            => Emit(PdfFmt.N(a) + " " + PdfFmt.N(b) + " " + PdfFmt.N(c) + " " + PdfFmt.N(d) + " " + PdfFmt.N(e) + " " + PdfFmt.N(f) + " cm");

        // ============================================================
        //   Colours
        // ============================================================

        static string Rgb(string hex) {
            // The three components from PdfFmt.Color are written space-separated in front of the
            // colour operator.
            var (r, g, b) = PdfFmt.Color(hex);
            return PdfFmt.N(r) + " " + PdfFmt.N(g) + " " + PdfFmt.N(b);
        }

        /// <summary>
        /// rg sets the non-stroking colour, which is used for fills and text; RG sets the stroking
        /// colour.
        /// </summary>
        public void SetFillColor(string hexRgb) => Emit(Rgb(hexRgb) + " rg");
        public void SetStrokeColor(string hexRgb) => Emit(Rgb(hexRgb) + " RG");

        /// <summary>
        /// NaN means fully opaque, and other values are clamped to [0,1], so 1.7 becomes 1. The
        /// cache key uses the formatted text, so alphas that format the same share one ExtGState.
        /// </summary>
        void Alpha(string op, double alpha) {
            if (double.IsNaN(alpha)) alpha = 1;
            alpha = Math.Max(0, Math.Min(1, alpha));
            string alphaText = PdfFmt.N(alpha);
            string cacheKey = op + alphaText;
            if (!_gstates.TryGetValue(cacheKey, out var gs)) {
                gs = ("GS" + (++_gsCounter), _w.Alloc());
                _w.Obj(gs.Obj, "<< /Type /ExtGState /" + op + " " + alphaText + " >>");
                _gstates[cacheKey] = gs;
            }
            // Registered on every call, not only when created, because the cache spans pages while
            // resource lists belong to one page.
            _pgGStates[gs.Res] = gs.Obj;
            Emit("/" + gs.Res + " gs");
        }

        /// <summary>Fill opacity (constant alpha).</summary>
        public void SetFillAlpha(double alpha) => Alpha("ca", alpha);
        /// <summary>Stroke opacity (constant alpha).</summary>
        public void SetStrokeAlpha(double alpha) => Alpha("CA", alpha);

        // ============================================================
        //   Line style
        // ============================================================

        public void SetLineWidth(double w) => Emit(PdfFmt.N(w) + " w");

        /// <summary>Dash pattern: null or an empty array restores a solid line.</summary>
        public void SetDash(double[] pattern = null, double phase = 0) {
            // "[] 0 d" is the empty dash array, which gives a solid line.
            if (pattern == null || pattern.Length == 0) { Emit("[] 0 d"); return; }
            double sum = 0;
            // A negative or NaN element turns the line solid instead of writing the pattern; for
            // example, {3, -1} gives a solid line.
            foreach (double p in pattern) { if (p < 0 || double.IsNaN(p)) { Emit("[] 0 d"); return; } sum += p; }
            // An all-zero pattern such as {0, 0} would have no visible dashes, so a solid line is
            // used instead.
            if (sum <= 0) { Emit("[] 0 d"); return; }
            var b = new StringBuilder("[");
            for (int i = 0; i < pattern.Length; i++) { if (i > 0) b.Append(' '); b.Append(PdfFmt.N(pattern[i])); }
            // A negative phase is clamped to 0, so pattern {3, 2} with phase -1 gives dash array
            // [3 2] with phase 0.
            b.Append("] ").Append(PdfFmt.N(Math.Max(0, phase))).Append(" d");
            Emit(b.ToString());
        }

        /// <summary>
        /// For example, on = 3 and off = 2 becomes the pattern {3, 2} with phase 0.
        /// </summary>
        public void SetDash(double on, double off) => SetDash(new[] { on, off });

        /// <summary>Line cap style: 0=butt, 1=round, 2=square.</summary>
        public void SetLineCap(int cap) => Emit(Math.Max(0, Math.Min(2, cap)) + " J");

        /// <summary>Line join style: 0=miter, 1=round, 2=bevel.</summary>
        public void SetLineJoin(int join) => Emit(Math.Max(0, Math.Min(2, join)) + " j");

        // ============================================================
        //   Paths
        // ============================================================

        public PdfPath BeginPath() => new PdfPath();

        /// <summary>
        /// Stroke and fill give B, fill alone gives f, stroke alone gives S; the starred forms use
        /// the even-odd rule. With neither, n ends the path without painting it.
        /// </summary>
        static string PathOp(bool stroke, bool fill, bool evenOdd) {
            if (stroke && fill) return evenOdd ? "B*" : "B";
            if (fill) return evenOdd ? "f*" : "f";
            return stroke ? "S" : "n";  // neither: no painting
        }

        /// <summary>Draws a path.</summary>
        public void DrawPath(PdfPath path, bool stroke = true, bool fill = false, bool evenOdd = true) {
            // A null or empty path writes nothing, and no paint operator is written either.
            if (path == null || path.IsEmpty) return;
            Emit(path.Code + " " + PathOp(stroke, fill, evenOdd));
        }

        /// <summary>Makes the path the clipping region (later drawing stays inside it).</summary>
        public void ClipPath(PdfPath path, bool evenOdd = true) {
            // An empty path clips to a zero-size rectangle, which hides all later drawing until
            // the enclosing Q. The W or W* operator followed by n sets the clip without painting.
            if (path == null || path.IsEmpty) { Emit("0 0 0 0 re W n"); return; }
            Emit(path.Code + (evenOdd ? " W* n" : " W n"));
        }

        /// <summary>
        /// Always strokes, using the current stroke colour, width and dash.
        /// </summary>
        public void Line(double x1, double y1, double x2, double y2)
            => Emit(PdfFmt.N(x1) + " " + PdfFmt.N(y1) + " m " + PdfFmt.N(x2) + " " + PdfFmt.N(y2) + " l S");

        /// <summary>
        /// Always uses the even-odd operator, which gives the same result as nonzero for a single
        /// rectangle.
        /// </summary>
        public void Rect(double x, double y, double w, double h, bool stroke = true, bool fill = false)
            => Emit(PdfFmt.N(x) + " " + PdfFmt.N(y) + " " + PdfFmt.N(w) + " " + PdfFmt.N(h) + " re " + PathOp(stroke, fill, true));

        /// <summary>Ellipse whose bounding rectangle is (x1,y1)-(x2,y2).</summary>
        public void Ellipse(double x1, double y1, double x2, double y2, bool stroke = true, bool fill = false) {
            var p = new PdfPath();
            // Turns the corner pair into an origin plus a width and height for PdfPath.Ellipse.
            p.Ellipse(x1, y1, x2 - x1, y2 - y1);
            DrawPath(p, stroke, fill);
        }

        /// <summary>
        /// Builds the bounding box from the centre ± r; for example, (50, 50, 10) gives
        /// (40,40)–(60,60).
        /// </summary>
        public void Circle(double cx, double cy, double r, bool stroke = true, bool fill = false)
            => Ellipse(cx - r, cy - r, cx + r, cy + r, stroke, fill);

        public void RoundRect(double x, double y, double w, double h, double r, bool stroke = true, bool fill = false) {
            var p = new PdfPath();
            p.RoundRect(x, y, w, h, r);
            DrawPath(p, stroke, fill);
        }

        /// <summary>Pie slice: centre (cx,cy), radius r, start angle and extent (degrees,
        /// counter-clockwise positive).</summary>
        public void Wedge(double cx, double cy, double r, double startDeg, double extentDeg,
            bool stroke = true, bool fill = true) {
            var p = new PdfPath();
            // The path starts at the centre, and Close joins the arc's end back to it to form the
            // slice. Unlike the other shapes, it is filled by default.
            p.MoveTo(cx, cy);
            p.ArcTo(cx - r, cy - r, cx + r, cy + r, startDeg, extentDeg);
            p.Close();
            DrawPath(p, stroke, fill);
        }

        /// <summary>Linear gradient.</summary>
        public void LinearGradient(double x0, double y0, double x1, double y1,
            IList<string> colors, IList<double> positions, bool extend = true) {
            // Type 2 is an axial shading: colour varies along the line from (x0,y0) to (x1,y1).
            Shade("/ShadingType 2 /ColorSpace /DeviceRGB /Coords [" + PdfFmt.N(x0) + " " + PdfFmt.N(y0) + " "
                + PdfFmt.N(x1) + " " + PdfFmt.N(y1) + "]", colors, positions, extend);
        }

        /// <summary>Radial gradient.</summary>
        public void RadialGradient(double cx, double cy, double r,
            IList<string> colors, IList<double> positions, bool extend = true) {
            // Type 3 is a radial shading that blends from a zero-radius circle at the centre out
            // to a circle of radius r.
            Shade("/ShadingType 3 /ColorSpace /DeviceRGB /Coords [" + PdfFmt.N(cx) + " " + PdfFmt.N(cy) + " 0 "
                + PdfFmt.N(cx) + " " + PdfFmt.N(cy) + " " + PdfFmt.N(r) + "]", colors, positions, extend);
        }

        /// <summary>
        /// The sh operator paints the whole current clip region, so callers clip first to limit it.
        /// With no colours nothing is written. Each call writes a new shading object, and the name
        /// counter spans pages.
        /// </summary>
        void Shade(string head, IList<string> colors, IList<double> positions, bool extend) {
            if (colors == null || colors.Count == 0) return;
            string fn = GradientFunction(colors, positions);
            int obj = _w.Alloc();
            _w.Obj(obj, "<< " + head + " /Function " + fn + " /Extend ["
                + (extend ? "true true" : "false false") + "] >>");
            string name = "Sh" + (++_shCounter);
            _pgShadings[name] = obj;
            Emit("/" + name + " sh");
        }

        // Exponential interpolation functions (N=1); one segment per pair of adjacent colours
        static string Exp(string c0, string c1)
            => "<< /FunctionType 2 /Domain [0 1] /C0 [" + Rgb(c0) + "] /C1 [" + Rgb(c1) + "] /N 1 >>";

        // One colour or two end colours use a single Type 2; more colours use a Type 3 that
        // stitches the Type 2 of each adjacent pair
        static string GradientFunction(IList<string> colors, IList<double> positions) {
            // A position list of the wrong length is ignored, and the stops are spaced evenly
            // instead.
            if (positions != null && positions.Count != colors.Count) positions = null;
            // A single colour gives a constant function: the same colour at both ends.
            if (colors.Count == 1) return Exp(colors[0], colors[0]);
            // Two colours at the default positions 0 and 1 need no stitching.
            if (colors.Count == 2 && (positions == null || (positions[0] == 0 && positions[1] == 1)))
                return Exp(colors[0], colors[1]);
            var stops = new List<(double p, string c)>();
            if (positions == null) {
                // Even spacing: for example, three colours get stops at 0, 0.5 and 1.
                for (int i = 0; i < colors.Count; i++) stops.Add(((double)i / (colors.Count - 1), colors[i]));
            } else {
                for (int i = 0; i < colors.Count; i++) stops.Add((positions[i], colors[i]));
                // Stops are sorted by position. The next two lines add copies of the end colours
                // so that the stops cover 0 and 1; for example, red and blue at {0.2, 0.8} become
                // (0,red), (0.2,red), (0.8,blue), (1,blue).
                stops = stops.OrderBy(t => t.p).ToList();
                if (stops[0].p != 0) stops.Insert(0, (0.0, stops[0].c));
                if (stops[stops.Count - 1].p != 1) stops.Add((1.0, stops[stops.Count - 1].c));
            }
            var fns = new StringBuilder();
            var bounds = new StringBuilder();
            var encode = new StringBuilder();
            // Each adjacent pair of stops adds one Type 2 function with Encode 0 1, and each inner
            // stop becomes a bound clamped to [0,1]. So k stops give k-1 functions and k-2 bounds;
            // the example above gives 3 functions and Bounds [0.2 0.8].
            for (int i = 1; i < stops.Count; i++) {
                fns.Append(Exp(stops[i - 1].c, stops[i].c)).Append(' ');
                encode.Append("0 1 ");
                if (i < stops.Count - 1) bounds.Append(PdfFmt.N(Math.Max(0, Math.Min(1, stops[i].p)))).Append(' ');
            }
            return "<< /FunctionType 3 /Domain [0 1] /Functions [" + fns.ToString().TrimEnd()
                   + "] /Bounds [" + bounds.ToString().TrimEnd() + "] /Encode [" + encode.ToString().TrimEnd() + "] >>";
        }

        // ============================================================
        //   Text
        // ============================================================

        public void SetFont(string fontName, double size) { _fontName = fontName ?? "Helvetica"; _fontSize = size; }

        /// <summary>
        /// The name and object number are reserved on first use, and the object is written in Save.
        /// Every call also lists the font on the current page.
        /// </summary>
        string StdFontRes(string baseName) {
            if (!_stdFonts.TryGetValue(baseName, out var f))
                _stdFonts[baseName] = f = ("F" + (++_fontCounter), _w.Alloc());
            _pgFonts[f.Res] = f.Obj;
            return f.Res;
        }

        /// <summary>Draws from the baseline's left end at (x,y); <paramref name="charSpace"/> is the
        /// character spacing (Tc).</summary>
        public void DrawString(double x, double y, string text, double charSpace = 0) {
            // Null or empty text writes nothing, not even an empty BT/ET.
            if (string.IsNullOrEmpty(text)) return;
            // A font name the registry does not know falls back to Helvetica.
            RegFont f = FontRegistry.Get(_fontName) ?? FontRegistry.Get("Helvetica");
            double size = _fontSize;

            var sb = new StringBuilder();
            sb.Append("BT ");
            // Tc is written only when it is non-zero; the matching reset to 0 comes before ET.
            if (charSpace != 0) sb.Append(PdfFmt.N(charSpace)).Append(" Tc ");
            // Inside a new BT the text matrix starts at the identity, so Td places the baseline
            // start at (x, y) in current user space.
            sb.Append(PdfFmt.N(x)).Append(' ').Append(PdfFmt.N(y)).Append(" Td ");
            string sz = PdfFmt.N(size);

            if (f.Ttf != null) {
                // One PdfTtfFont for each TrueType font data object, shared across pages;
                // tf.Encode turns the text into the string operand for Tj.
                if (!_ttfFonts.TryGetValue(f.Ttf, out PdfTtfFont tf))
                    _ttfFonts[f.Ttf] = tf = new PdfTtfFont(f.Ttf, "F" + (++_fontCounter), _w.Alloc());
                _pgFonts[tf.ResName] = tf.FontObj;
                sb.Append('/').Append(tf.ResName).Append(' ').Append(sz).Append(" Tf ");
                sb.Append(tf.Encode(text)).Append(" Tj");
            } else {
                // Standard 14 fonts: split by glyph (other characters use Symbol / ZapfDingbats),
                // each run with its own Tf + Tj; WinAnsi encoding
                foreach (var (which, bytes) in StandardFont.Runs(text)) {
                    string baseName;
                    switch (which) {
                    case 1: baseName = "Symbol"; break;
                    case 0: baseName = f.Std.Name; break;
                    default: baseName = "ZapfDingbats"; break;
                    }
                    string res = StdFontRes(baseName);
                    sb.Append('/').Append(res).Append(' ').Append(sz).Append(" Tf ");
                    sb.Append(PdfFmt.Literal(bytes)).Append(" Tj ");
                }
            }

            // Character spacing belongs to the graphics state and lasts past ET, so it is reset
            // here to keep later strings unspaced.
            if (charSpace != 0) sb.Append(" 0 Tc");
            sb.Append(" ET");
            Emit(sb.ToString());
        }

        /// <summary>Width of a string in the given font (pt).</summary>
        public double StringWidth(string text, string fontName, double size)
            => FontRegistry.StringWidth(text, fontName, size);

        // ============================================================
        //   Images
        // ============================================================

        public void DrawImage(RasterImage image, double x, double y, double w, double h) {
            if (image == null) return;
            object key = image.SourceKey;  // the same file (a logo in each header) shares one XObject
            if (!_images.TryGetValue(key, out var xo)) {
                _images[key] = xo = ("Im" + (++_imageCounter), _w.Alloc());
                // Only the number is reserved here; Save writes the image data.
                _imageOrder.Add((image, xo.Obj));
            }
            _pgXObjects[xo.Res] = xo.Obj;

            // Cropping: shrink the visible area, without squeezing the image
            double cl = image.CropLeft, ct = image.CropTop, cr = image.CropRight, cb = image.CropBottom;
            // The crops are fractions of the image. The visible fractions vw and vh are what
            // remains, such as 1 - 0.25 - 0.25 = 0.5.
            double vw = 1 - cl - cr, vh = 1 - ct - cb;
            // Used only when something is cropped and some area remains visible; otherwise the
            // whole image is scaled into the box.
            if ((cl != 0 || ct != 0 || cr != 0 || cb != 0) && vw > 0 && vh > 0) {
                // Example: w = 100 with left and right crops of 0.25 gives fullW = 200 and ox = x
                // - 50. The image is drawn 200 wide, and the clip from x to x+100 shows its middle
                // half.
                double fullW = w / vw, fullH = h / vh;
                double ox = x - cl * fullW, oy = y - cb * fullH;
                Emit("q " + PdfFmt.N(x) + " " + PdfFmt.N(y) + " " + PdfFmt.N(w) + " " + PdfFmt.N(h)
                     + " re W n " + PdfFmt.N(fullW) + " 0 0 " + PdfFmt.N(fullH) + " " + PdfFmt.N(ox) + " " + PdfFmt.N(oy)
                     + " cm /" + xo.Res + " Do Q");
            } else {
                // An image XObject fills the unit square, so this matrix scales it to w × h at (x,
                // y). The q…Q pair keeps the matrix change local.
                Emit("q " + PdfFmt.N(w) + " 0 0 " + PdfFmt.N(h) + " " + PdfFmt.N(x) + " " + PdfFmt.N(y)
                     + " cm /" + xo.Res + " Do Q");
            }
        }

        // ============================================================
        //   Navigation: destinations / outline / links
        // ============================================================

        /// <summary>Records a named destination (current page, /XYZ position).</summary>
        public void BookmarkPage(string name, double left, double top) {
            // A null name is ignored and does not mark the page.
            if (name == null) return;
            // A redefined name keeps its first position in /Dests but takes the newest target.
            if (!_dests.ContainsKey(name)) _destOrder.Add(name);
            _pageDirty = true;                             // a destination alone makes this page worth writing
            // With a zoom of 0 in /XYZ, the viewer keeps its current zoom when jumping to the
            // left/top position.
            _dests[name] = "[" + _curPageObj + " 0 R /XYZ " + PdfFmt.N(left) + " "
                + PdfFmt.N(top) + " 0]";
        }

        /// <summary>Appends an outline entry; <c>level</c> is its integer level, from 0 (the Word
        /// outline level). Rules: (1) below 0 becomes 0; (2) deeper than one below the current
        /// level becomes one below it.</summary>
        public void AddOutlineEntry(string title, string destName, int level) {
            // Clamp example: the requested levels 0, 3, 1 are stored as 0, 1, 1. The first entry
            // is always stored at level 0, because last starts at -1.
            int last = _outline.Count == 0 ? -1 : _outline[_outline.Count - 1].Level;
            if (level < 0) level = 0;
            if (level > last + 1) level = last + 1;
            _outline.Add((title ?? "", destName ?? "", level));
        }

        /// <summary>Link rectangle. <paramref name="destName"/> names a destination recorded by
        /// <see cref="BookmarkPage"/>.</summary>
        public void LinkAbsolute(string destName, double x1, double y1, double x2, double y2) {
            // The annotation is written straight away and listed in the page's /Annots at
            // ShowPage. The viewer looks up its named /Dest in the catalog's /Dests.
            int annot = _w.Alloc();
            _w.Obj(annot, "<< /Type /Annot /Subtype /Link /Rect " + RectStr(x1, y1, x2, y2)
                + " /Border [0 0 0] /Dest " + PdfFmt.Name(destName ?? "") + " >>");
            _pgAnnots.Add(annot);
        }

        public void LinkUrl(string url, double x1, double y1, double x2, double y2) {
            int annot = _w.Alloc();
            // The URL is written as its UTF-8 bytes inside a literal string.
            byte[] u = Encoding.UTF8.GetBytes(url ?? "");
            _w.Obj(annot, "<< /Type /Annot /Subtype /Link /Rect " + RectStr(x1, y1, x2, y2)
                + " /Border [0 0 0] /A << /S /URI /URI " + PdfFmt.Literal(u) + " >> >>");
            _pgAnnots.Add(annot);
        }

        /// <summary>
        /// The corners are normalised so they can be given in any order; for example, (10,50,0,20)
        /// gives [0 20 10 50].
        /// </summary>
        string RectStr(double x1, double y1, double x2, double y2)
            => "[" + PdfFmt.N(Math.Min(x1, x2)) + " " + PdfFmt.N(Math.Min(y1, y2)) + " "
               + PdfFmt.N(Math.Max(x1, x2)) + " " + PdfFmt.N(Math.Max(y1, y2)) + "]";

        // ============================================================
        //   Outline tree (the flat list recorded by AddOutlineEntry, nested by Level)
        // ============================================================

        int WriteOutlines() {
            // Returns 0 when there are no entries, so Save leaves /Outlines out.
            if (_outline.Count == 0) return 0;
            int rootObj = _w.Alloc();
            int n = _outline.Count;
            int[] ids = new int[n];
            // Entry numbers follow the root's number, one for each entry in list order.
            for (int i = 0; i < n; i++) ids[i] = _w.Alloc();
            int[] parent = new int[n], prev = new int[n], next = new int[n],
                  first = new int[n], last = new int[n], count = new int[n];

            // index of the latest entry at each level of the stack
            var stack = new List<int>();
            int topFirst = -1, topLast = -1;
            for (int i = 0; i < n; i++) {
                parent[i] = prev[i] = next[i] = first[i] = last[i] = -1;
                int lv = _outline[i].Level;
                while (stack.Count > lv) stack.RemoveAt(stack.Count - 1);
                int p = stack.Count > 0 ? stack[stack.Count - 1] : -1;
                parent[i] = p;
                // The new entry follows the last child its parent has so far, or the last
                // top-level entry, which builds the /Prev and /Next chains.
                int leftNeighbor = p >= 0 ? last[p] : topLast;
                if (leftNeighbor >= 0) { prev[i] = leftNeighbor; next[leftNeighbor] = i; }
                if (p >= 0) {
                    if (first[p] < 0) first[p] = i;
                    last[p] = i;
                } else {
                    if (topFirst < 0) topFirst = i;
                    topLast = i;
                }
                // summed along the ancestor chain (the direct parent included)
                foreach (int a in stack) count[a]++;
                stack.Add(i);
            }

            for (int i = 0; i < n; i++) {
                var sb = new StringBuilder("<< /Title ").Append(PdfFmt.Text(_outline[i].Title));
                sb.Append(" /Parent ").Append(parent[i] >= 0 ? ids[parent[i]] : rootObj).Append(" 0 R");
                string dest = _outline[i].Dest;
                string resolved;
                // A destination recorded by BookmarkPage is written inline as an array; any other
                // name is written as a name for the viewer to look up in /Dests.
                sb.Append(" /Dest ").Append(_dests.TryGetValue(dest, out resolved) ? resolved : PdfFmt.Name(dest));
                if (prev[i] >= 0) sb.Append(" /Prev ").Append(ids[prev[i]]).Append(" 0 R");
                if (next[i] >= 0) sb.Append(" /Next ").Append(ids[next[i]]).Append(" 0 R");
                // Only entries with children get /First, /Last and /Count; the positive count
                // shows them expanded.
                if (first[i] >= 0) sb.Append(" /First ").Append(ids[first[i]]).Append(" 0 R /Last ").Append(ids[last[i]]).Append(" 0 R /Count ").Append(count[i]);
                sb.Append(" >>");
                _w.Obj(ids[i], sb.ToString());
            }

            // topFirst is always set here, because the first entry is stored at level 0. The
            // root's /Count is every entry, so the whole tree opens expanded.
            _w.Obj(rootObj, "<< /Type /Outlines /First " + ids[topFirst] + " 0 R /Last " + ids[topLast]
                + " 0 R /Count " + n + " >>");
            return rootObj;
        }
    }
}
