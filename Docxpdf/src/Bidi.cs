using System.Collections.Generic;
using System.Linq;
using System.Text;
using Docxpdf.Util;

namespace Docxpdf
{
    /// <summary>
    /// Bidirectional text preparation for the PDF backend:
    ///
    /// 1. Arabic/Urdu contextual shaping with presentation-form glyphs. Contextual form
    ///    selection ignores transparent marks.
    /// 2. Display-order computation (CharDir/TextDir for run directions, mirrored delimiters
    ///    and a simplified UAX #9 reordering).
    /// </summary>
    public static class Bidi
    {
        // Presentation-forms table: codepoint -> (isolated, final, initial, medial).
        static readonly Dictionary<int, int[]> _FORMS = new Dictionary<int, int[]>
        {
            [1569] = new[] { 65152 },
            [1570] = new[] { 65153, 65154 },
            [1571] = new[] { 65155, 65156 },
            [1572] = new[] { 65157, 65158 },
            [1573] = new[] { 65159, 65160 },
            [1574] = new[] { 65161, 65162, 65163, 65164 },
            [1575] = new[] { 65165, 65166 },
            [1576] = new[] { 65167, 65168, 65169, 65170 },
            [1577] = new[] { 65171, 65172 },
            [1578] = new[] { 65173, 65174, 65175, 65176 },
            [1579] = new[] { 65177, 65178, 65179, 65180 },
            [1580] = new[] { 65181, 65182, 65183, 65184 },
            [1581] = new[] { 65185, 65186, 65187, 65188 },
            [1582] = new[] { 65189, 65190, 65191, 65192 },
            [1583] = new[] { 65193, 65194 },
            [1584] = new[] { 65195, 65196 },
            [1585] = new[] { 65197, 65198 },
            [1586] = new[] { 65199, 65200 },
            [1587] = new[] { 65201, 65202, 65203, 65204 },
            [1588] = new[] { 65205, 65206, 65207, 65208 },
            [1589] = new[] { 65209, 65210, 65211, 65212 },
            [1590] = new[] { 65213, 65214, 65215, 65216 },
            [1591] = new[] { 65217, 65218, 65219, 65220 },
            [1592] = new[] { 65221, 65222, 65223, 65224 },
            [1593] = new[] { 65225, 65226, 65227, 65228 },
            [1594] = new[] { 65229, 65230, 65231, 65232 },
            [1601] = new[] { 65233, 65234, 65235, 65236 },
            [1602] = new[] { 65237, 65238, 65239, 65240 },
            [1603] = new[] { 65241, 65242, 65243, 65244 },
            [1604] = new[] { 65245, 65246, 65247, 65248 },
            [1605] = new[] { 65249, 65250, 65251, 65252 },
            [1606] = new[] { 65253, 65254, 65255, 65256 },
            [1607] = new[] { 65257, 65258, 65259, 65260 },
            [1608] = new[] { 65261, 65262 },
            [1609] = new[] { 65263, 65264 },
            [1610] = new[] { 65265, 65266, 65267, 65268 },
            // Persian / Urdu letters
            [1662] = new[] { 64342, 64343, 64344, 64345 },
            [1670] = new[] { 64378, 64379, 64380, 64381 },
            [1688] = new[] { 64394, 64395 },
            [1705] = new[] { 64398, 64399, 64400, 64401 },
            [1711] = new[] { 64402, 64403, 64404, 64405 },
            [1740] = new[] { 64508, 64509, 64510, 64511 },
            // kashida
            [1600] = new[] { 1600, 1600, 1600, 1600 },
        };
        /// <summary>
        /// When lam meets one of these alefs, the pair becomes one glyph. Iso is used when lam has
        /// no connecting letter before it, Fin when it has.
        /// </summary>
        const int _LAM = 0x0644;
        static readonly Dictionary<int, (int Iso, int Fin)> _LAM_ALEF = new Dictionary<int, (int, int)>
        {
            [1570] = (0xFEF5, 0xFEF6), // alef madda
            [1571] = (0xFEF7, 0xFEF8), // alef hamza above
            [1573] = (0xFEF9, 0xFEFA), // alef hamza below
            [1575] = (0xFEFB, 0xFEFC), // alef
        };

        // Marks and format characters are transparent, except ZWNJ/ZWJ.
        static bool _transparent(int cp)
            => UnicodeTables.IsMarkOrFormat(cp) && cp != 0x200C && cp != 0x200D;

