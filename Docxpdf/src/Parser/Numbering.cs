/*
 * Turns numbering definitions into list labels. The constructor parses abstract definitions and
 * concrete numbering instances. GetLevel finds a level by taking an instance's level override
 * first, and otherwise the abstract definition the instance points to, after following style
 * links. NextLabel advances a counter for that level, clears deeper counters according to their
 * restart rules, puts current counter values into the level text and builds run properties for the
 * label. Counters are kept per resolved abstract definition, so instances resolving to the same
 * definition share one running sequence, and labels must be requested in document order.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Docxpdf.Model;
using Docxpdf.Util;
using static Docxpdf.Util.Py;

namespace Docxpdf.Parser
{
    /// <summary>
    /// One list level as read from the numbering XML; ReadLevel overwrites Start, Fmt, Text, Align,
    /// Suffix and both property sets, so these field defaults only hold for levels built elsewhere,
    /// such as the fallback inside NextLabel.
    /// </summary>
    internal sealed class Level
    {
        public int Start;
        /// <summary>
        /// Null unless w:lvlRestart holds plain digits; in NextLabel a value of 0 stops this level
        /// from ever being reset, and a value n resets it only when a level with index below n
        /// advances.
        /// </summary>
        public int? Restart;
        public string Fmt = "decimal";
        public string Text = "%1.";
        public string Align = "left";        // start/end are mapped to left/right
        public string Suffix = "tab";
        public bool Legal;
        public Props PPr = new Props();
        public Props RPr = new Props();
    }


    internal sealed class Numbering
    {
        private readonly StyleSheet _styles;
        private readonly Dictionary<string, Dictionary<int, Level>> _abstract = new Dictionary<string, Dictionary<int, Level>>();
        private readonly Dictionary<string, string> _styleLink = new Dictionary<string, string>();
        /// <summary>
        /// Per numId: the abstract id it references, its startOverride values by ilvl, and
        /// whole-level replacements by ilvl.
        /// </summary>
        private readonly Dictionary<string, (string Aid, Dictionary<int, int> Overrides, Dictionary<int, Level> LevelOverrides)> _nums = new Dictionary<string, (string, Dictionary<int, int>, Dictionary<int, Level>)>();
        /// <summary>
        /// Last emitted value per ilvl, keyed by resolved abstract id rather than numId, so
        /// instances sharing a definition continue each other's numbering.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, int>> _counters = new Dictionary<string, Dictionary<int, int>>();
        /// <summary>
        /// numIds whose start overrides have already been seeded into the counters.
        /// </summary>
        private readonly HashSet<string> _appliedOverrides = new HashSet<string>();

        /// <summary>
        /// NoneRe strips every %N placeholder for the none format; LevelRe captures the single
        /// digit N so it can be mapped to level N-1.
        /// </summary>
        private static readonly Regex NoneRe = new Regex(@"%\d");
        private static readonly Regex LevelRe = new Regex(@"%(\d)");

        public Numbering(byte[] data, StyleSheet styles)
        {
            _styles = styles;
            // With no data nothing is loaded, so every lookup returns null and NextLabel yields no
            // labels.
            if (data != null && data.Length > 0) Load(Xml.ParseXml(data));
        }

        private static bool IsSignedDigits(string s)
        {
            // TrimStart removes all leading minus signs, so negative values such as -1 pass the
            // check.
            return !string.IsNullOrEmpty(s) && PyX.IsDigit(s.TrimStart('-'));
        }

        private Level ReadLevel(XElement el)
        {
            var l = new Level();
            string st = Xml.WAttr(Xml.Find(el, "w:start"), "val");
            // A missing or non-numeric w:start leaves Start at 0.
            if (IsSignedDigits(st)) l.Start = PyX.Int(st);
            l.Fmt = Xml.WAttr(Xml.Find(el, "w:numFmt"), "val", "decimal");
            var lt = Xml.Find(el, "w:lvlText");
            // A missing w:lvlText gives an empty label text, not the %1. field default.
            l.Text = lt != null ? Xml.WAttr(lt, "val", "") : "";
            string ja = Xml.WAttr(Xml.Find(el, "w:lvlJc"), "val", "left");
            // start and end map to left and right; other values such as center pass through
            // unchanged.
            l.Align = ja == "start" ? "left" : (ja == "end" ? "right" : ja);
            l.Suffix = Xml.WAttr(Xml.Find(el, "w:suff"), "val", "tab");
            l.PPr = StyleReader.ReadPPr(Xml.Find(el, "w:pPr"));
            // The level's paragraph properties are kept without a numbering reference of their
            // own.
            l.PPr.Remove("_num");
            l.RPr = StyleReader.ReadRPr(Xml.Find(el, "w:rPr"), _styles.Theme);
            string re = Xml.WAttr(Xml.Find(el, "w:lvlRestart"), "val");
            // Unlike w:start, no minus sign is accepted here.
            if (!string.IsNullOrEmpty(re) && PyX.IsDigit(re)) l.Restart = PyX.Int(re);
            l.Legal = Xml.Find(el, "w:isLgl") != null;
            return l;
        }

        private void Load(XElement root)
        {
            // Abstract definitions are read before instances; a repeated id replaces the earlier
            // entry.
            foreach (var an in Xml.FindAll(root, "w:abstractNum"))
            {
                string aid = PyX.K(Xml.WAttr(an, "abstractNumId"));
                var lvls = new Dictionary<int, Level>();
                foreach (var lvl in Xml.FindAll(an, "w:lvl"))
                {
                    // A level without ilvl is stored as level 0.
                    int ilvl = Xml.ToInt(Xml.WAttr(lvl, "ilvl", "0"));
                    lvls[ilvl] = ReadLevel(lvl);
                }

                _abstract[aid] = lvls;
                string link = Xml.WAttr(Xml.Find(an, "w:numStyleLink"), "val");
                // A linked definition takes its levels from the style's list instead, through
                // ResolveAbstract.
                if (!string.IsNullOrEmpty(link)) _styleLink[aid] = link;
            }

            foreach (var num in Xml.FindAll(root, "w:num"))
            {
                string nid = PyX.K(Xml.WAttr(num, "numId"));
                string aref = Xml.WAttr(Xml.Find(num, "w:abstractNumId"), "val");
                var startOv = new Dictionary<int, int>();
                var levOv = new Dictionary<int, Level>();
                foreach (var ov in Xml.FindAll(num, "w:lvlOverride"))
                {
                    int ilvl = Xml.ToInt(Xml.WAttr(ov, "ilvl", "0"));
                    string so = Xml.WAttr(Xml.Find(ov, "w:startOverride"), "val");
                    // startOverride needs a signed integer; a w:lvl inside the override replaces
                    // that whole level in GetLevel.
                    if (IsSignedDigits(so)) startOv[ilvl] = PyX.Int(so);
                    var lev = Xml.Find(ov, "w:lvl");
                    if (lev != null) levOv[ilvl] = ReadLevel(lev);
                }

                _nums[nid] = (aref, startOv, levOv);
            }
        }

        private string ResolveAbstract(string aid, int depth = 0)
        {
            string link = Py.Get(_styleLink, PyX.K(aid));
            // Stops at an unlinked definition or after six hops, which bounds cycles that pass
            // through several styles.
            if (string.IsNullOrEmpty(link) || depth > 5) return aid;
            // Example: abstract 3 links to style ListA, whose paragraph properties name numId 7;
            // numId 7 references abstract 5, so lookups use abstract 5's levels unless 5 links
            // further.
            var ppr = _styles.StyleProps(link).Item1;
            var nr = ppr.Val("_num") as NumRef;
            if (nr != null && _nums.ContainsKey(PyX.K(nr.Id)))
            {
                string target = _nums[PyX.K(nr.Id)].Item1;

                // A style whose list points back to the same definition ends the chain here
                // instead of recursing.
                if (target != aid) return ResolveAbstract(target, depth + 1);
            }

            return aid;
        }

        /// <summary>
        /// The effective level definition for a numId+ilvl (honours w:lvlOverride lvl).
        /// </summary>
        public Level GetLevel(string numId, int ilvl)
        {
            if (!_nums.TryGetValue(PyX.K(numId), out var num)) return null;
            // A w:lvlOverride level wins outright, even over a linked definition.
            if (num.LevelOverrides.TryGetValue(ilvl, out var lo)) return lo;
            var lvls = Py.Get(_abstract, PyX.K(ResolveAbstract(num.Aid)));
            if (lvls == null) return null;
            return Py.Get(lvls, ilvl);
        }

        /// <summary>(paragraph props from the numbering level, identity for caching) or null.</summary>
        public (Props PPr, (string N, int L) Key)? Indentation(string numId, int ilvl)
        {
            var lvl = GetLevel(numId, ilvl);
            return lvl == null ? ((Props, (string, int))?)null : (lvl.PPr, (numId, ilvl));
        }

        /// <summary>Produce the next list label for a paragraph.</summary>
        public ListLabel NextLabel(string numId, int ilvl, Props runBase)
        {
            var lvl = GetLevel(numId, ilvl);
            if (lvl == null) return null;
            // GetLevel returned a level, so numId is known to be present in _nums.
            var num = _nums[PyX.K(numId)];
            string abs = PyX.K(ResolveAbstract(num.Aid));
            if (!_counters.TryGetValue(abs, out var counters))
            {
                counters = new Dictionary<int, int>();
                _counters[abs] = counters;
            }

            // Seeding runs once per numId, on its first label, and overwrites whatever the shared
            // counters hold, so a later instance with startOverride restarts the sequence it
            // shares with earlier instances.
            if (!_appliedOverrides.Contains(PyX.K(numId)))
            {
                _appliedOverrides.Add(PyX.K(numId));
                // startOverride sets the NEXT value to emit; seed counter one lower.
                foreach (var kv in num.Overrides) counters[kv.Key] = kv.Value - 1;
            }

            // A level with no counter starts at its Start value: Start 1 gives 1, then 2; a
            // startOverride of 5 seeds 4 and yields 5.
            counters[ilvl] = (counters.TryGetValue(ilvl, out int v) ? v : lvl.Start - 1) + 1;
            // Reset deeper levels when this one advances.
            for (int k = ilvl + 1; k < 9; k++)
            {
                var lk = GetLevel(numId, k);
                // Without lvlRestart a deeper level k restarts whenever any shallower level
                // advances, since ilvl < k always holds here; only levels 0 to 8 are considered.
                int rst = lk != null && lk.Restart.HasValue ? lk.Restart.Value : k;
                // Removing the counter makes that level's next label start again from its Start
                // value.
                if (rst != 0 && ilvl < rst) counters.Remove(k);
            }

            string text;
            // Bullet text is used literally, none drops the placeholders, and other formats get
            // counter values.
            if (lvl.Fmt == "bullet")
                text = lvl.Text;
            else if (lvl.Fmt == "none")
                text = NoneRe.Replace(lvl.Text, "");
            else
                text = LevelRe.Replace(lvl.Text, (m) =>
                {
                    // %N refers to level N-1, and a level that has not emitted yet shows its Start
                    // value; text %1.%2. with counters 3 and 2 on levels 0 and 1 gives 3.2. in
                    // decimal.
                    int idx = (int)char.GetNumericValue(m.Groups[1].Value[0]) - 1;
                    var l = GetLevel(numId, idx) ?? new Level { Start = 1 };
                    int val = counters.TryGetValue(idx, out int x) ? x : l.Start;
                    // When this level is legal-style, referenced non-bullet levels render as
                    // decimal whatever their own format.
                    string fmt = lvl.Legal && l.Fmt != "bullet" ? "decimal" : l.Fmt;
                    return NumFmt.FormatNumber(val, fmt);
                });

            // Label runs start from the paragraph's run properties overlaid with the level's, then
            // drop underline and highlight so those never appear on the label.
            var rp = new Props(runBase);
            rp.Update(lvl.RPr);
            rp.Remove("underline");
            rp.Remove("highlight");
            var rprops = StyleReader.MakeRunProps(rp);
            // Symbol-font characters are remapped, and when the mapping reports a special
            // character the label switches to OpenSymbol.
            var (mapped, special) = NumFmt.MapSymbolChar(text, rprops.Font);
            text = mapped;
            if (special) rprops.Font = "OpenSymbol";
            return new ListLabel(text, rprops, lvl.Suffix, lvl.Align);
        }
    }
}
