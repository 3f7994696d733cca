/*
 * Reads a DrawingML theme part: the major and minor Latin typefaces, the colour scheme, and the
 * fill and background fill style lists. Empty or null data leaves the Calibri font defaults and
 * empty collections. Resolve, Color and FillStyle answer lookups against what was read here.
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

    public sealed class Theme
    {
        public string Major = "Calibri Light";
        public string Minor = "Calibri";
        public Dictionary<string, string> Colors = new Dictionary<string, string>();
        private readonly List<XElement> _fillStyles = new List<XElement>();
        private readonly List<XElement> _bgFillStyles = new List<XElement>();


        public Theme(byte[] data)
        {
            if (data == null || data.Length == 0) return;
            var root = Xml.ParseXml(data);
            var mj = Xml.Find(root, ".//a:majorFont/a:latin");
            var mn = Xml.Find(root, ".//a:minorFont/a:latin");
            if (!string.IsNullOrEmpty(Xml.Get(mj, "typeface"))) Major = Xml.Get(mj, "typeface");
            if (!string.IsNullOrEmpty(Xml.Get(mn, "typeface"))) Minor = Xml.Get(mn, "typeface");
            // These lists keep document order, because FillStyle indexes into them by position.
            _fillStyles = Xml.FindAll(root, ".//a:fmtScheme/a:fillStyleLst/*");
            _bgFillStyles = Xml.FindAll(root, ".//a:fmtScheme/a:bgFillStyleLst/*");
            var clrScheme = Xml.Find(root, ".//a:clrScheme");
            if (clrScheme != null)
            {
                foreach (var entry in clrScheme.Elements())
                {
                    // An entity reference or an entry with no namespace stops parsing with a
                    // PyError.
                    if (XmlRecovery.IsEntityRef(entry))
                        throw new PyError("'cython_function_or_method' object has no attribute 'split'");
                    if (entry.Name.NamespaceName.Length == 0)
                        throw new PyError("list index out of range");
                    var name = entry.Name.LocalName;
                    var srgb = Xml.Find(entry, "a:srgbClr");
                    var sys = Xml.Find(entry, "a:sysClr");
                    // For srgbClr the val attribute is used. For sysClr it is lastClr, or "000000"
                    // when that attribute is absent. An entry with neither child is not stored.
                    if (srgb != null) Colors[name] = Xml.Get(srgb, "val");
                    else if (sys != null) Colors[name] = Xml.Get(sys, "lastClr", "000000");
                }
            }
        }

        /// graphicsref styles resolved by index (1-based; >=1001 -> bgFillStyleLst).
        public XElement FillStyle(int idx)
        {
            // Index 1 gives the first fill style and index 1001 gives the first background fill.
            // Index 0, index 1000 and anything past either list give null.
            if (1 <= idx && idx <= _fillStyles.Count) return _fillStyles[idx - 1];
            if (idx >= 1001 && idx - 1000 <= _bgFillStyles.Count) return _bgFillStyles[idx - 1001];
            return null;
        }

        /// <summary>
        /// Maps document-level colour names onto the scheme's element names, such as text1 to dk1.
        /// </summary>
        static readonly Dictionary<string, string> Alias = new Dictionary<string, string>
        {
            {"text1","dk1"},{"text2","dk2"},{"background1","lt1"},{"background2","lt2"},
            {"dark1","dk1"},{"dark2","dk2"},{"light1","lt1"},{"light2","lt2"},
        };

        public string Resolve(string themeRef)
        {
            // Any reference starting with "major" gives the major font. Every other reference
            // gives the minor font.
            return themeRef.StartsWith("major", StringComparison.Ordinal) ? Major : Minor;
        }

        public string Color(string name)
        {
            // The name is aliased first, and names without an alias pass through unchanged. A name
            // missing from Colors gives null.
            return Py.Get(Colors, Py.Get(Alias, name, name), null);
        }
    }
}
