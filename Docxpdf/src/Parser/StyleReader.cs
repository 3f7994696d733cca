/*
 * Converts WordprocessingML run and paragraph property elements into loose Props dictionaries
 * keyed by snake_case names, and later turns merged dictionaries into typed RunProps and
 * ParagraphProps. ReadRPr and ReadPPr each read one element and store a key only when its source
 * element or attribute is present. MergePPr lays a later paragraph dictionary over an earlier one,
 * with special merging for tabs, borders and numbering. MakeRunProps and MakeParaProps then
 * convert the result. Keys starting with an underscore hold intermediate data, and the Make
 * methods either handle them separately or ignore them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Docxpdf.Model;
using Docxpdf.Util;

namespace Docxpdf.Parser
{
    /// <summary>Read formatting out of EG_RPrBase / EG_PPrBase elements as plain dicts.</summary>
    internal static class StyleReader
    {
        /// <summary>
        /// Returns an uppercase six-digit hex string, or null for empty input, "auto", any length
        /// other than six after removing a leading '#', or digits that do not parse as base 16. For
        /// example, "#ff8800" becomes "FF8800".
        /// </summary>
        public static string Color(string val)
        {
            if (string.IsNullOrEmpty(val) || val == "auto") return null;
            val = PyX.Strip(val).TrimStart('#');
            if (val.Length == 6)
            {
                if (PyX.TryInt(val, 16, out long _)) return val.ToUpperInvariant();
                return null;
            }
            return null;
        }

        /// <summary>
        /// Collapses every jc value into one of four alignment names. A jc value missing from this
        /// table leaves alignment unset, because ReadPPr looks it up with TryGetValue.
        /// </summary>
        private static readonly Dictionary<string, string> Align = new Dictionary<string, string>
        {
            ["left"] = "left", ["start"] = "left", ["right"] = "right", ["end"] = "right",
            ["center"] = "center", ["both"] = "justify", ["distribute"] = "justify",
            ["lowKashida"] = "justify", ["mediumKashida"] = "justify",
            ["highKashida"] = "justify", ["thaiDistribute"] = "justify",
        };

        /// <summary>
        /// Converts named highlight colours to hex. ReadRPr looks names up with a null default, so
        /// an unknown name stores a null highlight.
        /// </summary>
        public static readonly Dictionary<string, string> Highlight = new Dictionary<string, string>
        {
            ["yellow"] = "FFFF00", ["green"] = "00FF00", ["cyan"] = "00FFFF",
            ["magenta"] = "FF00FF", ["blue"] = "0000FF", ["red"] = "FF0000",
            ["darkBlue"] = "000080", ["darkCyan"] = "008080", ["darkGreen"] = "008000",
            ["darkMagenta"] = "800080", ["darkRed"] = "800000", ["darkYellow"] = "808000",
            ["darkGray"] = "808080", ["lightGray"] = "C0C0C0",
            ["black"] = "000000", ["white"] = "FFFFFF",
        };

        /// <summary>
        /// Gives the logical start and end element names to try when a left or right border element
        /// is absent.
        /// </summary>
        private static readonly Dictionary<string, string> AltSide = new Dictionary<string, string>
        {
            ["left"] = "start", ["right"] = "end"
        };

        /// <summary>
        /// Holds the complex-script bold and italic toggles, stored under separate keys that
        /// MakeRunProps assigns to the nullable CsBold and CsItalic.
        /// </summary>
        private static readonly (string, string)[] CsToggles =
        {
            ("bCs", "cs_bold"), ("iCs", "cs_italic"),
        };

        /// <summary>
        /// Pairs each toggle element name with its Props key. A key is written only when Xml.OnOff
        /// reports a value for a present element.
        /// </summary>
        private static readonly (string, string)[] Toggles =
        {
            ("b", "bold"), ("i", "italic"), ("strike", "strike"),
            ("caps", "caps"), ("smallCaps", "small_caps"),
        };

        private static readonly (string, string)[] ParaToggles =
        {
            ("pageBreakBefore", "page_break_before"),
            ("keepNext", "keep_next"), ("keepLines", "keep_lines"),
            ("contextualSpacing", "contextual_spacing"),
            ("widowControl", "widow_control"),
        };

        /// <summary>
        /// Maps start and end to left and right, and num and bar to left. Other kinds such as
        /// center pass through unchanged, because the lookup in ReadPPr defaults to the raw value.
        /// </summary>
        private static readonly Dictionary<string, string> TabKind = new Dictionary<string, string>
        {
            ["start"] = "left", ["end"] = "right", ["num"] = "left", ["bar"] = "left",
        };

        /// <summary>
        /// Returns null for a missing element or a nil/none style, and a missing val counts as
        /// "single". The width comes from sz in eighths of a point: sz="12" gives 1.5, and no sz or
        /// a non-digit sz gives 0.5. "thick" raises the width to at least 1.5, and the final width
        /// is floored at 0.25, so sz="1" (0.125) becomes 0.25. The colour defaults to black.
        /// </summary>
        public static Border ReadBorder(XElement el)
        {
            if (el is null) return null;
            string style = Xml.WAttr(el, "val", "single");
            if (style == "nil" || style == "none") return null;
            string sz = Xml.WAttr(el, "sz", null);  // eighths of a point
            double width = 0.5;
            if (!string.IsNullOrEmpty(sz) && PyX.IsDigit(sz))
            {
                if (!PyX.TryFloat(sz, out double eighths))
                    throw new PyError("could not convert string to float: '" + sz + "'");
                width = eighths / 8d;
            }
            if (style == "thick") width = Math.Max(width, 1.5);
            double gap = Xml.ToFloat(Xml.WAttr(el, "space", "0"), 0d);
            string col = Color(Xml.WAttr(el, "color", null)) ?? "000000";
            return new Border(style, Math.Max(width, 0.25), gap, col);
        }

        public static Dictionary<string, Border> ReadBorders(XElement container, string[] sides)
        {
            // Sides with no element are left out. Sides whose element says nil or none get a null
            // entry, which lets a later layer in MergePPr erase an inherited border; MakeParaProps
            // drops null entries.
            var outp = new Dictionary<string, Border>();
            if (container is null) return outp;
            foreach (string side in sides)
            {
                var node = Xml.Find(container, "w:" + side, null);
                if (node is null)
                {
                    string alt = Py.Get(AltSide, side, null);
                    node = alt is not null ? Xml.Find(container, "w:" + alt, null) : null;
                }
                if (node is not null) outp[side] = ReadBorder(node);
            }
            return outp;
        }

        /// <summary>
        /// Has three kinds of result: null for no element or an unparsable percentage, "" for no
        /// usable fill, or a hex colour. Callers depend on the difference: ReadPPr leaves shading
        /// unset on null but stores an explicit clear on "".
        /// </summary>
        public static string ReadShading(XElement el)
        {
            if (el is null) return null;
            string fill = Color(Xml.WAttr(el, "fill", null));
            string val = Xml.WAttr(el, "val", "clear");
            // A solid pattern shows the foreground colour attribute instead of the fill,
            // defaulting to black.
            if (val == "solid")
                return Color(Xml.WAttr(el, "color", null)) ?? "000000";
            // A pctN pattern with no fill becomes an even grey. For pct25, frac is 0.25 and 255 ×
            // 0.75 truncates to 191; Hex02 formats that value, which is then repeated for all
            // three channels. A pct pattern with a fill falls through and returns the fill.
            if (val.StartsWith("pct", StringComparison.Ordinal) && fill is null)
            {
                string pct = val.Substring(3);
                if (!PyX.TryInt(pct, 10, out long n)) return null;
                double frac = n / 100d;
                string g = PyX.Hex02((long)(255 * (1 - frac)));
                return g + g + g;
            }
            return string.IsNullOrEmpty(fill) ? "" : fill;
        }

        /// <summary>
        /// Builds a run dictionary containing only the properties the rPr states, so inherited
        /// values survive where the element is silent.
        /// </summary>
        public static Props ReadRPr(XElement rpr, Theme theme)
        {
            var d = new Props();
            if (rpr is null) return d;

            var rFonts = Xml.Find(rpr, "w:rFonts", null);
            if (rFonts is not null)
            {
                string name = PyX.Or(Xml.WAttr(rFonts, "ascii", null),
                                     Xml.WAttr(rFonts, "hAnsi", null));
                string theme_ = PyX.Or(Xml.WAttr(rFonts, "asciiTheme", null),
                                       Xml.WAttr(rFonts, "hAnsiTheme", null));
                // A theme font reference wins over a literal font name, and within each pair the
                // ascii attribute is tried before hAnsi.
                if (!string.IsNullOrEmpty(theme_)) d["font"] = theme.Resolve(theme_);
                else if (!string.IsNullOrEmpty(name)) d["font"] = name;
                string ea = Xml.WAttr(rFonts, "eastAsia", null);
                if (!string.IsNullOrEmpty(ea)) d["_ea_font"] = ea;
                string cstheme = Xml.WAttr(rFonts, "cstheme", null);
                string cs = Xml.WAttr(rFonts, "cs", null);
                if (!string.IsNullOrEmpty(cstheme)) d["cs_font"] = theme.Resolve(cstheme);
                else if (!string.IsNullOrEmpty(cs)) d["cs_font"] = cs;
            }

            double? sz = Xml.HalfPoints(Xml.WAttr(Xml.Find(rpr, "w:sz", null), "val", null));
            // Truthy screens out both a missing size and a zero size, so neither overrides an
            // inherited size.
            if (PyX.Truthy(sz)) d["size"] = sz.Value;
            double? szCs = Xml.HalfPoints(Xml.WAttr(Xml.Find(rpr, "w:szCs", null), "val", null));
            if (PyX.Truthy(szCs)) d["cs_size"] = szCs.Value;

            bool? rtl = Xml.OnOff(Xml.Find(rpr, "w:rtl", null));
            if (rtl is not null) d["rtl"] = rtl.Value;

            foreach (var (el, prop) in CsToggles)
            {
                bool? v = Xml.OnOff(Xml.Find(rpr, "w:" + el, null));
                if (v is not null) d[prop] = v.Value;
            }

            foreach (var (el, prop) in Toggles)
            {
                bool? v = Xml.OnOff(Xml.Find(rpr, "w:" + el, null));
                if (v is not null) d[prop] = v.Value;
            }
            // dstrike can only turn strike on. A dstrike that is off does not clear a strike set
            // by w:strike.
            bool? dstrike = Xml.OnOff(Xml.Find(rpr, "w:dstrike", null));
            if (dstrike == true) d["strike"] = true;

            // An explicit vanish that is off stores false rather than nothing, so it can override
            // hidden text inherited from a style.
            if (Xml.OnOff(Xml.Find(rpr, "w:vanish", null)) == true) d["_hidden"] = true;
            else if (Xml.Find(rpr, "w:vanish", null) is not null) d["_hidden"] = false;

            // Any underline value except "none" counts as underlined, and a missing val means
            // single. double_underline is set only for the exact value "double".
            var u = Xml.Find(rpr, "w:u", null);
            if (u is not null)
            {
                string v = Xml.WAttr(u, "val", "single");
                d["underline"] = v != "none";
                d["double_underline"] = v == "double";
            }

            // A literal val wins. The theme colour is used only when val is missing or "auto" and
            // the theme resolves the name. An invalid or auto literal with no theme colour ends as
            // black.
            var color = Xml.Find(rpr, "w:color", null);
            if (color is not null)
            {
                string c = Color(Xml.WAttr(color, "val", null));
                string tc = Xml.WAttr(color, "themeColor", null);
                string rawVal = Xml.WAttr(color, "val", null);
                if (!string.IsNullOrEmpty(tc) && !string.IsNullOrEmpty(theme.Color(tc))
                    && (rawVal is null || rawVal == "auto"))
                    c = theme.Color(tc);
                d["color"] = PyX.Or(c, "000000");
            }

            // Other vertAlign values are ignored, leaving any inherited setting.
            string va = Xml.WAttr(Xml.Find(rpr, "w:vertAlign", null), "val", null);
            if (va == "superscript" || va == "subscript" || va == "baseline") d["vert_align"] = va;

            // Unlike size, position and spacing are stored even when zero, since HasValue is the
            // only test.
            double? position = Xml.HalfPoints(Xml.WAttr(Xml.Find(rpr, "w:position", null), "val", null));
            if (position.HasValue) d["position"] = position.Value;
            double? charSpacing = Xml.Twips(Xml.WAttr(Xml.Find(rpr, "w:spacing", null), "val", null));
            if (charSpacing.HasValue) d["char_spacing"] = charSpacing.Value;

            string hl = Xml.WAttr(Xml.Find(rpr, "w:highlight", null), "val", null);
            if (!string.IsNullOrEmpty(hl)) d["highlight"] = Py.Get(Highlight, hl, null);
            string shd = ReadShading(Xml.Find(rpr, "w:shd", null));
            // Run shading stands in for highlight only when no highlight key exists, including a
            // null one from an unknown highlight name.
            if (!string.IsNullOrEmpty(shd) && !d.Has("highlight")) d["highlight"] = shd;
            return d;
        }

        /// <summary>
        /// Turns a nullable double into either null or a boxed double, so Props holds a plain null
        /// that MakeParaProps skips.
        /// </summary>
        private static object Box(double? v) => v.HasValue ? v.Value : null;

        /// <summary>
        /// Treats null as off, and any other value except "0", "false" or "off" (compared
        /// case-insensitively) as on, including an empty string.
        /// </summary>
        public static bool OnOffAttr(string value)
        {
            if (value is null) return false;
            string v = value.ToLowerInvariant();
            return v != "0" && v != "false" && v != "off";
        }

        /// <summary>
        /// Builds a paragraph dictionary for one pPr, storing only what the element states, so
        /// MergePPr can layer it over inherited values.
        /// </summary>
        public static Props ReadPPr(XElement ppr)
        {
            var d = new Props();
            if (ppr is null) return d;

            string jc = Xml.WAttr(Xml.Find(ppr, "w:jc", null), "val", null);
            if (jc is not null && Align.TryGetValue(jc, out string alignment))
                d["alignment"] = alignment;

            var sp = Xml.Find(ppr, "w:spacing", null);
            if (sp is not null)
            {
                // Autospacing wins over an explicit before or after value and uses a fixed 14.
                if (OnOffAttr(Xml.WAttr(sp, "beforeAutospacing", null))) d["space_before"] = 14d;
                else if (Xml.WAttr(sp, "before", null) is not null)
                    d["space_before"] = Box(Xml.Twips(Xml.WAttr(sp, "before", null)));
                if (OnOffAttr(Xml.WAttr(sp, "afterAutospacing", null))) d["space_after"] = 14d;
                else if (Xml.WAttr(sp, "after", null) is not null)
                    d["space_after"] = Box(Xml.Twips(Xml.WAttr(sp, "after", null)));
                // beforeLines and afterLines are in hundredths of a line, taken as 12 points, and
                // override everything above. For example, beforeLines="50" gives 0.5 × 12 = 6.
                if (Xml.WAttr(sp, "beforeLines", null) is not null)
                    d["space_before"] = Xml.ToFloat(Xml.WAttr(sp, "beforeLines", null), 0d) / 100 * 12;
                if (Xml.WAttr(sp, "afterLines", null) is not null)
                    d["space_after"] = Xml.ToFloat(Xml.WAttr(sp, "afterLines", null), 0d) / 100 * 12;

                string line = Xml.WAttr(sp, "line", null);
                // A negative line value is treated as an exact height using the absolute value of
                // the Twips conversion, falling back to 12. Clearing line stops the lineRule
                // branch below from overwriting it.
                if (line is not null && line.StartsWith("-", StringComparison.Ordinal))
                {
                    d["line_rule"] = "exact";
                    d["line_spacing"] = Math.Abs(PyX.Or(Xml.Twips(line), 12d));
                    line = null;
                }
                if (line is not null)
                {
                    // An auto rule stores a multiple of single spacing, line / 240, so line="360"
                    // gives 1.5. Other rules store the Twips conversion, falling back to 12.
                    string rule = Xml.WAttr(sp, "lineRule", "auto");
                    d["line_rule"] = rule;
                    d["line_spacing"] = rule == "auto"
                        ? Xml.ToFloat(line, 240d) / 240d
                        : PyX.Or(Xml.Twips(line), 12d);
                }
            }

            var ind = Xml.Find(ppr, "w:ind", null);
            if (ind is not null)
            {
                // Reads the left/right names first, then the logical start/end names.
                string left = PyX.Or(Xml.WAttr(ind, "left", null), Xml.WAttr(ind, "start", null));
                string right = PyX.Or(Xml.WAttr(ind, "right", null), Xml.WAttr(ind, "end", null));
                if (left is not null) d["indent_left"] = Box(Xml.Twips(left));
                if (right is not null) d["indent_right"] = Box(Xml.Twips(right));
                // hanging wins over firstLine and is stored negated, so a hanging indent is a
                // negative first-line indent.
                if (Xml.WAttr(ind, "hanging", null) is not null)
                    d["indent_first"] = -PyX.NotNone(Xml.Twips(Xml.WAttr(ind, "hanging", null)), "hanging");
                else if (Xml.WAttr(ind, "firstLine", null) is not null)
                    d["indent_first"] = Box(Xml.Twips(Xml.WAttr(ind, "firstLine", null)));
            }

            foreach (var (el, prop) in ParaToggles)
            {
                bool? v = Xml.OnOff(Xml.Find(ppr, "w:" + el, null));
                if (v is not null) d[prop] = v.Value;
            }
            bool? bidi = Xml.OnOff(Xml.Find(ppr, "w:bidi", null));
            if (bidi is not null) d["bidi"] = bidi.Value;

            string outlineLvl = Xml.WAttr(Xml.Find(ppr, "w:outlineLvl", null), "val", null);
            // Only a plain numeric level from 0 to 8 is kept.
            if (outlineLvl is not null && PyX.IsDigit(outlineLvl) && PyX.Int(outlineLvl) < 9)
                d["outline_level"] = PyX.Int(outlineLvl);

            var pBdr = Xml.Find(ppr, "w:pBdr", null);
            if (pBdr is not null)
                d["_borders"] = ReadBorders(pBdr, new[] { "top", "bottom", "left", "right", "between" });

            string shd = ReadShading(Xml.Find(ppr, "w:shd", null));
            // Stores an explicit null when ReadShading returned "", so a layer can cancel
            // inherited shading in MergePPr.
            if (shd is not null) d["shading"] = shd.Length > 0 ? shd : null;

            var numPr = Xml.Find(ppr, "w:numPr", null);
            if (numPr is not null)
            {
                string numId = Xml.WAttr(Xml.Find(numPr, "w:numId", null), "val", null);
                string ilvl = Xml.WAttr(Xml.Find(numPr, "w:ilvl", null), "val", null);
                // ilvl is parsed only when it is all digits, otherwise it is null. Either part may
                // be null and is filled from the base in MergePPr.
                d["_num"] = new NumRef(numId,
                    !string.IsNullOrEmpty(ilvl) && PyX.IsDigit(ilvl) ? PyX.Int(ilvl) : null);
            }

            // Records tab changes by position rather than the final tab list. A "clear" tab stores
            // a null marker that MergePPr uses to remove an inherited stop. Tabs without a usable
            // pos are skipped, and a later tab at the same position replaces an earlier one.
            var tabs = Xml.Find(ppr, "w:tabs", null);
            if (tabs is not null)
            {
                var changes = new FloatDict<TabStop>();
                foreach (var tab in Xml.FindAll(tabs, "w:tab", null))
                {
                    double? pos = Xml.Twips(Xml.WAttr(tab, "pos", null));
                    if (pos is null) continue;
                    string kindVal = Xml.WAttr(tab, "val", "left");
                    if (kindVal == "clear") { changes[pos.Value] = null; continue; }
                    string kind = Py.Get(TabKind, kindVal, kindVal);
                    string leader = Xml.WAttr(tab, "leader", null);
                    changes[pos.Value] = new TabStop(pos.Value, kind,
                        leader is null || leader == "none" ? null : leader);
                }
                d["_tab_changes"] = changes;
            }
            return d;
        }

        /// <summary>
        /// Overlays a paragraph layer on a base: plain keys from the layer replace the base's,
        /// including explicit nulls. Tab changes, borders and numbering are combined rather than
        /// replaced, and new tab and border dictionaries are built instead of editing the base's.
        /// The result's _tabs is the cumulative tab list, so layers must be applied in order from
        /// base to most specific.
        /// </summary>
        public static Props MergePPr(Props base_, Props layer)
        {
            var r = new Props(base_);
            foreach (var kv in layer)
            {
                if (kv.Key != "_tab_changes" && kv.Key != "_borders" && kv.Key != "_num")
                    r[kv.Key] = kv.Value;
            }
            if (layer.TryGetValue("_tab_changes", out object layerChanges))
            {
                var changes = (FloatDict<TabStop>)layerChanges;
                FloatDict<TabStop> tabs = base_.TryGetValue("_tabs", out object b)
                    ? new FloatDict<TabStop>((FloatDict<TabStop>)b)
                    : new FloatDict<TabStop>();
                // If the base has stops at 36 and 72 and the layer clears 36 and adds 108, the
                // result holds 72 and 108.
                foreach (var kv in changes.Items)
                {
                    if (kv.Value == null) tabs.Remove(kv.Key);   // clear
                    else tabs[kv.Key] = kv.Value;
                }
                r["_tabs"] = tabs;
            }
            if (layer.TryGetValue("_borders", out object layerBorders))
            {
                var lb = (Dictionary<string, Border>)layerBorders;
                var borders = base_.TryGetValue("_borders", out object bBorders)
                    ? new Dictionary<string, Border>((Dictionary<string, Border>)bBorders)
                    : new Dictionary<string, Border>();
                // Borders merge side by side. A null side from the layer replaces the base's
                // border for that side.
                foreach (var kv in lb) borders[kv.Key] = kv.Value;
                r["_borders"] = borders;
            }
            if (layer.TryGetValue("_num", out object layerNum))
            {
                var ln = (NumRef)layerNum;
                NumRef prev = base_.TryGetValue("_num", out object bNum) ? (NumRef)bNum : new NumRef(null, null);
                // A layer that gives only ilvl keeps the base's numId, and the reverse.
                r["_num"] = new NumRef(ln.Id ?? prev.Id, ln.Lvl ?? prev.Lvl);
            }
            return r;
        }

        /// <summary>
        /// Copies only the recognised keys. Underscore keys such as _hidden and _ea_font are
        /// ignored, and the casts match the types ReadRPr stores. Colour is the only property given
        /// a default.
        /// </summary>
        public static RunProps MakeRunProps(Props d)
        {
            var rp = new RunProps();
            foreach (var kv in d)
            {
                switch (kv.Key)
                {
                    case "font": rp.Font = (string)kv.Value; break;
                    case "size": rp.Size = (double)kv.Value; break;
                    case "bold": rp.Bold = (bool)kv.Value; break;
                    case "italic": rp.Italic = (bool)kv.Value; break;
                    case "underline": rp.Underline = (bool)kv.Value; break;
                    case "double_underline": rp.DoubleUnderline = (bool)kv.Value; break;
                    case "strike": rp.Strike = (bool)kv.Value; break;
                    case "color": rp.Color = (string)kv.Value; break;
                    case "caps": rp.Caps = (bool)kv.Value; break;
                    case "small_caps": rp.SmallCaps = (bool)kv.Value; break;
                    case "vert_align": rp.VertAlign = (string)kv.Value; break;
                    case "position": rp.Position = (double)kv.Value; break;
                    case "char_spacing": rp.CharSpacing = (double)kv.Value; break;
                    case "highlight": rp.Highlight = (string)kv.Value; break;
                    case "rtl": rp.Rtl = (bool)kv.Value; break;
                    case "cs_font": rp.CsFont = (string)kv.Value; break;
                    case "cs_size": rp.CsSize = (double?)kv.Value; break;
                    case "cs_bold": rp.CsBold = (bool?)kv.Value; break;
                    case "cs_italic": rp.CsItalic = (bool?)kv.Value; break;
                }
            }
            if (rp.Color is null) rp.Color = "000000";
            return rp;
        }

        /// <summary>
        /// Skips null values, so properties cleared by a layer fall back to ParagraphProps
        /// defaults.
        /// </summary>
        public static ParagraphProps MakeParaProps(Props d, string styleId)
        {
            var pp = new ParagraphProps();
            foreach (var kv in d)
            {
                if (kv.Value is null) continue;
                switch (kv.Key)
                {
                    case "alignment": pp.Alignment = (string)kv.Value; break;
                    case "space_before": pp.SpaceBefore = (double)kv.Value; break;
                    case "space_after": pp.SpaceAfter = (double)kv.Value; break;
                    case "line_rule": pp.LineRule = (string)kv.Value; break;
                    case "line_spacing": pp.LineSpacing = (double)kv.Value; break;
                    case "indent_left": pp.IndentLeft = (double)kv.Value; break;
                    case "indent_right": pp.IndentRight = (double)kv.Value; break;
                    case "indent_first": pp.IndentFirst = (double)kv.Value; break;
                    case "page_break_before": pp.PageBreakBefore = (bool)kv.Value; break;
                    case "keep_next": pp.KeepNext = (bool)kv.Value; break;
                    case "keep_lines": pp.KeepLines = (bool)kv.Value; break;
                    case "contextual_spacing": pp.ContextualSpacing = (bool)kv.Value; break;
                    case "widow_control": pp.WidowControl = (bool)kv.Value; break;
                    case "shading": pp.Shading = (string)kv.Value; break;
                    case "outline_level": pp.OutlineLevel = (int?)kv.Value; break;
                    case "bidi": pp.Bidi = (bool)kv.Value; break;
                }
            }
            pp.StyleId = styleId;
            // Tabs come only from the merged _tabs key, sorted by ascending position. A dictionary
            // taken straight from ReadPPr holds only _tab_changes and therefore yields no tabs.
            pp.Tabs = d.TryGetValue("_tabs", out object tabsObj) && tabsObj is not null
                ? PyX.Sort(((FloatDict<TabStop>)tabsObj).Values.Select(t => t), (TabStop x, TabStop y) => x.Pos < y.Pos)
                : new List<TabStop>();
            var borders = new Dictionary<string, Border>();
            if (d.TryGetValue("_borders", out object bObj) && bObj is not null)
            {
                // Null entries from nil or none borders are dropped, so the side has no border.
                foreach (var kv in (Dictionary<string, Border>)bObj) if (kv.Value is not null) borders[kv.Key] = kv.Value;
            }
            pp.Borders = borders;
            return pp;
        }
    }
}
