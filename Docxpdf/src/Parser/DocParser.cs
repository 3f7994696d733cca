/*
 * Turns a word-processing package into a Document model. The constructor must load the theme, then
 * the styles, then the numbering, because each one takes the one before it. Parse walks the main
 * body's children through one PartParser and collects blocks in _current. A paragraph that carries
 * its own sectPr closes a section, and the body-level sectPr closes the last one. The section
 * list, current block list and inherited header and footer maps are reset on every Parse and
 * changed only by CloseSection. The header cache keeps its entries across calls. Document-wide
 * settings, core properties and notes are read after the sections are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Docxpdf.Model;

namespace Docxpdf.Parser
{
    /// <summary>
    /// Top level: package → theme → styles → sections + header/footer cache.
    /// </summary>
    internal sealed class DocParser
    {
        public readonly Package Pkg;
        public readonly string Main;
        public readonly Theme Theme;
        public readonly StyleSheet Styles;
        public readonly Numbering Numbering;
        public readonly XElement Settings;
        /// <summary>
        /// Filled only through WarnOnce, and the same list instance is handed to the returned
        /// Document.
        /// </summary>
        public readonly List<string> Warnings = new List<string>();
        private readonly HashSet<string> _warned = new HashSet<string>();
        /// <summary>
        /// Keyed by the resolved part target, so sections that point to the same header or footer
        /// part share one block list instance.
        /// </summary>
        private readonly Dictionary<string, List<Block>> _headerCache = new Dictionary<string, List<Block>>();
        private List<Section> _sections = new List<Section>();
        private List<Block> _current = new List<Block>();
        /// <summary>
        /// Running map from reference type (such as "default") to blocks. It is carried from
        /// section to section so that types a section leaves out keep the previous section's
        /// content.
        /// </summary>
        private Dictionary<string, List<Block>> _inheritedHeaders = new Dictionary<string, List<Block>>();

        private Dictionary<string, List<Block>> _inheritedFooters = new Dictionary<string, List<Block>>();
        public DocParser(ZipPackage zf)
        {
            Pkg = new Package(zf);
            Main = Pkg.MainPart();
            // The order is required: StyleSheet takes the Theme and Numbering takes the
            // StyleSheet. A missing part reaches these constructors as null.
            Theme = new Theme(ReadPartOfType("/theme"));
            Styles = new StyleSheet(ReadPartOfType("/styles"), Theme);
            Numbering = new Numbering(ReadPartOfType("/numbering"), Styles);
            byte[] s = ReadPartOfType("/settings");
            // Settings stays null when the settings part is missing or empty, and every later
            // settings lookup checks for that.
            Settings = s != null && s.Length > 0 ? Xml.ParseXml(ReadPartOfType("/settings")) : null;
        }

        public void WarnOnce(string key, string message)
        {
            // HashSet.Add returns false for a key it already holds, so only the first message per
            // key is recorded, even if later messages under that key differ.
            if (_warned.Add(key)) Warnings.Add(message);
        }

        public Document Parse()
        {
            byte[] data = Pkg.Read(Main);
            if (data == null) throw new PyError("argument of type 'NoneType' is not iterable");
            XElement root = Xml.ParseXml(data);
            List<XElement> bodies = Xml.FindAll(root, "w:body");
            XElement body = bodies.Count > 0 ? bodies[0] : null;
            // Children of any extra w:body elements are appended, in order, to the first body so
            // that they are parsed as one sequence. When there are two or more bodies, body is
            // never null here.
            for (int i = 1; i < bodies.Count; i++)
                foreach (XElement child in bodies[i].Elements().ToList())
                {
                    // XContainer.Add copies an element that still has a parent, so the child is
                    // detached first to move it. The ToList snapshot keeps the enumeration valid
                    // while the tree changes.
                    child.Remove();
                    body.Add(child);
                }
            PartParser bp = new PartParser(this, Main);
            // Resetting here lets Parse run more than once. _headerCache is deliberately not
            // cleared.
            _sections = new List<Section>();
            _current = new List<Block>();
            _inheritedHeaders = new Dictionary<string, List<Block>>();
            _inheritedFooters = new Dictionary<string, List<Block>>();
            if (body != null)
                foreach (XElement child in body.Elements().ToList())
                {
                    // The body-level sectPr is not content; it is used below to close the final
                    // section.
                    if (child.Name == Xml.W("sectPr")) continue;
                    // The paragraph's blocks are added before its sectPr is checked, so a
                    // paragraph that ends a section belongs to the section it ends.
                    _current.AddRange(bp.Block(child));
                    if (child.Name == Xml.W("p"))
                    {
                        XElement sp = Xml.Find(child, "w:pPr/w:sectPr");
                        if (sp != null) CloseSection(sp);
                    }
                }

            CloseSection(body != null ? Xml.Find(body, "w:sectPr") : null);
            // Drops a trailing empty section, such as when the last paragraph carries a sectPr and
            // the body sectPr follows with nothing between them. The count check ensures at least
            // one section always remains.
            if (_sections.Count > 1 && _sections[_sections.Count - 1].Blocks.Count == 0)
                _sections.RemoveAt(_sections.Count - 1);
            (string title, string author) props = CoreProperties();
            var defaultTabValue = DefaultTab();
            // Only the presence of the element is tested; its val attribute is ignored.
            bool evenOddValue = Settings != null && Xml.Find(Settings, "w:evenAndOddHeaders") != null;
            int compatModeValue = CompatMode();
            var footnoteFormat = NoteFormat("footnote", body);
            var endnoteFormat = NoteFormat("endnote", body);
            var footnotesValue = Notes("/footnotes", "footnote");
            var endnotesValue = Notes("/endnotes", "endnote");
            return new Document(_sections)
            {
                Warnings = Warnings,
                Title = props.title,
                Author = props.author,
                DefaultTab = defaultTabValue,
                EvenOddHeaders = evenOddValue,
                CompatMode = compatModeValue,
                FootnoteFormat = footnoteFormat.fmt,
                FootnoteStart = footnoteFormat.start,
                EndnoteFormat = endnoteFormat.fmt,
                EndnoteStart = endnoteFormat.start,
                Footnotes = footnotesValue,
                Endnotes = endnotesValue
            };
        }

        // ---------------------------------------------------------- sections
        private void CloseSection(XElement sectPr)
        {
            Section sect = new Section(PageSetupOf(sectPr)) { Blocks = PartParser.AttachFrames(_current) };
            if (sectPr != null)
            {
                // A missing w:type means the section starts on a new page ("nextPage").
                sect.Start = Xml.WAttr(Xml.Find(sectPr, "w:type"), "val", "nextPage");
                sect.Columns = ColumnsOf(Xml.Find(sectPr, "w:cols"));
                XElement tpg = Xml.Find(sectPr, "w:titlePg");
                var t = tpg != null ? Xml.WAttr(tpg, "val", "1") : null;
                // A titlePg with no val counts as on. Only "0" or "false" turn it off, so
                // val="off" would still give true.
                sect.TitlePage = tpg != null && !(t == "0" || t == "false");
                XElement pb = Xml.Find(sectPr, "w:pgBorders");
                if (pb != null)
                {
                    var bx = new Dictionary<string, Border>();
                    foreach (var kv in StyleReader.ReadBorders(pb, new[] { "top", "bottom", "left", "right" }))
                        if (kv.Value != null) bx[kv.Key] = kv.Value;
                    sect.PageBorders = bx;
                    sect.PageBorderFrom = Xml.WAttr(pb, "offsetFrom", "text");
                }

                XElement pn = Xml.Find(sectPr, "w:pgNumType");
                if (pn != null)
                {
                    string start = Xml.WAttr(pn, "start") ?? "";
                    // Only a non-empty all-digit start is applied; otherwise PageNumberStart keeps
                    // its default.
                    if (start != "" && PyX.IsDigit(start)) sect.PageNumberStart = PyX.Int(start);
                    sect.PageNumberFormat = Xml.WAttr(pn, "fmt", "decimal");
                }

                // Headers and footers are handled the same way. inherited is the shared field
                // itself, so the updates below persist into later sections.
                foreach ((string which, var inherited, var target) in new[]
                    { ("headerReference", _inheritedHeaders, sect.Headers),
                      ("footerReference", _inheritedFooters, sect.Footers) })
                {
                    foreach (XElement r in Xml.FindAll(sectPr, "w:" + which))
                    {
                        string kind = Xml.WAttr(r, "type", "default");
                        // A new reference replaces the running entry for its type, and a missing
                        // type attribute is treated as "default".
                        inherited[kind] = HeaderFooter(Xml.Get(r, Xml.Q("r", "id")));
                    }
                      // unspecified types inherit from the previous section
                        foreach (var kv in inherited) target[kv.Key] = kv.Value;
                }
            }
            else
            {
                // With no sectPr at all, the section simply inherits every header and footer type
                // seen so far.
                foreach (var kv in _inheritedHeaders) sect.Headers[kv.Key] = kv.Value;
                foreach (var kv in _inheritedFooters) sect.Footers[kv.Key] = kv.Value;
            }

            _sections.Add(sect);
            // A fresh list is started so the blocks just handed to sect are not shared with the
            // next section.
            _current = new List<Block>();
        }

        private List<Block> HeaderFooter(string rid)
        {
            Rel r = Pkg.Rel(Main, rid);
            // An unresolved relationship id gives an empty list, and that result is not cached.
            if (r == null) return new List<Block>();
            string target = r.Target;
            if (_headerCache.TryGetValue(target, out List<Block> cached)) return cached;
            byte[] d = Pkg.Read(target);
            List<Block> blocks = d != null && d.Length > 0
                ? new PartParser(this, target).ParseBlocks(Xml.ParseXml(d))
                : new List<Block>();
            // Empty results are cached as well, so an empty or unreadable part is read only once.
            _headerCache[target] = blocks;
            return blocks;
        }

        private Dictionary<string, List<Block>> Notes(string suffix, string kind)
        {
            var notes = new Dictionary<string, List<Block>>();
            string part = Pkg.PartOfType(Main, suffix);
            byte[] data = part != null ? Pkg.Read(part) : null;
            if (data == null || data.Length == 0) return notes;
            PartParser bp = new PartParser(this, part);
            foreach (XElement n in Xml.FindAll(Xml.ParseXml(data), "w:" + kind))
            {
                string t = Xml.WAttr(n, "type");
                // Separator and notice notes are layout artifacts, not note content, so they are
                // not keyed by id.
                if (t == "separator" || t == "continuationSeparator" || t == "continuationNotice") continue;
                notes[PyX.K(Xml.WAttr(n, "id"))] = bp.ParseBlocks(n);
            }

            return notes;
        }

        // ---------------------------------------------------------- properties
        private PageSetup PageSetupOf(XElement sectPr)
        {
            PageSetup ps = new PageSetup();
            if (sectPr == null) return ps;
            XElement pgsz = Xml.Find(sectPr, "w:pgSz");
            if (pgsz != null)
            {
                // When the attribute is absent or cannot be parsed, PyX.Or keeps PageSetup's
                // default size.
                ps.Width = PyX.Or(Xml.Twips(Xml.WAttr(pgsz, "w")), ps.Width);
                ps.Height = PyX.Or(Xml.Twips(Xml.WAttr(pgsz, "h")), ps.Height);
                // Swaps only when the size is still portrait. For example, w=12240 h=15840 with
                // orient="landscape" becomes 15840 by 12240, while sizes already given as
                // landscape are left alone.
                if (Xml.WAttr(pgsz, "orient") == "landscape" && ps.Width < ps.Height)
                {
                    double w = ps.Width;
                    double h = ps.Height;
                    ps.Width = h;
                    ps.Height = w;
                }
            }

            XElement pgmar = Xml.Find(sectPr, "w:pgMar");
            if (pgmar != null)
            {
                foreach (string side in new[] { "top", "bottom", "left", "right" })
                {
                    var v = Xml.Twips(Xml.WAttr(pgmar, side));
                    if (v.HasValue)
                    {
                        // Negative margins, which are allowed in the markup, are stored as
                        // positive distances.
                        var abs = Math.Abs(v.Value);
                        switch (side)
                        {
                            case "top": ps.MarginTop = abs; break;
                            case "bottom": ps.MarginBottom = abs; break;
                            case "left": ps.MarginLeft = abs; break;
                            default: ps.MarginRight = abs; break;
                        }
                    }
                }

                var gutter = Xml.Twips(Xml.WAttr(pgmar, "gutter")) ?? 0;
                // The gutter is always added to the left margin; the section's text direction is
                // not consulted.
                ps.MarginLeft += gutter;
                var hd = Xml.Twips(Xml.WAttr(pgmar, "header"));
                if (hd.HasValue) ps.HeaderDistance = hd.Value;
                var fd = Xml.Twips(Xml.WAttr(pgmar, "footer"));
                if (fd.HasValue) ps.FooterDistance = fd.Value;
            }

            return ps;
        }

        private Columns ColumnsOf(XElement cols)
        {
            Columns c = new Columns();
            if (cols == null) return c;
            string num = Xml.WAttr(cols, "num");
            // Count is 1 unless num is a positive all-digit string.
            c.Count = !string.IsNullOrEmpty(num) && PyX.IsDigit(num) && PyX.Int(num) > 0 ? PyX.Int(num) : 1;
            // An absent space gives 36. A present but unparseable value gives NaN rather than the
            // default.
            c.Space = !string.IsNullOrEmpty(Xml.WAttr(cols, "space"))
                ? (Xml.Twips(Xml.WAttr(cols, "space")) ?? double.NaN)
                : 36;
            string sep = Xml.WAttr(cols, "sep");
            c.Separator = sep == "1" || sep == "true" || sep == "on";
            List<XElement> colEls = Xml.FindAll(cols, "w:col");
            string equal = Xml.WAttr(cols, "equalWidth");
            // Per-column widths are used only when equalWidth is explicitly off and w:col children
            // exist. Count then becomes the number of w:col elements, overriding num.
            if (colEls.Count > 0 && (equal == "0" || equal == "false" || equal == "off"))
            {
                c.Widths = colEls.Select(col => Xml.Twips(Xml.WAttr(col, "w")) ?? 0.0).ToList();
                c.Spaces = colEls.Select(col => Xml.Twips(Xml.WAttr(col, "space")) ?? 0.0).ToList();
                c.Count = colEls.Count;
            }

            return c;
        }

        private (string fmt, int start) NoteFormat(string kind, XElement body)
        {
            var scopes = new List<XElement>();
            // Scopes are applied in order, so the final section's settings override the
            // document-wide settings. A scope that is not found is added as null and skipped
            // below.
            if (Settings != null) scopes.Add(Xml.Find(Settings, "w:" + kind + "Pr"));
            if (body != null) scopes.Add(Xml.Find(body, "w:sectPr/w:" + kind + "Pr"));
            // The defaults are decimal for footnotes and lowerRoman for endnotes, and numbering
            // starts at 1.
            string fmt = kind == "footnote" ? "decimal" : "lowerRoman";
            int start = 1;
            foreach (XElement s in scopes)
            {
                if (s == null) continue;
                string f = Xml.WAttr(Xml.Find(s, "w:numFmt"), "val");
                if (!string.IsNullOrEmpty(f)) fmt = f;
                string st = Xml.WAttr(Xml.Find(s, "w:numStart"), "val");
                if (!string.IsNullOrEmpty(st) && PyX.IsDigit(st)) start = PyX.Int(st);
            }

            return (fmt, start);
        }

        private int CompatMode()
        {
            // 12 is the fallback when there are no settings or no numeric compatibilityMode entry.
            if (Settings == null) return 12;
            foreach (XElement cs in Xml.FindAll(Settings, "w:compat/w:compatSetting"))
            {
                if (Xml.WAttr(cs, "name") == "compatibilityMode")
                {
                    string v = Xml.WAttr(cs, "val", "");
                    if (PyX.IsDigit(v)) return PyX.Int(v);
                }
            }

            return 12;
        }

        private double DefaultTab()
        {
            if (Settings != null)
            {
                double? t = Xml.Twips(Xml.WAttr(Xml.Find(Settings, "w:defaultTabStop"), "val"));
                // A missing, zero or negative default tab stop falls back to 36.
                if (PyX.Truthy(t) && t > 0) return t.Value;
            }

            return 36;
        }

        private (string title, string author) CoreProperties()
        {
            // The core-properties part is looked up with an empty source part, with
            // docProps/core.xml as the fallback path.
            string part = PyX.Or(Pkg.PartOfType("", "/core-properties"), "docProps/core.xml");
            byte[] data = Pkg.Read(part);
            if (data == null || data.Length == 0) return (null, null);
            XElement root = Xml.ParseXml(data);
            XNamespace dc = "http://purl.org/dc/elements/1.1/";
            string Field(string local)
            {
                XElement el = root.Element(dc + local);
                // A present element with no text gives "", an absent one gives null, and both end
                // up as null at the return below.
                return el != null ? (Xml.Text(el) ?? "") : null;
            }

            string title = Field("title");
            string author = Field("creator");
            return (string.IsNullOrEmpty(title) ? null : title, string.IsNullOrEmpty(author) ? null : author);
        }

        private byte[] ReadPartOfType(string suffix)
        {
            string part = Pkg.PartOfType(Main, suffix);
            // Returns null when the main part has no related part with this suffix.
            return part != null ? Pkg.Read(part) : null;
        }
    }
}
