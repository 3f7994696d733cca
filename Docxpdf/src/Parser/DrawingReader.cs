/*
 * Converts DrawingML and VML drawing markup from a Word document into the layout model: inline
 * images, floating shapes, text boxes, groups, charts and SmartArt. Drawing and Pict are the entry
 * points. They read size and placement from wp:inline/wp:anchor or from VML style strings, then
 * pass the graphic payload to Content, ShapeContent or VmlShape, which fill in one shared Floating
 * object. Groups recurse through GroupChildren or VmlGroup, which map child coordinate spaces into
 * the parent's points. Picture, chart and layout bytes, the theme used to resolve colours, and
 * warnings all come through the PartParser context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Docxpdf.Fonts;
using Docxpdf.Imaging;
using Docxpdf.Model;
using Docxpdf.Util;

namespace Docxpdf.Parser
{
    // ------------------------------------------------------------------
    // Drawings
    // ------------------------------------------------------------------
    internal sealed class DrawingReader
    {
        /// <summary>
        /// Namespace URIs matched against the start of an element's Clark-notation name in Content.
        /// They tell a classic chart, an extended chart and a SmartArt relationship element apart,
        /// since these share plain local names.
        /// </summary>
        private const string CHART_NS = "http://schemas.openxmlformats.org/drawingml/2006/chart";
        private const string CHARTEX_NS = "http://schemas.microsoft.com/office/drawing/2014/chartex";
        private const string DGM_NS = "http://schemas.openxmlformats.org/drawingml/2006/diagram";
        private const string DSP_NS = "http://schemas.microsoft.com/office/drawingml/2008/diagram";
        private const string WPC_NS = "http://schemas.microsoft.com/office/word/2010/wordprocessingCanvas";
        private const string LC_NS = "http://schemas.openxmlformats.org/drawingml/2006/lockedCanvas";

        /// <summary>
        /// Prefixes an mc:Choice may list in its Requires attribute and still be chosen. A Choice
        /// that names any prefix outside this set is passed over for a later Choice or the
        /// Fallback.
        /// </summary>
        static readonly HashSet<string> KnownRequires = new HashSet<string>
        {
            "wps", "wpg", "wp14", "w14", "w15", "a14", "wpc",
            "v", "o", "w10", "cx", "cx1", "cx2", "cx4", "dgm14", "c14", "aink",
            "am3d", "w16se", "w16cid", "w16", "w16cex", "w16sdtdh",
        };

        /// <summary>
        /// Local name used for every tag comparison here. Entity-reference nodes flagged by
        /// XmlRecovery get a fixed marker string instead, which no tag name compared against in
        /// this class equals, so they are never taken for drawing elements.
        /// </summary>
        internal static string Local(XElement el)
        {
            if (XmlRecovery.IsEntityRef(el))
                return "<cyfunction Entity>";
            return el.Name.LocalName;
        }

        /// <summary>
        /// Returns the first direct child (not descendant) whose local name matches, ignoring
        /// namespace. Returns null when el is null or nothing matches, so callers can chain lookups
        /// without checking the parent first.
        /// </summary>
        internal static XElement ChildNamed(XElement el, string name)
        {
            if (el is null)
                return null;
            foreach (XElement child in el.Elements())
            {
                if (Local(child) == name)
                    return child;
            }
            return null;
        }

        // mc:Choice resolution: keep the first choice whose Requires we can
        // all satisfy; fall back to mc:Fallback.
        public static XElement ChooseAlternate(XElement el)
        {
            // Choices are tried in document order, so when several are acceptable the earliest
            // wins. Null comes back when no Choice qualifies and there is no Fallback.
            foreach (XElement ch in Xml.FindAll(el, "mc:Choice"))
            {
                if (PyX.Split(PyX.Or(Xml.Get(ch, "Requires"), "")).All(r => KnownRequires.Contains(r)))
                    return ch;
            }
            return Xml.Find(el, "mc:Fallback");
        }

        // Cheap magic-byte check for EMF/WMF metafile data.
        public static bool IsMetafile(byte[] data)
        {
            if (data.Length >= 4)
            {
                // The first four bytes are read as a little-endian 32-bit value and compared with
                // four header signatures. Shorter data skips straight to the two-byte and offset
                // checks below.
                uint sig = (uint)(data[0] | data[1] << 8 | data[2] << 16 | data[3] << 24);
                if (sig == 0x00000001 || sig == 0x9AC6CDD7 || sig == 0x00090001 || sig == 0x00090002)
                    return true;
            }
            if (data.Length >= 2 && data[0] == 0xD7 && data[1] == 0xCD)
                return true;
            // The last test looks for a four-byte signature at offset 40, so data shorter than 44
            // bytes can never match it.
            return data.Length >= 44 && data[40] == 0x20 && data[41] == 0x45 && data[42] == 0x4D && data[43] == 0x46;
        }

        /// <summary>
        /// Turns raw picture bytes into something drawable: a metafile vector result or a raster
        /// image cropped by srcRect fractions. Returns null with a warning when the bytes cannot be
        /// decoded, and null without a warning for null or empty input.
        /// </summary>
        public static object PrepareImage(byte[] data, Dictionary<string, double> crop, Action<string, string> warn)
        {
            if (data is null || data.Length == 0)
                return null;
            if (IsMetafile(data))
            {
                // Metafiles receive the crop dictionary unchanged and do their own cropping. A
                // null load result is still returned, after the warning.
                var vec = Metafile.LoadMetafile(data, crop);
                if (vec is null)
                    warn("emf", "Some EMF/WMF pictures could not be read and were left out.");
                return vec;
            }
            var raster = RasterImage.Load(data);
            if (raster is null)
            {
                warn("badimage", "Some images could not be read and were left out.");
                return null;
            }
            // Cropping is skipped when crop is null or all four fractions are zero, so uncropped
            // pictures keep the raster object as loaded.
            if (crop is not null && crop.Values.Any(v => v != 0))
            {
                int w = raster.PixelWidth;
                int h = raster.PixelHeight;
                // Crop fractions are first turned into whole-pixel edges. Example: w = 200, l =
                // 0.1, r = 0.25 gives l = 20 and r = (int)(200 × 0.75) = 150. WithCrop then
                // receives 20/200 = 0.1 and 1 − 150/200 = 0.25, so the fractions passed on are
                // snapped to pixel boundaries.
                int l = (int)(w * Py.Get(crop, "l", 0.0));
                int t = (int)(h * Py.Get(crop, "t", 0.0));
                int r = (int)(w * (1 - Py.Get(crop, "r", 0.0)));
                int b = (int)(h * (1 - Py.Get(crop, "b", 0.0)));
                // A crop that leaves no width or height (right edge at or before the left edge) is
                // ignored, and the whole image is kept.
                if (r > l && b > t)
                    raster = raster.WithCrop(l / (double)w, t / (double)h, 1 - r / (double)w, 1 - b / (double)h);
            }
            return raster;
        }

        // Apply DrawingML colour modifiers (shade / tint / lumMod / lumOff) to a
        // placeholder/theme colour.
        internal static string ApplyMods(string @base, XElement el)
        {
            // Sub returns up to two characters starting at i, or an empty string past the end, so
            // a short base such as "FFF" fails the hex parse below.
            string Sub(int i) => @base.Length > i ? @base.Substring(i, Math.Min(2, @base.Length - i)) : "";
            bool TryHex(string s, out long v) => PyX.TryInt(s, 16, out v);
            // A base that does not parse as three hex byte pairs is returned untouched, with no
            // modifiers applied.
            if (!TryHex(Sub(0), out long rI) || !TryHex(Sub(2), out long gI) || !TryHex(Sub(4), out long bI))
                return @base;
            double r = rI, g = gI, b = bI;
            string H(double m)
            {
                // Rounds half to even, then clamps to 0–255. Clamping happens only here, so
                // intermediate values may leave the byte range while modifiers compound.
                double v = Math.Round(m, MidpointRounding.ToEven);
                v = Math.Max(0, Math.Min(255, v));
                return PyX.Hex02((long)v);
            }
            foreach (XElement m in el.Elements())
            {
                string tag = Local(m);
                // Modifier values are in thousandths of a percent. A missing val defaults to
                // 100000, a factor of 1, which leaves the channel unchanged.
                double val = Xml.ToInt(Xml.Get(m, "val"), 100000) / 100000.0;
                // Modifiers run in document order and compound. Example: base 808080 (128 per
                // channel) with lumMod 75000 gives 96, then lumOff 20000 adds 51 to give 147,
                // emitted as 93. shade and lumMod both scale toward black. tint keeps val of each
                // channel's distance from 255. Other children, such as alpha, are ignored.
                if (tag == "shade") { r *= val; g *= val; b *= val; }
                else if (tag == "tint") { r = 255 - (255 - r) * val; g = 255 - (255 - g) * val; b = 255 - (255 - b) * val; }
                else if (tag == "lumMod") { r *= val; g *= val; b *= val; }
                else if (tag == "lumOff") { r += 255 * val; g += 255 * val; b += 255 * val; }
            }
            return H(r) + H(g) + H(b);
        }

        /// <summary>
        /// Text and background scheme names that the theme stores under its dark and light slots.
        /// </summary>
        static readonly Dictionary<string, string> SchemeAlias = new Dictionary<string, string>
        {
            ["tx1"] = "dk1", ["tx2"] = "dk2", ["bg1"] = "lt1", ["bg2"] = "lt2",
        };

        /// <summary>
        /// Preset colour names recognised for prstClr. Any other name yields null.
        /// </summary>
        static readonly Dictionary<string, string> PresetColors = new Dictionary<string, string>
        {
            ["black"] = "000000", ["white"] = "FFFFFF", ["red"] = "FF0000", ["blue"] = "0000FF",
            ["green"] = "008000", ["yellow"] = "FFFF00", ["gray"] = "808080",
        };

        // A solid-fill colour element (srgbClr / schemeClr / sysClr / prstClr) -> hex
        // RGB string, or null.
        internal static string SchemeColor(XElement parent, Theme theme)
        {
            if (parent is null)
                return null;
            // The first recognised colour child wins. Other children are skipped, and null is
            // returned when none is found.
            foreach (XElement c in parent.Elements())
            {
                string tag = Local(c);
                if (tag == "srgbClr")
                    return ApplyMods(Xml.Get(c, "val", "000000"), c);
                if (tag == "schemeClr")
                {
                    string val = Xml.Get(c, "val", "");
                    // Aliases such as tx1 are mapped before the theme lookup. If the theme gives
                    // no colour, tx1 and dk1 fall back to black, bg1 and lt1 to white, and every
                    // other scheme name to 4472C4. Modifiers then apply to whichever value
                    // results.
                    string mapped = PyX.Or(theme.Color(Py.Get(SchemeAlias, val, val)),
                        val == "tx1" || val == "dk1" ? "000000" : val == "bg1" || val == "lt1" ? "FFFFFF" : "4472C4");
                    return ApplyMods(mapped, c);
                }
                // System colours use the lastClr snapshot, defaulting to black.
                if (tag == "sysClr")
                    return ApplyMods(Xml.Get(c, "lastClr", "000000"), c);
                if (tag == "prstClr")
                {
                    // Preset colours are returned without applying any modifiers.
                    string val = Xml.Get(c, "val");
                    return val is null ? null : Py.Get(PresetColors, val, null);
                }
            }
            return null;
        }

        // --- positioning ---------------------------------------------------------

        // The 'wp:positionH' / 'wp:positionV' element, possibly nested inside an
        // mc:AlternateContent wrapper.
        private static XElement PositionEl(XElement anchor, string tag)
        {
            // A direct positioning element wins. Only when it is absent are mc:AlternateContent
            // wrappers resolved, and the first accepted branch that contains the tag is used.
            XElement el = Xml.Find(anchor, "wp:" + tag);
            if (el is not null)
                return el;
            foreach (XElement ac in Xml.FindAll(anchor, "mc:AlternateContent"))
            {
                XElement chosen = ChooseAlternate(ac);
                if (chosen is not null)
                {
                    el = Xml.Find(chosen, "wp:" + tag);
                    if (el is not null)
                        return el;
                }
            }
            return null;
        }

        // DrawingML <a:gradFill> (or a shape-style theme fill reference) -> Gradient,
        // or null.  phColor is the placeholder colour a theme fill references.
        internal static Gradient ReadGradient(XElement grad, Theme theme, string phColor = null)
        {
            // Holds (position, colour) pairs. Stop positions are in thousandths of a percent, so
            // pos="50000" becomes 0.5.
            var stops = new List<(double, string)>();
            foreach (XElement gs in Xml.FindAll(grad, "a:gsLst/a:gs"))
            {
                double pos = Xml.ToFloat(Xml.Get(gs, "pos")) / 100000.0;
                string col = null;
                foreach (XElement ch in gs.Elements())
                {
                    // A phClr stop takes the caller's placeholder colour (gray 808080 when none is
                    // given) and applies this stop's modifiers to it. This is how theme gradient
                    // styles tint a shape's own colour.
                    if (Local(ch) == "schemeClr" && Xml.Get(ch, "val") == "phClr")
                    {
                        col = ApplyMods(PyX.Or(phColor, "808080"), ch);
                        break;
                    }
                }
                if (col is null)
                    col = SchemeColor(gs, theme);
                // Stops whose colour cannot be resolved are dropped. If none remain, the result is
                // null and callers keep a flat fill.
                if (!string.IsNullOrEmpty(col))
                    stops.Add((pos, col));
            }
            if (stops.Count == 0)
                return null;
            // Stable sort by position then colour (for determinism on ties).
            stops = PyX.Sort(stops, (x, y) => x.Item1 != y.Item1 ? x.Item1 < y.Item1 : string.CompareOrdinal(x.Item2, y.Item2) < 0);

            XElement lin = Xml.Find(grad, "a:lin");
            XElement path = Xml.Find(grad, "a:path");
            var g = new Gradient();
            g.Stops = stops.Select(s => new GradientStop(s.Item1, s.Item2)).ToList();
            // A path element of type circle, rect or shape makes the gradient radial, and no angle
            // is set. A path element of any other type is read as linear.
            string pathType = path is not null ? Xml.Get(path, "path") : null;
            if (path is not null && (pathType == "circle" || pathType == "rect" || pathType == "shape"))
            {
                g.Type = "radial";
                return g;
            }
            g.Type = "linear";
            // ang is in 60000ths of a degree, so 5400000 gives 90. Without a:lin the angle
            // defaults to 90.
            g.Angle = lin is not null ? Xml.ToFloat(Xml.Get(lin, "ang")) / 60000.0 : 90.0;
            return g;
        }

        // --- construction --------------------------------------------------------

        readonly PartParser ctx;

        /// <summary>
        /// The context supplies relationship bytes, the theme, WordprocessingML block parsing for
        /// text-box content, and warnings. Every instance method reads through it.
        /// </summary>
        public DrawingReader(PartParser ctx)
        {
            this.ctx = ctx;
        }

        // --- helpers --------------------------------------------------------------

        private void Warn(string key, string message)
        {
            // Warnings are keyed by kind, so repeated failures of one kind share one WarnOnce key.
            // PrepareImage receives this method as its warning callback.
            ctx.WarnOnce(key, message);
        }

        static readonly XNamespace V = Xml.NS["v"];
        /// <summary>
        /// The Word VML wrap element, addressed by full name and looked up as a descendant in
        /// VmlPosition.
        /// </summary>
        static readonly XName WordWrap = XNamespace.Get("urn:schemas-microsoft-com:office:word") + "wrap";

        // --- entry points ----------------------------------------------------------

        // A <w:drawing> (wp:anchor or wp:inline) -> Inline or Floating.
        public Inline Drawing(XElement el, RunProps props, string link)
        {
            // wp:inline is checked before wp:anchor. An anchored drawing is wrapped in AnchorRun
            // so both cases fit the run list as an Inline; null means the drawing is dropped.
            XElement inline = Xml.Find(el, "wp:inline");
            if (inline is not null)
                return InlineOf(inline, props, link);
            XElement anchor = Xml.Find(el, "wp:anchor");
            if (anchor is not null)
            {
                Floating fl = AnchorOf(anchor);
                return fl is not null ? new AnchorRun(fl) : null;
            }
            return null;
        }

        // The wp:extent (cx, cy) widths/heights in points.
        private (double, double) Extent(XElement container)
        {
            // A missing extent yields (0, 0). Each side goes through Xml.Emu; a null result
            // becomes 0, and negative sizes clamp to 0.
            XElement ext = Xml.Find(container, "wp:extent");
            if (ext is null)
                return (0, 0);
            double cx = Math.Max(PyX.Or(Xml.Emu(Xml.Get(ext, "cx")), 0.0), 0);
            double cy = Math.Max(PyX.Or(Xml.Emu(Xml.Get(ext, "cy")), 0.0), 0);
            return (cx, cy);
        }

        //# --- inline drawings ---------------------------------------------------

        private Inline InlineOf(XElement inline, RunProps props, string link)
        {
            // Inline drawings with no positive size or no graphic are dropped. Anchored drawings
            // are not, and may keep a zero extent.
            var (w, h) = Extent(inline);
            XElement graphic = Xml.Find(inline, "a:graphic");
            if (graphic is null || w <= 0 || h <= 0)
                return null;
            // Starts as a shape tied to the character and line with inline wrap. Content may
            // change Kind to image, group or textbox.
            Floating fl = new Floating("shape", w, h) { HRelative = "character", VRelative = "line", Wrap = "inline" };
            if (!Content(graphic, fl))
                return null;
            // Only an unrotated, unflipped picture becomes a plain InlineImage. Anything else
            // keeps its Floating, so rotation, flips, groups or text can be drawn while still laid
            // out inline.
            if (fl.Kind == "image" && fl.Rotation == 0 && !fl.FlipH && !fl.FlipV)
                return new InlineImage(fl.Image, w, h, props, link, 0);
            return new AnchorRun(fl);
        }

        //# --- anchored drawings -------------------------------------------------

        private Floating AnchorOf(XElement anchor)
        {
            var (w, h) = Extent(anchor);
            XElement graphic = Xml.Find(anchor, "a:graphic");
            if (graphic is null)
                return null;
            // Kind starts as image, but Content overwrites it for every payload it accepts. The
            // anchor is dropped when Content returns false.
            Floating fl = new Floating("image", w, h);
            string behind = Xml.Get(anchor, "behindDoc");
            // behindDoc accepts "1" or "true". relativeHeight becomes the stacking order among
            // floating objects.
            fl.Behind = behind == "1" || behind == "true";
            fl.Stack = Xml.ToFloat(Xml.Get(anchor, "relativeHeight"));
            // Distances kept clear between the object and surrounding text. Missing attributes
            // default to "0"; values Xml.Emu cannot read become 0.0.
            fl.Dist = new Dictionary<string, double>
            {
                ["top"] = PyX.Or(Xml.Emu(Xml.Get(anchor, "distT", "0")), 0.0),
                ["bottom"] = PyX.Or(Xml.Emu(Xml.Get(anchor, "distB", "0")), 0.0),
                ["left"] = PyX.Or(Xml.Emu(Xml.Get(anchor, "distL", "0")), 0.0),
                ["right"] = PyX.Or(Xml.Emu(Xml.Get(anchor, "distR", "0")), 0.0),
            };
            string simple = Xml.Get(anchor, "simplePos");
            // With simplePos set, the wp:simplePos point places the object relative to the page,
            // and positionH/positionV are not read.
            if (simple == "1" || simple == "true")
            {
                XElement sp = Xml.Find(anchor, "wp:simplePos");
                fl.HRelative = "page"; fl.VRelative = "page";
                if (sp is not null)
                {
                    fl.HOffset = PyX.Or(Xml.Emu(Xml.Get(sp, "x")), 0.0);
                    fl.VOffset = PyX.Or(Xml.Emu(Xml.Get(sp, "y")), 0.0);
                }
            }
            else
            {
                foreach (string tag in new[] { "positionH", "positionV" })
                {
                    XElement pos = PositionEl(anchor, tag);
                    if (pos is null)
                        continue;
                    // relativeFrom defaults to column horizontally and paragraph vertically.
                    string rel = Xml.Get(pos, "relativeFrom", tag == "positionH" ? "column" : "paragraph");
                    XElement align = Xml.Find(pos, ".//wp:align");
                    XElement off = Xml.Find(pos, ".//wp:posOffset");
                    // The wp14 percentage offset is used only when neither an alignment nor an
                    // absolute offset is present. A value of 50000 becomes 0.5 of the reference
                    // frame.
                    XElement pct = Xml.Find(pos, tag == "positionH" ? ".//wp14:pctPosHOffset" : ".//wp14:pctPosVOffset");
                    double? pctVal = pct is not null ? Xml.ToFloat(Xml.Text(pct)) / 100000.0 : null;
                    // Precedence is alignment, then posOffset, then percentage. A positioning
                    // element with none of them only sets the reference frame.
                    if (tag == "positionH")
                    {
                        fl.HRelative = rel;
                        if (align is not null)
                            fl.HAlign = PyX.Strip(Xml.Text(align) ?? "");
                        else if (off is not null)
                            fl.HOffset = PyX.Or(Xml.Emu(PyX.Strip(PyX.Or(Xml.Text(off), "0"))), 0.0);
                        else if (pctVal.HasValue)
                            fl.HPct = pctVal;
                    }
                    else
                    {
                        fl.VRelative = rel;
                        if (align is not null)
                            fl.VAlign = PyX.Strip(Xml.Text(align) ?? "");
                        else if (off is not null)
                            fl.VOffset = PyX.Or(Xml.Emu(PyX.Strip(PyX.Or(Xml.Text(off), "0"))), 0.0);
                        else if (pctVal.HasValue)
                            fl.VPct = pctVal;
                    }
                }
            }
            bool wrapped = false;
            // The first wrap element found, in WrapTags order, sets the wrap. With none present,
            // the object floats with no wrap.
            foreach (var (tag, ty) in WrapTags)
            {
                if (Xml.Find(anchor, "wp:" + tag) is not null)
                {
                    fl.Wrap = ty;
                    wrapped = true;
                    break;
                }
            }
            if (!wrapped)
                fl.Wrap = "none";

            // The payload is read after placement. A false result discards the anchor even though
            // its placement was parsed.
            if (!Content(graphic, fl))
                return null;
            return fl;
        }

        /// <summary>
        /// Wrap element local names paired with the wrap value stored on Floating, in the order
        /// AnchorOf searches them.
        /// </summary>
        static readonly (string, string)[] WrapTags =
        {
            ("wrapNone", "none"), ("wrapSquare", "square"), ("wrapTight", "tight"),
            ("wrapThrough", "through"), ("wrapTopAndBottom", "topAndBottom"),
        };

        // --- graphic content ---------------------------------------------------

        // The graphicData payload: picture, chart, group, wordprocessing shape/group,
        // or a SmartArt dgm:relIds -- all inside a:graphicData.  Returns false if the
        // content cannot be rendered.
        private bool Content(XElement graphic, Floating fl)
        {
            // Children of graphicData are examined in order, and the first recognised one decides
            // the result. If no child is recognised, the method warns and returns false.
            XElement gdata = Xml.Find(graphic, "a:graphicData");
            if (gdata is null)
                return false;
            foreach (XElement child in gdata.Elements().ToList())
            {
                string tag = Local(child);
                // The Clark name ({namespace}local) is needed because chart and relIds are matched
                // by namespace as well as local name.
                string clark = Xml.Tag(child);
                // Word groups, canvases and locked canvases all become a group whose children are
                // mapped into the frame's current width and height.
                if (tag == "wgp" || tag == "wpc" || tag == "lockedCanvas")
                {
                    fl.Kind = "group";
                    fl.Children = GroupChildren(child, fl.Width, fl.Height);
                    return true;
                }
                // A chart element in the classic namespace goes to the classic parser, one in the
                // chartex namespace to the extended parser. Chart may still switch to extended
                // after looking at the part bytes.
                if (tag == "chart" && clark.StartsWith("{" + CHART_NS, StringComparison.Ordinal))
                    return Chart(child, fl);
                if (tag == "chart" && clark.StartsWith("{" + CHARTEX_NS, StringComparison.Ordinal))
                    return Chart(child, fl, true);
                if (tag == "relIds" && clark.StartsWith("{" + DGM_NS, StringComparison.Ordinal))
                    return SmartArt(child, fl);
                if (tag == "pic")
                {
                    object img = Picture(child);
                    if (img is null)
                        return false;
                    fl.Kind = "image";
                    fl.Image = img;
                    // Rotation and flips come from the picture's own spPr/xfrm. For inline
                    // drawings they decide whether InlineOf can emit a plain InlineImage.
                    XfrmFlags(ChildNamed(child, "spPr"), fl);
                    return true;
                }
                if (tag == "wsp")
                {
                    ShapeContent(child, fl);
                    return true;
                }
            }
            // Any uri containing "chart", in any letter case, gets the chart-specific warning.
            // Every other unrecognised payload gets the generic one.
            string uri = Xml.Get(gdata, "uri", "");
            if (uri.Contains("chartex") || uri.ToLowerInvariant().Contains("chart"))
                Warn("chartex", "Some newer chart types (e.g. waterfall, sunburst) are not rendered.");
            else
                Warn("graphic", "Some embedded objects are not rendered.");
            return false;
        }

        private object Picture(XElement pic)
        {
            // The first a:blip anywhere under the picture is used. r:embed is preferred, and
            // r:link is used when no embed id is present.
            XElement blip = Xml.Find(pic, ".//a:blip");
            if (blip is null)
                return null;
            string rid = PyX.Or(Xml.Get(blip, Xml.Q("r", "embed")), Xml.Get(blip, Xml.Q("r", "link")));
            // When the relationship gives no bytes, the picture is dropped without a warning of
            // its own.
            byte[] data = ctx.LoadRelBytes(rid);
            if (data is null)
                return null;
            Dictionary<string, double> crop = null;
            // srcRect edges are in thousandths of a percent, so l="25000" crops a quarter from the
            // left. Missing edges default to 0, and a picture without srcRect passes a null crop.
            XElement src = Xml.Find(pic, ".//a:srcRect");
            if (src is not null)
            {
                crop = new Dictionary<string, double>();
                foreach (string k in new[] { "l", "t", "r", "b" })
                    crop[k] = Xml.ToInt(Xml.Get(src, k, "0")) / 100000.0;
            }
            return PrepareImage(data, crop, Warn);
        }

        private bool Chart(XElement el, Floating fl, bool extended = false)
        {
            string rid = Xml.Get(el, Xml.Q("r", "id"));
            byte[] raw = ctx.LoadRelBytes(rid);
            ChartVector vec = null;
            // Only the first 600 bytes are searched for the chartex namespace text. A chart
            // element that looks classic but points at an extended chart part still reaches
            // ParseChartEx.
            if (raw is not null && raw.Length > 0 && Py.IndexOf(Py.Slice(raw, 0, 600), Py.Ascii("2014/chartex"), 0, -1) >= 0)
                extended = true;
            if (raw is not null && raw.Length > 0)
            {
                // Any exception from either parser is caught and treated as an unreadable chart.
                // That produces the chart warning and drops the drawing.
                try
                {
                    vec = extended ? Charts.ParseChartEx(raw, ctx.Theme) : Charts.ParseChart(raw, ctx.Theme);
                }
                catch (Exception)
                {
                    vec = null;
                }
            }
            if (vec is null)
            {
                Warn("chart", "Some charts could not be read and were left out.");
                return false;
            }
            // The theme's minor font, looked up without bold or italic, is registered and attached
            // to the chart vector. When no face is found, the chart's font is left as the parser
            // set it.
            FontFace ff = FontRegistry.Library.Find(ctx.Theme.Minor, false, false);
            if (ff is not null)
                vec.Font = ff.Register();
            // Charts are stored as image kind, with the ChartVector as the image object.
            fl.Kind = "image";
            fl.Image = vec;
            return true;
        }

        private bool SmartArt(XElement relIds, Floating fl)
        {
            // The r:dm relationship points at the SmartArt data model. Its bytes are used only to
            // find the id of the saved drawing part.
            byte[] data = ctx.LoadRelBytes(Xml.Get(relIds, Xml.Q("r", "dm")));
            byte[] layout = null;
            if (data is not null && data.Length > 0)
            {
                // Latin-1 maps each byte to exactly one char, so the regex can scan the raw bytes
                // as text without any decoding failure.
                Match m = DataModelExt.Match(PyX.Latin1.GetString(data));
                if (m.Success)
                {
                    string rid;
                    try
                    {
                        // The captured id is turned back into its original bytes and decoded as
                        // strict UTF-8. Invalid UTF-8 raises PyError instead of producing a wrong
                        // id.
                        rid = PyX.StrictUtf8.GetString(PyX.Latin1.GetBytes(m.Groups[1].Value));
                    }
                    catch (DecoderFallbackException)
                    {
                        throw new PyError("'utf-8' codec can't decode bytes");
                    }
                    layout = ctx.LoadRelBytes(rid);
                }
            }
            // Without the saved drawing part, the SmartArt is dropped with a warning.
            if (layout is null || layout.Length == 0)
            {
                Warn("smartart", "Some SmartArt graphics have no saved layout and were left out.");
                return false;
            }
            // spTree must be a direct child of the parsed layout root. Otherwise the SmartArt is
            // dropped without a warning.
            XElement tree = ChildNamed(Xml.ParseXml(layout), "spTree");
            if (tree is null)
                return false;
            fl.Kind = "group";
            // Passing true makes SmartArt shapes centre text vertically by default and honour
            // their txXfrm text rectangles.
            fl.Children = GroupChildren(tree, fl.Width, fl.Height, true);
            return true;
        }

        // (sppr-or-grpsppr-or-null, xfrm) -- spPr first, falling back to grpSpPr. Without either,
        // as in a graphicFrame, the xfrm is the element's own child.
        private (XElement, XElement) XfrmOf(XElement el)
        {
            // spPr is checked before grpSpPr, so spPr wins when both are present.
            XElement spPr = null;
            foreach (string k in new[] { "spPr", "grpSpPr" })
            {
                spPr = ChildNamed(el, k);
                if (spPr is not null)
                    break;
            }
            // When neither exists, as in a graphicFrame, xfrm is looked for directly on the
            // element, and the first returned value is null.
            XElement xfrm = ChildNamed(spPr ?? el, "xfrm");
            return (spPr, xfrm);
        }

        private void XfrmFlags(XElement sppr, Floating fl)
        {
            // Without spPr or xfrm, the Floating's rotation and flips are left as they were.
            XElement xfrm = sppr is not null ? ChildNamed(sppr, "xfrm") : null;
            if (xfrm is null)
                return;
            // rot is in 60000ths of a degree, so 5400000 becomes 90. A missing rot gives 0.
            fl.Rotation = Xml.ToFloat(Xml.Get(xfrm, "rot")) / 60000.0;
            string fh = Xml.Get(xfrm, "flipH"), fv = Xml.Get(xfrm, "flipV");
            fl.FlipH = fh == "1" || fh == "true";
            fl.FlipV = fv == "1" || fv == "true";
        }

        /// <summary>
        /// Maps the group's child coordinate space (chOff/chExt) onto width × height and returns a
        /// flat list of positioned children. Nested groups are flattened, with their offsets added.
        /// </summary>
        private List<Floating> GroupChildren(XElement grp, double width, double height, bool smartart = false)
        {
            var xfrm = XfrmOf(grp).Item2;
            XElement off = xfrm is not null ? ChildNamed(xfrm, "chOff") : null;
            XElement ext = xfrm is not null ? ChildNamed(xfrm, "chExt") : null;
            double cox = off is not null ? PyX.Or(Xml.Emu(Xml.Get(off, "x")), 0.0) : 0;
            double coy = off is not null ? PyX.Or(Xml.Emu(Xml.Get(off, "y")), 0.0) : 0;
            double? cw = ext is not null ? Xml.Emu(Xml.Get(ext, "cx")) : null;
            double? ch = ext is not null ? Xml.Emu(Xml.Get(ext, "cy")) : null;
            // Scale is width / chExt, and a missing or zero chExt leaves scale 1. Example: width
            // 100, chExt cx 200, chOff x 40. A child with off x 90 and ext cx 60 lands at (90 −
            // 40) × 0.5 = 25 with width 30.
            double sx = PyX.Truthy(cw) ? width / cw.Value : 1;
            double sy = PyX.Truthy(ch) ? height / ch.Value : 1;
            var kids = new List<Floating>();
            foreach (XElement child in grp.Elements().ToList())
            {
                string tag = Local(child);
                // These five tags are the only leaf shapes handled. Other elements, such as the
                // group's own properties, are skipped.
                if (tag == "wsp" || tag == "sp" || tag == "pic" || tag == "cxnSp" || tag == "graphicFrame")
                {
                    var (spPr, xf) = XfrmOf(child);
                    // Children without an xfrm, or without both off and ext, have no placement and
                    // are skipped.
                    if (xf is null)
                        continue;
                    XElement o = ChildNamed(xf, "off"), e = ChildNamed(xf, "ext");
                    if (o is null || e is null)
                        continue;
                    double x = (PyX.Or(Xml.Emu(Xml.Get(o, "x")), 0.0) - cox) * sx;
                    double y = (PyX.Or(Xml.Emu(Xml.Get(o, "y")), 0.0) - coy) * sy;
                    double w = PyX.Or(Xml.Emu(Xml.Get(e, "cx")), 0.0) * sx;
                    double h = PyX.Or(Xml.Emu(Xml.Get(e, "cy")), 0.0) * sy;
                    Floating comp = new Floating("shape", w, h) { HOffset = x, VOffset = y };
                    if (tag == "pic")
                    {
                        object img = Picture(child);
                        // Pictures that fail to load are skipped rather than failing the whole
                        // group.
                        if (img is null)
                            continue;
                        comp.Kind = "image";
                        comp.Image = img;
                        XfrmFlags(spPr, comp);
                    }
                    else if (tag == "graphicFrame")
                    {
                        XElement frame = ChildNamed(child, "graphic");
                        if (frame is null)
                            continue;
                        // A graphicFrame's payload goes through Content, so it may become a chart,
                        // picture, shape or another group. The frame's own xfrm has already set
                        // comp's size and offset, and a failed payload is skipped.
                        if (!Content(frame, comp))
                        {
                            continue;
                        }
                    }
                    else
                        ShapeContent(child, comp, smartart);
                    kids.Add(comp);
                }
                else if (tag == "grpSp")
                {
                    // A nested group is placed by its own off/ext in this group's child space. The
                    // recursive call then applies the nested group's chOff/chExt inside that box.
                    XElement sub = XfrmOf(child).Item2;
                    if (sub is null)
                        continue;
                    XElement o = ChildNamed(sub, "off"), e = ChildNamed(sub, "ext");
                    if (o is null || e is null)
                        continue;
                    double cx = (PyX.Or(Xml.Emu(Xml.Get(o, "x")), 0.0) - cox) * sx;
                    double cy = (PyX.Or(Xml.Emu(Xml.Get(o, "y")), 0.0) - coy) * sy;
                    double gw = PyX.Or(Xml.Emu(Xml.Get(e, "cx")), 0.0) * sx;
                    double gh = PyX.Or(Xml.Emu(Xml.Get(e, "cy")), 0.0) * sy;
                    foreach (Floating nested in GroupChildren(child, gw, gh, smartart))
                    {
                        // Nested children come back relative to the nested group's box, so its
                        // scaled origin is added to make them relative to this group.
                        nested.HOffset += cx;
                        nested.VOffset += cy;
                        kids.Add(nested);
                    }
                }
            }
            return kids;
        }

        // Digit-by-digit parse of an optionally negative integer string.
        private static double ParseDigits(string s)
        {
            // Each character adds its Unicode numeric value, so any decimal digit that \d in
            // AdjVal accepts counts by value. Example: "-1250" gives −1250.
            double v = 0;
            bool sign = s.StartsWith("-", StringComparison.Ordinal);
            string body = sign ? s.Substring(1) : s;
            foreach (char ch in body)
            {
                v = v * 10 + char.GetNumericValue(ch);
            }
            return sign ? -v : v;
        }

        /// <summary>
        /// Fills fl from a DrawingML shape: geometry, fill and line with theme-style fallbacks,
        /// text-box chain ids, and text from either WordprocessingML or DrawingML text bodies. The
        /// smartart flag changes the default text anchor and applies txXfrm insets.
        /// </summary>
        private void ShapeContent(XElement sp, Floating fl, bool smartart = false)
        {
            Theme theme = ctx.Theme;
            XElement spPr = ChildNamed(sp, "spPr");
            // Flips are read before the path is built, because FlipPath mirrors the geometry using
            // them.
            XfrmFlags(spPr, fl);
            XElement prst = spPr is not null ? ChildNamed(spPr, "prstGeom") : null;
            XElement cust = spPr is not null ? ChildNamed(spPr, "custGeom") : null;
            string prstName = prst is not null ? Xml.Get(prst, "prst", "rect") : "rect";
            // && binds tighter than ||. A cxnSp is a line unless its preset is an open preset, and
            // the four ConnectorPresets are lines on any shape tag. roundRect and ellipse keep
            // their own geometry names.
            bool isCxn = Local(sp) == "cxnSp" && !Geometry.OpenPresets.Contains(prstName) || ConnectorPresets.Contains(prstName);
            if (isCxn)
                fl.Geometry = "line";
            else if (prstName == "roundRect" || prstName == "ellipse")
                fl.Geometry = prstName;
            else
            {
                // Remaining presets start as a rectangle and switch to a path only when one can be
                // built.
                fl.Geometry = "rect";
                var adj = new Dictionary<string, double>();
                if (prst is not null)
                {
                    // Adjust values come from guides written as "val N". Other formulas and guides
                    // without a name are ignored.
                    foreach (XElement gd in Xml.FindAll(prst, "a:avLst/a:gd"))
                    {
                        Match m = AdjVal.Match(Xml.Get(gd, "fmla", ""));
                        if (m.Success)
                        {
                            string nm = Xml.Get(gd, "name");
                            if (nm is not null)
                                adj[nm] = ParseDigits(m.Groups[1].Value);
                        }
                    }
                }
                List<PathCmd> path = null;
                // Custom geometry takes priority over the preset name, and a plain rect never
                // builds a path.
                if (cust is not null)
                    path = Geometry.CustomPath(cust, e => Xml.Emu(e), fl.Width, fl.Height, Xml.NS);
                else if (prstName != "rect")
                    path = Geometry.PresetPath(prstName, fl.Width, fl.Height, adj);
                // A null or empty path leaves the rectangle geometry in place.
                if (path is not null && path.Count > 0)
                {
                    fl.Path = Geometry.FlipPath(path, fl.Width, fl.Height, fl.FlipH, fl.FlipV);
                    fl.Geometry = "path";
                }
            }
            string fill = null;
            string line = null;
            bool noSolidFill = false;
            bool noLine = false;
            XElement solidfill = null;
            if (spPr is not null)
            {
                // noFill only sets a flag here. The fill itself is cleared at the end, so style
                // references below cannot turn it back on.
                if (ChildNamed(spPr, "noFill") is not null)
                    noSolidFill = true;
                solidfill = ChildNamed(spPr, "solidFill");
                fill = SchemeColor(solidfill, theme);
                XElement gradfill = ChildNamed(spPr, "gradFill");
                // gradFill is read only when solidFill gave no colour. The first stop after
                // sorting becomes the flat fill colour as well.
                if (fill is null && gradfill is not null)
                {
                    fl.Gradient = ReadGradient(gradfill, theme);
                    if (fl.Gradient is not null)
                        fill = fl.Gradient.Stops[0].Color;
                }
                XElement ln = ChildNamed(spPr, "ln");
                if (ln is not null)
                {
                    if (ChildNamed(ln, "noFill") is not null)
                        noLine = true;
                    line = SchemeColor(ChildNamed(ln, "solidFill"), theme);
                    // The line width is read only when w is present. A value Xml.Emu cannot
                    // convert falls back to 0.75.
                    if (!string.IsNullOrEmpty(Xml.Get(ln, "w")))
                        fl.LineWidth = PyX.Or(Xml.Emu(Xml.Get(ln, "w")), 0.75);
                    XElement head = ChildNamed(ln, "headEnd"), tail = ChildNamed(ln, "tailEnd");
                    // An arrowhead is on when headEnd or tailEnd exists with a type other than
                    // none.
                    fl.ArrowHead = head is not null && Xml.Get(head, "type", "none") != "none";
                    fl.ArrowTail = tail is not null && Xml.Get(tail, "type", "none") != "none";
                }
            }
            // The theme also supplies fill/line via a:style (a:fillRef / a:lnRef),
            // which gets used when spPr is silent.
            XElement style = ChildNamed(sp, "style");
            if (style is not null)
            {
                XElement fillref = ChildNamed(style, "fillRef"), lnref = ChildNamed(style, "lnRef");
                // Style references apply only when spPr gave no colour, did not turn fill or line
                // off, and the reference idx is not "0".
                if (fill is null && !noSolidFill && fillref is not null && Xml.Get(fillref, "idx") != "0")
                {
                    // The fillRef's own colour child is the placeholder colour. When the theme
                    // fill style at idx is a gradient, that colour is passed as phColor so its
                    // phClr stops tint it.
                    fill = SchemeColor(fillref, theme);
                    XElement fillStyle = theme.FillStyle(Xml.ToInt(Xml.Get(fillref, "idx"), 0));
                    if (fillStyle is not null && Local(fillStyle) == "gradFill")
                    {
                        fl.Gradient = ReadGradient(fillStyle, theme, fill);
                    }
                }
                if (line is null && !noLine && lnref is not null && Xml.Get(lnref, "idx") != "0")
                    line = SchemeColor(lnref, theme);
            }
            // Connectors and open presets never get a fill, and noFill wins over any colour
            // gathered above.
            fl.Fill = noSolidFill || isCxn || Geometry.OpenPresets.Contains(prstName) ? null : fill;
            // Open presets default to a black line unless the line was turned off.
            if (Geometry.OpenPresets.Contains(prstName) && line is null && !noLine)
                line = "000000";
            fl.LineColor = noLine ? null : line;

            XElement txbx = Xml.Find(sp, "wps:txbx");
            XElement linked = Xml.Find(sp, "wps:linkedTxbx");
            // A text box with an id starts a chain: this part is "dml<id>:0" and its next part is
            // "dml<id>:1". A linkedTxbx with id 5 and seq 1 becomes "dml5:1" with next "dml5:2",
            // so parts join where one ChainNext equals another ChainId.
            if (txbx is not null && !string.IsNullOrEmpty(Xml.Get(txbx, "id")))
            {
                fl.ChainId = "dml" + Xml.Get(txbx, "id") + ":0";
                fl.ChainNext = "dml" + Xml.Get(txbx, "id") + ":1";
            }
            else if (linked is not null)
            {
                int seq = Xml.ToInt(Xml.Get(linked, "seq"), 1);
                // A missing id gives the literal "None", so all linked boxes without an id share
                // the prefix "dmlNone". A missing seq counts as 1.
                string linkedId = Xml.Get(linked, "id") ?? "None";
                fl.ChainId = "dml" + linkedId + ":" + seq.ToString(CultureInfo.InvariantCulture);
                fl.ChainNext = "dml" + linkedId + ":" + (seq + 1).ToString(CultureInfo.InvariantCulture);
                // A linked box has no content element, yet its kind is still textbox.
                fl.Kind = "textbox";
            }

            XElement content = Xml.Find(sp, "wps:txbx/w:txbxContent");
            XElement bodyProps = ChildNamed(sp, "bodyPr");
            XElement dtxBody = ChildNamed(sp, "txBody");
            // Some shapes keep the text body under txSp rather than directly under the shape.
            if (dtxBody is null && ChildNamed(sp, "txSp") is not null)
                dtxBody = ChildNamed(ChildNamed(sp, "txSp"), "txBody");
            // WordprocessingML content wins over a DrawingML text body. When both are missing, a
            // linked box keeps its textbox kind and every other shape becomes a plain shape.
            if (content is not null)
            {
                fl.Kind = "textbox";
                fl.Blocks = ctx.ParseBlocks(content);
            }
            else if (dtxBody is not null)
            {
                // DrawingmlText returns an empty list when no paragraph has runs, which leaves a
                // plain shape. bodyPr is then taken from inside the text body instead.
                fl.Blocks = DrawingmlText(dtxBody, style);
                fl.Kind = fl.Blocks.Count > 0 ? "textbox" : "shape";
                bodyProps = ChildNamed(dtxBody, "bodyPr");
            }
            else if (linked is null)
                fl.Kind = "shape";

            if (bodyProps is not null)
            {
                fl.NoWrap = Xml.Get(bodyProps, "wrap") == "none";
                string vert = Xml.Get(bodyProps, "vert");
                // vert values map through Vert. Unlisted values, such as horz, give null.
                fl.Vertical = vert is not null ? Py.Get(Vert, vert, null) : null;
                // Each inset is overwritten only when its attribute is present, so the Floating
                // keeps its existing values for the rest.
                foreach (var (attr, key) in new[] { ("lIns", "left"), ("rIns", "right"), ("tIns", "top"), ("bIns", "bottom") })
                    if (Xml.Get(bodyProps, attr) is not null)
                        fl.Insets[key] = PyX.Or(Xml.Emu(Xml.Get(bodyProps, attr)), 0.0);
                // SmartArt text defaults to centre anchoring, and other shapes to top. Any anchor
                // other than ctr or b is treated as top.
                string anchor = Xml.Get(bodyProps, "anchor", smartart ? "ctr" : "t");
                fl.VAnchorText = anchor == "ctr" ? "center" : anchor == "b" ? "bottom" : "top";
            }
            else if (smartart)
                fl.VAnchorText = "center";

            if (smartart)
            {
                // For SmartArt, the txXfrm text rectangle narrows the text area. Its off/ext are
                // in the same space as the shape's own xfrm, so they are taken relative to the
                // shape's offset and rescaled to fl's size.
                XElement tx = ChildNamed(sp, "txXfrm");
                if (tx is not null && fl.Blocks.Count > 0)
                {
                    XElement off = ChildNamed(tx, "off"), ext = ChildNamed(tx, "ext");
                    var shapeOff = SpOff(sp);
                    if (off is not null && ext is not null && shapeOff is not null)
                    {
                        var (spx, spy, spw, sph) = shapeOff.Value;
                        double ox = PyX.Or(Xml.Emu(Xml.Get(off, "x")), 0.0) - spx;
                        double oy = PyX.Or(Xml.Emu(Xml.Get(off, "y")), 0.0) - spy;
                        double ew = PyX.Or(Xml.Emu(Xml.Get(ext, "cx")), fl.Width);
                        double eh = PyX.Or(Xml.Emu(Xml.Get(ext, "cy")), fl.Height);
                        // Example: shape off (100, 50) ext (200, 100), fl 100 × 50, txXfrm off
                        // (120, 60) ext (160, 80). Then sx = sy = 0.5, and left gains 20 × 0.5 =
                        // 10, top 10 × 0.5 = 5, right 100 − 180 × 0.5 = 10, bottom 50 − 90 × 0.5 =
                        // 5.
                        double sx = spw != 0 ? fl.Width / spw : 1;
                        double sy = sph != 0 ? fl.Height / sph : 1;
                        // The insets dictionary is replaced with the txXfrm margins added to the
                        // existing ones. Right and bottom additions clamp at zero when the text
                        // rectangle overruns the shape. Reading all four existing keys requires
                        // they are present.
                        fl.Insets = new Dictionary<string, double>
                        {
                            ["left"] = fl.Insets["left"] + ox * sx,
                            ["top"] = fl.Insets["top"] + oy * sy,
                            ["right"] = fl.Insets["right"] + Math.Max(fl.Width - (ox + ew) * sx, 0),
                            ["bottom"] = fl.Insets["bottom"] + Math.Max(fl.Height - (oy + eh) * sy, 0),
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Returns the shape's own off and ext as (x, y, cx, cy). Returns null when the xfrm or
        /// either child is missing, and then SmartArt text insets are left alone.
        /// </summary>
        private (double, double, double, double)? SpOff(XElement sp)
        {
            XElement xf = XfrmOf(sp).Item2;
            if (xf is null)
                return null;
            XElement o = ChildNamed(xf, "off"), e = ChildNamed(xf, "ext");
            if (o is null || e is null)
                return null;
            return (PyX.Or(Xml.Emu(Xml.Get(o, "x")), 0.0), PyX.Or(Xml.Emu(Xml.Get(o, "y")), 0.0),
                    PyX.Or(Xml.Emu(Xml.Get(e, "cx")), 0.0), PyX.Or(Xml.Emu(Xml.Get(e, "cy")), 0.0));
        }

        // DrawingML text frame -> list of Blocks.
        public List<Block> DrawingmlText(XElement txBody, XElement style = null)
        {
            // Converts DrawingML paragraphs into Paragraph blocks. Runs default to the theme minor
            // font, 18 pt, and the style's font colour, or black when there is none.
            Theme theme = ctx.Theme;
            string fontColor = null;
            if (style is not null)
            {
                XElement fontref = ChildNamed(style, "fontRef");
                // The fontRef colour becomes the default run colour for every paragraph of this
                // body.
                fontColor = fontref != null ? SchemeColor(fontref, theme) : null;
            }
            XElement lstStyle = ChildNamed(txBody, "lstStyle");
            // Only the level-1 list defaults are read, and they apply to every paragraph whatever
            // its level.
            XElement dflt = lstStyle is null ? null : Xml.Find(lstStyle, "a:lvl1pPr/a:defRPr");
            var paras = new List<Paragraph>();
            foreach (XElement p in Xml.FindAll(txBody, "a:p"))
            {
                XElement pPr = ChildNamed(p, "pPr");
                string algnRaw = pPr is not null ? Xml.Get(pPr, "algn") : null;
                // Alignment ctr, r and just map to center, right and justify; anything else is
                // left. Space after is zero and widow control is off.
                string align = algnRaw == "ctr" ? "center" : algnRaw == "r" ? "right" : algnRaw == "just" ? "justify" : "left";
                var pp = new ParagraphProps() { Alignment = align, SpaceAfter = 0, WidowControl = false };
                var runs = new List<Inline>();
                // prev holds the props of the last text run, so breaks and the paragraph mark
                // inherit the most recent formatting. It restarts for each paragraph.
                var prev = new RunProps() { Font = theme.Minor, Size = 18, Color = PyX.Or(fontColor, "000000") };
                foreach (XElement r in p.Elements().ToList())
                {
                    string tag = Local(r);
                    if (tag != "r" && tag != "fld" && tag != "br")
                        continue;
                    if (tag == "br")
                    {
                        // A break becomes a newline Run styled like the preceding entry, or like
                        // prev when it comes first. The cast holds because only Run objects are
                        // ever added to runs.
                        runs.Add(new Run("\n", runs.Count > 0 ? ((Run)runs[runs.Count - 1]).Props : prev));
                        continue;
                    }
                    // Fields (fld) are read like runs, using their stored text.
                    RunProps props = DrawingmlRPr(ChildNamed(r, "rPr"), dflt, fontColor);
                    XElement t = ChildNamed(r, "t");
                    // Runs with missing or empty text are dropped and do not update prev.
                    if (t is not null && !string.IsNullOrEmpty(Xml.Text(t)))
                    {
                        runs.Add(new Run(Xml.Text(t), props));
                        prev = props;
                    }
                }
                XElement end = ChildNamed(p, "endParaRPr");
                RunProps markProps = prev;
                // endParaRPr styles the paragraph mark only for paragraphs with no runs, so an
                // empty line keeps its own font size. Otherwise the mark follows the last run.
                if (runs.Count == 0 && end is not null)
                {
                    prev = DrawingmlRPr(end, dflt, fontColor);
                    markProps = prev;
                }
                paras.Add(new Paragraph(runs, pp) { MarkProps = markProps });
            }
            // If no paragraph has any runs (breaks count as runs), the body yields no blocks at
            // all.
            if (!paras.Any(p => p.Runs.Count > 0))
                return new List<Block>();
            return paras.Cast<Block>().ToList();
        }

        /// <summary>
        /// Builds run properties by applying the list-style defaults and then the run's own rPr
        /// over a fixed base. Each attribute overrides only when present.
        /// </summary>
        private RunProps DrawingmlRPr(XElement rpr, XElement dflt, string fontColor)
        {
            Theme theme = ctx.Theme;
            var props = new RunProps() { Font = theme.Minor, Size = 18, Color = PyX.Or(fontColor, "000000") };
            foreach (XElement el in new[] { dflt, rpr })
            {
                if (el is null)
                    continue;
                if (!string.IsNullOrEmpty(Xml.Get(el, "sz")))
                    props.Size = Xml.ToFloat(Xml.Get(el, "sz"), 1800) / 100;
                if (Xml.Get(el, "b") is not null)
                    props.Bold = Xml.Get(el, "b") == "1" || Xml.Get(el, "b") == "true";
                if (Xml.Get(el, "i") is not null)
                    props.Italic = Xml.Get(el, "i") == "1" || Xml.Get(el, "i") == "true";
                string u = Xml.Get(el, "u");
                // Underline and strike can only be turned on. A later "none" or "noStrike" does
                // not clear an underline set by the defaults.
                if (u is not null && u != "none")
                    props.Underline = true;
                string strike = Xml.Get(el, "strike");
                if (strike is not null && strike != "noStrike")
                    props.Strike = true;
                string fill = SchemeColor(ChildNamed(el, "solidFill"), theme);
                if (!string.IsNullOrEmpty(fill))
                    props.Color = fill;
                XElement latin = ChildNamed(el, "latin");
                if (latin is not null && !string.IsNullOrEmpty(Xml.Get(latin, "typeface")))
                {
                    string tf = Xml.Get(latin, "typeface");
                    // Theme font references start with "+". Those containing "+mj" resolve to the
                    // major font, and all others to the minor font.
                    props.Font = tf.StartsWith("+", StringComparison.Ordinal) ? theme.Resolve(tf.Contains("+mj") ? "major" : "minor") : tf;
                }
                if (!string.IsNullOrEmpty(Xml.Get(el, "baseline")))
                {
                    double val = Xml.ToFloat(Xml.Get(el, "baseline"));
                    // Only the sign of baseline is kept, choosing superscript or subscript. The
                    // size of the shift is not stored.
                    props.VertAlign = val > 0 ? "superscript" : val < 0 ? "subscript" : "baseline";
                }
            }
            return props;
        }

        // A VML <v:shape>/<v:rect>/<v:oval>/<v:line> or <v:group> -> Floating
        // drawing or an inline image.
        public Inline Pict(XElement el, RunProps props, string link)
        {
            // A v:group takes precedence over any single shape in the same element.
            XElement group = Xml.Find(el, "v:group");
            if (group is not null)
                return VmlGroup(group, props, link);
            XElement shape = null;
            // Shape tags are tried in this fixed order, not document order, so with several shapes
            // the first tag kind in the list wins.
            foreach (string tag in new[] { "shape", "rect", "roundrect", "oval", "line", "polyline", "image" })
            {
                shape = Xml.Find(el, "v:" + tag);
                if (shape is not null)
                    break;
            }
            if (shape is null)
                return null;
            var style = ParseVmlStyle(Xml.Get(shape, "style", ""));
            // Size comes from the style string. Unitless numbers are read as EMU by VmlLen.
            double w = VmlLen(Py.Get(style, "width", "0")), h = VmlLen(Py.Get(style, "height", "0"));
            Floating fl = VmlShape(shape, w, h);
            if (fl is null)
                return null;
            bool absolute = Py.Get(style, "position") == "absolute";
            // A non-absolute picture with a positive size becomes a plain inline image. Everything
            // else becomes a Floating.
            if (fl.Kind == "image" && !absolute && w > 0 && h > 0)
                return new InlineImage(fl.Image, w, h, props, link, 0);
            VmlPosition(fl, style, el);
            // Non-absolute shapes keep the offsets VmlPosition read, but are laid out inline in
            // the line.
            if (!absolute)
            {
                fl.HRelative = "character"; fl.VRelative = "line"; fl.Wrap = "inline";
            }
            return new AnchorRun(fl);
        }

        private void VmlPosition(Floating fl, Dictionary<string, string> style, XElement el)
        {
            // Reference frames default to column and paragraph, and VML's "text" maps onto those
            // same frames.
            fl.HRelative = Py.Get(style, "mso-position-horizontal-relative", "column");
            fl.VRelative = Py.Get(style, "mso-position-vertical-relative", "paragraph");
            if (fl.HRelative == "text")
                fl.HRelative = "column";
            if (fl.VRelative == "text")
                fl.VRelative = "paragraph";
            // margin-left and margin-top are preferred over left and top.
            fl.HOffset = VmlLen(style.TryGetValue("margin-left", out string ml) ? ml : Py.Get(style, "left", "0"));
            fl.VOffset = VmlLen(style.TryGetValue("margin-top", out string mt) ? mt : Py.Get(style, "top", "0"));
            fl.HAlign = Py.Get(style, "mso-position-horizontal", null);
            fl.VAlign = Py.Get(style, "mso-position-vertical", null);
            // An "absolute" alignment means no alignment, leaving the offset to place the object.
            if (fl.HAlign == "absolute")
                fl.HAlign = null;
            if (fl.VAlign == "absolute")
                fl.VAlign = null;
            fl.Wrap = "square";
            XElement wrap = el.Descendants(WordWrap).FirstOrDefault();
            if (wrap is not null)
            {
                string ty = Xml.Get(wrap, "type");
                // tight and through collapse to square, and topAndBottom is kept. Any other type,
                // including a missing one, gives no wrap.
                fl.Wrap = ty == "topAndBottom" ? "topAndBottom" : ty == "square" || ty == "tight" || ty == "through" ? "square" : "none";
                string ax = Xml.Get(wrap, "anchorx"), ay = Xml.Get(wrap, "anchory");
                // The wrap element's anchorx/anchory only set page or margin frames, and only when
                // the style did not name a frame itself.
                if (ax == "page" || ax == "margin")
                    if (!style.ContainsKey("mso-position-horizontal-relative"))
                        fl.HRelative = ax;
                if (ay == "page" || ay == "margin")
                    if (!style.ContainsKey("mso-position-vertical-relative"))
                        fl.VRelative = ay;
            }
            string z = Py.Get(style, "z-index", "0");
            // A negative z-index puts the object behind the text, and its absolute value is the
            // stacking order, so −251 and 251 stack alike.
            fl.Behind = z.StartsWith("-", StringComparison.Ordinal);
            fl.Stack = Math.Abs(Xml.ToFloat(z));
            // A z-index with no wrap element means no wrap. With neither, the wrap stays square.
            if (wrap is null && style.ContainsKey("z-index"))
                fl.Wrap = "none";
            // VML rotation is already in degrees and is stored as is.
            fl.Rotation = Xml.ToFloat(Py.Get(style, "rotation", "0"));
        }

        /// <summary>
        /// Builds a Floating for a single VML element of size w × h: a line from its endpoints, a
        /// picture, or a shape or text box with fill, stroke, chain and text settings. Returns null
        /// for a picture that cannot be loaded or has no size.
        /// </summary>
        private Floating VmlShape(XElement shape, double w, double h)
        {
            string tag = Local(shape);
            XElement imgData = Xml.Find(shape, "v:imagedata");
            XElement body = Xml.Find(shape, "v:textbox/w:txbxContent");
            if (tag == "line")
            {
                // Line endpoints are VML lengths and define the box themselves; the w and h passed
                // in are not used for lines.
                var (x1, y1) = VmlPoint(Xml.Get(shape, "from", "0,0"));
                var (x2, y2) = VmlPoint(Xml.Get(shape, "to", "0,0"));
                // FlipH marks lines where exactly one axis descends. Example: from 0,0 to
                // 10pt,-5pt has only y2 < y1, so FlipH is true; from 0,0 to 10pt,5pt is not
                // flipped.
                return new Floating("shape", Math.Abs(x2 - x1), Math.Abs(y2 - y1))
                {
                    HOffset = Math.Min(x1, x2), VOffset = Math.Min(y1, y2), Geometry = "line",
                    FlipH = !(x2 < x1 == y2 < y1),
                    LineColor = VmlColor(Xml.Get(shape, "strokecolor", "#000000")) ?? "000000",
                    LineWidth = PyX.Or(VmlLen(Xml.Get(shape, "strokeweight", "0.75pt")), 0.75),
                };
            }
            // An imagedata inside a shape that also has text-box content is treated as a text box,
            // not a picture.
            if (imgData is not null && body is null)
            {
                // r:id is preferred, then r:pict.
                byte[] data = ctx.LoadRelBytes(PyX.Or(Xml.Get(imgData, Xml.Q("r", "id")), Xml.Get(imgData, Xml.Q("r", "pict"))));
                object img = data is not null && data.Length > 0 ? PrepareImage(data, null, Warn) : null;
                if (img is null || w <= 0 || h <= 0)
                    return null;
                return new Floating("image", w, h) { Image = img };
            }
            Floating fl = new Floating(body is not null ? "textbox" : "shape", w, h);
            if (body is not null)
                fl.Blocks = ctx.ParseBlocks(body);
            // rect, roundrect and oval are filled white unless fillcolor says otherwise. Other
            // tags are unfilled without a fillcolor.
            string fillAttr = Xml.Get(shape, "fillcolor", (tag == "rect" || tag == "roundrect" || tag == "oval") ? "#FFFFFF" : null);
            string filled = Xml.Get(shape, "filled");
            XElement fillel = Xml.Find(shape, "v:fill");
            if (fillel is not null)
            {
                // filled="f", or a v:fill with on="f" or "false", turns the fill off.
                if (Xml.Get(fillel, "on") == "f" || Xml.Get(fillel, "on") == "false")
                    filled = "f";
            }
            if (!string.IsNullOrEmpty(fillAttr) && filled != "f" && filled != "false")
                fl.Fill = VmlColor(fillAttr);
            XElement st = Xml.Find(shape, "v:stroke");
            string stroked = Xml.Get(shape, "stroked");
            if (st is not null)
            {
                if (Xml.Get(st, "on") == "f" || Xml.Get(st, "on") == "false")
                    stroked = "f";
            }
            // Stroke is on by default: black, and 0.75 pt when strokeweight is missing or reads as
            // zero. stroked="f" or a v:stroke with on off disables it.
            if (stroked != "f" && stroked != "false")
            {
                fl.LineColor = VmlColor(Xml.Get(shape, "strokecolor", "#000000")) ?? "000000";
                fl.LineWidth = PyX.Or(VmlLen(Xml.Get(shape, "strokeweight", "0.75pt")), 0.75);
            }
            // Every non-line tag gets a geometry, and tags other than oval and roundrect all fall
            // back to rect.
            fl.Geometry = tag == "oval" ? "ellipse" : tag == "roundrect" ? "roundRect" : "rect";
            string sid = Xml.Get(shape, "id");
            // Chain ids use the VML shape id prefixed with "vml". mso-next-textbox names the next
            // shape's id, with its leading '#' removed so the two match.
            if (!string.IsNullOrEmpty(sid))
                fl.ChainId = "vml" + sid;
            XElement tbx = Xml.Find(shape, "v:textbox");
            if (tbx is not null)
            {
                string nxt = Py.Get(ParseVmlStyle(Xml.Get(tbx, "style", "")), "mso-next-textbox", null);
                if (!string.IsNullOrEmpty(nxt))
                    fl.ChainNext = "vml" + nxt.TrimStart('#');
                // A v:textbox without w:txbxContent still makes the shape a text box.
                if (body is null)
                    fl.Kind = "textbox";
            }
            if (body is not null)
            {
                var textboxStyle = ParseVmlStyle(Xml.Get(Xml.Find(shape, "v:textbox"), "style", ""));
                string flw = Py.Get(textboxStyle, "layout-flow", null);
                // Vertical layout turns clockwise unless the alternate flow is bottom-to-top.
                if (flw == "vertical" || flw == "vertical-ideographic")
                    fl.Vertical = Py.Get(textboxStyle, "mso-layout-flow-alt", null) == "bottom-to-top" ? "ccw" : "cw";
                string insetAttr = Xml.Get(Xml.Find(shape, "v:textbox"), "inset");
                if (!string.IsNullOrEmpty(insetAttr))
                {
                    // inset lists left, top, right and bottom separated by commas. Empty entries
                    // and missing trailing entries keep their current values.
                    var vals = insetAttr.Split(',').Select(p => PyX.Strip(p)).ToList();
                    string[] keys = { "left", "top", "right", "bottom" };
                    for (int i = 0; i < keys.Length && i < vals.Count; i++)
                    {
                        if (vals[i].Length > 0)
                            fl.Insets[keys[i]] = VmlLen(vals[i]);
                    }
                }
            }
            return fl;
        }

        /// <summary>
        /// Builds a group Floating in which coordorigin/coordsize define the child space scaled
        /// onto the group's styled size. Example: width 100pt with coordsize 1000 gives sx = 0.1,
        /// so a child at left 200 with origin 0 sits at 20pt.
        /// </summary>
        private Inline VmlGroup(XElement group, RunProps props, string link)
        {
            var style = ParseVmlStyle(Xml.Get(group, "style", ""));
            double w = VmlLen(Py.Get(style, "width", "0")), h = VmlLen(Py.Get(style, "height", "0"));
            var (ox, oy) = VmlPair(PyX.Or(Xml.Get(group, "coordorigin"), "0,0"));
            var (cx, cy) = VmlPair(PyX.Or(Xml.Get(group, "coordsize"), "1000,1000"));
            // A zero coordsize axis falls back to scale 1. A missing coordsize is taken as
            // 1000,1000.
            double sx = cx != 0 ? w / cx : 1, sy = cy != 0 ? h / cy : 1;
            Floating fl = new Floating("group", w, h);
            foreach (XElement child in group.Elements().ToList())
            {
                string tag = Local(child);
                // Only these six tags become children; nested groups, polylines and other elements
                // are skipped.
                if (tag != "shape" && tag != "rect" && tag != "roundrect" && tag != "oval" && tag != "line" && tag != "image")
                    continue;
                var st = ParseVmlStyle(Xml.Get(child, "style", ""));
                if (tag == "line")
                {
                    // Group lines use VmlPair, so from/to are raw group coordinates rather than
                    // lengths. No stroke weight is read for them.
                    var (x1, y1) = VmlPair(PyX.Or(Xml.Get(child, "from"), "0,0"));
                    var (x2, y2) = VmlPair(PyX.Or(Xml.Get(child, "to"), "0,0"));
                    Floating cl = new Floating("shape", Math.Abs(x2 - x1) * sx, Math.Abs(y2 - y1) * sy)
                    {
                        HOffset = (Math.Min(x1, x2) - ox) * sx, VOffset = (Math.Min(y1, y2) - oy) * sy,
                    };
                    cl.Geometry = "line";
                    cl.FlipH = !(x2 < x1 == y2 < y1);
                    cl.LineColor = VmlColor(Xml.Get(child, "strokecolor", "#000000")) ?? "000000";
                    fl.Children.Add(cl);
                    continue;
                }
                // Child position and size are plain numbers in group coordinates. A "px" suffix is
                // removed, not treated as pixels.
                double l = Xml.ToFloat(Py.Get(st, "left", "0").Replace("px", ""));
                double t = Xml.ToFloat(Py.Get(st, "top", "0").Replace("px", ""));
                double cw = Xml.ToFloat(Py.Get(st, "width", "0").Replace("px", ""));
                double ch = Xml.ToFloat(Py.Get(st, "height", "0").Replace("px", ""));
                // The child's scaled size is passed so VmlShape builds it at its final size.
                // Offsets are set afterwards in group coordinates.
                Floating comp = VmlShape(child, cw * sx, ch * sy);
                if (comp is null)
                    continue;
                comp.HOffset = (l - ox) * sx;
                comp.VOffset = (t - oy) * sy;
                fl.Children.Add(comp);
            }
            // A group with no usable children is dropped.
            if (fl.Children.Count == 0)
                return null;
            bool absolute = Py.Get(style, "position") == "absolute";
            VmlPosition(fl, style, group);
            if (!absolute)
            {
                fl.HRelative = "character"; fl.VRelative = "line"; fl.Wrap = "inline";
            }
            return new AnchorRun(fl);
        }

        /// <summary>
        /// Parses a CSS-like "key:value;..." string. Keys are trimmed and lower-cased and values
        /// trimmed; parts without ':' are ignored and later duplicates win. Only the first colon
        /// splits, so "a:b:c" gives key "a" and value "b:c".
        /// </summary>
        internal static Dictionary<string, string> ParseVmlStyle(string style)
        {
            var block = new Dictionary<string, string>();
            foreach (string part in style.Split(';'))
            {
                int i = part.IndexOf(':');
                if (i >= 0)
                    block[PyX.Strip(part.Substring(0, i)).ToLowerInvariant()] = PyX.Strip(part.Substring(i + 1));
            }
            return block;
        }

        /// <summary>
        /// \G anchors the match at the start of the string. Text after the number and unit is
        /// ignored.
        /// </summary>
        private static readonly Regex VmlLenRe = new Regex(@"\G\s*(-?[\d.]+)\s*(pt|in|px|cm|mm|emu)?");
        internal static double VmlLen(string value)
        {
            Match m = VmlLenRe.Match(value ?? "");
            if (!m.Success)
                return 0;
            double num;
            if (!PyX.TryFloat(m.Groups[1].Value, out num))
                return 0;
            // A bare number is taken as EMU, and px counts 0.75 pt per pixel. Examples: "1.5in"
            // gives 108, "12700" gives 1, and "auto" gives 0.
            string unit = m.Groups[2].Success ? m.Groups[2].Value : "emu";
            switch (unit)
            {
                case "pt": return num;
                case "in": return num * 72;
                case "px": return num * 0.75;
                case "cm": return num * 28.3465;
                case "mm": return num * 2.83465;
                default: return num / 12700;          // emu
            }
        }

        /// <summary>
        /// Splits "x,y" into raw numbers with no unit handling. Missing or empty parts are 0.
        /// </summary>
        private static (double, double) VmlPair(string value)
        {
            var parts = PyX.Or(value, "0,0").Split(',');
            double vx = parts.Length > 0 && parts[0].Length > 0 ? Xml.ToFloat(parts[0]) : 0;
            double vy = parts.Length > 1 && parts[1].Length > 0 ? Xml.ToFloat(parts[1]) : 0;
            return (vx, vy);
        }

        /// <summary>
        /// Like VmlPair, but each part is a VML length converted to points.
        /// </summary>
        private static (double, double) VmlPoint(string value)
        {
            var parts = PyX.Or(value, "0,0").Split(',');
            double vx = parts.Length > 0 && parts[0].Length > 0 ? VmlLen(parts[0]) : 0;
            double vy = parts.Length > 1 && parts[1].Length > 0 ? VmlLen(parts[1]) : 0;
            return (vx, vy);
        }

        /// <summary>
        /// Named colours accepted by VmlColor, matched case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, string> NamedColors = new Dictionary<string, string>
        {
            ["black"] = "000000", ["white"] = "FFFFFF", ["red"] = "FF0000", ["blue"] = "0000FF", ["green"] = "008000", ["yellow"] = "FFFF00", ["gray"] = "808080", ["silver"] = "C0C0C0", ["navy"] = "000080", ["maroon"] = "800000", ["purple"] = "800080", ["teal"] = "008080", ["olive"] = "808000", ["lime"] = "00FF00", ["aqua"] = "00FFFF", ["fuchsia"] = "FF00FF",
        };

        internal static string VmlColor(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            // Only the first token from PyX.Split is used. A value that yields no tokens throws
            // PyError instead of returning null.
            var tokens = PyX.Split(value);
            if (tokens.Count == 0)
                throw new PyError("list index out of range");
            value = tokens[0];
            // "#RRGGBB" loses its '#' and is upper-cased. "#RGB" doubles each digit, so "#0f8"
            // becomes "00FF88". Other forms, such as unlisted names, give null.
            if (value.StartsWith("#", StringComparison.Ordinal) && value.Length == 7)
                return PyX.Upper(value.Substring(1));
            if (value.StartsWith("#", StringComparison.Ordinal) && value.Length == 4)
            {
                var sb = new StringBuilder();
                foreach (char ch in value.Substring(1))
                {
                    sb.Append(ch);
                    sb.Append(ch);
                }
                return PyX.Upper(sb.ToString());
            }
            return Py.Get(NamedColors, value.ToLowerInvariant(), null);
        }

        /// <summary>
        /// Captures the relId attribute of a dataModelExt element in the SmartArt data part's raw
        /// text; only the first match is used.
        /// </summary>
        static readonly Regex DataModelExt = new Regex("dataModelExt[^>]*relId=\"([^\"]+)\"");

        // Presets drawn as connector lines.
        static readonly HashSet<string> ConnectorPresets = new HashSet<string>
        {
            "line", "straightConnector1", "curvedConnector3", "curvedConnector2",
        };

        /// <summary>
        /// Matches guide formulas of the form "val N" with an optional minus. The digits go to
        /// ParseDigits.
        /// </summary>
        static readonly Regex AdjVal = new Regex(@"val\s+(-?\d+)");

        /// <summary>
        /// DrawingML vert values mapped to a turning direction: vert270 turns counter-clockwise and
        /// the others clockwise.
        /// </summary>
        static readonly Dictionary<string, string> Vert = new Dictionary<string, string>
        {
            ["vert"] = "cw", ["eaVert"] = "cw", ["wordArtVert"] = "cw",
            ["mongolianVert"] = "cw", ["vert270"] = "ccw",
        };
    }
}
