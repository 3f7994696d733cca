/*
 * Turns the child elements of one WordprocessingML story container into a list of Block objects.
 * Paragraphs become Paragraph blocks whose inlines come from Collect and Run. Tables become Table
 * blocks whose cells recurse back through ParseBlocks with the table style's layers. Wrappers such
 * as sdt, customXml, ins and alternate content are unwrapped in place. A stack of FieldState
 * objects and the display-math flag live on the instance and are not cleared between paragraphs,
 * so one PartParser must parse its part sequentially, in document order. After each container is
 * parsed, AttachFrames regroups paragraphs that carry w:framePr into Floating objects anchored on
 * a neighbouring paragraph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Docxpdf.Model;
using Docxpdf.Util;

namespace Docxpdf.Parser
{
    /// <summary>Parses one story part (body, header, footer, footnotes) into blocks, resolving
    /// numbering, styles, fields, drawings and tables.</summary>
    internal sealed class PartParser
    {
        /// <summary>
        /// Owning document parser; its package resolves relationships, its Numbering produces list
        /// labels and indentation, and its WarnOnce receives this part's warnings.
        /// </summary>
        public readonly DocParser Doc;
        /// <summary>
        /// Package path of this story part; every relationship id found here is resolved against it
        /// through Doc.Pkg.Rel.
        /// </summary>
        public readonly string Part;
        public readonly StyleSheet Styles;
        public readonly Theme Theme;
        /// <summary>
        /// Built once per part and handed this parser, so drawing handling works against the same
        /// part and document.
        /// </summary>
        public readonly DrawingReader Drawings;
        /// <summary>
        /// Set by MathRun when an m:oMathPara is typeset; Paragraph clears it before collecting and
        /// reads it afterwards to decide the paragraph's alignment.
        /// </summary>
        private bool _displayMath;
        private static readonly XNamespace W = Xml.WNs;
        /// <summary>
        /// Stack of open complex fields, innermost last: fldChar begin pushes, separate moves the
        /// top into its result phase, end pops. Nothing resets it per paragraph, so a field
        /// spanning paragraphs keeps hiding or linking text until its end marker.
        /// </summary>
        private readonly List<FieldState> _fields = new List<FieldState>();

        public PartParser(DocParser doc, string part)
        {
            Doc = doc; Part = part; Styles = doc.Styles; Theme = doc.Theme;
            Drawings = new DrawingReader(this);
        }

        public void WarnOnce(string key, string message) { Doc.WarnOnce(key, message); }

        /// <summary>
        /// Resolves a relationship id of this part to the bytes of its target in the package.
        /// Returns null for an empty id, an unknown relationship or an external target, and only
        /// the external case warns.
        /// </summary>
        public byte[] LoadRelBytes(string rid)
        {
            if (string.IsNullOrEmpty(rid)) return null;
            var rel = Doc.Pkg.Rel(Part, rid);
            if (rel is null) return null;
            if (rel.External) { WarnOnce("linked", "Linked (external) images are not embedded."); return null; }
            return Doc.Pkg.Read(rel.Target);
        }
        /// <summary>
        /// Same lookup without reading the package: yields the target string, or null when the id
        /// is empty or unresolved; external targets are returned like internal ones.
        /// </summary>
        public string RelTarget(string rid)
        {
            var rel = string.IsNullOrEmpty(rid) ? null : Doc.Pkg.Rel(Part, rid);
            return rel?.Target;
        }

        /// <summary>
        /// tableLayers carries a table style's paragraph and run property layers down into cell
        /// paragraphs and is null outside tables. Frames are grouped only after every child is
        /// parsed, because a frame group needs to see the block that follows it.
        /// </summary>
        public List<Block> ParseBlocks(XElement container, List<(Props pPr, Props rPr)> tableLayers = null)
        {
            var blocks = new List<Block>();
            foreach (var child in container.Elements().ToList())
                blocks.AddRange(Block(child, tableLayers));
            return AttachFrames(blocks);
        }

        /// <summary>
        /// Each element yields zero or more blocks so wrappers can splice their contents in place;
        /// any element not matched below yields an empty list.
        /// </summary>
        public List<Block> Block(XElement child, List<(Props pPr, Props rPr)> tableLayers = null)
        {
            var tag = child.Name;
            if (tag == W + "p") return Paragraph(child, tableLayers);
            if (tag == W + "tbl") return new List<Block> { Table(child) };
            if (tag == W + "sdt")
            {
                // Only the content of a structured document tag is kept, its sdtPr is ignored, and
                // an sdt with no sdtContent contributes nothing.
                var content = Xml.Find(child, "w:sdtContent");
                if (content is null) return new List<Block>();
                return ParseBlocks(content, tableLayers);
            }
            // Inserted and moved-to revision wrappers are parsed as ordinary content, so their
            // blocks appear as if accepted.
            if (tag == W + "customXml" || tag == W + "ins" || tag == W + "moveTo")
                return ParseBlocks(child, tableLayers);
            // After the warning, altChunk is not alternate content and falls through to the empty
            // result.
            if (tag == W + "altChunk") WarnOnce("altchunk", "Embedded HTML/RTF chunks (altChunk) are not rendered.");
            // DrawingReader.ChooseAlternate picks one branch of mc:AlternateContent; its children
            // are parsed as blocks, and with no usable branch nothing is emitted.
            if (DocNames.IsAlternateContent(child))
            {
                var chosen = DrawingReader.ChooseAlternate(child);
                if (chosen is null) return new List<Block>();
                return ParseBlocks(chosen, tableLayers);
            }
            return new List<Block>();
        }

        /// <summary>
        /// Always returns exactly one Paragraph per w:p. Styles.ParagraphLayers combines the style,
        /// table layers and numbering indentation into the paragraph props, the run base used by
        /// every run (markBase) and an optional numbering layer whose second item is the numId and
        /// ilvl pair.
        /// </summary>
        private List<Block> Paragraph(XElement p, List<(Props pPr, Props rPr)> tableLayers)
        {
            var pPr = Xml.Find(p, "w:pPr");
            var (styleId, pProps, markBase, numLayer) = Styles.ParagraphLayers(pPr, tableLayers,
                Doc.Numbering.Indentation);
            var paraProps = StyleReader.MakeParaProps(pProps, styleId);
            var rpr0 = pPr is not null ? Xml.Find(pPr, "w:rPr") : null;
            // Paragraph-mark run properties are pPr/rPr applied over markBase; the paragraph's own
            // runs start from markBase, not from these.
            var markProps = Styles.RunProps(markBase, rpr0).Item1;

            ListLabel label = null;
            // A label is requested only for numbered paragraphs, once each, in parse order. Its
            // props are markBase overlaid with the theme-resolved pPr/rPr, built in a new Props
            // rather than written into markBase.
            if (numLayer is not null)
            {
                var (numId, ilvl) = numLayer.Value.Item2;
                var merged = new Props(markBase);
                merged.Update(StyleReader.ReadRPr(rpr0, Theme));
                label = Doc.Numbering.NextLabel(numId, ilvl, merged);
            }

            var inlines = new List<Inline>();
            // Cleared before collecting so a display equation in an earlier paragraph cannot
            // realign this one.
            _displayMath = false;
            Collect(p, markBase, null, inlines);
            if (_displayMath)
            {
                // Display math is centred unless the oMathParaPr jc says otherwise.
                var jc = Xml.Find(p, ".//{http://schemas.openxmlformats.org/officeDocument/2006/math}" +
                    "oMathParaPr/{http://schemas.openxmlformats.org/officeDocument/2006/math}jc");
                // With no m:jc the value defaults to centerGroup; everything except left and
                // right, centerGroup included, becomes center, so jc="right" right-aligns and
                // jc="centerGroup" centres.
                var jcVal = jc is not null ? Xml.Get(jc, DocNames.M + "val") : "centerGroup";
                paraProps.Alignment = jcVal == "left" ? "left" : jcVal == "right" ? "right" : "center";
            }
            var para = new Paragraph(inlines, paraProps) { MarkProps = markProps, Label = label };

            // Text frame: w:framePr on the paragraph.
            var fr = pPr is not null ? Xml.Find(pPr, "w:framePr") : null;
            // Every non-namespace attribute of w:framePr is kept by local name; AttachFrames later
            // compares these dictionaries to group paragraphs. A framePr with no attributes leaves
            // Frame unset, so the paragraph stays in the normal flow.
            if (fr is not null)
            {
                var props = new Dictionary<string, string>();
                foreach (var a in fr.Attributes())
                    if (!a.IsNamespaceDeclaration) props[a.Name.LocalName] = a.Value;
                if (props.Count > 0) para.Frame = props;
            }
            return new List<Block> { para };
        }

        private void Collect(XElement container, Props runBase, string link, List<Inline> @out)
        {
            foreach (var child in container.Elements().ToList())
            {
                var tag = child.Name;
                if (tag == W + "r") { Run(child, runBase, link, @out); continue; }
                if (tag == W + "hyperlink")
                {
                    // The target joins relationship target and anchor: target T with anchor A
                    // gives "T#A", an anchor alone gives "#A". When neither exists PyX.Or falls
                    // back to the enclosing link, so nested content keeps the outer hyperlink.
                    string target = null;
                    var rid = Xml.Get(child, Xml.Q("r", "id"));
                    if (!string.IsNullOrEmpty(rid)) target = Doc.Pkg.Rel(Part, rid)?.Target;
                    var anchor = Xml.WAttr(child, "anchor");
                    if (!string.IsNullOrEmpty(anchor))
                        target = !string.IsNullOrEmpty(target) ? target + "#" + anchor : "#" + anchor;
                    Collect(child, runBase, PyX.Or(target, link), @out);
                    continue;
                }
                if (tag == W + "fldSimple")
                {
                    // A simple field that FieldInfo names as a page field becomes one FieldRun
                    // styled from the first descendant w:rPr, discarding its cached text. Any
                    // other field contributes its cached result runs, linked to the field's own
                    // link when FieldInfo gives one.
                    var (name, args, fLink) = DocNames.FieldInfo(Xml.WAttr(child, "instr", ""));
                    if (DocNames.PageFields.Contains(name))
                    {
                        var rpr = Xml.Find(child, ".//w:rPr");
                        var props = Styles.RunProps(runBase, rpr).Item1;
                        @out.Add(new FieldRun(name, props, args));
                    }
                    else Collect(child, runBase, PyX.Or(fLink, link), @out);
                    continue;
                }
                if (tag == DocNames.MMath || tag == DocNames.MMathPara)
                {
                    MathRun(child, runBase, link, @out);
                    continue;
                }
                // Bookmark starts become Bookmark inlines; unnamed ones and _GoBack are dropped,
                // and bookmark ends match no branch and are ignored.
                if (tag == W + "bookmarkStart")
                {
                    var name = Xml.WAttr(child, "name");
                    if (!string.IsNullOrEmpty(name) && name != "_GoBack") @out.Add(new Bookmark(name));
                    continue;
                }
                // Tags listed in DocNames.Transparent are unwrapped with the same run base and
                // link.
                if (DocNames.Transparent.Contains(tag))
                {
                    Collect(child, runBase, link, @out);
                    continue;
                }
                if (DocNames.IsAlternateContent(child))
                {
                    var chosen = DrawingReader.ChooseAlternate(child);
                    if (chosen is not null) Collect(chosen, runBase, link, @out);
                    continue;
                }
            }
        }

        /// <summary>
        /// Typesets m:oMath or m:oMathPara into an InlineImage whose height is ascent plus descent
        /// and whose last argument is the descent. Props come from the first w:rPr anywhere inside
        /// the math, else from the run base alone, and the colour defaults to 000000 when the props
        /// give none. A null typeset result emits nothing and leaves _displayMath unchanged.
        /// </summary>
        private void MathRun(XElement el, Props runBase, string link, List<Inline> @out)
        {
            var props = Styles.RunProps(runBase, null).Item1;
            var rpr0 = Xml.Find(el, ".//{http://schemas.openxmlformats.org/wordprocessingml/2006/main}rPr");
            if (rpr0 is not null) props = Styles.RunProps(runBase, rpr0).Item1;
            var math = MathTypesetter.Typeset(el, props.Size, PyX.Or(props.Color, "000000"));
            if (math is null) return;
            var box = math.Box;
            @out.Add(new InlineImage(math, box.Width, box.Ascent + box.Descent, props, link, box.Descent));
            // Only oMathPara marks display math; an inline oMath leaves the paragraph's alignment
            // as styled.
            if (el.Name == DocNames.MMathPara) _displayMath = true;
        }

        /// <summary>
        /// Output is hidden while any open field is still collecting its instruction, or is showing
        /// the cached result of a page field that a live FieldRun replaces. Because every level is
        /// checked, an outer field that hides text also hides everything of the fields nested
        /// inside it.
        /// </summary>
        private bool Suppressed() => _fields.Any(f => f.Phase == "instr" || (f.Phase == "result" && f.Page));
        /// <summary>
        /// Scans from the innermost field outward and returns the first link of a field in its
        /// result phase, so an inner linked field wins over an outer one.
        /// </summary>
        private string FieldLink()
        {
            for (var i = _fields.Count - 1; i >= 0; i--)
                if (_fields[i].Phase == "result" && !string.IsNullOrEmpty(_fields[i].Link))
                    return _fields[i].Link;
            return null;
        }

        /// <summary>
        /// Drives the field stack from fldChar markers in run order; props are the enclosing run's
        /// resolved props, used for any FieldRun emitted. A separate or end marker with no open
        /// field is ignored.
        /// </summary>
        private void FldChar(XElement el, RunProps props, List<Inline> @out)
        {
            var kind = Xml.WAttr(el, "fldCharType");
            if (kind == "begin") { _fields.Add(new FieldState()); return; }
            if (kind == "separate" && _fields.Count > 0)
            {
                var st = _fields[_fields.Count - 1];
                // The accumulated instruction is parsed once, at separate; from here on its link
                // applies to result text through FieldLink.
                st.Phase = "result";
                var (name, args, link) = DocNames.FieldInfo(st.Instr);
                st.Link = link;
                if (DocNames.PageFields.Contains(name))
                {
                    st.Page = true;
                    // OuterSuppressed skips the top of the stack, because this field is now a page
                    // field in its result phase and Suppressed would count it against its own
                    // FieldRun. Emitted is set even when an outer field blocked the output.
                    if (!OuterSuppressed()) @out.Add(new FieldRun(name, props, args));
                    st.Emitted = true;
                }
                return;
            }
            // A field that ends without reaching separate has no cached result, so a page field is
            // emitted here instead. The stack is popped first, so Suppressed then weighs only the
            // outer fields.
            if (kind == "end" && _fields.Count > 0)
            {
                var st = _fields[_fields.Count - 1];
                _fields.RemoveAt(_fields.Count - 1);
                if (st.Phase == "instr")
                {
                    var (name, args, _) = DocNames.FieldInfo(st.Instr);
                    if (DocNames.PageFields.Contains(name) && !Suppressed())
                        @out.Add(new FieldRun(name, props, args));
                }
            }
        }
        /// <summary>
        /// Same test as Suppressed, restricted to every field below the top of the stack.
        /// </summary>
        private bool OuterSuppressed()
        {
            for (var i = 0; i < _fields.Count - 1; i++)
            {
                var f = _fields[i];
                if (f.Phase == "instr" || (f.Phase == "result" && f.Page)) return true;
            }
            return false;
        }

        /// <summary>
        /// Buffers consecutive text pieces of one w:r and flushes them as a single Run whenever a
        /// field marker, drawing or note reference intervenes, and once at the end, so inline order
        /// follows the XML. Hidden runs still feed field instructions and markers; hidden only
        /// gates visible output.
        /// </summary>
        private void Run(XElement r, Props runBase, string link, List<Inline> @out)
        {
            var rpr = Xml.Find(r, "w:rPr");
            var (props, hidden) = Styles.RunProps(runBase, rpr);
            var buf = new StringBuilder();
            bool any = false;
            string currentLink = link;
            void Flush()
            {
                // Suppression is judged at flush time, and Flush runs before each fldChar, so text
                // preceding a marker is judged by the field state before that marker.
                if (!any) return;
                var s = buf.ToString(); buf.Clear(); any = false;
                if (hidden || Suppressed()) return;
                if (props.Caps) s = PyX.Upper(s);
                var dr = props;
                // For fonts in NumFmt.SymbolFonts the text is remapped, and when a symbol mapping
                // is reported the font switches to OpenSymbol on a copy of props, leaving the
                // props shared by the rest of this run unchanged.
                if (NumFmt.SymbolFonts.Contains(props.Font.ToLowerInvariant()))
                {
                    var (mapped, symbol) = NumFmt.MapSymbolChar(s, props.Font);
                    s = mapped;
                    if (symbol)
                    {
                        dr = props.Copy();
                        dr.Font = "OpenSymbol";
                    }
                }
                // A link from an enclosing field's result takes precedence over the hyperlink
                // passed in from Collect.
                @out.Add(new Run(s, dr, PyX.Or(FieldLink(), currentLink)));
            }
            void add(string s) { buf.Append(s); any = true; }

            foreach (var child in r.Elements().ToList())
            {
                var tag = child.Name;
                if (tag == W + "fldChar") { Flush(); FldChar(child, props, @out); }
                else if (tag == W + "instrText")
                {
                    // Instruction text is appended only while the innermost field is in its
                    // instruction phase; after separate, or outside any field, it is dropped, and
                    // it never enters the visible buffer.
                    if (_fields.Count > 0 && _fields[_fields.Count - 1].Phase == "instr")
                        _fields[_fields.Count - 1].Instr += Xml.Text(child);
                }
                else if (tag == W + "t") add(Xml.Text(child) ?? "");
                else if (tag == W + "tab" || tag == W + "ptab") add("\t");
                else if (tag == W + "br")
                {
                    // Break types map to control characters: page to \f, column to \v, and
                    // textWrapping, the default, or any other type to \n.
                    var btype = Xml.WAttr(child, "type", "textWrapping");
                    add(btype == "page" ? "\f" : btype == "column" ? "\v" : "\n");
                }
                else if (tag == W + "cr") add("\n");
                else if (tag == W + "noBreakHyphen") add("‑");
                else if (tag == W + "sym")
                {
                    // w:char is read as hex: "F0B7" gives 0xF0B7, which fits in one char, while
                    // code points above 0xFFFF become a surrogate pair through
                    // char.ConvertFromUtf32. Unparseable or out-of-range values add nothing; the
                    // mapped text is added, and the run's own font is kept.
                    var codeText = Xml.WAttr(child, "char");
                    if (!string.IsNullOrEmpty(codeText) && PyX.TryInt(codeText, 16, out var code) &&
                        code >= 0 && code <= 0x10FFFF)
                    {
                        var (mapped, _) = NumFmt.MapSymbolChar(
                            code <= 0xFFFF ? ((char)code).ToString() : char.ConvertFromUtf32((int)code),
                            Xml.WAttr(child, "font", ""));
                        add(mapped);
                    }
                }
                else if (tag == W + "drawing" || tag == W + "pict" || tag == W + "object" ||
                         DocNames.IsAlternateContent(child))
                {
                    // Pending text is flushed first so the graphic follows it, and graphics are
                    // dropped for hidden runs or while a field suppresses output.
                    Flush();
                    if (!hidden && !Suppressed())
                        Graphic(child, props, PyX.Or(FieldLink(), currentLink), @out);
                }
                else if (tag == W + "footnoteReference" || tag == W + "endnoteReference")
                {
                    // The note kind follows the element name, and the id passes through PyX.K
                    // unchanged in meaning; hidden or suppressed references are dropped after the
                    // flush.
                    Flush();
                    if (!hidden && !Suppressed())
                    {
                        var noteKind = tag == W + "footnoteReference" ? "footnote" : "endnote";
                        @out.Add(new NoteRef(PyX.K(Xml.WAttr(child, "id")), noteKind, props));
                    }
                }
                else if (tag == W + "footnoteRef" || tag == W + "endnoteRef")
                {
                    // A footnoteRef or endnoteRef mark is emitted without the hidden or field
                    // checks applied to references.
                    Flush(); @out.Add(new NoteMark(props));
                }
            }
            Flush();
        }

        /// <summary>
        /// Alternate content may wrap several graphics, so each child of the chosen branch is
        /// dispatched recursively. w:drawing goes to Drawings.Drawing, w:pict and w:object to
        /// Drawings.Pict, and other elements or a null result add nothing.
        /// </summary>
        private void Graphic(XElement el, RunProps props, string link, List<Inline> @out)
        {
            Inline item;
            if (DocNames.IsAlternateContent(el))
            {
                var chosen = DrawingReader.ChooseAlternate(el);
                if (chosen is not null)
                    foreach (var g in chosen.Elements().ToList()) Graphic(g, props, link, @out);
                return;
            }
            if (el.Name == W + "drawing") item = Drawings.Drawing(el, props, link);
            else if (el.Name == W + "pict" || el.Name == W + "object") item = Drawings.Pict(el, props, link);
            else item = null;
            if (item is not null) @out.Add(item);
        }

        /// <summary>
        /// Builds a Table in three stages: table properties from the style's tblPr entries followed
        /// by the direct tblPr, later entries overriding earlier ones; rows and cells with their
        /// conditional-format names; then RepairGrid fills missing column widths.
        /// </summary>
        private Table Table(XElement tbl)
        {
            var tblPr = Xml.Find(tbl, "w:tblPr");
            var style = tblPr is not null ? Xml.WAttr(Xml.Find(tblPr, "w:tblStyle"), "val") : null;
            var info = Styles.TableStyle(style);
            var tblPrs = new List<XElement>(info.TblPr);
            if (tblPr is not null) tblPrs.Add(tblPr);
            var table = new Table(new List<double>(), new List<Row>());
            var borders = new Dictionary<string, Border>();
            // Defaults used when no tblLook exists: first row and first column formatting on,
            // horizontal banding on, vertical banding off.
            var look = new Dictionary<string, bool>
            {
                ["firstRow"] = true, ["lastRow"] = false, ["firstColumn"] = true,
                ["lastColumn"] = false, ["noHBand"] = false, ["noVBand"] = true,
            };
            foreach (var tp in tblPrs)
            {
                // Borders merge side by side, so a later tblPr replaces only the sides it names.
                var bl = StyleReader.ReadBorders(Xml.Find(tp, "w:tblBorders"), TblSides);
                foreach (var kv in bl) borders[kv.Key] = kv.Value;
                var tmar = Xml.Find(tp, "w:tblCellMar");
                if (tmar is not null)
                    foreach (var side in Sides4)
                    {
                        // Each side also accepts the logical name (start for left, end for right),
                        // and only dxa margins are read; other types keep the earlier value.
                        var m = Xml.Find(tmar, "w:" + side) ?? Xml.Find(tmar, "w:" +
                            (side == "left" ? "start" : side == "right" ? "end" : side));
                        if (m is not null && Xml.WAttr(m, "type", "dxa") == "dxa")
                            table.CellMargins[side] = PyX.Or(Xml.Twips(Xml.WAttr(m, "w")), 0.0);
                    }
                var jc = Xml.WAttr(Xml.Find(tp, "w:jc"), "val");
                // Logical start and end map to left and right; any other jc value is stored as
                // written.
                if (!string.IsNullOrEmpty(jc)) table.Alignment = jc == "start" ? "left" : jc == "end" ? "right" : jc;
                var ind = Xml.Find(tp, "w:tblInd");
                if (ind is not null && Xml.WAttr(ind, "type", "dxa") == "dxa")
                    table.Indent = PyX.Or(Xml.Twips(Xml.WAttr(ind, "w")), 0.0);
                var cs = Xml.Find(tp, "w:tblCellSpacing");
                // The stored spacing is doubled, so a value converting to 3 becomes 6.
                if (cs is not null) table.CellSpacing = PyX.Or(Xml.Twips(Xml.WAttr(cs, "w")), 0.0) * 2;
                var tw = Xml.Find(tp, "w:tblW");
                if (tw is not null)
                {
                    var wt = Xml.WAttr(tw, "type", "auto");
                    var wv = Xml.WAttr(tw, "w", "0");
                    if (wt == "dxa") table.Width = Xml.Twips(wv);
                    else if (wt == "pct")
                    {
                        // Percent width becomes a fraction: the divisor is 100 when the value ends
                        // in % and 5000 otherwise, so a plain 2500 gives 0.5.
                        table.WidthPct = Xml.ToFloat(wv, 0) / (wv.EndsWith("%", StringComparison.Ordinal) ? 100 : 5000);
                    }
                }
                var look_el = Xml.Find(tp, "w:tblLook");
                if (look_el is not null)
                {
                    var mask = Xml.WAttr(look_el, "val");
                    // The hex val sets all six flags at once: 04A0 has bits 0x0020, 0x0080 and
                    // 0x0400, turning firstRow, firstColumn and noVBand on and the other three
                    // off. Explicit attributes below then override individual flags.
                    if (!string.IsNullOrEmpty(mask) && PyX.TryInt(mask, 16, out var m))
                    {
                        look["firstRow"] = (m & 0x0020) != 0; look["lastRow"] = (m & 0x0040) != 0;
                        look["firstColumn"] = (m & 0x0080) != 0; look["lastColumn"] = (m & 0x0100) != 0;
                        look["noHBand"] = (m & 0x0200) != 0; look["noVBand"] = (m & 0x0400) != 0;
                    }
                    foreach (var key in LookKeys)
                    {
                        var attr = Xml.WAttr(look_el, key);
                        if (attr is not null) look[key] = attr == "1" || attr == "true" || attr == "on";
                    }
                }
            }
            // Sides whose final value is null are left out, so a null entry from a later tblPr
            // removes a border set earlier.
            var toBorders = new Dictionary<string, Border>();
            foreach (var kv in borders) if (kv.Value is not null) toBorders[kv.Key] = kv.Value;
            table.Borders = toBorders;
            var grid = Xml.Find(tbl, "w:tblGrid");
            if (grid is not null)
                table.Grid = Xml.FindAll(grid, "w:gridCol").Select(gc => PyX.Or(Xml.Twips(Xml.WAttr(gc, "w")), 0.0)).ToList();
            var rows = IterRows(tbl).ToList();
            int nRows = rows.Count;
            int nCols = table.Grid.Count;
            // Without a tblGrid the column count is the widest row's total gridSpan, ignoring
            // gridBefore: rows with spans [1,2] and [1,1,1] give 3 columns of width 0 for
            // RepairGrid to fill; a table with no rows gets one column.
            if (nCols == 0)
            {
                nCols = rows.Count == 0 ? 1 : rows.Max(tr => IterCells(tr).Sum(Span));
                table.Grid = Enumerable.Repeat(0.0, nCols).ToList();
            }
            for (int r = 0; r < rows.Count; r++)
            {
                var tr = rows[r];
                var row = new Row(new List<Cell>());
                var trPr = Xml.Find(tr, "w:trPr");
                if (trPr is not null)
                {
                    var hEl = Xml.Find(trPr, "w:trHeight");
                    if (hEl is not null)
                    {
                        row.Height = PyX.Or(Xml.Twips(Xml.WAttr(hEl, "val")), 0.0);
                        row.HeightRule = Xml.WAttr(hEl, "hRule", "atLeast");
                    }
                    var hdr = Xml.Find(trPr, "w:tblHeader");
                    // A bare tblHeader, or one whose val is anything other than 0 or false, marks
                    // a header row; cantSplit below follows the same rule.
                    row.Header = hdr != null && (!(Xml.WAttr(hdr, "val", "1") is string v1) ||
                                 (v1 != "0" && v1 != "false"));
                    var cantSplit = Xml.Find(trPr, "w:cantSplit");
                    row.CantSplit = cantSplit != null && (!(Xml.WAttr(cantSplit, "val", "1") is string v2) ||
                                    (v2 != "0" && v2 != "false"));
                    var gbEl = Xml.Find(trPr, "w:gridBefore");
                    var gaEl = Xml.Find(trPr, "w:gridAfter");
                    var gbv = Xml.WAttr(gbEl, "val");
                    var gav = Xml.WAttr(gaEl, "val");
                    // gridBefore and gridAfter are accepted only as digit strings; anything else
                    // counts as 0.
                    row.GridBefore = !string.IsNullOrEmpty(gbv) && PyX.IsDigit(gbv) ? PyX.Int(gbv) : 0;
                    row.GridAfter = !string.IsNullOrEmpty(gav) && PyX.IsDigit(gav) ? PyX.Int(gav) : 0;
                }
                // Column positions start after the skipped gridBefore columns, so conditions and
                // edges see the real grid column.
                int col = row.GridBefore;
                // When the row or the cell carries a cnfStyle, the stored flags replace the
                // positional conditions entirely: the union of row and cell flags, sorted by
                // CondOrder and always preceded by wholeTable.
                var rowCnf = trPr is not null ? CnfStyle(Xml.Find(trPr, "w:cnfStyle")) : null;
                foreach (var tc in IterCells(tr).ToList())
                {
                    var span = Span(tc);
                    var conds = Conditions(r, nRows, col, span, nCols, look);
                    var tcCnf = CnfStyle(Xml.Find(tc, "w:tcPr/w:cnfStyle"));
                    if (rowCnf != null || tcCnf != null)
                    {
                        var set = new HashSet<string>(rowCnf ?? new List<string>());
                        set.UnionWith(tcCnf ?? new List<string>());
                        conds = new List<string> { "wholeTable" };
                        conds.AddRange(set.OrderBy(c => CondOrder.IndexOf(c)));
                    }
                    row.Cells.Add(CellOf(tc, info, conds, table, r, nRows, col, span, nCols));
                    // Advancing by the span keeps col equal to the grid column where the next cell
                    // starts.
                    col += span;
                }
                table.Rows.Add(row);
            }
            RepairGrid(table);
            return table;
        }

        /// <summary>
        /// Edges start from the table borders: outer sides on the table boundary, insideH and
        /// insideV elsewhere. In a 3 by 3 table the middle cell gets insideH above and below and
        /// insideV left and right.
        /// </summary>
        private Cell CellOf(XElement tc, TableStyleInfo info, List<string> conds, Table table,
            int rIdx, int nRows, int col, int span, int nCols)
        {
            var tcPr = Xml.Find(tc, "w:tcPr");
            var bl = table.Borders;
            var edges = new Dictionary<string, Border>
            {
                ["top"] = rIdx == 0 ? Py.Get(bl, "top") : Py.Get(bl, "insideH"),
                ["bottom"] = rIdx == nRows - 1 ? Py.Get(bl, "bottom") : Py.Get(bl, "insideH"),
                ["left"] = col == 0 ? Py.Get(bl, "left") : Py.Get(bl, "insideV"),
                ["right"] = col + span >= nCols ? Py.Get(bl, "right") : Py.Get(bl, "insideV"),
            };
            string shading = null;
            // Paragraph and run layers for the cell content: the table style's base first, then
            // each matching conditional in conds order. The tcPr list likewise runs style base,
            // conditionals, then the cell's own tcPr last, so direct settings win.
            var layers = new List<(Props pPr, Props rPr)> { (info.PPr, info.RPr) };
            var tcPrs = new List<XElement>(info.TcPr);
            foreach (var cond in conds)
                if (info.Conditional.TryGetValue(cond, out var cs))
                {
                    layers.Add((cs.Item1, cs.Item2));
                    tcPrs.AddRange(cs.Item3);
                }
            if (tcPr is not null) tcPrs.Add(tcPr);
            var cell = new Cell(new List<Block>()) { Span = span };
            foreach (var tp in tcPrs)
            {
                var sh = StyleReader.ReadShading(Xml.Find(tp, "w:shd"));
                // A null from ReadShading keeps the previous shading, while an empty string clears
                // it.
                if (sh is not null) shading = sh.Length > 0 ? sh : null;
                var tcBorders = StyleReader.ReadBorders(Xml.Find(tp, "w:tcBorders"), TblSides);
                foreach (var side in Sides4)
                    if (tcBorders.TryGetValue(side, out var b)) edges[side] = b;
                // insideH and insideV from a style or conditional tcPr set only interior edges of
                // the cell, e.g. not the top of the first row; on the cell's own tcPr they are
                // ignored.
                if (tcBorders.TryGetValue("insideH", out var ih) && !ReferenceEquals(tp, tcPr))
                {
                    if (rIdx > 0) edges["top"] = ih;
                    if (rIdx < nRows - 1) edges["bottom"] = ih;
                }
                if (tcBorders.TryGetValue("insideV", out var iv) && !ReferenceEquals(tp, tcPr))
                {
                    if (col > 0) edges["left"] = iv;
                    if (col + span < nCols) edges["right"] = iv;
                }
                var vAlign = Xml.WAttr(Xml.Find(tp, "w:vAlign"), "val");
                // A vAlign of both is treated as center; other values are stored as written.
                if (!string.IsNullOrEmpty(vAlign)) cell.VAlign = vAlign == "both" ? "center" : vAlign;
                var mar = Xml.Find(tp, "w:tcMar");
                if (mar is not null)
                    foreach (var side in Sides4)
                    {
                        var m = Xml.Find(mar, "w:" + side) ?? Xml.Find(mar, "w:" +
                            (side == "left" ? "start" : side == "right" ? "end" : side));
                        // Unlike table margins, cell margins are read whatever their type
                        // attribute.
                        if (m is not null) cell.Margins[side] = PyX.Or(Xml.Twips(Xml.WAttr(m, "w")), 0.0);
                    }
            }
            // Width, text direction and vertical merge come only from the cell's own tcPr, never
            // from style layers; the width is read only when its type is dxa.
            if (tcPr is not null)
            {
                var tw = Xml.Find(tcPr, "w:tcW");
                if (tw is not null && Xml.WAttr(tw, "type", "dxa") == "dxa")
                    cell.Width = Xml.Twips(Xml.WAttr(tw, "w"));
                var textDir = Xml.WAttr(Xml.Find(tcPr, "w:textDirection"), "val");
                // Directions are normalised through TextDirections; an unknown value becomes lrTb.
                if (!string.IsNullOrEmpty(textDir)) cell.TextDirection = Py.Get(TextDirections, textDir, "lrTb");
                var vMerge = Xml.Find(tcPr, "w:vMerge");
                // Any vMerge val other than restart, including none at all, continues the merge
                // from the cell above.
                if (vMerge is not null) cell.VMerge = Xml.WAttr(vMerge, "val") == "restart" ? "restart" : "continue";
            }
            var toBorders = new Dictionary<string, Border>();
            foreach (var kv in edges) if (kv.Value is not null) toBorders[kv.Key] = kv.Value;
            cell.Borders = toBorders;
            cell.Shading = shading;
            // Cell content is parsed with the style layers; a nested w:tbl inside it is dispatched
            // by Block without these layers and uses only its own style.
            cell.Blocks = ParseBlocks(tc, layers);
            return cell;
        }

        /// <summary>Copy a paragraph so frame consolidation never mutates the parsed source.</summary>
        private static Paragraph CopyParagraph(Paragraph p) =>
            new Paragraph(p.Runs, p.Props) { MarkProps = p.MarkProps, Label = p.Label, Frame = p.Frame };

        /// <summary>Builds one Floating from consecutive paragraphs sharing a w:framePr.</summary>
        private static Floating FrameFloat(List<Paragraph> paras)
        {
            var fr = paras[0].Frame;
            var f = new Floating("textbox", 0.0, 0.0);
            f.Insets = new Dictionary<string, double> { ["top"] = 0.0, ["bottom"] = 0.0, ["left"] = 0.0, ["right"] = 0.0 };
            // A missing or zero w or h gives an automatic size, and the height is fixed only when
            // h is set and hRule is exact, so an atLeast rule still auto-grows.
            var w = Xml.Twips(Py.Get(fr, "w"));
            var h = Xml.Twips(Py.Get(fr, "h"));
            var hRule = Py.Get(fr, "hRule", "auto");
            f.Width = PyX.Or(w, 0.0); f.AutoWidth = !PyX.Truthy(w);
            f.Height = PyX.Or(h, 0.0); f.AutoHeight = !PyX.Truthy(h) || hRule != "exact";
            var hAnchor = Py.Get(fr, "hAnchor");
            // Unknown or absent anchors fall back to column horizontally and paragraph vertically.
            f.HRelative = hAnchor == "page" ? "page" : hAnchor == "margin" ? "margin" : "column";
            var vAnchor = Py.Get(fr, "vAnchor");
            f.VRelative = vAnchor == "page" ? "page" : vAnchor == "margin" ? "margin" : "paragraph";
            var xAlign = Py.Get(fr, "xAlign");
            var yAlign = Py.Get(fr, "yAlign");
            // An alignment replaces the numeric offset; a yAlign of inline is treated as absent,
            // so the y offset is used.
            if (!string.IsNullOrEmpty(xAlign)) f.HAlign = xAlign;
            else f.HOffset = PyX.Or(Xml.Twips(Py.Get(fr, "x")), 0.0);
            if (!string.IsNullOrEmpty(yAlign) && yAlign != "inline") f.VAlign = yAlign;
            else f.VOffset = PyX.Or(Xml.Twips(Py.Get(fr, "y")), 0.0);
            var hSpace = PyX.Or(Xml.Twips(Py.Get(fr, "hSpace")), 0.0);
            var vSpace = PyX.Or(Xml.Twips(Py.Get(fr, "vSpace")), 0.0);
            f.Dist = new Dictionary<string, double> { ["left"] = hSpace, ["right"] = hSpace, ["top"] = vSpace, ["bottom"] = vSpace };
            var wrap = Py.Get(fr, "wrap");
            // notBeside maps to topAndBottom, none stays none, and every other wrap value or no
            // value becomes square.
            f.Wrap = wrap == "notBeside" ? "topAndBottom" : wrap == "none" ? "none" : "square";
            var dropCap = Py.Get(fr, "dropCap");
            if (dropCap == "drop" || dropCap == "margin")
            {
                // A drop cap sits at the column's left edge; a margin cap hangs in the left margin.
                if (dropCap == "drop") { f.HRelative = "column"; f.HAlign = "left"; }
                else { f.HRelative = "leftMargin"; f.HAlign = "right"; }
                f.VRelative = "paragraph"; f.VAlign = null; f.VOffset = 0.0; f.Wrap = "square";
                // Drop and margin caps override the anchoring read above, sit at the paragraph top
                // with square wrap, and keep only a right gap: hSpace, or 2.0 when hSpace is zero.
                f.Dist = new Dictionary<string, double> { ["left"] = 0.0, ["right"] = hSpace != 0 ? hSpace : 2.0, ["top"] = 0.0, ["bottom"] = 0.0 };
            }
            var blocks = new List<Block>();
            foreach (var p in paras)
            {
                // Each paragraph is copied with Frame cleared, so the parsed source keeps its
                // frame data.
                var cp = CopyParagraph(p);
                cp.Frame = null;
                if (!string.IsNullOrEmpty(dropCap))
                {
                    // With a dropCap attribute the props are copied before spacing is zeroed, so
                    // the source paragraph's props stay unchanged.
                    cp.Props = p.Props.Copy();
                    cp.Props.SpaceBefore = cp.Props.SpaceAfter = 0.0;
                }
                blocks.Add(cp);
            }
            f.Blocks = blocks;
            return f;
        }

        /// <summary>
        /// Frames match when both dictionaries hold the same keys with the same values; key order
        /// is irrelevant.
        /// </summary>
        private static bool SameFrame(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            if (a.Count != b.Count) return false;
            foreach (var kv in a) if (!b.TryGetValue(kv.Key, out var v) || v != kv.Value) return false;
            return true;
        }

        /// <summary>
        /// Exact line spacing of 0.01 gives a holder paragraph of almost no height that exists only
        /// to anchor frames.
        /// </summary>
        private static ParagraphProps HolderProps() => new ParagraphProps { LineRule = "exact", LineSpacing = 0.01 };

        /// <summary>Group consecutive Paragraphs sharing identical w:framePr into one Floating,
        /// carried by the next paragraph; before any other block, or at the end, a zero-height
        /// exact-line holder paragraph carries them. A drop cap frame always forms its own group.</summary>
        public static List<Block> AttachFrames(List<Block> blocks)
        {
            // Parts with no framed paragraph return the same list instance untouched.
            if (!blocks.Any(b => b is Paragraph p && p.Frame != null && p.Frame.Count > 0))
                return blocks;
            var @out = new List<Block>();
            List<Floating> pending = new List<Floating>();
            int i = 0;
            while (i < blocks.Count)
            {
                Block b = blocks[i];
                if (b is Paragraph p && p.Frame != null && p.Frame.Count > 0)
                {
                    var group = new List<Paragraph> { p };
                    int j = i + 1;
                    // Grouping stops at the first paragraph whose frame differs, and a frame with
                    // a dropCap value never takes a second paragraph.
                    while (j < blocks.Count && blocks[j] is Paragraph np && np.Frame != null &&
                           SameFrame(np.Frame, p.Frame) && string.IsNullOrEmpty(Py.Get(p.Frame, "dropCap")))
                    {
                        group.Add(np); j++;
                    }
                    pending.Add(FrameFloat(group));
                    i = j;
                    continue;
                }
                if (pending.Count > 0)
                {
                    // Pending frames become AnchorRuns placed, in frame order, before the runs of
                    // a copy of the next paragraph, which replaces it in the output.
                    if (b is Paragraph cp)
                    {
                        // Carry every pending frame on this paragraph.
                        var carrier = CopyParagraph(cp);
                        var carrierRuns = new List<Inline>(pending.Select(f => new AnchorRun(f)));
                        carrierRuns.AddRange(cp.Runs);
                        carrier.Runs = carrierRuns;
                        b = carrier;
                        pending = new List<Floating>();
                    }
                    else
                    {
                        // When the next block is not a paragraph, such as a table, a holder
                        // paragraph placed before it carries the pending frames.
                        var holder = new Paragraph(pending.Select(f => (Inline)new AnchorRun(f)).ToList(),
                                                   HolderProps());
                        @out.Add(holder);
                        pending = new List<Floating>();
                    }
                }
                @out.Add(b);
                i++;
            }
            // Frames at the end of the part with nothing following: emit an empty anchor holder.
            if (pending.Count > 0)
                @out.Add(new Paragraph(pending.Select(f => (Inline)new AnchorRun(f)).ToList(), HolderProps()));
            return @out;
        }

        private static void RepairGrid(Table table)
        {
            // Returns early when every grid column is positive and no row spans more columns than
            // the grid. Otherwise widths are derived from rows that have no gridBefore or
            // gridAfter, give every cell a width and span exactly n columns.
            int? max = table.Rows.Count == 0 ? 0
                : table.Rows.Max(r => r.GridBefore + r.Cells.Sum(c => c.Span) + r.GridAfter);
            var rn = max.GetValueOrDefault();
            if (rn <= table.Grid.Count && table.Grid.All(g => g > 0)) return;
            int n = Math.Max(rn, table.Grid.Count);
            var candidates = new List<(Row row, double width)>();
            foreach (var r in table.Rows)
            {
                if (r.GridBefore != 0 || r.GridAfter != 0 || r.Cells.Count == 0) continue;
                if (!r.Cells.All(c => PyX.Truthy(c.Width))) continue;
                int span = r.GridBefore + r.Cells.Sum(c => c.Span);
                if (span != n) continue;
                candidates.Add((r, PyX.Sum(r.Cells.Select(c => c.Width.Value))));
            }
            // With no such row, missing columns get the average of the known widths: grid [0, 20,
            // 40] with n = 4 becomes [30, 20, 40, 30]; with no known width every column gets 0.
            if (candidates.Count == 0)
            {
                var known = table.Grid.Where(g => g > 0).ToList();
                double avg = known.Count > 0 ? PyX.Sum(known) / known.Count : 0.0;
                var filledGrid = table.Grid.Select(g => g > 0 ? g : avg).ToList();
                for (int i = table.Grid.Count; i < n; i++) filledGrid.Add(avg);
                table.Grid = filledGrid;
                return;
            }
            // The widest candidate sets the target total, and only rows within 15% of it drive the
            // fit, so a much narrower row cannot distort the grid.
            double target = candidates.Max(t => t.width);
            var rows = candidates.Where(t => Math.Abs(t.width - target) <= 0.15 * target).Select(t => t.row).ToList();
            var grid = Enumerable.Repeat(target / n, n).ToList();
            // Starting from equal columns, each of 60 passes scales each cell's columns by the
            // square root of wanted over current width, skipping cells under 3 wide, then rescales
            // to the target. For cells 30 and 70 with target 100, 50/50 becomes 38.73/59.16, then
            // 39.56/60.44 after rescaling, converging toward 30/70.
            for (int iter = 0; iter < 60; iter++)
            {
                foreach (var r in rows)
                {
                    int pos = 0;
                    foreach (var c in r.Cells)
                    {
                        var cur = PyX.Sum(Enumerable.Range(pos, c.Span).Select(i => grid[i]));
                        if (cur > 0 && c.Width.Value >= 3)
                        {
                            var adj = Math.Pow(c.Width.Value / cur, 0.5);
                            for (int i = pos; i < pos + c.Span; i++) grid[i] *= adj;
                        }
                        pos += c.Span;
                    }
                }
                var total = PyX.Sum(grid);
                var scale = target / (total != 0 ? total : 1.0);
                grid = grid.Select(g => g * scale).ToList();
            }
            table.Grid = grid;
        }

        /// <summary>
        /// Rows wrapped in sdt or customXml are found recursively; tblPr, tblGrid and other
        /// children are skipped. IterCells below does the same for cells.
        /// </summary>
        private static IEnumerable<XElement> IterRows(XElement tbl)
        {
            foreach (var child in tbl.Elements())
            {
                if (child.Name == W + "tr") yield return child;
                else if (child.Name == W + "sdt" || child.Name == W + "customXml")
                {
                    var inner = child.Name == W + "sdt" ? Xml.Find(child, "w:sdtContent") : child;
                    if (inner is not null) foreach (var t in IterRows(inner)) yield return t;
                }
            }
        }

        private static IEnumerable<XElement> IterCells(XElement tr)
        {
            foreach (var child in tr.Elements())
            {
                if (child.Name == W + "tc") yield return child;
                else if (child.Name == W + "sdt" || child.Name == W + "customXml")
                {
                    var inner = child.Name == W + "sdt" ? Xml.Find(child, "w:sdtContent") : child;
                    if (inner is not null) foreach (var c in IterCells(inner)) yield return c;
                }
            }
        }

        /// <summary>
        /// gridSpan counts only as a positive digit string; a missing, zero or malformed value
        /// gives a span of 1.
        /// </summary>
        private static int Span(XElement tc)
        {
            var gs = Xml.WAttr(Xml.Find(tc, "w:tcPr/w:gridSpan"), "val");
            return !string.IsNullOrEmpty(gs) && PyX.IsDigit(gs) && PyX.Int(gs) > 0 ? PyX.Int(gs) : 1;
        }

        private static readonly string[] TblSides = { "top", "bottom", "left", "right", "insideH", "insideV" };
        private static readonly string[] Sides4 = { "top", "bottom", "left", "right" };
        private static readonly string[] LookKeys =
            { "firstRow", "lastRow", "firstColumn", "lastColumn", "noHBand", "noVBand" };
        /// <summary>
        /// Word's text directions collapse to the two vertical forms used here; CellOf falls back
        /// to lrTb for unlisted values.
        /// </summary>
        private static readonly Dictionary<string, string> TextDirections = new Dictionary<string, string>
        {
            ["tbRlV"] = "tbRl", ["tbRl"] = "tbRl", ["btLr"] = "btLr", ["tb"] = "tbRl",
            ["rl"] = "tbRl", ["lr"] = "btLr", ["tbLrV"] = "tbRl",
        };
        /// <summary>
        /// Order matching the sequence Conditions emits, used to sort cnfStyle-derived names so
        /// layers are applied in the same order either way.
        /// </summary>
        private static readonly List<string> CondOrder = new List<string>
        {
            "band1Vert", "band2Vert", "band1Horz", "band2Horz", "lastCol", "firstCol", "lastRow",
            "firstRow", "nwCell", "neCell", "swCell", "seCell",
        };
        /// <summary>
        /// Character i of a binary cnfStyle val sets the condition at index i of this array.
        /// </summary>
        private static readonly string[] CnfBits =
            { "firstRow", "lastRow", "firstCol", "lastCol", "band1Vert", "band2Vert",
              "band1Horz", "band2Horz", "neCell", "nwCell", "seCell", "swCell" };
        /// <summary>
        /// Pairs of cnfStyle attribute name and the condition name it switches on.
        /// </summary>
        private static readonly (string, string)[] CnfAttrs =
        {
            ("firstRow", "firstRow"), ("lastRow", "lastRow"), ("firstColumn", "firstCol"),
            ("lastColumn", "lastCol"), ("oddVBand", "band1Vert"), ("evenVBand", "band2Vert"),
            ("oddHBand", "band1Horz"), ("evenHBand", "band2Horz"),
            ("firstRowFirstColumn", "nwCell"), ("firstRowLastColumn", "neCell"),
            ("lastRowFirstColumn", "swCell"), ("lastRowLastColumn", "seCell"),
        };

        /// <summary>
        /// Named attributes take precedence; only when none is present is val read as a string of
        /// at least 12 zeros and ones, so "100000000000" gives firstRow. Null means no usable
        /// cnfStyle, whereas an empty list means every flag is off and still replaces the
        /// positional conditions.
        /// </summary>
        private static List<string> CnfStyle(XElement el)
        {
            if (el is null) return null;
            var active = new List<string>();
            bool seen = false;
            foreach (var (attr, name) in CnfAttrs)
            {
                var v = Xml.WAttr(el, attr);
                if (v is null) continue;
                seen = true;
                if (v == "1" || v == "true" || v == "on") active.Add(name);
            }
            if (!seen)
            {
                var bits = Xml.WAttr(el, "val", "");
                if (bits.Length >= 12 && bits.All(c => c == '0' || c == '1'))
                {
                    active = new List<string>();
                    for (int i = 0; i < CnfBits.Length && i < bits.Length; i++)
                        if (bits[i] == '1') active.Add(CnfBits[i]);
                    seen = true;
                }
            }
            return seen ? active : null;
        }

        /// <summary>
        /// Derives condition names from a cell's position and the tblLook flags. With the default
        /// look in a 4-row table, the cell at row 2, column 1 gets wholeTable and band2Horz: the
        /// first row is excluded, so row 2 is band 1, which is odd.
        /// </summary>
        private static List<string> Conditions(int r, int nRows, int c, int span, int nCols,
            Dictionary<string, bool> look)
        {
            bool fr = look["firstRow"] && r == 0, lr = look["lastRow"] && r == nRows - 1;
            bool fc = look["firstColumn"] && c == 0, lc = look["lastColumn"] && c + span >= nCols;
            var conds = new List<string> { "wholeTable" };
            if (!look["noVBand"])
            {
                // With firstColumn on, column 0 is left out of the count, so column 1 is band 0
                // and gets band1Vert; first and last column cells are never banded.
                int band = c - (look["firstColumn"] ? 1 : 0);
                if (band >= 0 && !fc && !lc) conds.Add(Py.Mod(band, 2) == 0 ? "band1Vert" : "band2Vert");
            }
            if (!look["noHBand"])
            {
                int band = r - (look["firstRow"] ? 1 : 0);
                if (band >= 0 && !fr && !lr) conds.Add(Py.Mod(band, 2) == 0 ? "band1Horz" : "band2Horz");
            }
            if (lc) conds.Add("lastCol");
            if (fc) conds.Add("firstCol");
            if (lr) conds.Add("lastRow");
            if (fr) conds.Add("firstRow");
            if (fr && fc) conds.Add("nwCell");
            if (fr && lc) conds.Add("neCell");
            if (lr && fc) conds.Add("swCell");
            if (lr && lc) conds.Add("seCell");
            return conds;
        }
    }
}