        /// <summary>
        /// Only letters with all four forms can connect to the letter that follows.
        /// </summary>
        static bool _dual(int cp) => _FORMS.TryGetValue(cp, out var v) && v.Length == 4;
        /// <summary>
        /// A letter before 0x0621 keeps a non-connecting form on that side.
        /// </summary>
        static bool _joins(int cp) => _FORMS.ContainsKey(cp) && cp != 0x0621; // hamza never joins preceding

        static string Chr(int cp) => NumFmt.PyChr(cp);

        /// <summary>True when the text contains a character from the Arabic blocks.</summary>
        public static bool HasArabic(string text)
        {
            foreach (var c in Py.CodePoints(text))
                if (0x0600 <= c && c <= 0x06FF || 0x0750 <= c && c <= 0x077F)
                    return true;
            return false;
        }

        /// <summary>Replace Arabic letters with their contextual presentation forms (and lam-alef
        /// ligatures); the logical order of the text is kept.</summary>
        public static string ShapeArabic(string text)
        {
            // Text with no Arabic code point is returned unchanged.
            if (!HasArabic(text)) return text;
            // Works on code points, so characters outside the BMP stay whole.
            var cps = Py.CodePoints(text).ToArray();
            var n = cps.Length;
            var outStr = new StringBuilder();
            var i = 0;
            while (i < n)
            {
                var c = cps[i];
                // Characters not in the table are copied unchanged. They also break joining for
                // their neighbours, because _dual and _joins are false for them.
                if (!_FORMS.ContainsKey(c)) { outStr.Append(Chr(c)); i++; continue; }
                // Context comes from the original code points, not from glyphs already shaped.
                // Transparent marks are skipped, so a mark between two letters does not break
                // their join.
                var p = i - 1;
                while (p >= 0 && _transparent(cps[p])) p--;
                int? prev = p >= 0 ? cps[p] : null;
                var j = i + 1;
                while (j < n && _transparent(cps[j])) j++;
                int? nxt = j < n ? cps[j] : null;
                // The previous letter must be dual-joining; a letter with fewer forms does not
                // connect forward.
                var joinsPrev = prev.HasValue && _dual(prev.Value);
                // lam-alef ligature
                if (c == _LAM && nxt.HasValue && _LAM_ALEF.TryGetValue(nxt.Value, out var ligature) && j == i + 1)
                {
                    // This runs only when alef comes directly after lam (j == i + 1), so a mark
                    // between them blocks the ligature.
                    outStr.Append(Chr(joinsPrev ? ligature.Fin : ligature.Iso));
                    // Consumes both lam and alef.
                    i = j + 1;
                    continue;
                }
                var forms = _FORMS[c];
                // Connecting forward needs this letter to be dual-joining and the next one to
                // accept a join.
                var joinsNext = _dual(c) && nxt.HasValue && _joins(nxt.Value);
                int glyph;
                // Both flags true implies a dual letter, so forms[3] exists.
                if (joinsPrev && joinsNext) glyph = forms[3];
                else if (joinsPrev) glyph = forms.Length > 1 ? forms[1] : forms[0];
                else if (joinsNext) glyph = forms[2];
                else glyph = forms[0];
                outStr.Append(Chr(glyph));
                i++;
            }
            return outStr.ToString();
        }

        /// <summary>'R', 'L' or 'N' for a character.</summary>
        public static char CharDir(int codePoint)
        {
            var d = UnicodeTables.BidiClass(codePoint);
            // Every class other than 'R' and 'L' counts as neutral, digits ('D') included.
            return d == 'R' ? 'R' : d == 'L' ? 'L' : 'N';
        }

        /// <summary>First strong direction in `text`; 'N' when there is none.</summary>
        public static char TextDir(string text)
        {
            foreach (var c in Py.CodePoints(text))
            {
                var d = CharDir(c);
                if (d != 'N') return d;
            }
            // Reached only when there is no strong character. Digits then give LTR, e.g. "123"
            // gives 'L'; empty text gives 'N'.
            foreach (var c in Py.CodePoints(text))
                if (UnicodeTables.BidiClass(c) == 'D') return 'L'; // digit: LTR base
            return 'N';
        }

        /// <summary>Left-to-right visual display text for a logical line: the code points in
        /// reverse order, with paired delimiters mirrored.</summary>
        public static string VisualText(string text)
        {
            // The whole line is reversed as one run, with no run detection. For example, "(ab"
            // becomes "ba)".
            var cps = Py.CodePoints(text).ToList();
            var sb = new StringBuilder(text.Length);
            for (var i = cps.Count - 1; i >= 0; i--)
                sb.Append(_visualMirror.TryGetValue(cps[i], out var m) ? m : Chr(cps[i]));
            return sb.ToString();
        }

