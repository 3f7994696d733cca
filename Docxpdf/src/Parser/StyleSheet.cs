/*
 * Turns the style part of a WordprocessingML document into merged paragraph and run property sets.
 * Load reads the document defaults and indexes every style by id. Chain follows basedOn links to
 * list a style's ancestry root-first. StyleProps and TableStyle fold that list into properties and
 * cache the result per style. ParagraphLayers and RunProps then stack these results with table
 * layers, numbering and direct formatting, and the Theme passed in is used when run properties are
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Xml.Linq;
using System.Xml;
using System.Xml.XPath;
using Docxpdf.Util;
using static Docxpdf.Util.Py;

namespace Docxpdf.Parser
{

    internal sealed class StyleSheet
    {
        public readonly Theme Theme;
        public string DefaultParaStyle;
        public string DefaultTableStyle;
        private readonly Dictionary<string, XElement> _styles = new Dictionary<string, XElement>();
        public Props DefaultPPr = new Props();
        /// <summary>
        /// Results are keyed by PyX.K(styleId), so repeat lookups return the same (ppr, rpr) tuple
        /// without walking the chain again.
        /// </summary>
        private readonly Dictionary<string, (Props, Props)> _cache = new Dictionary<string, (Props, Props)>();
        private readonly Dictionary<string, TableStyleInfo> _tableCache = new Dictionary<string, TableStyleInfo>();

        /// <summary>
        /// These are the fallback run defaults. Load applies the document's rPrDefault on top with
        /// Update, so any key the document does not set keeps its value here.
        /// </summary>
        public Props DefaultRPr = new Props { ["font"] = "Times New Roman", ["size"] = 10.0 };

        public StyleSheet(byte[] stylesXml, Theme theme)
        {
            Theme = theme;
            if (stylesXml != null && stylesXml.Length > 0)
                Load(Xml.ParseXml(stylesXml));
        }

        private void Load(XElement root)
        {
            var defaults = Xml.Find(root, "w:docDefaults");
            if (defaults != null)
            {
                var rpr = Xml.Find(defaults, "w:rPrDefault/w:rPr");
                var ppr = Xml.Find(defaults, "w:pPrDefault/w:pPr");
                DefaultRPr.Update(StyleReader.ReadRPr(rpr, Theme));
                // Paragraph properties are combined through MergePPr throughout this class, while
                // run properties use plain Update.
                DefaultPPr = StyleReader.MergePPr(DefaultPPr, StyleReader.ReadPPr(ppr));
            }
            foreach (var s in Xml.FindAll(root, "w:style"))
            {
                var sid = Xml.WAttr(s, "styleId");
                // A style without an id is skipped. A later style with the same id replaces the
                // earlier one.
                if (string.IsNullOrEmpty(sid)) continue;
                _styles[sid] = s;
                // If several styles of one type are flagged as default, the last one read wins.
                if (StyleReader.OnOffAttr(Xml.WAttr(s, "default")))
                {
                    if (Xml.WAttr(s, "type") == "paragraph") DefaultParaStyle = sid;
                    else if (Xml.WAttr(s, "type") == "table") DefaultTableStyle = sid;
                }
            }
        }

        public bool HasStyle(string id) => id != null && _styles.ContainsKey(id);

        /// <summary>
        /// Walks basedOn links starting at styleId. It stops at an empty id, an id with no style,
        /// or an id already seen, so a cycle ends the walk. The list is reversed so the root comes
        /// first and later merges let derived styles override their bases. Example: Heading1
        /// basedOn Normal gives [Normal, Heading1].
        /// </summary>
        private List<XElement> Chain(string styleId)
        {
            var chain = new List<XElement>();
            var seen = new HashSet<string>();
            while (!string.IsNullOrEmpty(styleId) && _styles.ContainsKey(styleId) && !seen.Contains(styleId))
            {
                seen.Add(styleId);
                var s = _styles[styleId];
                chain.Add(s);
                styleId = Xml.WAttr(Xml.Find(s, "w:basedOn"), "val");
            }
            chain.Reverse();
            return chain;
        }

        public (Props, Props) StyleProps(string styleId)
        {
            var key = PyX.K(styleId);
            if (!_cache.TryGetValue(key, out var cached))
            {
                var ppr = new Props();
                var rpr = new Props();
                // An unknown or null id yields an empty chain, so both cached Props stay empty.
                foreach (var el in Chain(styleId))
                {
                    ppr = StyleReader.MergePPr(ppr, StyleReader.ReadPPr(Xml.Find(el, "w:pPr")));
                    rpr.Update(StyleReader.ReadRPr(Xml.Find(el, "w:rPr"), Theme));
                }
                cached = (ppr, rpr);
                _cache[key] = cached;
            }
            return cached;
        }

        public string ParagraphStyleId(XElement ppr)
        {
            if (ppr != null)
            {
                var id = Xml.WAttr(Xml.Find(ppr, "w:pStyle"), "val");
                // A pStyle that names an undefined style falls back to DefaultParaStyle, which can
                // itself be null.
                if (id != null && _styles.ContainsKey(id)) return id;
            }
            return DefaultParaStyle;
        }

        /// Computed (styleId, ppr, rpr, numbering layer) for a paragraph.
        public (string, Props, Props, (Props, (string, int))?) ParagraphLayers(
            XElement ppr,
            List<(Props, Props)> tableLayers,
            Func<string, int, (Props, (string, int))?> numbering)
        {
            var styleId = ParagraphStyleId(ppr);
            Props pprBase, rprBase;
            (pprBase, rprBase) = StyleProps(styleId);
            var direct = StyleReader.ReadPPr(ppr);
            // Priority runs from lowest to highest: document defaults, the table layers in list
            // order, the paragraph style, the numbering level, then direct pPr. Run properties
            // only get the defaults, the table layers and the style's rPr.
            Props pprFull = new Props(DefaultPPr);
            Props rprFull = new Props(DefaultRPr);
            if (tableLayers != null)
            {
                foreach (var (tstp, tstr) in tableLayers)
                {
                    pprFull = StyleReader.MergePPr(pprFull, tstp);
                    rprFull.Update(tstr);
                }
            }
            pprFull = StyleReader.MergePPr(pprFull, pprBase);
            // The numbering reference comes from the style merged with direct pPr, so a direct
            // numPr overrides the style's one. Id "0" turns numbering off, and a missing level
            // counts as 0.
            var numUsed = StyleReader.MergePPr(pprBase, direct).Val("_num") as NumRef;
            (Props, (string, int))? numLayer = null;
            if (numUsed != null && numbering != null && numUsed.Id != null && numUsed.Id != "0")
            {
                numLayer = numbering(numUsed.Id, numUsed.Lvl ?? 0);
                // A null result from the callback leaves pprFull unchanged, but numLayer is still
                // returned as null.
                if (numLayer != null)
                    pprFull = StyleReader.MergePPr(pprFull, numLayer.Value.Item1);
            }
            pprFull = StyleReader.MergePPr(pprFull, direct);
            // The style's rPr goes in after the table layers, so paragraph style settings beat
            // table style settings.
            rprFull.Update(rprBase);
            return (styleId, pprFull, rprFull, numLayer);
        }

        public (Docxpdf.Model.RunProps, bool) RunProps(Props runBase, XElement rpr)
        {
            var merged = new Props(runBase);
            if (rpr != null)
            {
                var rstyle = Xml.WAttr(Xml.Find(rpr, "w:rStyle"), "val");
                // The character style is resolved through its full basedOn chain and applied
                // before the direct rPr, so direct settings win.
                if (!string.IsNullOrEmpty(rstyle)) merged.Update(StyleProps(rstyle).Item2);
                merged.Update(StyleReader.ReadRPr(rpr, Theme));
            }
            var rp = StyleReader.MakeRunProps(merged);
            // Hidden is true only when "_hidden" holds the bool true.
            bool hidden = merged.Val("_hidden") is bool h && h;
            return (rp, hidden);
        }

        /// Resolve a table style chain into its contributions.
        public TableStyleInfo TableStyle(string styleId)
        {
            // A null or unknown id falls back to DefaultTableStyle. If that is null too, the chain
            // is empty and an empty TableStyleInfo is cached under that key.
            if (styleId == null || !_styles.ContainsKey(styleId))
            {
                styleId = DefaultTableStyle;
            }
            var key = PyX.K(styleId);
            if (_tableCache.TryGetValue(key, out var cached)) return cached;
            var info = new TableStyleInfo();
            foreach (var el in Chain(styleId))
            {
                var tpr = Xml.Find(el, "w:tblPr");
                if (tpr != null) info.TblPr.Add(tpr);
                var tcpr = Xml.Find(el, "w:tcPr");
                if (tcpr != null) info.TcPr.Add(tcpr);
                info.PPr = StyleReader.MergePPr(info.PPr, StyleReader.ReadPPr(Xml.Find(el, "w:pPr")));
                info.RPr.Update(StyleReader.ReadRPr(Xml.Find(el, "w:rPr"), Theme));
                // Conditional blocks are grouped by their type attribute across the whole chain.
                // For a repeated type, pPr is merged, rPr is updated on a new copy, and tcPr
                // elements are appended in root-first order.
                foreach (var cnd in Xml.FindAll(el, "w:tblStylePr"))
                {
                    var cond = PyX.K(Xml.WAttr(cnd, "type"));
                    Props condPPr;
                    Props condRPr;
                    List<XElement> condTcPrs;
                    if (info.Conditional.TryGetValue(cond, out var existing))
                    {
                        condPPr = existing.Item1;
                        condRPr = existing.Item2;
                        condTcPrs = existing.Item3;
                    }
                    else
                    {
                        condPPr = new Props();
                        condRPr = new Props();
                        condTcPrs = new List<XElement>();
                    }
                    condPPr = StyleReader.MergePPr(condPPr, StyleReader.ReadPPr(Xml.Find(cnd, "w:pPr")));
                    var mergedRPr = new Props(condRPr);
                    mergedRPr.Update(StyleReader.ReadRPr(Xml.Find(cnd, "w:rPr"), Theme));
                    var tcnd = Xml.Find(cnd, "w:tcPr");
                    var mergedTcPrs = new List<XElement>(condTcPrs);
                    if (tcnd != null) mergedTcPrs.Add(tcnd);
                    info.Conditional[cond] = (condPPr, mergedRPr, mergedTcPrs);
                }
            }
            _tableCache[key] = info;
            return info;
        }
    }
}
