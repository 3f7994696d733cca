/*
 * Turns list and page counter values into text for a named number format, and rewrites characters
 * set in symbol fonts into ordinary Unicode. FormatNumber switches on the format name and hands
 * off to small helpers: alphabet cycling, digit-by-digit table substitution, Roman numerals,
 * English words, Hebrew letters, and one recursive CJK positional counter that the Chinese,
 * Japanese and Korean styles share with different arguments. Non-positive or out-of-range values
 * mostly fall back to plain invariant decimal. MapSymbolChar picks a code point table from the
 * lower-cased font name and maps the text one code point at a time. All shared state is static
 * read-only tables, so no setup or call order is needed.
 */
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace Docxpdf
{
    public static class NumFmt
    {
        // Enumerated number formats.
        private const string _GANADA = "가나다라마바사아자차카타파하";
        private const string _CHOSUNG = "ㄱㄴㄷㄹㅁㅂㅅㅇㅈㅊㅋㅌㅍㅎ";
        /// <summary>
        /// Twenty characters, so the enclosed-circle formats cover 1..20 and fall back to decimal
        /// outside that range.
        /// </summary>
        private const string _CIRCLED = "①②③④⑤⑥⑦⑧⑨⑩⑪⑫⑬⑭⑮⑯⑰⑱⑲⑳";
        /// <summary>
        /// Digit tables are indexed by digit value, so each must hold exactly ten characters; index
        /// 0 is also what _cjk_count returns for n == 0.
        /// </summary>
        private const string _CN_DIGITS = "〇一二三四五六七八九";
        private const string _CN_LEGAL_S = "零壹贰叁肆伍陆柒捌玖";
        private const string _CN_LEGAL_T = "零壹貳參肆伍陸柒捌玖";
        private const string _JP_LEGAL = "〇壱弐参四伍六七八九";
        private const string _KO_DIGITS = "영일이삼사오육칠팔구";
        private const string _HEAVENLY = "甲乙丙丁戊己庚辛壬癸";
        private const string _ZODIAC = "子丑寅卯辰巳午未申酉戌亥";
        private const string _AIUEO = "アイウエオカキクケコサシスセソタチツテトナニヌネノハヒフヘホマミムメモヤユヨラリルレロワヲン";
        private const string _AIUEO_HALF = "ｱｲｳｴｵｶｷｸｹｺｻｼｽｾｿﾀﾁﾂﾃﾄﾅﾆﾇﾈﾉﾊﾋﾌﾍﾎﾏﾐﾑﾒﾓﾔﾕﾖﾗﾘﾙﾚﾛﾜｦﾝ";
        private const string _IROHA = "イロハニホヘトチリヌルヲワカヨタレソツネナラムウヰノオクヤマケフコエテアサキユメミシヱヒモセス";
        private const string _IROHA_HALF = "ｲﾛﾊﾆﾎﾍﾄﾁﾘﾇﾙｦﾜｶﾖﾀﾚｿﾂﾈﾅﾗﾑｳヰﾉｵｸﾔﾏｹﾌｺｴﾃｱｻｷﾕﾒﾐｼヱﾋﾓｾｽ";
        /// <summary>
        /// 28 letters, so 29 wraps to the first letter doubled.
        /// </summary>
        private const string _RUSSIAN = "абвгдежзиклмнопрстуфхцчшщэюя";
        private const string _HEBREW_LETTERS = "אבגדהוזחטיכלמנסעפצקרשת";
        private const string _ARABIC_ALPHA = "أبتثجحخدذرزسشصضطظعغفقكلمنهوي";
        private const string _ARABIC_ABJAD = "أبجدهوزحطيكلمنسعفصقرشتثخذضظغ";
        private const string _THAI_LETTERS = "กขคงจฉชซฌญฎฏฐฑฒณดตถทธนบปผฝพฟภมยรลวศษสหฬอฮ";
        /// <summary>
        /// Used with repetition: 5 gives "**" and 6 gives "††", because (n-1) % 4 picks the symbol
        /// and (n-1) / 4 + 1 sets the count.
        /// </summary>
        private const string _CHICAGO = "*†‡§";

        /// <summary>
        /// Ordered from largest to smallest, with the subtractive pairs placed between, so greedy
        /// subtraction in Roman yields the standard form.
        /// </summary>
        private static readonly (int Value, string Sym)[] _ROMAN = new[]
        {
            (1000, "m"), (900, "cm"), (500, "d"), (400, "cd"), (100, "c"),
            (90, "xc"), (50, "l"), (40, "xl"), (10, "x"), (9, "ix"),
            (5, "v"), (4, "iv"), (1, "i"),
        };

        /// <summary>
        /// Covers 0..19 and is indexed directly by value; _TENS is indexed by the tens digit, and
        /// its first two empty entries are never reached because values below 20 go through _ONES.
        /// </summary>
        private static readonly string[] _ONES = new[]
        {
            "zero", "one", "two", "three", "four", "five", "six", "seven",
            "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen",
            "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
        };
        private static readonly string[] _TENS = new[]
        {
            "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy",
            "eighty", "ninety",
        };

        /// <summary>
        /// _KO_LEGAL holds the words for 1..9 at index units-1; _KO_LEGAL_TENS is indexed by the
        /// tens digit, with an empty entry at 0 so that 1..9 use the units word alone.
        /// </summary>
        private static readonly string[] _KO_LEGAL = new[]
        {
            "하나", "둘", "셋", "넷", "다섯", "여섯", "일곱", "여덟", "아홉",
        };
        private static readonly string[] _KO_LEGAL_TENS = new[]
        {
            "", "열", "스물", "서른", "마흔", "쉰", "예순", "일흔", "여든", "아흔",
        };
        /// <summary>
        /// Default unit markers for weights 10, 100 and 1000, in that index order, as read by the
        /// group_units table in _cjk_count.
        /// </summary>
        private static readonly string[] CnUnits = new[] { "十", "百", "千" };

        // Invariant-culture decimal rendering.
        private static string S(int n)
        {
            return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Python-style index (negative indices count from the end), e.g.
        // seq[-1], seq[d - 1], "กขคง"[i].
        private static T At<T>(IList<T> seq, int i)
        {
            // One wrap only: for a 3-item list, -1 reaches index 2, while -4 is still negative
            // after the shift and throws.
            if (i < 0) i += seq.Count;
            if (i < 0 || i >= seq.Count) throw new System.IndexOutOfRangeException("index out of range");
            return seq[i];
        }

        /// <summary>
        /// Same rules as the list overload, applied to UTF-16 units of the string.
        /// </summary>
        private static char At(string seq, int i)
        {
            if (i < 0) i += seq.Length;
            if (i < 0 || i >= seq.Length) throw new System.IndexOutOfRangeException("string index out of range");
            return seq[i];
        }

        // Lower-case Roman numerals.
        public static string Roman(int n)
        {
            // Zero and negative values have no numeral and come back as decimal.
            if (n <= 0) return S(n);
            var parts = new StringBuilder();
            foreach (var (value, sym) in _ROMAN)
            {
                // Example 1994: m leaves 994, cm leaves 94, xc leaves 4, iv leaves 0, giving
                // "mcmxciv".
                while (n >= value) { parts.Append(sym); n -= value; }
            }
            return parts.ToString();
        }

        // Lower-case letters: a..z, then aa..zz, and so on.
        public static string Letters(int n)
        {
            if (n <= 0) return S(n);
            // Letter from (n-1) % 26, repeat count from (n-1) / 26 + 1: 26 gives "z", 27 gives
            // "aa", 28 gives "bb". There is no upper bound, so large n gives long strings.
            char ch = (char)('a' + ((n - 1) % 26));
            int rep = (n - 1) / 26 + 1;
            return new string(ch, rep);
        }

        // Spelled-out English cardinal below one thousand.
        public static string CardinalText(int n)
        {
            if (n < 20) return At(_ONES, n);
            if (n < 100)
            {
                // Example 47: t = 4, o = 7, giving "forty-seven"; a zero units digit drops the
                // hyphen, so 40 gives "forty".
                int t = n / 10;
                int o = n % 10;
                return _TENS[t] + (o != 0 ? "-" + _ONES[o] : "");
            }
            if (n < 1000)
            {
                // Hundreds recurse on the remainder: 305 gives "three hundred five", 120 gives
                // "one hundred twenty".
                int r = n % 100;
                return _ONES[n / 100] + " hundred" + (r != 0 ? " " + CardinalText(r) : "");
            }
            // Values of 1000 and above have no words here and return digits.
            return S(n);
        }

        // Spelled-out English ordinal below one thousand: the last word of the cardinal takes its
        // ordinal form, so 21 gives "twenty-first" and 100 gives "one hundredth".
        public static string OrdinalText(int n)
        {
            // No words exist from 1000 upward, so these get the numeric suffix form instead.
            if (n >= 1000) return OrdinalSuffix(n);
            string c = CardinalText(n);
            // Start of the last word, after whichever of space or hyphen comes later; with
            // neither, both searches return -1 and i becomes 0, so the whole word is used.
            int i = System.Math.Max(c.LastIndexOf(' '), c.LastIndexOf('-')) + 1;
            string w = c.Substring(i);
            switch (w)
            {
                case "one": w = "first"; break;
                case "two": w = "second"; break;
                case "three": w = "third"; break;
                case "five": w = "fifth"; break;
                case "eight": w = "eighth"; break;
                case "nine": w = "ninth"; break;
                case "twelve": w = "twelfth"; break;
                // Regular forms: "twenty" becomes "twentieth", "four" becomes "fourth", "hundred"
                // becomes "hundredth".
                default: w = w.EndsWith("y", System.StringComparison.Ordinal) ? w.Substring(0, w.Length - 1) + "ieth" : w + "th"; break;
            }
            return c.Substring(0, i) + w;
        }

        // Number with its English ordinal suffix.
        public static string OrdinalSuffix(int n)
        {
            int lastTwo = Docxpdf.Util.Py.Mod(n, 100);
            // Checked before the last-digit switch so that 11, 12 and 13 take "th" rather than
            // "st", "nd" or "rd".
            if (10 <= lastTwo && lastTwo <= 20) return S(n) + "th";
            switch (Docxpdf.Util.Py.Mod(n, 10))
            {
                case 1: return S(n) + "st";
                case 2: return S(n) + "nd";
                case 3: return S(n) + "rd";
                default: return S(n) + "th";
            }
        }

        private static string _cycle(int n, string alphabet, bool repeat = true)
        {
            // Only alphabets that lengthen past one round of the alphabet need this; non-positive
            // values render as decimal.
            if (n <= 0) return S(n);
            int size = alphabet.Length;
            char ch = alphabet[(n - 1) % size];
            int rep = (n - 1) / size + 1;
            // With repetition, anything past ten copies falls back to decimal: with the four
            // Chicago symbols, 41 gives rep 11 and returns "41". Without repetition the alphabet
            // simply wraps, so the 15th entry of a 14-letter alphabet is its first letter again.
            if (repeat && rep > 10) return S(n);
            if (!repeat) return ch.ToString();
            return new string(ch, rep);
        }

        /// <summary>
        /// Substitutes each decimal digit of n through a ten-entry table, with no place units.
        /// </summary>
        private static string _digits(int n, string table)
        {
            var buf = new StringBuilder();
            string s = S(n);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A negative n yields '-' first, which throws FormatException instead of falling
                // back to decimal.
                if (c < '0' || c > '9')
                    throw new System.FormatException("invalid literal for int()");
                buf.Append(table[c - '0']);
            }
            return buf.ToString();
        }

        // divmod(a, b) returning (floor-div, modulo) as a tuple.
        private static (int, int) DivMod(int a, int b)
        {
            return (Docxpdf.Util.Py.FloorDiv(a, b), Docxpdf.Util.Py.Mod(a, b));
        }

        /// <summary>
        /// Renders n in positional CJK style. Values of 10000 and above split into a high part, the
        /// myriad marker and a low part; below that, thousands, hundreds and tens get
        /// digit-plus-unit pairs. zero fills gaps, one_before_ten and one_before_big decide whether
        /// a digit one is written before the ten unit or before the larger units, and units null
        /// means CnUnits.
        /// </summary>
        private static string _cjk_count(int n, string digits, string[] units = null,
            string zero = "〇", bool one_before_ten = false, bool one_before_big = true,
            string myriad = "万")
        {
            if (units == null) units = CnUnits;
            // Returns digits[0] whatever zero is, so a zero argument of "" still renders 0 as a
            // digit.
            if (n == 0) return digits[0].ToString();
            if (n >= 10000)
            {
                // Example with defaults, 10005: hi = 1, lo = 5, rest = "五", then zero-filled
                // because lo < 1000, giving "一" + "万" + "〇五".
                var (hi, lo) = DivMod(n, 10000);
                // The low part is rendered with one_before_ten forced true, so 10010 gives
                // "一万〇一十", with a digit before the ten unit.
                string rest = lo != 0
                    ? _cjk_count(lo, digits, units, zero, one_before_ten: true,
                                 one_before_big: one_before_big, myriad: myriad)
                    : "";
                if (lo != 0 && lo < 1000)
                {
                    // crossing a myriad boundary without filling the
                    // remainder needs an explicit zero-fill ("三千零五万")
                    rest = zero + rest;
                }
                // The high part recurses with the caller's flags and may split again: 100000000
                // gives hi = 10000, rendered as "一万", followed by another myriad marker.
                return _cjk_count(hi, digits, units, zero,
                        one_before_ten: one_before_ten,
                        one_before_big: one_before_big, myriad: myriad)
                    + myriad + rest;
            }
            // prefix collects output; small_block records a zero group seen after something was
            // written, so that one zero can be emitted before the next nonzero group.
            string prefix = "";
            bool small_block = false;
            // n is below 10000 here, so each digit taken against these weights is 0..9.
            var group_units = new (int Weight, string Unit)[]
            {
                (1000, units[2]),
                (100, units[1]),
                (10, units[0]),
            };
            foreach (var (weight, unit) in group_units)
            {
                var (digit, rem) = DivMod(n, weight);
                n = rem;
                if (digit != 0)
                {
                    // a zero gap between nonzero groups needs one digit
                    // ("一万零五"); two blocks already merge via units
                    // ("一万一百"), so they skip too
                    if (small_block && zero.Length > 0) prefix += zero;
                    small_block = false;
                    // With defaults, 10 gives "十", 100 gives "一百", and 110 gives "一百一十", because
                    // the ten unit takes a digit once prefix is non-empty. Passing one_before_big
                    // false drops the one before the hundred and thousand units.
                    bool withDigit = digit > 1
                        || (weight == 10 && (one_before_ten || prefix.Length > 0))
                        || (weight > 10 && one_before_big);
                    prefix += (withDigit ? At(digits, digit).ToString() : "") + unit;
                }
                else if (prefix.Length > 0)
                {
                    // Zero groups count only after output exists, so leading zeros emit nothing;
                    // consecutive zero groups still produce one fill, so 1005 gives "一千〇五".
                    small_block = true;
                }
            }
            if (n != 0)
            {
                // Korean and Japanese styles pass zero as "", so gaps there add nothing.
                if (small_block && zero.Length > 0) prefix += zero;
                prefix += At(digits, n).ToString();
            }
            return prefix;
        }

        private static string _hebrew1(int n)
        {
            if (n <= 0) return S(n);
            // Each full 400 adds one copy of the same letter; the remainder then drops below 400,
            // so hundreds at 258 is at most 3.
            string prefix = n >= 400 ? new string('ת', n / 400) : "";
            n -= (n / 400) * 400;
            int hundreds = n / 100;
            if (hundreds != 0)
            {
                prefix += "קרשת"[hundreds - 1];
                n %= 100;
            }
            // 15 and 16 return a fixed two-letter pair instead of the regular tens letter plus
            // units letter; 115 gives the hundreds letter followed by that pair.
            if (n == 15 || n == 16)
                return prefix + (n == 15 ? "טו" : "טז");
            int tens = n / 10;
            if (tens != 0)
            {
                prefix += "יכלמנסעפצ"[tens - 1];
                n %= 10;
            }
            if (n != 0) prefix += "אבגדהוזחט"[n - 1];
            return prefix;
        }

        private static string _korean_legal(int n)
        {
            // Only 1..99 have word forms; 10 uses the tens entry alone, and 25 joins
            // _KO_LEGAL_TENS[2] with _KO_LEGAL[4].
            if (0 >= n || n >= 100) return S(n);
            int tens = n / 10;
            int units = n % 10;
            return _KO_LEGAL_TENS[tens] + (units != 0 ? _KO_LEGAL[units - 1] : "");
        }

        private static string _korean_counting(int n)
        {
            // An empty zero means gaps are silent, and both flags false drop a leading one before
            // every unit, except that remainders below a myriad still get one before ten.
            return _cjk_count(n, _KO_DIGITS, new[] { "십", "백", "천" }, "",
                               one_before_ten: false, one_before_big: false, myriad: "만");
        }

        // Invariant-culture case conversion.
        private static string Capitalize(string s)
        {
            // An empty string is returned unchanged; every later character is lowered, so
            // "twenty-first" becomes "Twenty-first".
            if (s.Length == 0) return s;
            return s.Substring(0, 1).ToUpperInvariant()
                 + s.Substring(1).ToLowerInvariant();
        }
        private static string Upper(string s) => s.ToUpperInvariant();

        // Renders n in the given number format.
        public static string FormatNumber(int n, string fmt)
        {
            return _FormatNumberImpl(n, fmt);
        }

        private static string _FormatNumberImpl(int n, string fmt)
        {
            // A null or empty name means decimal; names are matched case-sensitively, and any
            // unknown name falls to the default decimal branch.
            string format = string.IsNullOrEmpty(fmt) ? "decimal" : fmt;
            switch (format)
            {
                case "decimal":
                case "decimalHalfWidth":
                case "decimalZero":
                    // decimalZero zero-pads 0-9 as "00"..."09"; negative
                    // and larger values fall back to plain decimal.
                    if (format == "decimalZero" && 0 <= n && n <= 9)
                        return n.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
                    return S(n);
                case "lowerLetter":
                    return Letters(n);
                case "upperLetter":
                    // Upper-cases the repeated letter, so 28 gives "BB".
                    return Upper(Letters(n));
                case "lowerRoman":
                    return Roman(n);
                case "upperRoman":
                    return Upper(Roman(n));
                case "ordinal":
                    return OrdinalSuffix(n);
                case "ordinalText":
                    return Capitalize(OrdinalText(n));
                case "cardinalText":
                    return Capitalize(CardinalText(n));
                case "chicago":
                    return _cycle(n, _CHICAGO);
                case "koreanCounting":
                    return _korean_counting(n);
                case "koreanLegal":
                    return _korean_legal(n);
                case "decimalEnclosedCircle":
                case "decimalEnclosedCircleChinese":
                    return (0 < n && n <= _CIRCLED.Length) ? _CIRCLED[n - 1].ToString() : S(n);
                case "ideographDigital":
                case "taiwaneseDigital":
                case "koreanDigital2":
                    // Digit by digit with no place units, so 2024 gives four ideograph digits;
                    // negative values throw in _digits.
                    return _digits(n, _CN_DIGITS);
                case "chineseLegalSimplified":
                    // one_before_ten true writes a digit before the ten unit even at the start,
                    // and an explicit zero character fills gaps.
                    return _cjk_count(n, _CN_LEGAL_S, new[]{"拾","佰","仟"}, "零", one_before_ten: true, myriad: "万");
                case "ideographLegalTraditional":
                    return _cjk_count(n, _CN_LEGAL_T, new[]{"拾","佰","仟"}, "零", one_before_ten: true, myriad: "萬");
                case "chineseCounting":
                case "taiwaneseCounting":
                    return _cjk_count(n, _CN_DIGITS);
                case "chineseCountingThousand":
                case "taiwaneseCountingThousand":
                    return _cjk_count(n, _CN_DIGITS);
                case "japaneseCounting":
                    // Empty zero and one_before_big false, so 100 and 1000 drop their leading one
                    // and gaps add nothing.
                    return _cjk_count(n, _CN_DIGITS, null, "", one_before_big: false, myriad: "万");
                case "japaneseLegal":
                    // Its own unit markers, digit table and myriad marker; gaps are silent, and a
                    // one is written before every unit.
                    return _cjk_count(n, _JP_LEGAL, new[]{"拾","百","阡"}, "",
                                       one_before_ten: true, one_before_big: true, myriad: "萬");
                case "japaneseDigitalTenThousand":
                    return _cjk_count(n, _CN_DIGITS, null, "", one_before_big: false, myriad: "万");
                case "koreanDigital":
                    return _digits(n, _KO_DIGITS);
                case "ganada":
                    // Wraps without repetition: with the 14 letters of _GANADA, 15 gives the first
                    // letter again.
                    return _cycle(n, _GANADA, repeat: false);
                case "chosung":
                    return _cycle(n, _CHOSUNG, repeat: false);
                case "aiueoFullWidth":
                    return _cycle(n, _AIUEO, repeat: false);
                case "aiueo":
                    return _cycle(n, _AIUEO_HALF, repeat: false);
                case "irohaFullWidth":
                    return _cycle(n, _IROHA, repeat: false);
                case "iroha":
                    return _cycle(n, _IROHA_HALF, repeat: false);
                case "ideographTraditional":
                    return _cycle(n, _HEAVENLY, repeat: false);
                case "ideographZodiac":
                    return _cycle(n, _ZODIAC, repeat: false);
                case "ideographZodiacTraditional":
                    // The first character cycles through 10 and the second through 12, so a pair
                    // recurs every 60 values; 11 gives first index 0 and second index 10.
                    return n <= 0 ? S(n) : (_HEAVENLY[(n - 1) % 10].ToString()
                                              + _ZODIAC[(n - 1) % 12].ToString());
                case "decimalEnclosedFullstop":
                    // 1..20 map to consecutive code points from a fixed base; other values render
                    // as decimal followed by a period.
                    return (0 < n && n <= 20) ? ((char)(0x2488 + n - 1)).ToString() : S(n) + ".";
                case "decimalEnclosedParen":
                    return (0 < n && n <= 20) ? ((char)(0x2474 + n - 1)).ToString() : "(" + S(n) + ")";
                case "ideographEnclosedCircle":
                    // Only 1..10 have a character; other values render as decimal.
                    return (0 < n && n <= 10) ? ((char)(0x3280 + n - 1)).ToString() : S(n);
                case "decimalFullWidth":
                case "decimalFullWidth2":
                    {
                        var rb = new StringBuilder();
                        string fs = S(n);
                        for (int i = 0; i < fs.Length; i++)
                        {
                            char c = fs[i];
                            if (c < '0' || c > '9') throw new System.FormatException("invalid literal for int()");
                            // Each ASCII digit is shifted by 0xFF10 - '0'; a minus sign throws, as
                            // in _digits.
                            rb.Append((char)(0xFF10 + (c - '0')));
                        }
                        return rb.ToString();
                    }
                case "numberInDash":
                    return "- " + S(n) + " -";
                case "bullet":
                case "none":
                    // Both return empty text; no bullet glyph is produced here.
                    return "";
                case "arabicAlpha":
                    // Cycling with repetition: after the alphabet is used up, letters double, and
                    // past ten copies the value falls back to decimal.
                    return _cycle(n, _ARABIC_ALPHA);
                case "arabicAbjad":
                    return _cycle(n, _ARABIC_ABJAD);
                case "hebrew1":
                    return _hebrew1(n);
                case "hebrew2":
                    return _cycle(n, _HEBREW_LETTERS);
                case "hindiNumbers":
                    return _digits(n, "०१२३४५६७८९");
                case "thaiNumbers":
                    return _digits(n, "๐๑๒๓๔๕๖๗๘๙");
                case "thaiLetters":
                    return _cycle(n, _THAI_LETTERS);
                case "russianLower":
                    return _cycle(n, _RUSSIAN);
                case "russianUpper":
                    return Upper(_cycle(n, _RUSSIAN));
                case "hex":
                    // Widened to long before negation so that int.MinValue negates without
                    // overflow; -255 gives "-FF".
                    return n < 0 ? "-" + (-(long)n).ToString("X", System.Globalization.CultureInfo.InvariantCulture)
                                 : n.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
                default:
                    return S(n);
            }
        }

        // Substitutes symbol-font codepoints via _TABLES. Returns (text, mapped).
        public static (string Text, bool Mapped) MapSymbolChar(string text, string font)
        {
            return _MapSymbolCharImpl(text, font);
        }

        /// <summary>
        /// Lower-case names, matched against the lower-cased font name, because this set compares
        /// case-sensitively.
        /// </summary>
        public static readonly HashSet<string> SymbolFonts = new HashSet<string>
        {
            "symbol", "wingdings", "wingdings 2", "wingdings 3", "webdings",
            "zapfdingbats", "zapf dingbats", "ms outlook",
        };

        // Invariant-culture lower-casing.
        internal static string PyLower(string s) => s.ToLowerInvariant();

        private static (string Text, bool Mapped) _MapSymbolCharImpl(string text, string font)
        {
            // Null text is treated as empty; empty text with a listed font returns ("", true).
            if (text == null) text = "";
            string f = PyLower(font ?? "");
            bool glyphs = false;
            // Any code point in 0xF020..0xF0FF is enough to send text through mapping, even when
            // the font is not listed.
            foreach (int cp in Docxpdf.Util.Py.CodePoints(text))
            {
                if (0xF020 <= cp && cp <= 0xF0FF) { glyphs = true; break; }
            }
            if (!SymbolFonts.Contains(f) && !glyphs) return (text, false);

            // The two zapf names in SymbolFonts have no _TABLES entry, nor do unlisted fonts
            // admitted only by the glyph check; WINGDINGS is passed to Get for them.
            var tbl = Docxpdf.Util.Py.Get(_TABLES, f, WINGDINGS);
            // Separates listed fonts from fonts admitted only by glyph range; only the latter get
            // the extra WINGDINGS lookup.
            bool symbolFont = SymbolFonts.Contains(f);
            var outSb = new StringBuilder();
            foreach (int cp in Docxpdf.Util.Py.CodePoints(text))
            {
                // Shifts 0xF0xx code points down to 0x20..0xFF so they match table keys: 0xF0FC
                // looks up key 0xFC. Other code points are used as they are.
                int code = (0xF020 <= cp && cp <= 0xF0FF) ? cp - 0xF000 : cp;
                // A space, plain or shifted, becomes a plain space; tab, line feed, vertical tab
                // and form feed are tested on the raw code point and kept.
                if (code == 32 || cp == 9 || cp == 10 || cp == 12 || cp == 11)
                {
                    outSb.Append(code == 32 ? " " : char.ConvertFromUtf32(cp));
                    continue;
                }
                if (tbl.TryGetValue(code, out string hit)) { outSb.Append(hit); continue; }
                if (!symbolFont && WINGDINGS.TryGetValue(code, out string wg)) { outSb.Append(wg); continue; }
                // Printable ASCII passes through for fonts other than wingdings: '$' in a Webdings
                // run stays '$', but the same character in Wingdings falls to the bullet below.
                if (f == "symbol" || (32 <= code && code < 127 && f != "wingdings"))
                {
                    outSb.Append(code < 128 ? char.ConvertFromUtf32(code)
                                            : Docxpdf.Util.Py.Get(tbl, code, "\u2022"));
                    continue;
                }
                // Any remaining code from 32 to 255 has no mapping and becomes U+2022; shifted
                // code points always land in this range, so they never reach the pass-through
                // below.
                if (32 <= code && code <= 255) { outSb.Append("\u2022"); continue; }
                // other codepoints pass through; unpaired surrogates as lone chars
                outSb.Append(PyChr(cp));
            }
            // Mapped is true whenever mapping ran, even if every character came out unchanged.
            return (outSb.ToString(), true);
        }

        // Unpaired surrogate code points pass through as lone surrogates.
        internal static string PyChr(int cp)
        {
            // char.ConvertFromUtf32 throws for code points in the surrogate range, so those are
            // cast to a single char instead.
            if (cp >= 0xD800 && cp <= 0xDFFF) return ((char)cp).ToString();
            return char.ConvertFromUtf32(cp);
        }

        // Wingdings font map: codepoint -> Unicode text.
        public static readonly Dictionary<int, string> WINGDINGS = new Dictionary<int, string>
        {
            [0x21] = "✏", [0x22] = "✂", [0x23] = "✁",
            [0x28] = "☎", [0x29] = "✆", [0x2A] = "✉", [0x36] = "⌛",
            [0x37] = "⌨", [0x3E] = "✇", [0x3F] = "✍", [0x41] = "✌",
            [0x45] = "☜", [0x46] = "☞", [0x47] = "☝", [0x48] = "☟",
            [0x4A] = "☺", [0x4C] = "☹", [0x4E] = "☠", [0x4F] = "⚐",
            [0x51] = "✈", [0x52] = "☼", [0x54] = "❄", [0x56] = "✞",
            [0x58] = "✠", [0x59] = "✡", [0x5A] = "☪", [0x5B] = "☯",
            [0x5D] = "☸", [0x5E] = "♈", [0x5F] = "♉", [0x60] = "♊",
            [0x61] = "♋", [0x62] = "♌", [0x63] = "♍", [0x64] = "♎",
            [0x65] = "♏", [0x66] = "♐", [0x67] = "♑", [0x68] = "♒",
            [0x69] = "♓", [0x6C] = "●", [0x6D] = "❍", [0x6E] = "■",
            [0x6F] = "□", [0x70] = "◻", [0x71] = "❑", [0x72] = "❒",
            [0x73] = "⬧", [0x74] = "⧫", [0x75] = "◆", [0x76] = "❖",
            [0x77] = "⬥", [0x78] = "⌧", [0x7A] = "⌘", [0x7B] = "❀",
            [0x7C] = "✿", [0x7D] = "❝", [0x7E] = "❞", [0x80] = "⓪",
            [0x81] = "①", [0x82] = "②", [0x83] = "③", [0x84] = "④",
            [0x85] = "⑤", [0x86] = "⑥", [0x87] = "⑦", [0x88] = "⑧",
            [0x89] = "⑨", [0x8A] = "⑩", [0x8B] = "⓿", [0x8C] = "❶",
            [0x8D] = "❷", [0x8E] = "❸", [0x8F] = "❹", [0x90] = "❺",
            [0x91] = "❻", [0x92] = "❼", [0x93] = "❽", [0x94] = "❾",
            [0x95] = "❿", [0x9E] = "·", [0x9F] = "•", [0xA0] = "▪",
            [0xA1] = "○", [0xA2] = "⭕", [0xA4] = "◉", [0xA5] = "◎",
            [0xA7] = "▪", [0xA8] = "◻", [0xAA] = "✦", [0xAB] = "★",
            [0xAC] = "✶", [0xAD] = "✴", [0xAE] = "✹", [0xAF] = "✵",
            [0xB1] = "⌖", [0xB2] = "⟡", [0xB3] = "⌑", [0xB5] = "✪",
            [0xB6] = "✰", [0xD5] = "⌫", [0xD6] = "⌦", [0xD8] = "➢",
            [0xDF] = "←", [0xE0] = "→", [0xE1] = "↑", [0xE2] = "↓",
            [0xE7] = "➔", [0xE8] = "➔", [0xEF] = "⇦", [0xF0] = "⇨",
            [0xF1] = "⇧", [0xF2] = "⇩", [0xF3] = "⬄", [0xF4] = "⇳",
            [0xFB] = "✗", [0xFC] = "✔", [0xFD] = "☒", [0xFE] = "☑",
        };

        /// <summary>
        /// Table for "wingdings 2" only; keys use the same shifted 0x20..0xFF range as the other
        /// tables.
        /// </summary>
        public static readonly Dictionary<int, string> WINGDINGS2 = new Dictionary<int, string>
        {
            [0x50] = "✓", [0x4F] = "✗", [0x52] = "☑", [0x53] = "☒",
            [0x54] = "☒", [0xA3] = "□", [0x98] = "•", [0x99] = "●",
            [0x9A] = "●", [0x9B] = "●", [0x9C] = "●", [0x9D] = "●",
            [0x9E] = "◦", [0xA2] = "▫", [0xA4] = "■", [0xA5] = "□",
            [0xF0] = "◆", [0xF3] = "◆",
        };
        /// <summary>
        /// Table for "wingdings 3" only; any code not listed here goes through the ASCII and bullet
        /// fallbacks in _MapSymbolCharImpl.
        /// </summary>
        public static readonly Dictionary<int, string> WINGDINGS3 = new Dictionary<int, string>
        {
            [0x5B] = "◀", [0x5C] = "▶", [0x5D] = "▲", [0x5E] = "▼",
            [0x70] = "▲", [0x71] = "▼", [0x75] = "◀", [0x76] = "▶",
            [0x7D] = "➢", [0xC6] = "⮜", [0xC7] = "⮞", [0xC8] = "⮝", [0xC9] = "⮟",
        };

        // Symbol font map: codepoint -> Unicode text.
        public static readonly Dictionary<int, string> SYMBOL = new Dictionary<int, string>
        {
            [0x22] = "∀", [0x24] = "∃", [0x27] = "∋", [0x2A] = "∗",
            [0x2D] = "−", [0x40] = "≅", [0x41] = "Α", [0x42] = "Β",
            [0x43] = "Χ", [0x44] = "Δ", [0x45] = "Ε", [0x46] = "Φ",
            [0x47] = "Γ", [0x48] = "Η", [0x49] = "Ι", [0x4A] = "ϑ",
            [0x4B] = "Κ", [0x4C] = "Λ", [0x4D] = "Μ", [0x4E] = "Ν",
            [0x4F] = "Ο", [0x50] = "Π", [0x51] = "Θ", [0x52] = "Ρ",
            [0x53] = "Σ", [0x54] = "Τ", [0x55] = "Υ", [0x56] = "ς",
            [0x57] = "Ω", [0x58] = "Ξ", [0x59] = "Ψ", [0x5A] = "Ζ",
            [0x5C] = "∴", [0x5E] = "⊥", [0x60] = "‾", [0x61] = "α",
            [0x62] = "β", [0x63] = "χ", [0x64] = "δ", [0x65] = "ε",
            [0x66] = "φ", [0x67] = "γ", [0x68] = "η", [0x69] = "ι",
            [0x6A] = "ϕ", [0x6B] = "κ", [0x6C] = "λ", [0x6D] = "μ",
            [0x6E] = "ν", [0x6F] = "ο", [0x70] = "π", [0x71] = "θ",
            [0x72] = "ρ", [0x73] = "σ", [0x74] = "τ", [0x75] = "υ",
            [0x76] = "ϖ", [0x77] = "ω", [0x78] = "ξ", [0x79] = "ψ",
            [0x7A] = "ζ", [0x7E] = "∼", [0xA1] = "ϒ", [0xA2] = "′",
            [0xA3] = "≤", [0xA4] = "⁄", [0xA5] = "∞", [0xA6] = "ƒ",
            [0xA7] = "♣", [0xA8] = "♦", [0xA9] = "♥", [0xAA] = "♠",
            [0xAB] = "↔", [0xAC] = "←", [0xAD] = "↑", [0xAE] = "→",
            [0xAF] = "↓", [0xB0] = "°", [0xB1] = "±", [0xB2] = "″",
            [0xB3] = "≥", [0xB4] = "×", [0xB5] = "∝", [0xB6] = "∂",
            [0xB7] = "•", [0xB8] = "÷", [0xB9] = "≠", [0xBA] = "≡",
            [0xBB] = "≈", [0xBC] = "…", [0xBF] = "↵", [0xC0] = "ℵ",
            [0xC1] = "ℑ", [0xC2] = "ℜ", [0xC3] = "℘", [0xC4] = "⊗",
            [0xC5] = "⊕", [0xC6] = "∅", [0xC7] = "∩", [0xC8] = "∪",
            [0xC9] = "⊃", [0xCA] = "⊇", [0xCB] = "⊄", [0xCC] = "⊂",
            [0xCD] = "⊆", [0xCE] = "∈", [0xCF] = "∉", [0xD0] = "∠",
            [0xD1] = "∇", [0xD2] = "®", [0xD3] = "©", [0xD4] = "™",
            [0xD5] = "∏", [0xD6] = "√", [0xD7] = "⋅", [0xD8] = "¬",
            [0xD9] = "∧", [0xDA] = "∨", [0xDB] = "⇔", [0xDC] = "⇐",
            [0xDD] = "⇑", [0xDE] = "⇒", [0xDF] = "⇓", [0xE0] = "◊",
            [0xE1] = "〈", [0xE5] = "∑", [0xF1] = "〉", [0xF2] = "∫",
        };

        // Font name -> codepoint map.
        private static readonly Dictionary<string, Dictionary<int, string>> _TABLES = new Dictionary<string, Dictionary<int, string>>
        {
            ["symbol"] = SYMBOL,
            ["wingdings"] = WINGDINGS,
            ["wingdings 2"] = WINGDINGS2,
            ["wingdings 3"] = WINGDINGS3,
            ["webdings"] = WINGDINGS,
            ["ms outlook"] = WINGDINGS,
        };
    }
}
