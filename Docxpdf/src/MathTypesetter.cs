/*
 * Lays out Office Math XML into nested boxes of positioned glyphs and strokes, and wraps the root
 * box in a MathPicture. Typeset builds one Typesetter per call; its Element dispatcher maps each
 * math element's local name to a handler. Handlers measure children through Seq and Element, then
 * place them at offsets from their own baseline, with positive y above it and negative y below.
 * Every box carries a width, ascent and descent, and each parent derives its extents from those of
 * its children. Scripts, limits and fraction parts shrink by SCRIPT, so sizes compound as nesting
 * deepens. MathText returns the raw text of the math runs without any layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Docxpdf.Fonts;
using Docxpdf.Util;

namespace Docxpdf
{
    /// <summary>
    /// Holds the public entry points, the box helpers shared by all handlers, and the private
    /// Typesetter that does the layout.
    /// </summary>
    public static class MathTypesetter
    {
        /// <summary>
        /// Namespace URI of math elements; m() builds element names from it, and the dispatcher
        /// sends elements in any non-empty namespace other than W to the handler table by local
        /// name.
        /// </summary>
        public const string M = "http://schemas.openxmlformats.org/officeDocument/2006/math";
        /// <summary>
        /// Word-processing namespace: a w:r run found inside math is rendered as upright text, and
        /// every other element in this namespace is dropped.
        /// </summary>
        public const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        /// <summary>
        /// Scale for scripts, limits and fraction parts; nesting compounds it, so a 12 pt base
        /// gives 8.52 pt scripts and 6.05 pt scripts of scripts.
        /// </summary>
        public const double SCRIPT = 0.71;
        /// <summary>
        /// Enlargement of n-ary operator glyphs over the surrounding size: a 10 pt integral is
        /// drawn at 14.5 pt.
        /// </summary>
        public const double NARY_SCALE = 1.45;
        /// <summary>
        /// Family looked up by its lowercased name in FontLibrary.Families; Text uses it for glyphs
        /// the text face lacks or that must come from the math face.
        /// </summary>
        public const string MATH_FONT = "DejaVu Math TeX Gyre";
        public const string TEXT_FONT = "Cambria";

        /// <summary>
        /// Code points that count as operators in Text. The characters not excluded there
        /// (brackets, bars, punctuation and primes) get horizontal padding on both sides.
        /// </summary>
        private static readonly HashSet<int> OPERATORS = new HashSet<int>(Py.CodePoints(
            "+−-=<>≤≥≠≈≡∼±∓×÷·∙→←↔⇒⇐⇔∈∉⊂⊃⊆⊇∪∩∧∨¬∀∃∂∇∞,;:!|/()[]{}⟨⟩‖′″"));

        /// <summary>
        /// Names that _r sets upright when the run has no explicit style, so "sin" is not drawn as
        /// three italic variables.
        /// </summary>
        public static readonly HashSet<string> FUNCTIONS = new HashSet<string>
        {
            "sin","cos","tan","cot","sec","csc","log","ln","exp","lim","max","min","sup","inf",
            "det","arg","deg","dim","gcd","sinh","cosh","tanh","arcsin","arccos","arctan","mod",
            "lg","ker","hom","Pr",
        };

        private static readonly XNamespace MNs = M;
        /// <summary>
        /// Builds an element or attribute name in the math namespace; handlers use it for every
        /// child and property lookup.
        /// </summary>
        internal static XName m(string tag) => MNs + tag;

        /// <summary>Typeset an oMath/oMathPara element into a MathPicture, or null.</summary>
        public static MathPicture Typeset(XElement el, double size, string color = "000000")
            => TypesetImpl(el, size, color);

        /// <summary>Plain linear text of a math element.</summary>
        public static string MathText(XElement el) => MathTextImpl(el);

        // ---------------- box helpers ----------------

        internal static MathBox Hbox(IList<MathBox> boxes, double gap = 0)
        {
            // Lays boxes left to right on a shared baseline. The width is the sum of the child
            // widths plus a gap between neighbours, and the ascent and descent are the largest
            // among the children. For widths 10 and 5 with a gap of 2, the children sit at x=0 and
            // x=12 and the result is 17 wide. An empty list gives a zero-size box.
            var outBox = new MathBox();
            double x = 0;
            for (int i = 0; i < boxes.Count; i++)
            {
                var b = boxes[i];
                // The gap goes only between neighbours, never before the first box or after the
                // last.
                if (i != 0) x += gap;
                outBox.Add(b, x, 0);
                x += b.Width;
                outBox.Ascent = Math.Max(outBox.Ascent, b.Ascent);
                outBox.Descent = Math.Max(outBox.Descent, b.Descent);
            }
            outBox.Width = x;
            return outBox;
        }

        /// <summary>
        /// Tests a whole code point, not a UTF-16 char, so characters outside the BMP compare
        /// correctly.
        /// </summary>
        private static bool ContainsCp(string s, int cp) => s.Contains(NumFmt.PyChr(cp));

        private static bool IsAsciiAlpha(int cp) => (cp >= 'a' && cp <= 'z') || (cp >= 'A' && cp <= 'Z');

        /// <summary>Heuristic: does string end in a letter (a math variable/italic)?</summary>
        internal static bool EndsItalic(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            // Only a final ASCII letter counts. A trailing digit, Greek letter or operator gets no
            // italic correction in Text.
            return IsAsciiAlpha(Py.CodePoints(s).Last());
        }

        /// <summary>Python str.strip() semantics for whitespace in function names.</summary>
        internal static string PyStrip(string s)
        {
            // Works on code points and trims with Python's whitespace rules on both ends. An
            // all-space string returns empty, because the second loop stops once end meets start.
            var cps = Py.CodePoints(s).ToList();
            int start = 0, end = cps.Count;
            while (start < end && UnicodeTables.IsPySpace(cps[start])) start++;
            while (end > start && UnicodeTables.IsPySpace(cps[end - 1])) end--;
            var sb = new StringBuilder();
            for (int i = start; i < end; i++) sb.Append(NumFmt.PyChr(cps[i]));
            return sb.ToString();
        }

        // ---------------- entry ----------------

        private static MathPicture TypesetImpl(XElement el, double size, string color)
        {
            // A fresh Typesetter per call, so the face cache never outlives one equation.
            var ts = new Typesetter(size, color);
            var box = ts.Element(el, size);
            // A null or zero-width result, such as an equation with no text or only failing parts,
            // yields no picture at all.
            if (box == null || box.Width <= 0) return null;
            // Adds 5% of the size as trailing room; at 12 pt this is 0.6 pt.
            box.Width += size * 0.05;
            return new MathPicture(box);
        }

        private static string MathTextImpl(XElement el)
        {
            // Collects every m:t in document order, the element itself included, so nested
            // structures flatten into one linear string with no operators for fractions or scripts
            // added.
            return string.Concat(el.DescendantsAndSelf(m("t")).Select(t => Parser.Xml.Text(t) ?? ""));
        }

        // ============================================================
        private sealed class Typesetter
        {
            /// <summary>
            /// The size the equation was started at; _f compares against it to decide whether a
            /// fraction's parts are shrunk.
            /// </summary>
            private readonly double baseSize;
            private readonly string color;
            private readonly FontLibrary lib;
            /// <summary>
            /// Face cache: keys "00" through "11" hold the text face by italic and bold flags, and
            /// "math" holds the math face. A failed lookup stores null, and because TryGetValue
            /// then succeeds, a missing font is looked up only once.
            /// </summary>
            private readonly Dictionary<string, FontFace> _faces = new Dictionary<string, FontFace>();

            public Typesetter(double size, string color)
            {
                baseSize = size;
                this.color = color;
                lib = FontRegistry.Library;
            }

            private FontFace Face(bool italic, bool bold)
            {
                // The first digit encodes italic and the second bold, so italic non-bold is "10".
                string key = (italic ? "1" : "0") + (bold ? "1" : "0");
                if (!_faces.TryGetValue(key, out var f))
                {
                    f = lib.Find(TEXT_FONT, bold, italic);
                    _faces[key] = f;
                }
                return f;
            }

            private FontFace MathFace()
            {
                if (!_faces.TryGetValue("math", out var f))
                {
                    // Takes the first face registered for the math family. A missing family leaves
                    // fl null, and so f null.
                    lib.Families.TryGetValue(MATH_FONT.ToLowerInvariant(), out var fl);
                    f = fl != null && fl.Count > 0 ? fl[0] : null;
                    _faces["math"] = f;
                }
                return f;
            }

            // ---------- leaf text ----------

            public MathBox Text(string s, double size, bool? italic = null, bool bold = false,
                                bool upright = false, bool force_math = false)
            {
                // Lays out each code point as its own glyph. The face chosen, the operator padding
                // and the running x advance decide the layout, and the ascent and descent come
                // from the metrics of the fonts actually used.
                var box = new MathBox();
                double x = 0, asc = 0, desc = 0;
                foreach (int cp in Py.CodePoints(s))
                {
                    // A plain space draws nothing and advances a quarter of the size: 2.5 pt at 10
                    // pt.
                    if (cp == 32) { x += size * 0.25; continue; }
                    string ch = NumFmt.PyChr(cp);
                    bool ascii_alpha = IsAsciiAlpha(cp);

                    FontFace f;
                    string fname;
                    double w;
                    // With no explicit italic choice, only ASCII letters are italic, so digits and
                    // Greek letters stay upright by default.
                    bool italicLocal = italic ?? ascii_alpha;
                    if (upright)
                        italicLocal = false;

                    f = Face(italicLocal, bold);
                    // The text face wins only when force_math is off, it covers the glyph, and the
                    // glyph is not the minus sign or a large operator. Those always go through the
                    // math face first so they match the n-ary and minus glyphs elsewhere.
                    if (!force_math && f != null && f.Covers(cp) && !ContainsCp("−∑∏∫∮∐", cp))
                    {
                        // prefer the document face (Cambria) when it has the glyph
                    }
                    else
                    {
                        // When the math face lacks the glyph, the text face is kept if it covers
                        // it. Only when neither does is the library's fallback asked, and a null
                        // answer keeps the previous face.
                        var mf = MathFace();
                        if (mf != null && mf.Covers(cp))
                            f = mf;
                        else if (f == null || !f.Covers(cp))
                        {
                            f = lib.FallbackFor(ch, bold, italicLocal, f) ?? f;
                        }
                    }

                    // With no face at all the glyph is skipped without advancing x, so it takes no
                    // space.
                    if (f == null) continue;
                    fname = f.Register();
                    w = FontRegistry.StringWidth(ch, fname, size);

                    // Relations and arrows get 0.22 of the size on each side, and other operators
                    // 0.17. At 10 pt, "=" takes 2.2 + w + 2.2 and "+" takes 1.7 + w + 1.7.
                    // Brackets, bars and punctuation are excluded and sit tight.
                    if (OPERATORS.Contains(cp) && !ContainsCp("()[]{}⟨⟩|‖,;:!′″", cp))
                    {
                        double pad = size * (ContainsCp("=<>≤≥≠≈≡∼→←↔⇒⇐⇔∈∉⊂⊃⊆⊇", cp) ? 0.22 : 0.17);
                        x += pad;
                        box.Ops.Add(MathOp.T(x, 0, ch, fname, size, color));
                        x += w + pad;
                    }
                    else
                    {
                        box.Ops.Add(MathOp.T(x, 0, ch, fname, size, color));
                        x += w;
                    }

                    var met = FontRegistry.MetricsFor(fname);
                    // The font metrics are trimmed (82% of ascent, 90% of descent) so stacked
                    // elements sit closer than the full font extents would place them.
                    asc = Math.Max(asc, met.Ascent * size * 0.82);
                    desc = Math.Max(desc, met.Descent * size * 0.9);
                }
                // Italic correction: when the string ends in an ASCII letter and italic was not
                // forced off, 5% of the size is added so a following script or bracket does not
                // collide with the slanted glyph.
                if (EndsItalic(s) && italic != false)
                    x += size * 0.05;

                box.Width = x;
                // When no glyph was drawn (empty or all spaces), defaults of 0.70 and 0.20 of the
                // size keep the box the height of ordinary text.
                box.Ascent = asc != 0 ? asc : size * 0.70;
                box.Descent = desc != 0 ? desc : size * 0.20;
                return box;
            }

            /// <summary>
            /// The math axis sits a quarter of the size above the baseline. Fraction bars, matrices
            /// and n-ary operators are centred on it.
            /// </summary>
            private double Axis(double size) => size * 0.25;

            // ---------- sequence ----------

            public MathBox Seq(XElement el, double size)
            {
                // A missing argument element still yields a zero-width box with text-like height,
                // so callers never get null from Seq and can read its extents directly.
                if (el == null) return new MathBox(0, size * 0.6, size * 0.15);
                var boxes = new List<MathBox>();
                foreach (var child in el.Elements())
                {
                    var b = Element(child, size);
                    if (b != null) boxes.Add(b);
                }
                // Children whose handlers returned null are skipped. If none remain, the same
                // empty box as for a missing element is returned.
                if (boxes.Count == 0) return new MathBox(0, size * 0.6, size * 0.15);
                return Hbox(boxes, 0);
            }

            // ---------- dispatcher ----------

            public MathBox Element(XElement el, double size)
            {
                string tag = el.Name.LocalName;
                string ns = el.Name.NamespaceName;
                // Elements without a namespace get an empty tag, which matches no handler, so they
                // are dropped.
                if (ns.Length == 0)
                    tag = "";

                if (ns == W)
                {
                    // Only w:t text inside the run is used, joined and always upright. Runs
                    // without text are dropped.
                    if (tag == "r")
                    {   // a run can hide in oMath
                        string txt = string.Concat(el.Descendants(XName.Get("t", W)).Select(x => Parser.Xml.Text(x) ?? ""));
                        return txt.Length > 0 ? Text(txt, size, italic: false) : null;
                    }
                    return null;
                }

                var h = Handler(tag);
                if (h == null) return null;
                // Any exception inside a handler, including the DivideByZeroException from
                // _delim_char, drops just that element. Seq then skips it, and the rest of the
                // equation still lays out.
                try { return h(el, size); }
                catch (Exception) { return null; }
            }

            /// <summary>
            /// Maps local names to handlers. An unknown name returns null, and Element turns that
            /// into a dropped element.
            /// </summary>
            private Func<XElement, double, MathBox> Handler(string tag) => tag switch
            {
                "r" => _r, "f" => _f, "sSup" => _sSup, "sSub" => _sSub, "sSubSup" => _sSubSup,
                "sPre" => _sPre, "rad" => _rad, "nary" => _nary, "d" => _d, "m" => _m,
                "eqArr" => _eqArr, "func" => _func, "limLow" => _limLow, "limUpp" => _limUpp,
                "acc" => _acc, "bar" => _bar, "groupChr" => _groupChr, "box" => _box,
                "borderBox" => _borderBox, "phant" => _phant, "oMath" => _oMath, "oMathPara" => _oMathPara,
                _ => null,
            };

            /// <summary>
            /// Reads the m:val attribute, returning dflt when it is missing.
            /// </summary>
            private static string Val(XElement e, string dflt = null) => Parser.Xml.Get(e, m("val"), dflt);

            // ---------- handlers ----------

            private MathBox _r(XElement el, double size)
            {
                // Only direct m:t children are read. A run with no text returns null and vanishes
                // from the sequence.
                string txt = string.Concat(el.Elements(m("t")).Select(t => Parser.Xml.Text(t) ?? ""));
                if (txt.Length == 0) return null;
                var rpr = el.Element(m("rPr"));
                string sty = null;
                bool nor = false;
                if (rpr != null)
                {
                    var sEl = rpr.Element(m("sty"));
                    sty = sEl != null ? Val(sEl) : null;
                    nor = rpr.Element(m("nor")) != null;
                }
                // Style "p" or "b", or any m:nor element, forces upright. "i" or "bi" forces
                // italic. "b" and "bi" also set bold. Anything else leaves italic null, so Text
                // decides per letter.
                bool bold = sty == "b" || sty == "bi";
                bool? italic = null;
                if (sty == "p" || sty == "b" || nor)
                    italic = false;
                else if (sty == "i" || sty == "bi")
                    italic = true;

                // Hyphens become the minus sign, which is in OPERATORS, so "a-b" gets operator
                // padding and the math-face minus glyph.
                txt = txt.Replace("-", "−");
                // The function check runs after the style check, so an explicit italic style still
                // wins over the function list.
                if (italic == null && FUNCTIONS.Contains(PyStrip(txt)))
                    italic = false;

                return Text(txt, size, italic: italic, bold: bold, upright: false);
            }

            private MathBox _f(XElement el, double size)
            {
                var fpr = el.Element(m("fPr"));
                string kind = "bar";
                if (fpr != null && fpr.Element(m("type")) != null)
                    kind = Val(fpr.Element(m("type")), "bar");

                // Parts shrink only when the fraction is at, or within 1% of, the base size. A
                // top-level 12 pt fraction uses 8.52 pt parts, while a fraction already inside a
                // fraction or script keeps its current size, so nesting does not keep shrinking
                // it.
                double script = size * (size >= baseSize * 0.99 ? MathTypesetter.SCRIPT : 1.0);
                var num = Seq(el.Element(m("num")), script);
                var den = Seq(el.Element(m("den")), script);

                // A linear fraction lays out numerator, slash and denominator inline at the full
                // size, not at the script size computed above.
                if (kind == "lin")
                {
                    var op = Text("/", size, italic: false);
                    return Hbox(new List<MathBox> { Seq(el.Element(m("num")), size), op, Seq(el.Element(m("den")), size) });
                }
                // A skewed fraction raises the numerator by a quarter of the size and lowers the
                // denominator by the same amount, with an enlarged slash between them. The extents
                // cover whichever part reaches farther.
                if (kind == "skw")
                {
                    var box = new MathBox();
                    box.Add(num, 0, size * 0.25);
                    var op = Text("/", size * 1.2, italic: false);
                    box.Add(op, num.Width, -size * 0.1);
                    box.Add(den, num.Width + op.Width, -size * 0.25);
                    box.Width = num.Width + op.Width + den.Width;
                    box.Ascent = Math.Max(num.Ascent + size * 0.25, op.Ascent);
                    box.Descent = Math.Max(den.Descent + size * 0.25, op.Descent);
                    return box;
                }

                // A stacked fraction centres both parts over a bar on the axis. The bar is at
                // least 0.4 thick, and each part keeps a 0.12-size gap from it.
                double pad = size * 0.12;
                double w = Math.Max(num.Width, den.Width) + 2 * pad;
                double axis = Axis(size);
                double bar = Math.Max(size * 0.05, 0.4);
                double gap = size * 0.12;
                var outBox = new MathBox(w);
                // At 12 pt: axis 3, bar 0.6, gap 1.44, so the numerator baseline is 4.74 plus its
                // descent above the text baseline, and the denominator baseline is 1.26 minus its
                // ascent.
                double nshift = axis + bar / 2 + gap + num.Descent;
                double dshift = axis - bar / 2 - gap - den.Ascent;
                outBox.Add(num, (w - num.Width) / 2, nshift);
                outBox.Add(den, (w - den.Width) / 2, dshift);
                // "noBar" keeps the stacked layout but draws no line, which gives binomial-like
                // stacks.
                if (kind != "noBar")
                    outBox.Ops.Add(MathOp.L(pad / 2, axis, w - pad / 2, axis, bar));
                outBox.Ascent = nshift + num.Ascent;
                // The descent is the distance below the baseline to the denominator's bottom, so
                // it is positive whenever the denominator hangs below.
                outBox.Descent = -(dshift - den.Descent);
                outBox.Width = w + size * 0.08;
                return outBox;
            }

            private MathBox _scripts(MathBox @base, MathBox sub, MathBox sup, double size, bool pre = false)
            {
                // Shared by the script handlers and subSup n-ary limits. Both scripts go in one
                // column beside the base (after it, or before it when pre is set), and the column
                // is as wide as the wider script.
                var outBox = new MathBox();
                // The superscript rises at least 0.42 of the size, or to a quarter of the size
                // below the base's top. At 10 pt with a base ascent of 7 this gives max(4.5, 4.2)
                // = 4.5.
                double up = Math.Max(@base.Ascent - size * 0.25, size * 0.42);
                double down = Math.Max(@base.Descent, size * 0.20) + size * 0.05;
                // These keep the scripts clear of the baseline: the superscript's bottom stays at
                // least a quarter of the size above it, and the subscript's top stays at most 0.40
                // of the size above it.
                if (sup != null) up = Math.Max(up, sup.Descent + size * 0.25);
                if (sub != null) down = Math.Max(down, sub.Ascent - size * 0.40);
                double sw = Math.Max(sup != null ? sup.Width : 0, sub != null ? sub.Width : 0);

                // Prescripts are right-aligned against the base so their ends line up next to it.
                if (pre)
                {
                    if (sup != null) outBox.Add(sup, sw - sup.Width, up);
                    if (sub != null) outBox.Add(sub, sw - sub.Width, -down);
                    outBox.Add(@base, sw + size * 0.05, 0);
                    outBox.Width = sw + size * 0.05 + @base.Width;
                }
                else
                {
                    outBox.Add(@base, 0, 0);
                    double x = size * 0.03;
                    if (sup != null) outBox.Add(sup, @base.Width + x, up);
                    if (sub != null) outBox.Add(sub, @base.Width + x, -down);
                    // A postscript box adds a small lead before the script column and a small
                    // trailing space after it.
                    outBox.Width = @base.Width + x + sw + size * 0.04;
                }
                outBox.Ascent = Math.Max(@base.Ascent, sup != null ? up + sup.Ascent : 0);
                outBox.Descent = Math.Max(@base.Descent, sub != null ? down + sub.Descent : 0);
                return outBox;
            }

            private MathBox _sSup(XElement el, double size)
            {
                return _scripts(Seq(el.Element(m("e")), size), null,
                                Seq(el.Element(m("sup")), size * MathTypesetter.SCRIPT), size);
            }

            private MathBox _sSub(XElement el, double size)
            {
                return _scripts(Seq(el.Element(m("e")), size),
                                Seq(el.Element(m("sub")), size * MathTypesetter.SCRIPT), null, size);
            }

            private MathBox _sSubSup(XElement el, double size)
            {
                var @base = Seq(el.Element(m("e")), size);
                var sub = Seq(el.Element(m("sub")), size * MathTypesetter.SCRIPT);
                var sup = Seq(el.Element(m("sup")), size * MathTypesetter.SCRIPT);
                return _scripts(@base, sub, sup, size);
            }

            private MathBox _sPre(XElement el, double size)
            {
                var @base = Seq(el.Element(m("e")), size);
                var sub = Seq(el.Element(m("sub")), size * MathTypesetter.SCRIPT);
                var sup = Seq(el.Element(m("sup")), size * MathTypesetter.SCRIPT);
                return _scripts(@base, sub, sup, size, pre: true);
            }

            /// <summary>
            /// A flag counts as set for "1", "on" or "true". Callers pass "1" as the default, so a
            /// flag element without m:val counts as on.
            /// </summary>
            private static bool OnVal(string v) => v == "1" || v == "on" || v == "true";

            private MathBox _rad(XElement el, double size)
            {
                var body = Seq(el.Element(m("e")), size);
                var radPr = el.Element(m("radPr"));
                // The degree is hidden when degHide is on, when m:deg is absent, or when it has no
                // child elements.
                bool degHide = radPr != null && radPr.Element(m("degHide")) != null
                               && OnVal(Val(radPr.Element(m("degHide")), "1"));
                var degEl = el.Element(m("deg"));
                // The degree is laid out at half the size and placed by _rad, not at the script
                // size.
                MathBox deg = (degHide || degEl == null || !degEl.Elements().Any())
                                ? null
                                : Seq(degEl, size * 0.5);
                double asc = body.Ascent + size * 0.12;
                double desc = body.Descent;
                double barT = Math.Max(size * 0.05, 0.45);
                double span = size * 0.55;
                // The sign moves right only when the degree is wider than 40% of the sign's span.
                // At 10 pt the span is 5.5, so a degree 3 wide shifts the sign by 3 − 2.2 = 0.8.
                double x0 = deg != null && deg.Width > span * 0.4 ? deg.Width - span * 0.4 : 0;

                var outBox = new MathBox();
                double left = Math.Max(x0, 0);
                // Five points trace the open radical polyline: a short tick, a dip to the body's
                // bottom, a rise to the top, then the overbar across the body plus a little
                // overhang.
                var pts = new List<(double, double)>
                {
                    (left, asc * 0.35 - desc * 0.30),
                    (left + span * 0.20, asc * 0.45 - desc * 0.30),
                    (left + span * 0.50, -desc),
                    (left + span, asc),
                    (left + span + body.Width + size * 0.10, asc),
                };
                outBox.Ops.Add(MathOp.P(pts, false, barT));
                outBox.Add(body, left + span + size * 0.05, 0);
                // The degree's bottom rests at half the radical height, in the sign's upper-left
                // notch.
                if (deg != null) outBox.Add(deg, 0, asc * 0.5 + deg.Descent);
                outBox.Width = left + span + body.Width + size * 0.18;
                outBox.Ascent = asc + barT;
                outBox.Descent = desc + barT;
                if (deg != null) outBox.Ascent = Math.Max(outBox.Ascent, asc * 0.5 + deg.Descent + deg.Ascent);
                return outBox;
            }

            private MathBox _nary(XElement el, double size)
            {
                // Lays out an n-ary operator with its limits and then its body. The operator
                // character defaults to an integral, the hide flags drop a limit, and the limit
                // placement follows limLoc or, if it is absent, the character.
                var np = el.Element(m("naryPr"));
                string ch = "∫";
                string loc = "undOvr";
                bool hideSub = false, hideSup = false;
                if (np != null)
                {
                    var chEl = np.Element(m("chr"));
                    if (chEl != null && !string.IsNullOrEmpty(Val(chEl)))
                        ch = Val(chEl);
                    else if (chEl == null)
                        ch = "∫";
                    var locEl = np.Element(m("limLoc"));
                    if (locEl != null) loc = Val(locEl, loc);
                    foreach (var (hide, kind) in new[] { ("subHide", "sub"), ("supHide", "sup") })
                    {
                        var hEl = np.Element(m(hide));
                        if (hEl != null && OnVal(Val(hEl, "1")))
                        {
                            if (kind == "sub") hideSub = true; else hideSup = true;
                        }
                    }
                }
                // Without an explicit limLoc, integral-family characters put limits to the side as
                // scripts, and every other operator stacks them above and below.
                if (np == null || np.Element(m("limLoc")) == null)
                    loc = "∫∬∭∮∯∰".Contains(ch) ? "subSup" : "undOvr";

                var opr = Text(ch, size * MathTypesetter.NARY_SCALE, italic: false, upright: false, force_math: true);
                // The operator is always drawn through the math face, then shifted so its vertical
                // centre lands on the axis whatever the glyph's own metrics.
                double mid = (opr.Ascent - opr.Descent) / 2;
                double shift = Axis(size) - mid;
                var oprB = new MathBox(opr.Width, opr.Ascent + shift, opr.Descent - shift);
                oprB.Add(opr, 0, shift);

                var sub = hideSub ? null : Seq(el.Element(m("sub")), size * MathTypesetter.SCRIPT);
                var sup = hideSup ? null : Seq(el.Element(m("sup")), size * MathTypesetter.SCRIPT);
                // A missing limit element produces a zero-width box from Seq. Treating it as
                // absent keeps it from reserving space or moving the body.
                if (sub != null && sub.Width == 0) sub = null;
                if (sup != null && sup.Width == 0) sup = null;
                var body = Seq(el.Element(m("e")), size);

                MathBox big;
                if (loc == "subSup")
                    big = _scripts(oprB, sub, sup, size);
                else
                {
                    // For stacked limits the column is as wide as the widest of the operator and
                    // the limits, and each is centred in it. The limits sit 0.1 of the size beyond
                    // the operator's extent.
                    double aw = Math.Max(oprB.Width, Math.Max(sub != null ? sub.Width : 0, sup != null ? sup.Width : 0));
                    big = new MathBox(aw);
                    big.Add(oprB, (aw - oprB.Width) / 2, 0);
                    big.Ascent = oprB.Ascent;
                    big.Descent = oprB.Descent;
                    if (sup != null)
                    {
                        double y = oprB.Ascent + size * 0.1 + sup.Descent;
                        big.Add(sup, (aw - sup.Width) / 2, y);
                        big.Ascent = y + sup.Ascent;
                    }
                    if (sub != null)
                    {
                        double y = -(oprB.Descent + size * 0.1 + sub.Ascent);
                        big.Add(sub, (aw - sub.Width) / 2, y);
                        big.Descent = -y + sub.Descent;
                    }
                }
                // A gap of 0.12 of the size separates the operator block from its body.
                return Hbox(new List<MathBox> { big, body }, size * 0.12);
            }

            private MathBox _delim_char(string ch, double asc, double desc, double size)
            {
                // An empty delimiter, set through an empty begChr or endChr, becomes a 0.05-size
                // spacer instead of a glyph.
                if (string.IsNullOrEmpty(ch)) return new MathBox(size * 0.05);
                double T = asc + desc;
                // This exception is caught by Element, which drops the whole delimiter group.
                if (size == 0) throw new DivideByZeroException();
                // The wanted scale is the content height over the size, never below 1. Content 9.6
                // high at 12 pt gives 1, so the glyph is drawn normally. Above 1.05 the math face
                // is forced, since it has the larger forms.
                double want = Math.Max(1.0, T / size);
                bool stretch = want > 1.05;
                var b = Text(ch, size * Math.Min(want, 1.4), italic: false, upright: false, force_math: stretch);

                // Up to 1.4 times the size, a scaled glyph is centred on the middle of the
                // content's height. Taller content falls through to the stroked shapes below.
                if (want <= 1.4)
                {
                    double shift = (asc - desc) / 2;
                    double mid = (b.Ascent - b.Descent) / 2;
                    var bb = new MathBox(b.Width, b.Ascent + shift - mid, b.Descent - shift + mid);
                    bb.Add(b, 0, shift - mid);
                    return bb;
                }

                // Tall delimiters are drawn as strokes over the full height of the content.
                // Opening characters run from x0 = 0.8w toward x1 = 0.25w, so they bow to the
                // left, and closing ones mirror this.
                double w = size * 0.35;
                double barT = Math.Max(size * 0.06, 0.5);
                var outBox = new MathBox(w, asc, desc);
                double top = asc, bot = -desc;
                double x0, x1;
                if ("([{⟨".Contains(ch)) { x0 = w * 0.8; x1 = w * 0.25; }
                else { x0 = w * 0.2; x1 = w * 0.75; }

                if ("()".Contains(ch))
                    outBox.Ops.Add(MathOp.P(new List<(double, double)>
                    {
                        (x0, top), (x1, top - T * 0.15), (x1, bot + T * 0.15), (x0, bot)
                    }, false, barT));
                else if ("[]".Contains(ch))
                    outBox.Ops.Add(MathOp.P(new List<(double, double)>
                    {
                        (x0, top), (x1, top), (x1, bot), (x0, bot)
                    }, false, barT));
                else if ("{}".Contains(ch))
                {
                    // The brace's point reaches past the straight section by 60% of the bracket's
                    // horizontal span, at the vertical middle.
                    double midY = (top + bot) / 2;
                    double spread = x1 + (x1 - x0) * 0.6;
                    outBox.Ops.Add(MathOp.P(new List<(double, double)>
                    {
                        (x0, top), (x1, top - T * 0.05), (x1, midY + T * 0.05), (spread, midY),
                        (x1, midY - T * 0.05), (x1, bot + T * 0.05), (x0, bot)
                    }, false, barT));
                }
                else if ("⟨⟩〈〉".Contains(ch))
                    outBox.Ops.Add(MathOp.P(new List<(double, double)>
                    {
                        (x0, top), (x1, (top + bot) / 2), (x0, bot)
                    }, false, barT));
                else
                {
                    outBox.Ops.Add(MathOp.L(w / 2, top, w / 2, bot, barT));
                    if (ch == "‖")
                        outBox.Ops.Add(MathOp.L(w / 2 + barT * 2.5, top, w / 2 + barT * 2.5, bot, barT));
                }
                return outBox;
            }

            private MathBox _d(XElement el, double size)
            {
                var dpr = el.Element(m("dPr"));
                // Defaults are parentheses with a bar separator. An element that is present but
                // has no val sets an empty string, which removes that delimiter.
                string beg = "(", end = ")", sep = "|";
                if (dpr != null)
                {
                    foreach (string kind in new[] { "begChr", "endChr", "sepChr" })
                    {
                        var e = dpr.Element(m(kind));
                        if (e != null)
                        {
                            // An empty separator still goes through Text and gives a box with only
                            // default height.
                            string v = Val(e, "");
                            if (kind == "begChr") beg = v;
                            else if (kind == "endChr") end = v;
                            else sep = v;
                        }
                    }
                }
                var items = el.Elements(m("e")).Select(e => Seq(e, size)).ToList();
                var parts = new List<MathBox>();
                // The separator goes only between items, so one item has no separator, and zero
                // items leave an empty inner box.
                for (int i = 0; i < items.Count; i++)
                {
                    if (i != 0)
                        parts.Add(Text(sep, size, italic: false));
                    parts.Add(items[i]);
                }
                var inner = parts.Count > 0 ? Hbox(parts) : new MathBox(0, size * 0.6, size * 0.2);
                // The delimiter height never drops below 0.7 of the size above and 0.2 below, so
                // brackets around short content still look like full text brackets.
                double asc = Math.Max(inner.Ascent, size * 0.7);
                double desc = Math.Max(inner.Descent, size * 0.2);
                var lbox = _delim_char(beg, asc, desc, size);
                var rbox = _delim_char(end, asc, desc, size);
                return Hbox(new List<MathBox> { lbox, inner, rbox }, size * 0.04);
            }

            private MathBox _grid(List<List<MathBox>> rows, double size, double colGap, double rowGap, string align = "center")
            {
                // Rows may be ragged. The column count is the longest row's, and each column is as
                // wide as its widest cell among the rows that reach it.
                int ncols = rows.Count > 0 ? rows.Max(r => r.Count) : 0;
                var widths = new List<double>();
                for (int c = 0; c < ncols; c++)
                {
                    var col = rows.Where(r => c < r.Count).Select(r => r[c].Width).ToList();
                    widths.Add(col.Count > 0 ? col.Max() : 0);
                }
                // An empty row still takes text height (0.7 and 0.2 of the size) so it keeps its
                // place in the stack.
                var heights = rows.Select(r => (asc: r.Count > 0 ? r.Max(b => b.Ascent) : size * 0.7,
                                                 desc: r.Count > 0 ? r.Max(b => b.Descent) : size * 0.2)).ToList();
                // The total height is the sum of each row's ascent plus descent, plus rowGap
                // between rows (never a negative count of gaps for an empty grid).
                double total = PyF.Sum(heights.Select(hd => hd.asc + hd.desc)) + rowGap * Math.Max(rows.Count - 1, 0);
                var outBox = new MathBox(PyF.Sum(widths) + colGap * Math.Max(ncols - 1, 0));
                double axis = Axis(size);
                // The stack is centred on the axis. For two rows of ascent 7 and descent 2 at 10
                // pt with a 2.5 gap, the total is 20.5, the top is 12.75, and the baselines land
                // at 5.75 and −5.75.
                double yref = total / 2 + axis;
                for (int ri = 0; ri < rows.Count; ri++)
                {
                    var row = rows[ri];
                    var hd = heights[ri];
                    double asc = hd.asc, desc = hd.desc;
                    // The walk goes top-down: step down by the row's ascent to find its baseline,
                    // then past its descent and the gap to reach the next row's top.
                    yref -= asc;
                    double x = 0;
                    for (int ci = 0; ci < row.Count; ci++)
                    {
                        var cell = row[ci];
                        double dx = align == "center" ? (widths[ci] - cell.Width) / 2 : 0;
                        outBox.Add(cell, x + dx, yref);
                        x += widths[ci] + colGap;
                    }
                    yref -= desc + rowGap;
                }
                // The extents are half the total height on either side of the axis, so the descent
                // is total/2 minus the axis.
                outBox.Ascent = total / 2 + Axis(size);
                outBox.Descent = total - (total / 2 + Axis(size));
                return outBox;
            }

            private MathBox _m(XElement el, double size)
            {
                var rows = el.Elements(m("mr"))
                             .Select(mr => mr.Elements(m("e")).Select(e => Seq(e, size)).ToList())
                             .ToList();
                // Matrix cells are centred in their columns, with column gaps of 0.8 and row gaps
                // of 0.25 of the size.
                return _grid(rows, size, size * 0.8, size * 0.25, "center");
            }

            private MathBox _eqArr(XElement el, double size)
            {
                // An equation array is a one-column grid with left-aligned rows and no column gap.
                var rows = el.Elements(m("e")).Select(e => new List<MathBox> { Seq(e, size) }).ToList();
                return _grid(rows, size, 0, size * 0.25, "left");
            }

            private MathBox _func(XElement el, double size)
            {
                var name = Seq(el.Element(m("fName")), size);
                var body = Seq(el.Element(m("e")), size);
                // The function name and its argument are joined with 0.17 of the size between
                // them.
                return Hbox(new List<MathBox> { name, body }, size * 0.17);
            }

            private MathBox _limLow(XElement el, double size)
            {
                var b = Seq(el.Element(m("e")), size);
                var lim = Seq(el.Element(m("lim")), size * MathTypesetter.SCRIPT);
                double w = Math.Max(b.Width, lim.Width);
                var outBox = new MathBox(w);
                outBox.Add(b, (w - b.Width) / 2, 0);
                // The lower limit's top sits 0.08 of the size below the base's bottom, centred
                // under it. Only the descent grows.
                double y = -(b.Descent + size * 0.08 + lim.Ascent);
                outBox.Add(lim, (w - lim.Width) / 2, y);
                outBox.Ascent = b.Ascent;
                outBox.Descent = -y + lim.Descent;
                return outBox;
            }

            private MathBox _limUpp(XElement el, double size)
            {
                var b = Seq(el.Element(m("e")), size);
                var lim = Seq(el.Element(m("lim")), size * MathTypesetter.SCRIPT);
                double w = Math.Max(b.Width, lim.Width);
                var outBox = new MathBox(w);
                outBox.Add(b, (w - b.Width) / 2, 0);
                // This mirrors _limLow: the upper limit's bottom sits 0.08 of the size above the
                // base's top, and only the ascent grows.
                double y = b.Ascent + size * 0.08 + lim.Descent;
                outBox.Add(lim, (w - lim.Width) / 2, y);
                outBox.Ascent = y + lim.Ascent;
                outBox.Descent = b.Descent;
                return outBox;
            }

            private MathBox _acc(XElement el, double size)
            {
                var b = Seq(el.Element(m("e")), size);
                var apr = el.Element(m("accPr"));
                // Without accPr/chr the accent drawn is the default one, the final branch below.
                // An unknown character also falls through to that branch.
                string chv = "̂";
                if (apr != null && apr.Element(m("chr")) != null)
                    chv = Val(apr.Element(m("chr")), chv);

                var outBox = new MathBox(b.Width);
                outBox.Add(b, 0, 0);
                double topY = b.Ascent + size * 0.08;
                double bar = Math.Max(size * 0.05, 0.45);
                // The accent centre is nudged right by 0.05 of the size, so a mark over a slanted
                // letter sits closer over it. Its half-width is 40% of the body width, with a
                // floor of 0.18 of the size.
                double cxm = b.Width / 2 + size * 0.05;
                double w = Math.Max(b.Width * 0.4, size * 0.18);
                // The overline characters span the full body width rather than the centred accent
                // width.
                if (chv == "̅" || chv == "¯" || chv == "‾")
                    outBox.Ops.Add(MathOp.L(0, topY, b.Width, topY, bar));
                else if (chv == "⃗" || chv == "→")
                {
                    outBox.Ops.Add(MathOp.L(cxm - w, topY + size * 0.08, cxm + w, topY + size * 0.08, bar));
                    outBox.Ops.Add(MathOp.P(new List<(double, double)>
                    {
                        (cxm + w - size * 0.12, topY + size * 0.16),
                        (cxm + w, topY + size * 0.08),
                        (cxm + w - size * 0.12, topY),
                    }, false, bar));
                }
                else if (chv == "̃" || chv == "~" || chv == "˜")
                    outBox.Ops.Add(MathOp.P(new List<(double, double)>
                    {
                        (cxm - w, topY), (cxm - w / 2, topY + size * 0.10),
                        (cxm, topY + size * 0.05), (cxm + w / 2, topY), (cxm + w, topY + size * 0.10),
                    }, false, bar));
                else if (chv == "̇" || chv == "̈")
                {
                    // One dot or two, spaced 0.2 of the size apart around the centre. Each is a
                    // short stroke twice the line thickness.
                    int ndots = chv == "̇" ? 1 : 2;
                    for (int i = 0; i < ndots; i++)
                    {
                        double dx = (i - (ndots - 1) / 2.0) * size * 0.2;
                        outBox.Ops.Add(MathOp.P(new List<(double, double)>
                        {
                            (cxm + dx - bar, topY + size * 0.06), (cxm + dx + bar, topY + size * 0.06)
                        }, false, bar * 2));
                    }
                }
                else // ^, hat variants
                    outBox.Ops.Add(MathOp.P(new List<(double, double)>
                    {
                        (cxm - w, topY), (cxm, topY + size * 0.15), (cxm + w, topY)
                    }, false, bar));

                // The ascent is fixed at 0.20 of the size above the accent base line, whichever
                // accent was drawn.
                outBox.Ascent = topY + size * 0.20;
                outBox.Descent = b.Descent;
                return outBox;
            }

            private MathBox _bar(XElement el, double size)
            {
                var b = Seq(el.Element(m("e")), size);
                var bpr = el.Element(m("barPr"));
                string pos = "bot";
                if (bpr != null && bpr.Element(m("pos")) != null)
                    pos = Val(bpr.Element(m("pos")), pos);
                var outBox = new MathBox(b.Width);
                outBox.Add(b, 0, 0);
                double bar = Math.Max(size * 0.05, 0.45);
                // A bar line sits 0.08 of the size beyond the body. "top" draws it above, and
                // every other value, the default included, draws it below. Only that side's extent
                // grows, by the line thickness.
                if (pos == "top")
                {
                    double y = b.Ascent + size * 0.08;
                    outBox.Ops.Add(MathOp.L(0, y, b.Width, y, bar));
                    outBox.Ascent = y + bar;
                    outBox.Descent = b.Descent;
                }
                else
                {
                    double y = -(b.Descent + size * 0.08);
                    outBox.Ops.Add(MathOp.L(0, y, b.Width, y, bar));
                    outBox.Ascent = b.Ascent;
                    outBox.Descent = -y + bar;
                }
                return outBox;
            }

            private MathBox _groupChr(XElement el, double size)
            {
                var b = Seq(el.Element(m("e")), size);
                var gpr = el.Element(m("groupChrPr"));
                string pos = "bot";
                if (gpr != null && gpr.Element(m("pos")) != null)
                    pos = Val(gpr.Element(m("pos")), pos);
                var outBox = new MathBox(b.Width);
                outBox.Add(b, 0, 0);
                double bar = Math.Max(size * 0.05, 0.45);
                double w = b.Width;
                // The grouping character is drawn as a brace spanning the full body width, with
                // its point at the middle. It opens toward the body, so the "top" and default
                // bottom forms mirror each other, and 0.25 of the size is reserved on that side.
                if (pos == "top")
                {
                    double y = b.Ascent + size * 0.1;
                    outBox.Ops.Add(MathOp.P(new List<(double, double)>
                    {
                        (0, y), (w * 0.05, y + size * 0.12), (w * 0.45, y + size * 0.12),
                        (w / 2, y + size * 0.22), (w * 0.55, y + size * 0.12),
                        (w * 0.95, y + size * 0.12), (w, y),
                    }, false, bar));
                    outBox.Ascent = y + size * 0.25;
                    outBox.Descent = b.Descent;
                }
                else
                {
                    double y = -(b.Descent + size * 0.1);
                    outBox.Ops.Add(MathOp.P(new List<(double, double)>
                    {
                        (0, y), (w * 0.05, y - size * 0.12), (w * 0.45, y - size * 0.12),
                        (w / 2, y - size * 0.22), (w * 0.55, y - size * 0.12),
                        (w * 0.95, y - size * 0.12), (w, y),
                    }, false, bar));
                    outBox.Ascent = b.Ascent;
                    outBox.Descent = -y + size * 0.25;
                }
                return outBox;
            }

            /// <summary>
            /// Only the content is laid out, with no added space or lines.
            /// </summary>
            private MathBox _box(XElement el, double size) => Seq(el.Element(m("e")), size);

            private MathBox _borderBox(XElement el, double size)
            {
                var b = Seq(el.Element(m("e")), size);
                double pad = size * 0.12;
                double bar = Math.Max(size * 0.05, 0.45);
                // The border encloses the content with 0.12 of the size of padding on every side.
                // The content keeps its baseline and moves right by the padding.
                var outBox = new MathBox(b.Width + 2 * pad, b.Ascent + pad, b.Descent + pad);
                outBox.Add(b, pad, 0);
                // These are the four corners of the padded box, passed with the flag set to true,
                // where every other polyline in this class passes false.
                outBox.Ops.Add(MathOp.P(new List<(double, double)>
                {
                    (0, outBox.Ascent), (outBox.Width, outBox.Ascent),
                    (outBox.Width, -outBox.Descent), (0, -outBox.Descent),
                }, true, bar));
                return outBox;
            }

            private MathBox _phant(XElement el, double size)
            {
                var b = Seq(el.Element(m("e")), size);
                // Only the measured extents are returned, without the content box, so the phantom
                // reserves space but draws nothing.
                return new MathBox(b.Width, b.Ascent, b.Descent);
            }

            private MathBox _oMath(XElement el, double size) => Seq(el, size);

            private MathBox _oMathPara(XElement el, double size)
            {
                var rows = el.Elements(m("oMath")).Select(om => new List<MathBox> { Seq(om, size) }).ToList();
                // A paragraph with one equation returns it unchanged. Several are stacked as
                // centred rows 0.4 of the size apart and centred on the axis.
                if (rows.Count == 1)
                    return rows[0][0];
                return _grid(rows, size, 0, size * 0.4);
            }
        }
    }
}