        /// <summary>Replace each paired delimiter with its mirror image.</summary>
        public static string MirrorText(string text)
        {
            var sb = new StringBuilder(text.Length);
            // Works per UTF-16 char, which is enough because every key is in the BMP.
            foreach (var c in text)
                sb.Append(Mirror.TryGetValue(c, out var m) ? m : c);
            return sb.ToString();
        }

        static readonly Dictionary<int, string> _visualMirror = new Dictionary<int, string>
        {
            [0x0028] = ")", [0x0029] = "(", [0x005B] = "]", [0x005D] = "[", [0x007B] = "}", [0x007D] = "{",
            [0x003C] = ">", [0x003E] = "<", [0x00AB] = "»", [0x00BB] = "«",
        };
        public static readonly Dictionary<char, char> Mirror = new Dictionary<char, char>
        {
            ['('] = ')', [')'] = '(', ['['] = ']', [']'] = '[', ['{'] = '}', ['}'] = '{', ['<'] = '>', ['>'] = '<',
            ['\u00ab'] = '\u00bb', ['\u00bb'] = '\u00ab', ['\u2039'] = '\u203a', ['\u203a'] = '\u2039',
        };

        /// <summary>
        /// UAX #9 rules L1–L2: returns the items of `entries` in display order. Neutrals take
        /// the direction of the surrounding strong text; unresolved ones take the paragraph base.
        /// </summary>
        public static List<T> Reorder<T>(IList<(char, T)> entries, bool baseRtl)
        {
            // Any direction other than 'N' counts as strong, and any other than 'R' is placed like
            // 'L'.
            return ReorderCore(entries.Select(e => e.Item1).ToList(), baseRtl)
                .Select(o => entries[o.Item1].Item2).ToList();
        }

        /// <summary>Like <see cref="Reorder{T}"/> but also returns each item's resolved direction
        /// (the direction used for reordering): 'R' for RTL or 'L' for LTR.</summary>
        public static List<(T, char)> ReorderWithDirs<T>(IList<(char, T)> entries, bool baseRtl)
        {
            return ReorderCore(entries.Select(e => e.Item1).ToList(), baseRtl)
                .Select(o => (entries[o.Item1].Item2, o.Item2)).ToList();
        }

        /// <summary>
        /// Shared UAX #9 level core: resolves neutrals and produces the display-order
        /// indices plus each character's resolved 'R'/'L' direction.
        /// </summary>
        static List<(int Index, char Resolved)> ReorderCore(IList<char> dirs, bool baseRtl)
        {
            var n = dirs.Count;
            var baseD = baseRtl ? 'R' : 'L';
            var resolved = dirs.ToArray();
            for (var i = 0; i < n; i++)
            {
                // Strong entries keep their own direction.
                if (dirs[i] != 'N') continue;
                var prev = baseD;
                var next = baseD;
                // The nearest strong entry on each side is used; past either end the paragraph
                // base counts.
                for (var p = i - 1; p >= 0; p--)
                    if (dirs[p] != 'N') { prev = dirs[p]; break; }
                for (var x = i + 1; x < n; x++)
                    if (dirs[x] != 'N') { next = dirs[x]; break; }
                // In an LTR paragraph, R N R resolves N to R, but R N L resolves N to L (the
                // base).
                resolved[i] = prev == next ? prev : baseD; // sor/eor differ -> base level
            }

            var level = new int[n];
            // An LTR base gives L level 0 and R level 1. An RTL base gives R level 1 and L level
            // 2, so LTR runs inside RTL are reversed twice and read left to right.
            for (var i = 0; i < n; i++) level[i] = baseRtl ? (resolved[i] == 'R' ? 1 : 2)
                : (resolved[i] == 'R' ? 1 : 0);
            var order = Enumerable.Range(0, n).ToArray();
            // Guard for empty input, where Max would throw; the result is then an empty list.
            var hi = n > 0 ? level.Max() : 0;
            // L2 simplified: reverse maximal runs at each level from the highest down
            for (var lvl = hi; lvl > 0; lvl--)
            {
                var i = 0;
                while (i < n)
                {
                    // Indexes through order, because higher levels have already permuted it.
                    if (level[order[i]] >= lvl)
                    {
                        var j = i;
                        while (j < n && level[order[j]] >= lvl) j++;
                        // Example: LTR base, L R R L gives levels 0 1 1 0, so order 0 1 2 3
                        // becomes 0 2 1 3.
                        System.Array.Reverse(order, i, j - i);
                        i = j;
                    }
                    else i++;
                }
            }
            // Each display position carries its original index and resolved direction.
            return order.Select(k => (k, resolved[k])).ToList();
        }
    }
}
