/*
 * Turns a paragraph's runs, images, fields, notes, bookmarks and anchored objects into a flat list
 * of atoms, and then places one line of those atoms horizontally and vertically. Atomize measures
 * text through Fragments, which applies script, sub/superscript, small-caps and font-fallback
 * rules. PlaceLine trims the line's trailing atoms and gets atom positions from Positions, which
 * resolves tab stops through TabTarget. It then applies alignment or justification stretch,
 * records leaders, reorders right-to-left content in DoBidi, and finishes with LineHeight. PyText
 * supplies Python-matching string and sum primitives, so code-point counts and float totals follow
 * Python's rules; BreakerState carries a resume point across a page break.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Docxpdf.Fonts;
using Docxpdf.Model;

namespace Docxpdf.Layout
{
    /// <summary>
    /// Python-consistent text primitives: <c>len(s)</c>, <c>list(s)</c>,
    /// <c>sum(floats)</c>, <c>math.radians()</c>, <c>s.strip()</c>,
    /// <c>str.isdigit()</c>, <c>str.isspace()</c>, <c>str.upper()</c>,
    /// <c>int(s)</c>.
    /// </summary>
    internal static class PyText
    {
        /// <summary>Python <c>len(s)</c>: astral characters count as one, not two.</summary>
        public static int Len(string s)
        {
            // Counts code points: a high surrogate followed by a low one counts once, while a lone
            // surrogate counts as one on its own. For example, "a😀" has Length 3 but returns 2.
            int n = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length
                    && char.IsLowSurrogate(s[i + 1]))
                {
                    i++;
                }
                n++;
            }
            return n;
        }

        /// <summary>Python <c>list(s)</c> as element strings.</summary>
        public static List<string> Chars(string s)
        {
            // s.Length is an upper bound on the element count, because each surrogate pair
            // collapses into one element.
            var result = new List<string>(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length
                    && char.IsLowSurrogate(s[i + 1]))
                {
                    // The pair stays together as one two-char string, so each element is one code
                    // point.
                    result.Add(s.Substring(i, 2));
                    i++;
                }
                else
                {
                    result.Add(s[i].ToString());
                }
            }
            return result;
        }

        /// <summary>Python <c>sum(floats)</c>: compensated (Neumaier)
        /// summation, so fragment widths and positions add up the same way.</summary>
        public static double Sum(IEnumerable<double> values)
        {
            // c collects the low-order bits lost by each addition and is added back once at the
            // end.
            double sum = 0.0;
            double c = 0.0;
            foreach (double v in values)
            {
                double t = sum + v;
                // The error term is taken relative to the larger operand. For [1e100, 1.0,
                // -1e100], the second step adds 1 to c and the third adds 0, so the result is 1
                // where a plain loop gives 0.
                if (Math.Abs(sum) >= Math.Abs(v)) c += (sum - t) + v;
                else c += (v - t) + sum;
                sum = t;
            }
            // An infinite or NaN compensation is dropped, which leaves the plain running sum.
            if (c != 0.0 && !double.IsInfinity(c) && !double.IsNaN(c)) sum += c;
            return sum;
        }

        /// <summary>Python <c>math.radians()</c>.</summary>
        public static double Radians(double deg) => deg * (Math.PI / 180.0);

        /// <summary>Python <c>s.isspace()</c> applied to a recorded character.</summary>
        public static bool IsBlank(string s)
        {
            // An empty string yields true, because the loop never runs.
            foreach (char c in s) if (!IsPySpace(c)) return false;
            return true;
        }

        /// <summary>
        /// Below U+00A0 the set is listed explicitly: space, \t through \r, U+001C–U+001F and
        /// U+0085. From U+00A0 up, the test defers to char.IsWhiteSpace.
        /// </summary>
        public static bool IsPySpace(char c) =>
            c == ' ' || (c >= '\t' && c <= '\r') || (c >= 0x1c && c <= 0x1f) || c == 0x85
            || (c >= 0xa0 ? char.IsWhiteSpace(c) : false);

        /// <summary>Python <c>s.strip()</c>.</summary>
        public static string Strip(string s)
        {
            // Two indices close in from both ends, and the string is copied only once, at the end;
            // an all-blank input returns "".
            int a = 0, b = s.Length;
            while (a < b && IsPySpace(s[a])) a++;
            while (b > a && IsPySpace(s[b - 1])) b--;
            return s.Substring(a, b - a);
        }

        /// <summary>Python <c>str.upper()</c>: expands <c>ß</c>, ligatures "ﬁ",
        /// etc. ToUpperInvariant leaves them untouched.</summary>
        public static string Upper(string s)
        {
            // Fast path: a scan looks for the characters that ToUpperInvariant leaves unchanged
            // but that need expansion here; if none are found, the invariant result is returned as
            // is.
            var u = s.ToUpperInvariant();
            bool hard = false;
            foreach (char ch in u)
                if (ch == 'ß' || ch == 'ŉ' || (ch >= 'ﬀ' && ch <= 'ﬆ')) { hard = true; break; }
            if (!hard) return u;   // the overwhelming common case

            // The four extra chars of capacity cover a few expansions, each of which grows the
            // output by one or two chars.
            var sb = new StringBuilder(u.Length + 4);
            foreach (char ch in u)
            {
                switch (ch)
                {
                    case 'ß': sb.Append("SS"); break;
                    case 'ŉ': sb.Append("ʼN"); break;
                    case 'ﬀ': sb.Append("FF"); break;
                    case 'ﬁ': sb.Append("FI"); break;
                    case 'ﬂ': sb.Append("FL"); break;
                    case 'ﬃ': sb.Append("FFI"); break;
                    case 'ﬄ': sb.Append("FFL"); break;
                    case 'ﬅ': sb.Append("ST"); break;
                    case 'ﬆ': sb.Append("ST"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>Python <c>s.isdigit()</c>.</summary>
        public static bool IsDigit(string s)
        {
            // Null or empty input returns false.
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char ch in s)
            {
                var cat = char.GetUnicodeCategory(ch);
                // Besides decimal digits, the listed superscript, subscript and circled characters
                // are accepted; any other character rejects the whole string.
                if (cat != UnicodeCategory.DecimalDigitNumber && ch != '²' && ch != '³'
                    && ch != '¹' && !(ch >= '\u2070' && ch <= '⁹')
                    && !(ch >= '₀' && ch <= '₉') && !(ch >= '①' && ch <= '⑨'))
                    return false;
            }
            return true;
        }

        /// <summary>Python <c>int(s)</c> when <c>IsDigit</c> (unbounded on the
        /// Python side; clamped far above any column count).</summary>
        public static bool TryInt(string s, out int v)
        {
            // v stays 0 on every false return.
            v = 0;
            long n = 0;
            foreach (char ch in s)
            {
                // Only the decimal-digit category is accepted here, so a string that passes
                // IsDigit through a superscript or circled character returns false.
                if (char.GetUnicodeCategory(ch) != UnicodeCategory.DecimalDigitNumber)
                    return false;
                // GetNumericValue gives the digit value for any script's decimal digits, so "٣"
                // yields 3.
                n = n * 10 + (long)char.GetNumericValue(ch);
                // n is clamped after each digit, so it never overflows long; "99999999999" gives
                // int.MaxValue.
                if (n > int.MaxValue) n = int.MaxValue;
            }
            v = (int)n;
            return true;
        }
    }

    /// <summary>Atomization, break elements and line placement.</summary>
    public sealed class TextLayout
    {
        /// <summary>Splits text at tabs, line, page and column breaks and runs
        /// of spaces, keeping the separators.</summary>
        private static readonly Regex Split = new Regex(@"(\t|\n|\f|\v| +)",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Each match is either a maximal run of the listed lowercase range or a maximal run of
        /// everything else, so Fragments can decide a whole piece from its first char.
        /// </summary>
        private static readonly Regex SmallCapsRe =
            new Regex("[a-zß-ÿ]+|[^a-zß-ÿ]+", RegexOptions.CultureInvariant);

        public readonly FontLibrary Fonts;
        /// <summary>
        /// DefaultTab is the spacing of the default tab grid that TabTarget falls back on.
        /// </summary>
        public readonly double DefaultTab;

        public TextLayout(FontLibrary fonts, double defaultTab)
        {
            Fonts = fonts;
            DefaultTab = defaultTab;
        }

        /// <summary>
        /// Works on single UTF-16 units, so supplementary-plane characters never match any of the
        /// ranges.
        /// </summary>
        private static bool IsCjk(char ch)
        {
            int o = ch;
            return (0x1100 <= o && o <= 0x11ff) || (0x2e80 <= o && o <= 0x9fff)
                || (0xac00 <= o && o <= 0xd7af) || (0xf900 <= o && o <= 0xfaff)
                || (0xff00 <= o && o <= 0xffef) || (0x3000 <= o && o <= 0x303f);
        }

        /// <summary>
        /// An empty string in the result marks a break point, on which AtomizeText closes the
        /// current word. For example, "well-known" gives ["well-", "", "known"], and "中文" gives
        /// ["", "中", "", "", "文", ""].
        /// </summary>
        private static List<string> WordTokens(string piece)
        {
            var tokens = new List<string>();
            var buf = new StringBuilder();
            foreach (char ch in piece)
            {
                if (IsCjk(ch))
                {
                    if (buf.Length > 0) tokens.Add(buf.ToString());
                    tokens.Add(""); tokens.Add(ch.ToString()); tokens.Add("");
                    buf.Clear();
                    continue;
                }
                buf.Append(ch);
                if (ch == '-' || ch == '–' || ch == '—' || ch == '/')
                {
                    // A dash or slash that is the first char of the buffer does not split, so "-5"
                    // stays one token.
                    if (PyText.Len(buf.ToString()) > 1)
                    {
                        tokens.Add(buf.ToString());
                        tokens.Add("");
                        buf.Clear();
                    }
                }
            }
            if (buf.Length > 0) tokens.Add(buf.ToString());
            return tokens;
        }

        // ------------------------------------------------------- fragments

        private (string Name, FontFace Face) PrimaryFont(RunProps p)
        {
            // When no face is found, a builtin name is returned with a null face, and FontRuns
            // then skips per-character coverage checks.
            var face = Fonts.Find(p.Font, p.Bold, p.Italic);
            if (face == null)
                return (FontRegistry.Builtin(p.Bold, p.Italic), null);
            return (face.Register(), face);
        }

        private List<(string Text, string Font)> FontRuns(string text, RunProps p)
        {
            var (name, face) = PrimaryFont(p);
            var runs = new List<(string, string)>();
            // Without a face, the whole text is one run in the builtin font.
            if (face == null) { runs.Add((text, name)); return runs; }
            foreach (string ch in PyText.Chars(text))
            {
                string font = name;
                // An uncovered character takes the fallback face if one is found; otherwise it
                // stays in the primary font.
                if (!face.Covers(ch))
                {
                    FontFace fb = Fonts.FallbackFor(ch, p.Bold, p.Italic, face);
                    if (fb != null) font = fb.Register();
                }
                // Adjacent characters in the same font merge. For "aЖb" with Ж only in fallback F,
                // the runs are ("a",P), ("Ж",F), ("b",P).
                if (runs.Count > 0 && runs[runs.Count - 1].Item2 == font)
                    runs[runs.Count - 1] = (runs[runs.Count - 1].Item1 + ch, font);
                else
                    runs.Add((ch, font));
            }
            return runs;
        }

        public List<Fragment> Fragments(string text, RunProps p,
                                        string link = null, object payload = null)
        {
            // Right-to-left text, whether detected or forced by the run, is shaped first, and the
            // complex-script settings then override font, size, bold and italic. The overrides are
            // written to the object returned by Copy(), not to the RunProps passed in.
            if (Bidi.TextDir(text) == 'R' || p.Rtl)
            {
                text = Bidi.ShapeArabic(text);
                // A CsSize of zero counts as unset.
                if (!string.IsNullOrEmpty(p.CsFont) || (p.CsSize.HasValue && p.CsSize.Value != 0))
                {
                    p = p.Copy();
                    if (!string.IsNullOrEmpty(p.CsFont)) p.Font = p.CsFont;
                    if (p.CsSize.HasValue && p.CsSize.Value != 0) p.Size = p.CsSize.Value;
                }
                if (p.CsBold.HasValue || p.CsItalic.HasValue)
                {
                    p = p.Copy();
                    if (p.CsBold.HasValue) p.Bold = p.CsBold.Value;
                    if (p.CsItalic.HasValue) p.Italic = p.CsItalic.Value;
                }
            }

            // Superscript uses 65% of the size and rises by 33% of the full size; subscript uses
            // 65% and drops by 14%. For example, 12pt superscript becomes 7.8pt raised by 3.96.
            double size = p.Size, pos = p.Position;
            if (p.VertAlign == "superscript")
            {
                size = p.Size * 0.65; pos += p.Size * 0.33;
            }
            else if (p.VertAlign == "subscript")
            {
                size = p.Size * 0.65; pos -= p.Size * 0.14;
            }

            var groups = new List<(string, double)> { (text, size) };
            // Small caps upper-case each lowercase run at 80% size, so "Hello" at 10 gives
            // ("H",10) and ("ELLO",8).
            if (p.SmallCaps)
            {
                groups = new List<(string, double)>();
                foreach (Match m in SmallCapsRe.Matches(text))
                {
                    string piece = m.Value;
                    if (char.IsLower(piece, 0))
                        groups.Add((PyText.Upper(piece), size * 0.8));
                    else
                        groups.Add((piece, size));
                }
            }

            var frags = new List<Fragment>();
            foreach (var (gtext, gsize) in groups)
            {
                foreach (var (chunk, font) in FontRuns(gtext, p))
                {
                    string visual = chunk;
                    var m = FontRegistry.MetricsFor(font);
                    // Width is measured on the logical chunk before any visual reordering.
                    // Character spacing is added once per code point, so 3 chars at 0.5 add 1.5.
                    double width = FontRegistry.StringWidth(visual, font, gsize)
                                 + p.CharSpacing * PyText.Len(visual);
                    char dir = Bidi.TextDir(visual);
                    // Right-to-left chunks are stored in visual order, and the direction is kept
                    // on the fragment so that PlaceLine and DoBidi can find them.
                    if (dir == 'R') visual = Bidi.VisualText(visual);
                    frags.Add(new Fragment(visual, font, gsize, p, width,
                                           m.Ascent * gsize, m.Descent * gsize, pos,
                                           p.CharSpacing, "text", payload, link, dir));
                }
            }
            return frags;
        }

        // -------------------------------------------------- atomization

        public List<Atom> Atomize(Paragraph para, TextContext ctx)
        {
            // word collects fragments across runs, so adjacent runs with no space between them,
            // such as bold "foo" then plain "bar", form one word atom.
            var atoms = new List<Atom>();
            Atom word = null;

            // The local functions share word; EndWord flushes it to atoms, and AddToWord opens it
            // on demand.
            void EndWord() { if (word != null) { atoms.Add(word); word = null; } }
            void AddToWord(List<Fragment> frags)
            {
                if (word == null) word = new Atom("word");
                word.Frags.AddRange(frags);
            }

            // A numbering label comes first, carrying its own alignment, and is followed by a tab
            // or space atom chosen by its suffix.
            if (para.Label != null && !string.IsNullOrEmpty(para.Label.Text))
            {
                var lab = para.Label;
                atoms.Add(new Atom("label", Fragments(lab.Text, lab.Props), null, lab.Align));
                if (lab.Suffix == "tab")
                    atoms.Add(new Atom("tab", Fragments(" ", lab.Props)));
                else if (lab.Suffix == "space")
                    atoms.Add(new Atom("space", Fragments(" ", lab.Props)));
            }

            foreach (var item in para.Runs)
            {
                switch (item)
                {
                    case Run run:
                        AtomizeText(run.Text, run.Props, run.Link, atoms,
                                    EndWord, AddToWord);
                        break;
                    case InlineImage img:
                    {
                        EndWord();
                        // An image is a standalone word; its ascent is the height minus the
                        // descent, so the part below the baseline equals img.Descent.
                        var frag = new Fragment("", "", img.Props.Size, img.Props,
                            img.Width, img.Height - img.Descent, img.Descent,
                            img.Props.Position, 0, "image", img.Data, img.Link);
                        atoms.Add(new Atom("word", new List<Fragment> { frag }));
                        break;
                    }
                    case FieldRun fr:
                        // Field results, note references and note marks join the current word
                        // without a break around them; note-reference fragments carry the NoteRef
                        // as payload.
                        AddToWord(Fragments(ctx.FieldText(fr.Field, fr.Fmt),
                                            fr.Props));
                        break;
                    case NoteRef nr:
                        AddToWord(Fragments(ctx.NoteNumber(nr), nr.Props, payload: nr));
                        break;
                    case NoteMark nm:
                        AddToWord(Fragments(ctx.NoteMark(), nm.Props));
                        break;
                    case Bookmark bm:
                        // A bookmark ends the word and becomes a mark atom with no fragments,
                        // which PlaceLine turns into a positioned Mark.
                        EndWord();
                        atoms.Add(new Atom("mark", null, bm.Name));
                        break;
                    case AnchorRun ar:
                    {
                        var fl = ar.Floating;
                        // Inline objects behave like images; every other wrap mode becomes an
                        // anchor atom, which PlaceLine records as a Mark rather than a fragment.
                        if (fl.Wrap == "inline")
                        {
                            EndWord();
                            var frag = new Fragment("", "", 0, new RunProps(), fl.Width, fl.Height,
                                0, 0, 0, "object", fl);
                            atoms.Add(new Atom("word", new List<Fragment> { frag }));
                        }
                        else
                        {
                            atoms.Add(new Atom("anchor", null, fl));
                        }
                        break;
                    }
                }
            }
            // Flushes the word still open at paragraph end.
            EndWord();
            return atoms;
        }

        /// <summary>One segment of text: whitespace runs and breaks become
        /// their own elements, letters join the running word, and each CJK
        /// character and each hyphenated piece ends a breakable word.
        /// <paramref name="addToWord"/> starts a word atom if none is open.</summary>
        private void AtomizeText(string text, RunProps props, string link,
                                 List<Atom> atoms, Action endWord,
                                 Action<List<Fragment>> addToWord)
        {
            // The captured separators are kept; empty pieces between them are skipped.
            foreach (string cur in Split.Split(text))
            {
                if (cur.Length == 0) continue;
                // A tab carries a space fragment for its font and style, and PlaceLine later uses
                // that fragment for leaders. Its position comes from Positions, not from this
                // width.
                if (cur == "\t") { endWord(); atoms.Add(new Atom("tab", Fragments(" ", props, link))); }
                else if (cur == "\n") { endWord(); atoms.Add(new Atom("newline")); }
                else if (cur == "\f") { endWord(); atoms.Add(new Atom("pagebreak")); }
                else if (cur == "\v") { endWord(); atoms.Add(new Atom("columnbreak")); }
                else if (cur[0] == ' ')
                {
                    endWord();
                    atoms.Add(new Atom("space", Fragments(cur, props, link)));
                }
                else
                {
                    foreach (string token in WordTokens(cur))
                    {
                        // An empty token is a break point from WordTokens: the word closes, and
                        // the next token opens a new word atom.
                        if (token.Length == 0) { endWord(); continue; }
                        addToWord(Fragments(token, props, link));
                    }
                }
            }
        }

        // ------------------------------------------------------ placement

        public (double Target, TabStop Stop) TabTarget(double x, ParagraphProps props)
        {
            // Returns the first stop, in list order, lying more than 0.01 past x.
            foreach (var t in props.Tabs)
                if (t.Pos > x + 0.01) return (t.Pos, t);
            var candidates = new List<double>();
            // With a hanging indent, a position still left of the left indent may tab to the
            // indent itself.
            if (props.IndentFirst < 0 && x < props.IndentLeft - 0.01)
                candidates.Add(props.IndentLeft);
            double step = DefaultTab;
            // Next default-grid stop strictly past x. With DefaultTab 36, x=36 gives 72 and x=40
            // gives 72; the 1e-6 pushes an exact multiple on to the next stop.
            candidates.Add((Math.Floor(x / step + 1e-6) + 1) * step);
            return (candidates.Min(), null);
        }

        public (double[] Positions, double Width, List<TabInfo> Tabs) Positions(
            IList<Atom> atoms, double startX, ParagraphProps props)
        {
            // A segment is the run of atoms after a right, center or decimal tab, up to the next
            // tab or the end. Its atoms are positioned as a block only once the segment closes.
            var positions = new double[atoms.Count];
            double x = startX;
            bool hasSeg = false;
            double segPos = 0, segBefore = 0;
            TabStop segStop = null;
            int segStart = 0;
            var tabs = new List<TabInfo>();

            void EndSeg(int end)
            {
                if (!hasSeg) return;
                double pos = segPos, before = segBefore;
                var stop = segStop;
                // Total width of the segment's atoms; an empty segment gives 0.
                double content = PyText.Sum(
                    Enumerable.Range(segStart, Math.Max(0, end - segStart))
                        .Select(k => atoms[k].Width));
                double seg0;
                // For a decimal stop, the width before the first '.' is placed on the stop:
                // earlier atoms count in full, and the dotted atom is measured up to the dot in
                // its first fragment's font. With no dot, the whole segment ends at the stop. For
                // example, stop 200 with "12" 14 wide before the dot starts the segment at 186.
                if (stop != null && stop.Align == "decimal")
                {
                    double beforeDot = 0;
                    for (int i = segStart; i < end; i++)
                    {
                        var sb = new StringBuilder();
                        foreach (var fr in atoms[i].Frags) sb.Append(fr.Text);
                        string s = sb.ToString();
                        int dot = s.IndexOf('.');
                        if (dot >= 0)
                        {
                            var first = atoms[i].Frags[0];
                            beforeDot += FontRegistry.StringWidth(s.Substring(0, dot),
                                string.IsNullOrEmpty(first.Font) ? "Helvetica" : first.Font,
                                first.Size);
                            break;
                        }
                        beforeDot += atoms[i].Width;
                    }
                    // The Max with before keeps a segment from starting left of where its tab
                    // began.
                    seg0 = Math.Max(before, pos - beforeDot);
                }
                else if (stop != null && stop.Align == "right")
                    seg0 = Math.Max(before, pos - content);
                else
                    seg0 = Math.Max(before, pos - content / 2);
                double cursor = seg0;
                for (int k = segStart; k < end; k++)
                {
                    positions[k] = cursor;
                    cursor += atoms[k].Width;
                }
                x = cursor;
                // The last recorded tab belongs to this segment and is rewritten with the
                // segment's actual start.
                var last = tabs[tabs.Count - 1];
                tabs[tabs.Count - 1] = new TabInfo(last.Index, before, seg0, pos);
            }

            for (int idx = 0; idx < atoms.Count; idx++)
            {
                var atom = atoms[idx];
                if (atom.Kind == "tab")
                {
                    // Closing the open segment first makes x the end of that segment before the
                    // next tab is resolved.
                    EndSeg(idx);
                    var (target, stop) = TabTarget(x, props);
                    positions[idx] = x;
                    // Left and default stops move x at once; other alignments open a segment that
                    // EndSeg places later.
                    if (stop != null && stop.Align != "left")
                    {
                        hasSeg = true;
                        segPos = target;
                        segStop = stop;
                        segBefore = x;
                        tabs.Add(new TabInfo(idx, x, target, target));
                        segStart = idx + 1;
                    }
                    else
                    {
                        hasSeg = false;
                        tabs.Add(new TabInfo(idx, x, target, target));
                        x = target;
                    }
                }
                else if (atom.Kind == "label" && atom.Align != "left")
                {
                    // A right-aligned label ends at x and a centered one straddles it; width 10 at
                    // x=20 right-aligned spans 10 to 20.
                    double w = atom.Width;
                    positions[idx] = x - (atom.Align == "right" ? w : w / 2);
                    x = positions[idx] + w;
                }
                else
                {
                    positions[idx] = x;
                    x += atom.Width;
                }
            }
            // Closes a segment still open at the end of the line.
            EndSeg(atoms.Count);
            return (positions, x, tabs);
        }

        /// <summary>
        /// Linear scan of atoms[0..k), used so that spaces before the first word never stretch.
        /// </summary>
        private static bool AnyWordBefore(List<Atom> atoms, int k)
        {
            for (int j = 0; j < k; j++) if (atoms[j].Kind == "word") return true;
            return false;
        }

        public void PlaceLine(Line line, ParagraphProps props, double start,
                              double right, bool last, RunProps markProps)
        {
            // Works on a copy with trailing spaces, marks and anchors stripped. Stripped marks and
            // anchors are kept as Marks with no x, and the spaces are dropped.
            var atoms = new List<Atom>(line.Atoms);
            while (atoms.Count > 0)
            {
                string k = atoms[atoms.Count - 1].Kind;
                if (k == "space" || k == "mark" || k == "anchor")
                {
                    if (k != "space")
                        line.Marks.Add(new Mark(null, atoms[atoms.Count - 1]));
                    atoms.RemoveAt(atoms.Count - 1);
                    continue;
                }
                break;
            }

            var (positions, natural, tabs) = Positions(atoms, start, props);
            double offset = 0;
            double stretch = 0;
            int maxTab = -1;
            // maxTab is the last tab's atom index; only spaces after it may stretch.
            foreach (var t in tabs) if (t.Index > maxTab) maxTab = t.Index;
            // Center and right offsets apply only to lines without tabs and are measured from the
            // end x, which includes start. For example, right 400 and natural 300 centered gives
            // an offset of 50.
            if (props.Alignment == "center" && tabs.Count == 0)
                offset = (right - natural) / 2;
            else if (props.Alignment == "right" && tabs.Count == 0)
                offset = right - natural;
            else if (props.Alignment == "justify" && !last && !line.EndsWithBreak)
            {
                // Justification skips the last line and lines ending in a break.
                int spaces = 0;
                for (int k = 0; k < atoms.Count; k++)
                    if (atoms[k].Kind == "space" && k > maxTab && AnyWordBefore(atoms, k))
                        spaces++;
                // Stretch is shared equally: right 400, natural 380 and 4 eligible spaces give 5
                // per space.
                if (spaces > 0 && natural < right) stretch = (right - natural) / spaces;
            }

            double added = 0;
            for (int i = 0; i < atoms.Count; i++)
            {
                var atom = atoms[i];
                // added carries the stretch of earlier spaces, so each later atom shifts right by
                // it.
                double posX = positions[i] + offset + added;
                if (atom.Kind == "tab") continue;
                if (atom.Kind == "mark" || atom.Kind == "anchor")
                {
                    line.Marks.Add(new Mark(posX, atom));
                    continue;
                }
                double st = 0;
                if (atom.Kind == "space" && stretch != 0 && i > maxTab
                    && AnyWordBefore(atoms, i))
                    st = stretch;
                int fragCount = atom.Frags.Count;
                for (int j = 0; j < fragCount; j++)
                {
                    var fr = atom.Frags[j];
                    // Only the atom's last fragment carries the stretch, so each space atom widens
                    // once.
                    line.Placed.Add(new Placed(fr, posX,
                        object.ReferenceEquals(fr, atom.Frags[fragCount - 1]) ? st : 0));
                    posX += fr.Width;
                }
                added += st;
            }

            // A leader spans from where the tab started to where its text resumes, styled from the
            // tab's space fragment.
            foreach (var t in tabs)
            {
                var atom = atoms[t.Index];
                string ldr = LeaderAt(props, t.Before);
                if (!string.IsNullOrEmpty(ldr) && atom.Frags.Count > 0)
                    line.Leaders.Add(new Leader(t.Before + offset, t.Resume + offset,
                                                atom.Frags[0], ldr));
            }

            // Right-to-left paragraphs and lines holding right-to-left runs
            // are reordered into visual order.
            bool mixed = false;
            foreach (var pl in line.Placed)
                if (pl.Frag.Dir == 'R') { mixed = true; break; }
            // Runs when the paragraph is right-to-left or any placed fragment is, with the width
            // widened by the right indent.
            if (props.Bidi || mixed)
                DoBidi(line, props, right + props.IndentRight);
            // Height is computed last, from the fragments that end up in line.Placed.
            LineHeight(line, props, markProps);
        }

        private void DoBidi(Line line, ParagraphProps props, double width)
        {
            var placed = line.Placed;
            if (placed.Count == 0) return;

            // Each fragment's width includes its stretch, and gaps over 0.5 become neutral
            // fillers, so spacing survives reordering.
            var pieces = new List<(char, TextLayout.BidiEntry)>();
            for (int i = 0; i < placed.Count; i++)
            {
                var pl = placed[i];
                double w = pl.Frag.Width + pl.Stretch;
                pieces.Add((pl.Frag.Dir, new TextLayout.BidiEntry(true, i, w)));
                if (i + 1 < placed.Count)
                {
                    double gap = placed[i + 1].X - (pl.X + w);
                    if (gap > 0.5)
                        pieces.Add(('N', new TextLayout.BidiEntry(false, -1, gap)));
                }
            }
            double minX = placed[0].X;
            double natural = PyText.Sum(pieces.Select(e => e.Item2.W));
            // A right-to-left paragraph mirrors the start: width 500, first x 20 and total 300
            // give 180.
            if (props.Bidi) minX = width - (minX + natural);
            double x = minX;

            var newPlaced = new Placed[placed.Count];
            // Entries come back in visual order with resolved directions; x advances by every
            // entry, gaps included.
            foreach (var (entry, dir) in Bidi.ReorderWithDirs(pieces, props.Bidi))
            {
                if (entry.IsItem)
                {
                    var pl = placed[entry.I];
                    var f = pl.Frag;
                    // A neutral fragment resolved right-to-left gets mirrored characters on a
                    // copy; fragments without mirrorable characters are reused as is.
                    if (dir == 'R' && f.Dir == 'N')
                    {
                        if (f.Text.Any(c => Bidi.Mirror.ContainsKey(c)))
                        {
                            f = f.Copy();
                            f.Text = Bidi.MirrorText(f.Text);
                        }
                    }
                    newPlaced[entry.I] = new Placed(f, x, pl.Stretch);
                }
                x += entry.W;
            }
            // Entries were indexed by their original slots, so sorting by X restores left-to-right
            // order.
            line.Placed = newPlaced.OrderBy(t => t.X).ToList();

            if (props.Bidi)
                line.Leaders = line.Leaders.Select(l => new Leader(
                    width - l.ToX, width - l.FromX, l.Frag, l.Kind)).ToList();
        }

        private string LeaderAt(ParagraphProps props, double fromX)
        {
            // Same search as TabTarget's explicit stops, so a leader exists only when a tab went
            // to an explicit stop.
            foreach (var t in props.Tabs)
                if (t.Pos > fromX + 0.01) return t.Leader;
            return null;
        }

        private void LineHeight(Line line, ParagraphProps props, RunProps markProps)
        {
            // Fragments of kind "text" set the font-based ascent and descent; images and objects
            // only enlarge the result afterwards.
            var textFrags = new List<Fragment>();
            var exotic = new List<Fragment>();
            foreach (var pl in line.Placed)
            {
                if (pl.Frag.Kind == "text") textFrags.Add(pl.Frag);
                else exotic.Add(pl.Frag);
            }
            if (textFrags.Count == 0)
                textFrags = Fragments(" ", markProps);

            double ascent = double.NegativeInfinity, descent = double.NegativeInfinity;
            foreach (var f in textFrags)
                ascent = Math.Max(ascent, f.Ascent + Math.Max(f.Shift, 0));
            foreach (var f in textFrags)
                descent = Math.Max(descent, f.Descent - Math.Min(f.Shift, 0));
            double natural = ascent + descent;

            double height;
            // "exact" fixes the height and "atLeast" sets a floor; otherwise LineSpacing
            // multiplies, so natural 14 at 1.15 gives 16.1.
            if (props.LineRule == "exact") height = props.LineSpacing;
            else if (props.LineRule == "atLeast")
                height = Math.Max(natural, props.LineSpacing);
            else height = natural * props.LineSpacing;

            foreach (var f in exotic)
            {
                // Exact lines ignore images and objects; otherwise a deeper descent adds to the
                // height, and a taller object raises it to its top plus the descent.
                if (props.LineRule == "exact") continue;
                if (f.Descent > descent)
                {
                    height += f.Descent - descent;
                    descent = f.Descent;
                }
                double ftop = f.Ascent + Math.Max(f.Shift, 0);
                height = Math.Max(height, ftop + descent);
            }

            line.Height = height;
            line.Descent = descent;
            // The baseline sits descent above the bottom, so any extra spacing lands above the
            // text; Ascent is set to the same value.
            line.Baseline = height - descent;
            line.Ascent = line.Baseline;
        }

        private struct BidiEntry
        {
            public bool IsItem;
            public int I;
            public double W;

            public BidiEntry(bool isItem, int i, double w)
            {
                IsItem = isItem;
                I = i;
                W = w;
            }
        }
    }

    /// <summary>Saved state around a page break.</summary>
    public sealed class BreakerState
    {
        public int I;                 // atom index to resume at
        public bool First;            // paragraph's opening line
        public bool Finished;
        public List<Atom> Atoms;

        public BreakerState(int i, bool first, bool finished, List<Atom> atoms)
        {
            I = i;
            First = first;
            Finished = finished;
            Atoms = atoms;
        }
    }
}
