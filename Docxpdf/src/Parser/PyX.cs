using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Docxpdf.Parser
{
    /// <summary>
    /// Built-in helpers: faithful equivalents of the handful of Python semantics the layout/font
    /// tree relies on (None handling, to_int digit semantics, stable float summation, etc.).
    /// </summary>
    internal static class PyX
    {
        /// <summary>Sentinel used as a dictionary key for Python <c>None</c> keys in ported code.</summary>
        public const string NoneKey = "\0None";

        /// <summary>
        /// Dictionary keys cannot be null, so a None key is stored under the NoneKey sentinel
        /// instead. Its leading NUL keeps it apart from any text read from XML, where NUL cannot
        /// occur.
        /// </summary>
        public static string K(string s) => s ?? NoneKey;

        /// <summary>Python <c>a or b</c> for strings: returns <paramref name="a"/> if non-empty else <paramref name="b"/>.</summary>
        public static string Or(string a, string b) => string.IsNullOrEmpty(a) ? b : a;

        /// <summary>Python <c>a or b</c> for floats where None/0 is falsy (used for width/height fallbacks).</summary>
        public static double Or(double? a, double b) => (a == null || a.Value == 0.0) ? b : a.Value;

        /// <summary>Python truthiness for a number: not None and non-zero.</summary>
        public static bool Truthy(double? a) => a != null && a.Value != 0.0;

        /// <summary>Returns the value; None raises like Python's arithmetic on <c>None</c>.</summary>
        public static double NotNone(double? v, string what = "value") =>
            v ?? throw new PyError("unsupported operand type(s): 'NoneType' (" + what + ")");

        /// <summary>
        /// <c>str.isdigit()</c>-equivalent for style-id prefixes: decimal digits (also beyond the BMP)
        /// and the superscript, subscript and circled digit forms.
        /// </summary>
        public static bool IsDigit(string s)
        {
            // An empty string is not a digit string.
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                // char.IsDigit accepts every BMP decimal digit, not only ASCII 0-9.
                if (char.IsDigit(s[i])) continue;
                // Also handle surrogate pairs (e.g. some mathematical digits beyond BMP).
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length)
                {
                    // A supplementary-plane digit is read from the surrogate pair and both halves
                    // are consumed. A lone or non-digit high surrogate falls through and fails
                    // below.
                    if (char.GetUnicodeCategory(s, i) == UnicodeCategory.DecimalDigitNumber) { i++; continue; }
                }
                // The value range alone would let through forms such as '½' (numeric value 0.5),
                // so only the listed single-digit forms pass.
                if (char.GetUnicodeCategory(s[i]) == UnicodeCategory.OtherNumber
                    && char.GetNumericValue(s[i]) >= 0.0 && char.GetNumericValue(s[i]) <= 9.0
                    && IsDigitLike(s[i]))
                    continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Anything not listed here fails IsDigit even when its numeric value lies in 0-9.
        /// </summary>
        private static bool IsDigitLike(char c)
        {
            return c == '²' || c == '³' || c == '¹'
                || (c >= '⁰' && c <= '⁹')
                || (c >= '₀' && c <= '₉')
                || (c >= '①' && c <= '⑨')
                || (c >= '⑴' && c <= '⑼')
                || (c >= '⒈' && c <= '⒐')
                || (c >= '⓵' && c <= '⓽')
                || (c == '⓪' || c == '⓿')
                || (c >= '❶' && c <= '❾')
                || (c >= '➀' && c <= '➈')
                || (c >= '➊' && c <= '➒');
        }

        /// <summary>
        /// Python-3 <c>str.isspace()</c> equivalent: Unicode whitespace plus the
        /// C0 separator group FS/GS/RS/US (U+001C..U+001F) which <c>str.isspace()</c> accepts
        /// but <c>char.IsWhiteSpace</c> does not.
        /// </summary>
        private static bool IsSpace(char c)
        {
            // Strip, Split and TryFloat all go through here, so they agree on which characters
            // count as whitespace.
            return char.IsWhiteSpace(c) || (c >= 0x1C && c <= 0x1F);
        }

        /// <summary>Python <c>str.strip()</c>: removes all leading/trailing Unicode whitespace (and \x1c-\x1f).</summary>
        public static string Strip(string s)
        {
            // Requires non-null input. All-whitespace input yields an empty string.
            int start = 0, end = s.Length;
            while (start < end && IsSpace(s[start])) start++;
            while (end > start && IsSpace(s[end - 1])) end--;
            return s.Substring(start, end - start);
        }

        /// <summary>Python <c>str.split()</c> with no separator.</summary>
        public static List<string> Split(string s)
        {
            // Runs of whitespace never produce empty items, and empty or all-whitespace input
            // returns an empty list.
            var result = new List<string>();
            int i = 0; int n = s.Length;
            while (i < n)
            {
                while (i < n && IsSpace(s[i])) i++;
                if (i >= n) break;
                int start = i;
                while (i < n && !IsSpace(s[i])) i++;
                result.Add(s.Substring(start, i - start));
            }
            return result;
        }

        /// <summary>
        /// Value of <paramref name="c"/> as a digit in <paramref name="radix"/> (ASCII digits and letters,
        /// or any Unicode decimal digit), or -1 if it is not one.
        /// </summary>
        private static int DigitValue(char c, int radix)
        {
            // Letters give 10-35, so 'f' is 15 in base 16 but rejected in base 10. Non-ASCII
            // decimal digits are accepted in either base.
            int v;
            if (c >= '0' && c <= '9') v = c - '0';
            else if (c >= 'a' && c <= 'z') v = c - 'a' + 10;
            else if (c >= 'A' && c <= 'Z') v = c - 'A' + 10;
            else if (char.GetUnicodeCategory(c) == UnicodeCategory.DecimalDigitNumber) v = (int)char.GetNumericValue(c);
            else return -1;
            return v < radix ? v : -1;
        }

        /// <summary>
        /// Python <c>int(s, base)</c> for base 10 and 16-- optional sign, optional underscores
        /// between digits. Returns true on success; the value is clamped to <see cref="long"/>.
        /// For values beyond the .NET long range, parsing still succeeds (Python would too) but
        /// the clamped value is returned -- this is a rare edge case in docx handling.
        /// </summary>
        public static bool TryInt(string s, int radix, out long value)
        {
            // value stays 0 whenever false is returned.
            value = 0;
            if (s == null) return false;
            // Surrounding whitespace is allowed, e.g. " 42 " gives 42.
            s = Strip(s);
            int i = 0; bool neg = false;
            if (i < s.Length && (s[i] == '+' || s[i] == '-')) { neg = s[i] == '-'; i++; }
            // base 16 "0x"/"0X" prefix is only valid when it appears right after the sign,
            // and may be followed by a single underscore.
            if (radix == 16 && i + 1 < s.Length && s[i] == '0' && (s[i + 1] == 'x' || s[i + 1] == 'X'))
            { i += 2; if (i < s.Length && s[i] == '_') i++; }
            // Nothing left after the sign or the "0x" prefix, as in "-" or "0x", is not a number.
            if (i >= s.Length) return false;
            // decimal keeps integer arithmetic exact well past the long range, so clamping happens
            // only at the end.
            decimal acc = 0; bool sawUnderscore = false, sawDigit = false;
            for (; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '_')
                {
                    if (!sawDigit || sawUnderscore) return false; // no leading, no double-underscore
                    sawUnderscore = true;
                    continue;
                }
                int d = DigitValue(ch, radix);
                if (d < 0) return false;
                // Growth stops at 1e20, which already exceeds long.MaxValue (about 9.22e18), so
                // the clamped result is unchanged. This also keeps decimal (max about 7.9e28) from
                // overflowing on very long digit strings.
                if (acc < 100000000000000000000m) acc = acc * radix + d;
                sawDigit = true;
                // An underscore is only valid between two digits, so each digit clears the flag.
                sawUnderscore = false;
            }
            if (!sawDigit || sawUnderscore) return false; // trailing underscore
            if (neg) acc = -acc;
            // E.g. "99999999999999999999" gives long.MaxValue and its negation long.MinValue;
            // success is still reported.
            value = acc > long.MaxValue ? long.MaxValue : (acc < long.MinValue ? long.MinValue : (long)acc);
            return true;
        }

        /// <summary>Python <c>int(s)</c> default int32 clamp. Raises on non-numeric.</summary>
        public static int Int(string s)
        {
            if (!TryInt(s, 10, out long v))
                throw new PyError("invalid literal for int() with base 10: '" + s + "'");
            // Values outside int32 saturate rather than wrap, e.g. "3000000000" gives 2147483647.
            return ClampInt(v);
        }

        /// <summary>Clamps a long to the int32 range.</summary>
        public static int ClampInt(long v) => v > int.MaxValue ? int.MaxValue : (v < int.MinValue ? int.MinValue : (int)v);

        /// <summary>
        /// Python <c>float(s)</c> for floating-point literals. Accepts optional sign, decimal separator,
        /// scientific exponent; also accepts Unicode-digit-only strings by normalizing them to ASCII digits.
        /// Returns false for input that is not a valid literal.
        /// </summary>
        /// <remarks>
        /// Python semantics:
        /// <code>
        ///   float("1.5")      == 1.5
        ///   float("1_000.5")  == 1000.5
        ///   float("  5.77 ")  == 5.77
        ///   float("١٢٣")     == 123.0   (Unicode digits)
        ///   float("inf")      == inf     (case-insensitive)
        ///   float("nan")      == nan     (case-insensitive)
        /// </code>
        /// </remarks>
        public static bool TryFloat(string s, out double value)
        {
            // value stays 0.0 whenever false is returned.
            value = 0.0;
            if (s == null) return false;

            // Normalize Unicode digits to ASCII so the scan below is simple.
            // Also map Python-3 whitespace including FS/GS/RS/US (\x1c-\x1f) to a plain space.
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // ASCII passes through unchanged. Non-ASCII decimal digits become their ASCII
                // digit and non-ASCII whitespace becomes a space; any other non-ASCII character
                // rejects the literal.
                if (ch < 128) sb.Append(ch);
                else if (char.GetUnicodeCategory(ch) == UnicodeCategory.DecimalDigitNumber)
                    sb.Append((char)('0' + (int)char.GetNumericValue(ch)));
                else if (IsSpace(ch)) sb.Append(' ');
                else return false;
            }

            s = sb.ToString();
            // Python: underscores between digits are allowed (e.g. "1_000.5"); leading/trailing forbidden.
            if (s.IndexOf('_') >= 0)
            {
                // This runs before trimming, so an underscore next to a space counts as leading or
                // trailing. "1_000.5" becomes "1000.5", while "1_.5" fails.
                var sb2 = new StringBuilder(s.Length);
                char prev = '\0';
                foreach (char ch in s)
                {
                    if (ch == '_')
                    {
                        if (prev < '0' || prev > '9') return false;  // leading underscore
                        prev = ch;
                        continue;  // skip the underscore itself
                    }
                    sb2.Append(ch);
                    if (prev == '_')
                    {
                        // This char follows an underscore; it must be a digit (not trailing underscore).
                        if (ch < '0' || ch > '9') return false;
                    }
                    prev = ch;
                }
                if (prev == '_') return false;  // trailing underscore
                s = sb2.ToString();
            }

            // Only ASCII whitespace needs trimming, because non-ASCII whitespace was already
            // turned into spaces.
            s = s.Trim(' ', '\t', '\n', '\u000B', '\u000C', '\r');
            // Empty or whitespace-only input fails.
            if (s.Length == 0) return false;

            int i = 0;
            bool neg = false;
            // The sign decides the infinities and the overflow result. For NaN it is ignored.
            if (s[0] == '+' || s[0] == '-') { neg = s[0] == '-'; i = 1; }

            // "inf" / "infinity" / "nan" (case-insensitive literals).
            var rest = s.Substring(i).ToLowerInvariant();
            if (rest == "inf" || rest == "infinity") { value = neg ? double.NegativeInfinity : double.PositiveInfinity; return true; }
            if (rest == "nan") { value = double.NaN; return true; }

            // Walk the numeric mantissa (one or more digits, optional '.', zero+ digits).
            int n = i;
            // digits counts both sides of the point, so ".5" and "5." parse while a bare "." does
            // not.
            int digits = 0;
            while (n < s.Length && s[n] >= '0' && s[n] <= '9') { n++; digits++; }
            if (n < s.Length && s[n] == '.')
            {
                n++;
                while (n < s.Length && s[n] >= '0' && s[n] <= '9') { n++; digits++; }
            }
            if (digits == 0) return false;

            // Optional scientific exponent.
            if (n < s.Length && (s[n] == 'e' || s[n] == 'E'))
            {
                int m0 = n + 1;
                // The exponent needs at least one digit, so "1e" and "1e+" fail.
                if (m0 < s.Length && (s[m0] == '+' || s[m0] == '-')) m0++;
                int expDigits = 0;
                while (m0 < s.Length && s[m0] >= '0' && s[m0] <= '9') { m0++; expDigits++; }
                if (expDigits == 0) return false;
                n = m0;
            }

            // Must have consumed the whole (possibly whitespace-wrapped) string.
            if (n != s.Length) return false;

            // Parse it using .NET's parser but force the invariant culture so "1.5" always works.
            try
            {
                // The invariant culture fixes '.' as the decimal point whatever the thread culture
                // is.
                value = double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                // Depending on the runtime, a literal such as "1e400" either throws
                // OverflowException or yields infinity. Both end as a signed infinity.
                value = neg ? double.NegativeInfinity : double.PositiveInfinity;
            }
            return true;
        }

        /// <summary>
        /// Left-to-right floating-point sum with Neumaier compensation, as Python's <c>sum()</c>
        /// does for floats, so accumulated rounding error matches the Python results.
        /// </summary>
        public static double Sum(IEnumerable<double> items)
        {
            bool first = true;
            double sum = 0.0, c = 0.0;
            foreach (var item in items)
            {
                // Adding the first item to 0.0 turns -0.0 into +0.0, as Python's sum starting from
                // 0 does.
                if (first) { sum = 0.0 + item; first = false; continue; }
                double t = sum + item;
                // The error term comes from the larger operand, so addends lost in sum + item are
                // recovered. E.g. 1e100, 1.0, -1e100 sums to 1.0 instead of 0.0.
                if (Math.Abs(sum) >= Math.Abs(item))
                    c += (sum - t) + item;
                else
                    c += (item - t) + sum;
                sum = t;
            }
            // Empty input sums to 0.0.
            if (first) return 0.0;
            // A non-finite compensation, as after an overflow to infinity, is skipped so it cannot
            // turn the sum into NaN.
            if (c != 0.0 && !double.IsInfinity(c) && !double.IsNaN(c)) sum += c;
            return sum;
        }

        /// <summary>
        /// Python <c>sorted()</c>-compatible stable sort with a single strict-less comparator.
        /// Short lists use run detection plus binary insertion sort; longer lists are sorted
        /// by the comparator with the original index as tie-breaker, so ties keep input order.
        /// </summary>
        public static List<T> Sort<T>(IEnumerable<T> items, Func<T, T, bool> lt)
        {
            // The input is copied, so the caller's sequence is never reordered. Even zero or one
            // item comes back as a new list.
            var list = new List<T>(items);
            int n = list.Count;
            if (n < 2) return list;

            // Longer lists: sort by the comparator, ties broken by the original position.
            if (n >= 64)
            {
                // List.Sort is not stable; the original index as last key keeps equal items in
                // input order. lt must be a consistent strict ordering, because List.Sort relies
                // on a consistent comparison.
                var indexed = new List<(T item, int idx)>();
                for (int i = 0; i < n; i++) indexed.Add((list[i], i));
                indexed.Sort((x, y) =>
                {
                    if (lt(x.item, y.item)) return -1;
                    if (lt(y.item, x.item)) return 1;
                    return x.idx.CompareTo(y.idx);
                });
                return indexed.ConvertAll(t => t.item);
            }

            // ok is the length of the already ordered prefix; only the items after it need
            // inserting.
            int ok = CountRun(list, n, lt);
            if (ok < n) BinarySort(list, n, ok, lt);
            return list;
        }

        /// <summary>
        /// Reverses a[lo..hi) in place; hi is exclusive.
        /// </summary>
        private static void Reverse<T>(List<T> a, int lo, int hi) { hi--; for (; lo < hi; lo++, hi--) { T t = a[lo]; a[lo] = a[hi]; a[hi] = t; } }

        /// <summary>
        /// An ascending prefix is kept, and a descending one is reversed into order. In the
        /// descending case each group of equal items is reversed first, so the final reversal
        /// restores their input order and the sort stays stable.
        /// </summary>
        private static int CountRun<T>(List<T> list, int nremaining, Func<T, T, bool> lt)
        {
            int n = 1;
            for (; n < nremaining; n++) { if (lt(list[n], list[n - 1])) break; }
            if (n == nremaining) return n;
            if (n > 1)
            {
                // At least one strict rise means a normal ascending run. Otherwise every item so
                // far is equal and can open a descending run.
                if (lt(list[0], list[n - 1])) return n;
                Reverse(list, 0, n);
            }
            // list[n] is already known to be below list[n-1], so the descending scan starts one
            // further on.
            n++;
            int runn = 0;
            for (; n < nremaining; n++)
            {
                if (lt(list[n], list[n - 1])) { if (runn != 0) { runn++; Reverse(list, n - runn, n); runn = 0; } }
                else { if (lt(list[n - 1], list[n])) break; runn++; }
            }
            if (runn != 0) { runn++; Reverse(list, n - runn, n); runn = 0; }
            Reverse(list, 0, n);
            // After the reversal, the run keeps growing while following items do not drop below
            // it.
            for (; n < nremaining; n++) if (lt(list[n], list[n - 1])) break;
            return n;
        }

        /// <summary>
        /// Binary insertion of a[ok..n) into the ordered prefix a[0..ok).
        /// </summary>
        private static void BinarySort<T>(List<T> a, int n, int ok, Func<T, T, bool> lt)
        {
            // A single item is already ordered.
            if (ok == 0) ok++;
            for (; ok < n; ok++)
            {
                int l = 0, r = ok;
                T pivot = a[ok];
                do
                {
                    int m = (l + r) >> 1;
                    // An item equal to a[m] goes to its right (l = m + 1), so ties keep input
                    // order.
                    if (lt(pivot, a[m])) r = m; else l = m + 1;
                } while (l < r);
                for (int i = ok; i > l; i--) a[i] = a[i - 1];
                a[l] = pivot;
            }
        }

        /// <summary>Upper-case hex of the absolute value, with a leading '-' for negatives, padded with zeros to two characters.</summary>
        public static string Hex02(long v)
        {
            // E.g. 5 gives "05", 255 gives "FF" and -5 gives "-5": the sign counts toward the
            // width of two.
            string body = Math.Abs(v).ToString("X", CultureInfo.InvariantCulture);
            string sign = v < 0 ? "-" : "";
            while (sign.Length + body.Length < 2) body = "0" + body;
            return sign + body;
        }

        /// <summary>Python posixpath.dirname,basename returned as a tuple (no normalization/URL handling).</summary>
        public static (string, string) PathSplit(string p)
        {
            // With no '/', head is empty and tail is the whole string.
            int i = p.LastIndexOf('/') + 1;
            string head = p.Substring(0, i);
            string tail = p.Substring(i);
            // Trailing slashes are dropped from head unless it is only slashes: "a//b" gives ("a",
            // "b") and "/x" gives ("/", "x").
            if (head.Length > 0 && head.Trim('/').Length > 0) head = head.TrimEnd('/');
            return (head, tail);
        }

        /// <summary>Python posixpath.join with one "base" argument (dirname of a zip part).</summary>
        public static string PathJoin(string a, params string[] parts)
        {
            string path = a;
            foreach (string p in parts)
            {
                // A part starting with '/' discards everything before it, so ("word", "/x") gives
                // "/x". Otherwise one '/' is added when needed, so ("word", "media/a.png") gives
                // "word/media/a.png".
                if (p.StartsWith("/", StringComparison.Ordinal)) path = p;
                else if (path.Length == 0 || path.EndsWith("/", StringComparison.Ordinal)) path += p;
                else path += "/" + p;
            }
            return path;
        }

        /// <summary>Python posixpath.normpath.</summary>
        public static string NormPath(string path)
        {
            // An empty path normalises to ".".
            if (path.Length == 0) return ".";
            int initial = path.StartsWith("/", StringComparison.Ordinal) ? 1 : 0;
            // Exactly two leading slashes are kept, while three or more collapse to one.
            if (initial == 1 && path.StartsWith("//", StringComparison.Ordinal) && !path.StartsWith("///", StringComparison.Ordinal)) initial = 2;
            var comps = path.Split('/');
            var newComps = new List<string>();
            foreach (string comp in comps)
            {
                // Empty components from repeated slashes and "." are dropped.
                if (comp.Length == 0 || comp == ".") continue;
                if (comp != "..") newComps.Add(comp);
                else if (initial != 0 || newComps.Count != 0)
                {
                    // ".." cancels the previous component and is dropped above the root, so
                    // "/../a" gives "/a". In a relative path it is kept once nothing is left to
                    // cancel, so "../a/../b" gives "../b".
                    if (newComps.Count > 0 && newComps[newComps.Count - 1] == "..") newComps.Add(comp);
                    else if (newComps.Count > 0) newComps.RemoveAt(newComps.Count - 1);
                }
                else newComps.Add(comp);
            }
            string result = string.Join("/", newComps);
            if (initial > 0) result = new string('/', initial) + result;
            return result.Length > 0 ? result : ".";
        }

        /// <summary>
        /// Python str.upper(): some characters (ß -> SS, ﬁ -> FI, etc.) map
        /// to multi-char strings in Python but not in .NET; those come from
        /// the special-case table. Other characters go through ToUpperInvariant.
        /// </summary>
        public static string Upper(string s)
        {
            // The invariant result is returned as is when no special-case character occurs.
            string baseline = s.ToUpperInvariant();

            // Check the special-case table first. If we find one, rebuild
            // char-by-char using the special mapping. Otherwise everything is identical.
            bool needsSpecial = false;
            foreach (char ch in s)
            {
                if (ch < 0x00DF)
                {
                    // No special-case character lies below U+00DF.
                    continue;
                }
                if (UpperSpecial.ContainsKey(ch.ToString())) { needsSpecial = true; break; }
            }
            if (!needsSpecial) return baseline;

            var sb = new StringBuilder(s.Length + 8);
            foreach (char ch in s)
            {
                // Special mappings can lengthen the string, e.g. "ß" becomes "SS"; other
                // characters are upper-cased one at a time.
                if (UpperSpecial.TryGetValue(ch.ToString(), out string? mapped))
                {
                    sb.Append(mapped);
                }
                else
                {
                    sb.Append(char.ToUpperInvariant(ch));
                }
            }
            return sb.ToString();
        }

        // Characters whose Python str.upper() expands to more than one character.
        private static readonly Dictionary<string, string> UpperSpecial =
            new Dictionary<string, string>
            {
                ["ß"]  = "SS",  ["ŉ"]  = "ʼN", ["ǰ"]  = "J̌", ["ΐ"]  = "Ϊ́", ["ΰ"]  = "Ϋ́",
                ["և"]  = "ԵՒ",  ["ẖ"]  = "H̱", ["ẗ"]  = "T̈", ["ẘ"]  = "W̊", ["ẙ"]  = "Y̊",
                ["ẚ"]  = "Aʾ", ["ὐ"]  = "Υ̓", ["ὒ"]  = "Υ̓̀", ["ὔ"]  = "Υ̓́", ["ὖ"]  = "Υ̓͂",
                ["ᾀ"]  = "ἈΙ", ["ᾁ"]  = "ἉΙ", ["ᾂ"]  = "ἊΙ", ["ᾃ"]  = "ἋΙ", ["ᾄ"]  = "ἌΙ",
                ["ᾅ"]  = "ἍΙ", ["ᾆ"]  = "ἎΙ", ["ᾇ"]  = "ἏΙ", ["ᾈ"]  = "ἈΙ", ["ᾉ"]  = "ἉΙ",
                ["ᾊ"]  = "ἊΙ", ["ᾋ"]  = "ἋΙ", ["ᾌ"]  = "ἌΙ", ["ᾍ"]  = "ἍΙ", ["ᾎ"]  = "ἎΙ",
                ["ᾏ"]  = "ἏΙ", ["ᾐ"]  = "ἨΙ", ["ᾑ"]  = "ἩΙ", ["ᾒ"]  = "ἪΙ", ["ᾓ"]  = "ἫΙ",
                ["ᾔ"]  = "ἬΙ", ["ᾕ"]  = "ἭΙ", ["ᾖ"]  = "ἮΙ", ["ᾗ"]  = "ἯΙ", ["ᾘ"]  = "ἨΙ",
                ["ᾙ"]  = "ἩΙ", ["ᾚ"]  = "ἪΙ", ["ᾛ"]  = "ἫΙ", ["ᾜ"]  = "ἬΙ", ["ᾝ"]  = "ἭΙ",
                ["ᾞ"]  = "ἮΙ", ["ᾟ"]  = "ἯΙ", ["ᾠ"]  = "ὨΙ", ["ᾡ"]  = "ὩΙ", ["ᾢ"]  = "ὪΙ",
                ["ᾣ"]  = "ὫΙ", ["ᾤ"]  = "ὬΙ", ["ᾥ"]  = "ὭΙ", ["ᾦ"]  = "ὮΙ", ["ᾧ"]  = "ὯΙ",
                ["ᾨ"]  = "ὨΙ", ["ᾩ"]  = "ὩΙ", ["ᾪ"]  = "ὪΙ", ["ᾫ"]  = "ὫΙ", ["ᾬ"]  = "ὬΙ",
                ["ᾭ"]  = "ὭΙ", ["ᾮ"]  = "ὮΙ", ["ᾯ"]  = "ὯΙ", ["ᾲ"]  = "ᾺΙ", ["ᾳ"]  = "ΑΙ",
                ["ᾴ"]  = "ΆΙ", ["ᾶ"]  = "Α͂", ["ᾷ"]  = "Α͂Ι", ["ᾼ"]  = "ΑΙ", ["ῂ"]  = "ῊΙ",
                ["ῃ"]  = "ΗΙ", ["ῄ"]  = "ΉΙ", ["ῆ"]  = "Η͂", ["ῇ"]  = "Η͂Ι", ["ῌ"]  = "ΗΙ",
                ["ῒ"]  = "Ϊ̀", ["ΐ"]  = "Ϊ́", ["ῖ"]  = "Ι͂", ["ῗ"]  = "Ϊ͂", ["ῢ"]  = "Ϋ̀",
                ["ΰ"]  = "Ϋ́", ["ῤ"]  = "Ρ̓", ["ῦ"]  = "Υ͂", ["ῧ"]  = "Ϋ͂", ["ῲ"]  = "ῺΙ",
                ["ῳ"]  = "ΩΙ", ["ῴ"]  = "ΏΙ", ["ῶ"]  = "Ω͂", ["ῷ"]  = "Ω͂Ι", ["ῼ"]  = "ΩΙ",
                ["ﬀ"]  = "FF", ["ﬁ"]  = "FI", ["ﬂ"]  = "FL", ["ﬃ"]  = "FFI", ["ﬄ"]  = "FFL",
                ["ﬅ"]  = "ST", ["ﬆ"]  = "ST", ["ﬓ"]  = "ՄՆ", ["ﬔ"]  = "ՄԵ", ["ﬕ"]  = "ՄԻ",
                ["ﬖ"]  = "ՎՆ", ["ﬗ"]  = "ՄԽ",
            };

        /// <summary>
        /// Every byte maps to the code point of equal value, so decoding never fails and bytes
        /// round-trip.
        /// </summary>
        public static readonly Encoding Latin1 = Encoding.Latin1;
        /// <summary>
        /// Invalid UTF-8 throws instead of being replaced with U+FFFD, and encoding writes no byte
        /// order mark.
        /// </summary>
        public static readonly Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    }
}
