/*
 * Holds one installed typeface, identified by its file path and index inside that file, plus its
 * family, style flags and weight. The first call to Register asks FontRegistry for a name and
 * registers the face under it. That name is kept, so later calls return it without registering
 * again. Covers calls Register, then answers from the registered font's character-to-glyph map,
 * which it caches after the first lookup.
 */
namespace Docxpdf.Fonts
{
    // One installed typeface (file + TTC index). Register() hands it to the font registry once and returns the registered name.
    public sealed class FontFace
    {
        public string Family { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public string Path { get; }
        public int Index { get; }
        public int Weight { get; }
        public FontFace(string family, bool bold, bool italic, string path, int index = 0, int weight = 400)
        {
            Family = family; Bold = bold; Italic = italic; Path = path; Index = index; Weight = weight;
        }

        string _regName;
        private readonly object _lock = new object();
        public string Register()
        {
            var r = _regName;
            if (r != null) return r;
            lock (_lock)
            {
                // _regName is assigned only after RegisterTtf returns, so a non-null value means
                // the face has been registered. The second null test inside the lock keeps two
                // racing first callers from registering twice.
                if (_regName == null) { var n = FontRegistry.NameFor(this); FontRegistry.RegisterTtf(n, this); _regName = n; }
                return _regName;
            }
        }

        TtfData _cmapFont;
        public bool Covers(int codePoint)
        {
            var f = _cmapFont;
            // The first coverage query triggers registration, because the glyph map is fetched by
            // the registered name.
            if (f == null) { f = FontRegistry.TtfOf(Register()); _cmapFont = f; }
            return f.CharToGlyph.ContainsKey(codePoint);
        }
        public bool Covers(string ch)
        {
            if (string.IsNullOrEmpty(ch)) return false;
            // the cmap is keyed by the full (possibly supplementary) code point
            int cp = System.Char.IsHighSurrogate(ch[0]) && ch.Length > 1 && System.Char.IsLowSurrogate(ch[1])
                ? System.Char.ConvertToUtf32(ch[0], ch[1]) : ch[0];
            return Covers(cp);
        }

        /// <summary>
        /// Compares every identifying field. FontLibrary uses it to skip the same face met again
        /// under another name or directory.
        /// </summary>
        internal bool SameAs(FontFace o) => Family == o.Family && Bold == o.Bold && Italic == o.Italic && Path == o.Path && Index == o.Index && Weight == o.Weight;

        public override string ToString() => $"FontFace({Family}, bold={Bold}, italic={Italic}, {Path}#{Index}, {Weight})";
    }
}
