/*
 * Walks font directories and builds an index from lower-cased family name to the TrueType faces
 * that carry it. It then answers two questions: which face to use for a requested family and style
 * (Find), and which face can draw a character the current face lacks (FallbackFor). Both build an
 * ordered list of family names from FontTables and take the first one that is installed. PickStyle
 * then chooses the closest style among that family's faces. Both memoize the answer per name and
 * style, null answers included. The index is filled only from the constructor and is just read
 * afterwards; Find records each substitution it makes.
 */
using Docxpdf.Fonts.Afm;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace Docxpdf.Fonts
{
    // Installed-typeface index plus substitute resolution: a name that is not installed falls back to metric-compatible
    // fonts or to the defaults of its class (serif/sans/mono), and the substitution is recorded for the UI.
    public sealed class FontLibrary
    {
        /// <summary>
        /// Keyed by the family as the caller spelled it, with the installed family used in its
        /// place as the value. Writes are made under a lock on this dictionary.
        /// </summary>
        public Dictionary<string, string> Substitutions { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Keys are lower-cased, so lookups must lower-case too. A face appears under every name
        /// its font file lists, so one face can sit in several lists.
        /// </summary>
        readonly Dictionary<string, List<FontFace>> _families = new Dictionary<string, List<FontFace>>();
        internal IReadOnlyDictionary<string, List<FontFace>> Families => _families;
        /// <summary>
        /// Keys combine the lower-cased family with the bold and italic flags. A stored null means
        /// that nothing matched.
        /// </summary>
        readonly ConcurrentDictionary<string, FontFace> _cache = new ConcurrentDictionary<string, FontFace>();

        public FontLibrary(IEnumerable<string> dirs = null)
        {
            // Passing null scans the platform's default font directories; an empty sequence scans
            // nothing.
            foreach (var d in dirs ?? FontLibraryDefaults.SystemDirs())
                Scan(d);
        }

        void Scan(string root)
        {
            // files and sub-directories of the root are collected first; reparse points are not followed
            var fonts = new List<string>();
            var dirs = new List<string>();
            try
            {
                // If the root cannot be listed, the directory is skipped silently.
                foreach (var fse in new DirectoryInfo(root).EnumerateFileSystemInfos())
                {
                    bool isDir;
                    try { isDir = System.IO.Directory.Exists(fse.FullName); } catch { isDir = false; }
                    (isDir ? dirs : fonts).Add(fse.FullName);
                }
            }
            catch { return; }
            foreach (var fpath in fonts)
            {
                var lower = fpath.ToLowerInvariant();
                if (lower.EndsWith(".ttf") || lower.EndsWith(".ttc")) // only TrueType files and collections are indexed
                    IndexFile(fpath);
            }
            foreach (var fpath in dirs)
            {
                bool reparse;
                // An entry whose attributes cannot be read counts as a reparse point and is
                // skipped. Linked directories are never entered, which also keeps a link that
                // loops back from recursing forever.
                try { reparse = (new DirectoryInfo(fpath).Attributes & FileAttributes.ReparsePoint) != 0; }
                catch { reparse = true; }
                if (!reparse) Scan(fpath);
            }
        }

        void IndexFile(string path)
        {
            // A collection file yields one entry per face, each with its own index, and all of
            // them share the same path.
            var fonts = FontScan.IndexFile(path);
            foreach (var f in fonts)
            {
                var face = new FontFace(f.Family, f.Bold, f.Italic, path, f.Index, f.Weight);
                foreach (var fam in f.AllNamesOrdered)
                {
                    var key = fam.ToLowerInvariant();
                    if (!_families.TryGetValue(key, out var list)) _families[key] = list = new List<FontFace>();
                    bool dup = false;
                    // A linear scan with SameAs drops a face that was already indexed, for example
                    // when overlapping directories reach the same file twice.
                    foreach (var x in list) if (x.SameAs(face)) { dup = true; break; }
                    if (!dup) list.Add(face);
                }
            }
        }

        /// <summary>
        /// Requires a non-empty list, since faces[0] is read first. The score tuples compare left
        /// to right: a matching italic flag beats everything else, then a matching boldness (weight
        /// 600 or more counts as bold), then the weight nearest to 700 or 400. Example: bold
        /// upright against {Regular 400, Bold 700, Italic 400} scores (1,0,-300), (1,1,0) and
        /// (0,0,-300), so Bold wins. The starting score is lower than any real one, so the first
        /// face always replaces it.
        /// </summary>
        static FontFace PickStyle(List<FontFace> faces, bool bold, bool italic)
        {
            int wantWeight = bold ? 700 : 400;
            var best = faces[0]; var bestScore = (-1, -1, int.MinValue);
            foreach (var f in faces)
            {
                var sc = (f.Italic == italic ? 1 : 0, (f.Weight >= 600) == bold ? 1 : 0, -Math.Abs(f.Weight - wantWeight));
                if (sc.CompareTo(bestScore) > 0) { bestScore = sc; best = f; }
            }
            return best;
        }

        // ---- Resolution ----

        static bool AnyHint(string s, string[] hints) { foreach (var h in hints) if (s.Contains(h)) return true; return false;}

        public FontFace Find(string family, bool bold, bool italic)
        {
            if (family == null) family = "";
            var key = family.ToLowerInvariant();
            var ck = key + "\u0001" + (bold ? "1" : "0") + (italic ? "1" : "0");
            if (_cache.TryGetValue(ck, out var hit)) return hit;
            // The second cache check inside the lock stops two threads that both missed from
            // resolving and recording the same name twice.
            lock (_findLock)
            {
                if (_cache.TryGetValue(ck, out hit)) return hit;
                FontFace res = null;
                // Example: "Calibri" yields Calibri, Carlito, then the sans defaults Liberation
                // Sans, Arimo and DejaVu Sans. The sans defaults are appended in every case, so a
                // mono or serif name ends with them as the last resort.
                var candidates = new List<string> { family };
                if (FontTables.MetricCompatible.TryGetValue(key, out var mc)) candidates.AddRange(mc);
                if (AnyHint(key, FontTables.MonoHints)) candidates.AddRange(FontTables.MonoDefault);
                else if (AnyHint(key, FontTables.SerifHints)) candidates.AddRange(FontTables.SerifDefault);
                candidates.AddRange(FontTables.SansDefault);
                foreach (var c in candidates)
                {
                    if (_families.TryGetValue(c.ToLowerInvariant(), out var faces) && faces.Count > 0)
                    {
                        res = PickStyle(faces, bold, italic);
                        // A hit on the requested name itself, in any letter case, is not recorded
                        // as a substitution.
                        if (c.ToLowerInvariant() != key)
                            lock (Substitutions) Substitutions[family] = res.Family;
                        break;
                    }
                }
                // res is null when none of the candidates is installed
                _cache[ck] = res;
                return res;
            }
        }

        // Returns an installed face that has the character, preferring fonts of the same class as 'like';
        // memoized per character and style.
        readonly object _findLock = new object();
        readonly ConcurrentDictionary<string, FontFace> _fbCache = new ConcurrentDictionary<string, FontFace>();
        public FontFace FallbackFor(string ch, bool bold, bool italic, FontFace like = null)
        {
            // With no 'like' face the order is the glyph list alone. Otherwise the order starts
            // with the defaults of like's class. The order letter goes into the cache key, so one
            // character can have different answers per class.
            string[] order = FontTables.GlyphFallbacks;
            var orderKey = "G"; // glyph-fallback order

            if (like != null)
            {
                var fam = like.Family.ToLowerInvariant();
                if (AnyHint(fam, FontTables.MonoHints)) { order = FontTables.MonoThenGlyph; orderKey = "M"; }
                else if (AnyHint(fam, FontTables.SerifHints) || fam == "caladea" || fam == "liberation serif" || fam == "tinos" || fam == "gelasio")
                { order = FontTables.SerifThenGlyph; orderKey = "S"; }
                else { order = FontTables.SansThenGlyph; orderKey = "A"; }
            }

            // The character text is the key as given, and Covers tests only its first code point.
            var ck = ch + "\u0001" + (bold ? "1" : "0") + (italic ? "1" : "0") + orderKey;
            if (_fbCache.TryGetValue(ck, out var hit)) return hit;
            FontFace res = null;
            foreach (var fam in order)
            {
                if (_families.TryGetValue(fam.ToLowerInvariant(), out var faces) && faces.Count > 0)
                {
                    var f = PickStyle(faces, bold, italic);
                    // Only the single best-styled face of each family is tested, so another face
                    // of the same family that has the character is never tried.
                    if (f.Covers(ch)) { res = f; break; }
                }
            }
            // null when no listed font covers the character
            _fbCache[ck] = res;
            return res;
        }
    }
    internal static class FontTables
    {
        /// <summary>
        /// Static fields are initialized in textual order, so the combined arrays below must stay
        /// after the arrays they join; otherwise Concat would receive null.
        /// </summary>
        static string[] Concat(string[] a, string[] b) { var r = new string[a.Length + b.Length]; a.CopyTo(r, 0); b.CopyTo(r, a.Length); return r; }
        // ---- tables ----

        public static readonly Dictionary<string, string[]> MetricCompatible = new Dictionary<string, string[]>
        {
            ["calibri"] = new[] { "Carlito" }, ["calibri light"] = new[] { "Carlito" },
            ["cambria"] = new[] { "Caladea" },
            ["arial"] = new[] { "Liberation Sans", "Arimo" }, ["helvetica"] = new[] { "Liberation Sans", "Arimo" },
            ["times new roman"] = new[] { "Liberation Serif", "Tinos" }, ["times"] = new[] { "Liberation Serif", "Tinos" },
            ["courier new"] = new[] { "Liberation Mono", "Cousine" }, ["courier"] = new[] { "Liberation Mono", "Cousine" },
            ["arial narrow"] = new[] { "Liberation Sans Narrow" },
            ["aptos"] = new[] { "Carlito" },
            ["segoe ui"] = new[] { "Open Sans", "Liberation Sans" },
            ["georgia"] = new[] { "Gelasio", "Liberation Serif" },
            ["verdana"] = new[] { "DejaVu Sans" }, ["tahoma"] = new[] { "DejaVu Sans" },
            ["consolas"] = new[] { "Liberation Mono" },
            ["opensymbol"] = new[] { "OpenSymbol", "DejaVu Sans" },
            ["cambria math"] = new[] { "Caladea", "DejaVu Serif", "Liberation Serif" },
            ["symbol"] = new[] { "OpenSymbol", "DejaVu Sans" }, ["wingdings"] = new[] { "OpenSymbol", "DejaVu Sans" },
            ["malgun gothic"] = new[] { "Noto Sans KR", "WenQuanYi Zen Hei" },
            ["batang"] = new[] { "Noto Serif KR", "WenQuanYi Zen Hei" },
            ["gulim"] = new[] { "Noto Sans KR", "WenQuanYi Zen Hei" },
        };
        public static readonly string[] SerifDefault = { "Liberation Serif", "Tinos", "DejaVu Serif" };
        public static readonly string[] SansDefault = { "Liberation Sans", "Arimo", "DejaVu Sans" };
        public static readonly string[] MonoDefault = { "Liberation Mono", "Cousine", "DejaVu Sans Mono" };

        public static readonly string[] SerifFallbacks = { "Liberation Serif", "DejaVu Serif", "FreeSerif", "Noto Serif CJK KR", "Noto Serif KR" };
        public static readonly string[] GlyphFallbacks = { "DejaVu Sans", "Noto Sans KR", "Noto Sans CJK KR", "WenQuanYi Zen Hei", "Noto Sans", "FreeSerif", "FreeSans", "Unifont" };

        public static readonly string[] SerifHints = { "serif", "times", "roman", "garamond", "georgia", "cambria", "book", "palatino", "baskerville", "batang", "myeongjo", "mincho" };
        public static readonly string[] MonoHints = { "mono", "courier", "consolas", "code", "typewriter" };

        public static readonly string[] MonoThenGlyph = Concat(MonoDefault, GlyphFallbacks);
        public static readonly string[] SerifThenGlyph = Concat(SerifFallbacks, GlyphFallbacks);
        public static readonly string[] SansThenGlyph = Concat(SansDefault, GlyphFallbacks);
    }

    // A font resolved for use: a TrueType or a standard font, the installed face and the registered resource name.
    internal sealed class RegFont
    {
        /// <summary>
        /// Name starts as an empty string rather than null.
        /// </summary>
        public TtfData Ttf;
        public StandardFont Std;
        public FontFace Face;
        public string Name = "";
    }
}
