using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Docxpdf.Util;

namespace Docxpdf.Parser
{
    /// <summary>
    /// XML helpers.
    ///
    /// <para>Two layers:</para>
    /// <list type="number">
    ///   <item>namespace-aware <see cref="XElement"/> utilities (<c>Iter</c>,
    ///       <c>Find*</c>, <c>Get</c>, <c>NsMap</c>)</item>
    ///   <item>OOXML-specific conveniences (<c>W_NS</c> constants,
    ///       <c>ToInt</c>/<c>ToFloat</c>, <c>ParseXml</c> with the
    ///       strict-namespace normalisation and recovery fallback)</item>
    /// </list>
    /// </summary>
    public static class Xml
    {
        // ------------------------------------------------------------------
        // Namespaces
        // ------------------------------------------------------------------

        public const string W_NS = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        public static readonly XNamespace WNs = W_NS;

        /// The standard OOXML prefix → namespace map.
        public static readonly Dictionary<string, string> NS = new Dictionary<string, string>
        {
            ["w"] = W_NS,
            ["a"] = "http://schemas.openxmlformats.org/drawingml/2006/main",
            ["r"] = "http://schemas.openxmlformats.org/officeDocument/2006/relationships",
            ["wp"] = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing",
            ["pic"] = "http://schemas.openxmlformats.org/drawingml/2006/picture",
            ["wps"] = "http://schemas.microsoft.com/office/word/2010/wordprocessingShape",
            ["wpg"] = "http://schemas.microsoft.com/office/word/2010/wordprocessingGroup",
            ["mc"] = "http://schemas.openxmlformats.org/markup-compatibility/2006",
            ["v"] = "urn:schemas-microsoft-com:vml",
            ["o"] = "urn:schemas-microsoft-com:office:office",
            ["rel"] = "http://schemas.openxmlformats.org/package/2006/relationships",
            ["wp14"] = "http://schemas.microsoft.com/office/word/2010/wordprocessingDrawing",
            ["c"] = "http://schemas.openxmlformats.org/drawingml/2006/chart",
            ["cx"] = "http://schemas.microsoft.com/office/drawing/2014/chartex",
            ["m"] = "http://schemas.openxmlformats.org/officeDocument/2006/math",
            ["dgm"] = "http://schemas.openxmlformats.org/drawingml/2006/diagram",
            ["dsp"] = "http://schemas.microsoft.com/office/drawing/2008/diagram",
            ["wpc"] = "http://schemas.microsoft.com/office/word/2010/wordprocessingCanvas",
            ["w14"] = "http://schemas.microsoft.com/office/word/2010/wordml",
            ["a14"] = "http://schemas.microsoft.com/office/drawing/2010/main",
            ["lc"] = "http://schemas.openxmlformats.org/drawingml/2006/lockedCanvas",
            ["ct"] = "http://schemas.openxmlformats.org/package/2006/content-types",
            ["cp"] = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties",
            ["dc"] = "http://purl.org/dc/elements/1.1/",
            ["wne"] = "http://schemas.microsoft.com/office/word/2006/wordml",
            ["xml"] = "http://www.w3.org/XML/1998/namespace",
        };

        public static readonly string R_NS = NS["r"];

        /// <summary>Strict OOXML uses http://purl.oclc.org/ooxml/ — normalise.</summary>
        private static readonly Regex Strict = new Regex(@"http://purl\.oclc\.org/ooxml/([A-Za-z]+)/",
            RegexOptions.Compiled);

        /// <summary>
        /// Parse an XML part.
        ///
        /// <para>Strict OOXML namespaces are normalised first, a DOCTYPE is
        /// rejected, and malformed input falls back to <c>XmlRecovery</c>;
        /// if that also fails the original exception is rethrown.</para>
        /// </summary>
        public static XElement ParseXml(byte[] data)
        {
            // Normalise before both parses so that ParseStrict and XmlRecovery see the same
            // rewritten namespaces.
            data = NormalizeStrict(data);
            try
            {
                // This is thrown inside the try, so a DOCTYPE sends the data to XmlRecovery rather
                // than ParseStrict. Only when recovery returns null does this exception reach the
                // caller.
                if (HasDocType(data)) throw new XmlException("DOCTYPE");
                return ParseStrict(data);
            }
            catch (XmlException)
            {
                XElement recovered = XmlRecovery.Parse(data);
                // A bare throw rethrows the original XmlException with its stack.
                if (recovered == null) throw;
                return recovered;
            }
        }

        /// <summary>
        /// Bulk ordinal scan for an ASCII needle.
        ///
        /// <para>Uses BCL <see cref="Array.IndexOf{T}(T[], T, int, int)"/> to
        /// jump between occurrences of the first byte, then compares the rest
        /// of the needle byte by byte.</para>
        /// </summary>
        internal static int FastIndexOf(byte[] data, byte[] needle, int start)
        {
            // This is the last index where the needle can still fit. For example, with 10 data
            // bytes and a 3-byte needle, last = 7. If the needle is longer than data, last is
            // negative and the loop never runs. The needle must be non-empty.
            int last = data.Length - needle.Length;
            for (int i = start; i <= last; i++)
            {
                // The count stops first-byte hits past last, which keeps data[i + j] in bounds.
                // After a mismatch, i++ moves past this hit.
                i = Array.IndexOf(data, needle[0], i, last - i + 1);
                if (i < 0) return -1;
                int j = 1;
                for (; j < needle.Length && data[i + j] == needle[j]; j++) { }
                if (j == needle.Length) return i;
            }
            return -1;
        }

        private static readonly byte[] DocType = Py.Ascii("<!DOCTYPE");
        private static readonly byte[] StrictMarker = Py.Ascii("purl.oclc.org/ooxml");

        /// <summary>
        /// Scans only the prolog. It skips "&lt;?" and "&lt;!" constructs and returns false at the
        /// first other '&lt;', which is taken as the root start.
        /// </summary>
        private static bool HasDocType(byte[] data)
        {
            int i = 0;
            while (true)
            {
                i = Array.IndexOf(data, (byte)'<', i);
                // A '<' as the last byte has no following byte to inspect.
                if (i < 0 || i + 1 >= data.Length) return false;
                byte c = data[i + 1];
                if (c == '!')
                {
                    if (Py.StartsWith(data, i, DocType)) return true;
                    i += 2;           // comment / CDATA: keep scanning
                }
                else if (c == '?' || c == 0)
                {
                    i += 2;           // XML decl / illegal "<\0"
                }
                else break;
            }
            return false;
        }

        /// <summary>
        /// Latin-1 round-trip + OOXML purl rewrite. Skipped without the marker
        /// bytes.
        /// </summary>
        public static byte[] NormalizeStrict(byte[] data)
        {
            // The marker is broader than the regex, so it is only a cheap pre-filter: a hit does
            // not guarantee a rewrite. Without a hit, the same array is returned with no copy.
            if (FastIndexOf(data, StrictMarker, 0) < 0) return data;
            // Latin-1 maps each byte 0–255 to the char of the same value and back, so UTF-8
            // multibyte sequences survive the round trip unchanged. Only the ASCII namespace text
            // is rewritten.
            var latin1 = Encoding.Latin1;
            string text = latin1.GetString(data);
            text = Strict.Replace(text, "http://schemas.openxmlformats.org/$1/2006/");
            return latin1.GetBytes(text);
        }

        private static XElement ParseStrict(byte[] data)
        {
            // No DTD processing and no resolver, so external entities are never fetched. Comments
            // and processing instructions are dropped, so trees hold only elements and text.
            // Whitespace-only text is kept so that space-only runs survive.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                IgnoreWhitespace = false,
                MaxCharactersFromEntities = 1024,
                CheckCharacters = true,
            };
            using (var ms = new MemoryStream(data))
            using (var reader = XmlReader.Create(ms, settings))
            {
                return XmlTreeBuilder.Build(reader, 256);
            }
        }

        // ------------------------------------------------------------------
        // Tag/qname helpers
        // ------------------------------------------------------------------

        private sealed class Step
        {
            public bool Desc;
            public XName Name;       // null for '*'
            public bool Self;        // '.'
            public bool Parent;      // '..'
        }

        private static readonly ConcurrentDictionary<string, XName> NameCache = new ConcurrentDictionary<string, XName>();
        private static readonly ConcurrentDictionary<string, Step[]> PathCache = new ConcurrentDictionary<string, Step[]>();

        public static XName W(string tag) => WNs + tag;
        /// <summary>
        /// An unknown prefix throws KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public static XName Q(string prefix, string tag) => (XNamespace)NS[prefix] + tag;
        public static string Clark(string prefix, string tag) => "{" + NS[prefix] + "}" + tag;

        /// <summary>
        /// Resolve a ``ns:tag`` (or already-Clark) name to an XName.
        /// </summary>
        public static XName Name(string name, IDictionary<string, string> ns = null)
        {
            // The cache key is the name alone, so it is only valid for the default map. A custom
            // map could bind the same prefix differently. A name that throws is not cached, so it
            // throws again on every call.
            if (ns == null || ReferenceEquals(ns, NS))
                return NameCache.GetOrAdd(name, n => ResolveName(n, NS));
            return ResolveName(name, ns);
        }

        private static XName ResolveName(string name, IDictionary<string, string> ns)
        {
            // A Clark name must contain '}'. Without one, end is -1 and Substring throws.
            if (name.StartsWith("{", System.StringComparison.Ordinal))
            {
                int end = name.IndexOf('}');
                return XNamespace.Get(name.Substring(1, end - 1)) + name.Substring(end + 1);
            }
            int colon = name.IndexOf(':');
            if (colon > 0)
            {
                string prefix = name.Substring(0, colon);
                // "xml" is resolved before the map lookup, so it also works with custom maps that
                // lack it.
                if (prefix == "xml") return XNamespace.Xml + name.Substring(colon + 1);
                if (ns.TryGetValue(prefix, out string uri)) return (XNamespace)uri + name.Substring(colon + 1);
                // Unknown prefix: fail rather than guess a namespace.
                throw new System.ArgumentException("unknown namespace prefix: " + prefix);
            }
            // An unprefixed name gets no namespace, so "p" does not match w:p.
            return XName.Get(name);
        }

        /// <summary>tag_name property (namespace-aware, Clark form).</summary>
        public static string Tag(this XElement el)
        {
            string ns = el.Name.NamespaceName;
            return ns.Length == 0 ? el.Name.LocalName : "{" + ns + "}" + el.Name.LocalName;
        }

        public static string Local(this XElement el) => el.Name.LocalName;

        public static bool Is(this XElement el, string name) => el != null && el.Name == Name(name);

        public static string Get(this XElement el, string name, string dflt = null)
        {
            if (el == null) return dflt;
            XAttribute a = el.Attribute(Name(name));
            return a == null ? dflt : a.Value;
        }

        public static string Get(this XElement el, XName name, string dflt = null)
        {
            if (el == null) return dflt;
            XAttribute a = el.Attribute(name);
            return a == null ? dflt : a.Value;
        }

        /// <summary>
        /// Concatenate the element's direct text nodes up to its first child
        /// element. Returns null when there is no such text.
        /// </summary>
        public static string Text(this XElement el)
        {
            if (el == null) return null;
            bool any = false;
            var sb = new System.Text.StringBuilder();
            foreach (XNode n in el.Nodes())
            {
                // Like ElementTree's .text, only text before the first child element counts. Null
                // means there is no text node, which is distinct from empty text.
                if (n is XText t) { sb.Append(t.Value); any = true; }
                else if (n is XElement) break;
            }
            return any ? sb.ToString() : null;
        }

        /// <summary>Concatenated text of all descendant nodes.</summary>
        public static string AllText(this XElement el)
        {
            // This returns "" for null, unlike Text, which returns null.
            if (el == null) return "";
            return string.Concat(el.DescendantNodes().OfType<XText>().Select(t => t.Value));
        }

        // ------------------------------------------------------------------
        // Child / descendant helpers
        // ------------------------------------------------------------------

        /// <summary>Direct child elements.</summary>
        public static IEnumerable<XElement> Children(this XElement el) =>
            el == null ? Enumerable.Empty<XElement>() : el.Elements();

        /// <summary>Iterate all descendant elements (with the given tag, or all).</summary>
        public static IEnumerable<XElement> Iter(this XElement el, string tag = null)
        {
            if (el == null) return Enumerable.Empty<XElement>();
            // DescendantsAndSelf includes el itself, matching ElementTree iter.
            if (tag == null || tag == "*") return el.DescendantsAndSelf();
            XName name = Name(tag);
            return el.DescendantsAndSelf(name);
        }

        /// <summary>Iterate descendants matching any of the given tags.</summary>
        public static IEnumerable<XElement> Iter(this XElement el, params string[] tags)
        {
            if (el == null) return Enumerable.Empty<XElement>();
            var names = new HashSet<XName>(tags.Select(t => Name(t)));
            // Document order is kept, and each element appears once even if several tags resolve
            // to the same name.
            return el.DescendantsAndSelf().Where(e => names.Contains(e.Name));
        }

        /// <summary>
        /// Python <c>Element.find()</c>.
        ///
        /// <para>A small path subset is accepted:</para>
        /// <list type="bullet">
        ///   <item><c>child</c>, <c>ns:child</c> and <c>*</c></item>
        ///   <item><c>.</c> as a mid-path step, <c>..</c> anywhere</item>
        ///   <item>a leading <c>/</c> (descendant search from the element)</item>
        ///   <item><c>//</c> — descendant search on the following step</item>
        /// </list>
        /// </summary>
        public static XElement Find(this XElement el, string path,
            IDictionary<string, string> ns = null)
        {
            if (el == null) return null;
            return Select(el, path, ns).FirstOrDefault();
        }

        /// <summary>Equivalent to Python's <c>list(el.findall(path))</c>.</summary>
        public static List<XElement> FindAll(this XElement el, string path,
            IDictionary<string, string> ns = null)
        {
            if (el == null) return new List<XElement>();
            return Select(el, path, ns).ToList();
        }

        /// <summary>
        /// Structural parent of the element.
        /// </summary>
        public static XElement GetParent(this XElement el) => el.Parent;

        private static Step[] Compile(string path, IDictionary<string, string> ns)
        {
            var steps = new List<Step>();
            var parts = new List<string>();
            // Split on "/" outside braces, so Clark tags like
            // {http://…/more} don't break into extra steps.
            var current = new System.Text.StringBuilder();
            int braceDepth = 0;
            foreach (char c in path)
            {
                if (c == '{') braceDepth++;
                else if (c == '}') braceDepth--;
                if (c == '/' && braceDepth == 0) { parts.Add(current.ToString()); current.Clear(); }
                else current.Append(c);
            }
            parts.Add(current.ToString());

            bool pending = false;
            for (int i = 0; i < parts.Count; i++)
            {
                string p = parts[i];
                if (p.Length == 0)
                {
                    // Empty segment: either a rooted path ("/a/b") or the
                    // "//" that a "//" step leaves behind after its split.
                    if (i > 0 || path.StartsWith("/", System.StringComparison.Ordinal)) pending = true;
                    continue;
                }
                // A leading "." is dropped because selection starts at el. Neither "." nor ".."
                // clears pending, so ".//w:t" still searches descendants.
                if (p == ".") { if (i != 0) steps.Add(new Step { Self = true }); continue; }
                if (p == "..") { steps.Add(new Step { Parent = true }); continue; }
                // A name is null for "*". An unknown prefix throws here, at compile time.
                steps.Add(new Step { Desc = pending, Name = p == "*" ? null : ResolveName(p, ns ?? NS) });
                pending = false;
            }
            return steps.ToArray();
        }

        private static IEnumerable<XElement> Select(XElement el, string path, System.Collections.Generic.IDictionary<string, string> ns)
        {
            // This follows the same rule as NameCache: compiled paths are cached only for the
            // default map.
            Step[] steps = ns == null || ReferenceEquals(ns, NS) ? PathCache.GetOrAdd(path, p => Compile(p, null)) : Compile(path, ns);
            IEnumerable<XElement> cur = new[] { el };
            foreach (Step s in steps)
            {
                if (s.Self) continue;
                if (s.Parent)
                {
                    // Siblings share a parent, which must be yielded once.
                    cur = cur.Select(e => e.Parent).Where(e => e != null).Distinct();
                    continue;
                }
                XName n = s.Name;
                cur = s.Desc
                    ? (n == null ? cur.SelectMany(e => e.Descendants())
                                 : cur.SelectMany(e => e.Descendants(n)))
                    : (n == null ? cur.SelectMany(e => e.Elements())
                                 : cur.SelectMany(e => e.Elements(n)));
                // With nested matches (e.g. "//a//b" where a elements nest), the same element is
                // reached from several ancestors. Child steps need no Distinct because distinct
                // parents have disjoint children.
                if (s.Desc) cur = cur.Distinct();
            }
            // The sequence is lazy, so it is evaluated against the tree as it is when enumerated.
            return cur;
        }

        // ------------------------------------------------------------------
        // OOXML-specific attribute helpers
        // ------------------------------------------------------------------

        /// <summary>Get a Clark-notation w:* attribute.</summary>
        public static string WAttr(XElement el, string name, string dflt = null)
        {
            if (el == null) return dflt;
            XAttribute a = el.Attribute(WNs + name);
            return a == null ? dflt : a.Value;
        }

        /// <summary>Get a yes/no attribute or toggle element's "on" state.</summary>
        public static bool? OnOff(XElement el)
        {
            if (el == null) return null;
            // An element with no w:val, e.g. <w:b/>, counts as on. Only "0", "false", "off" and
            // "none" (any case) are off; anything else, including an empty value, is on.
            string val = Get(el, WNs + "val");
            return val == null || !new[] { "0", "false", "off", "none" }.Contains(val.ToLowerInvariant());
        }

        // ------------------------------------------------------------------
        // Unit conversions (OOXML measures)
        // ------------------------------------------------------------------

        /// <summary>Parse a measure with optional unit suffix → twentieths of a point.</summary>
        public static double? Num(string value)
        {
            if (value == null) return null;
            // A plain number is taken as already in twentieths of a point and returned unscaled.
            if (PyX.TryFloat(value, out double v)) return v;
            // Suffixes are matched case-sensitively. For example, "12pt" gives 240 and "1in" gives
            // 1440; mm and cm use 1440/25.4 per mm. "12PT" and unlisted units give null.
            foreach (var (unit, mult) in new[] { ("pt", 20d), ("in", 1440d), ("mm", 56.6929), ("cm", 566.929) })
            {
                if (value.EndsWith(unit, System.StringComparison.Ordinal))
                {
                    // Once a suffix matches, an unparsable remainder gives null; no other unit is
                    // tried.
                    return PyX.TryFloat(value.Substring(0, value.Length - unit.Length), out double num) ? num * mult : null;
                }
            }
            return null;
        }

        /// <summary>Twentieths of a point → points.</summary>
        public static double? Twips(string value)
        {
            double? v = Num(value);
            // For example, "240" and "12pt" both give 12.
            return v.HasValue ? v.Value / 20d : null;
        }

        /// <summary>Half points → points.</summary>
        public static double? HalfPoints(string value)
        {
            double? v = Num(value);
            // For example, "24" gives 12.
            return v.HasValue ? v.Value / 2d : null;
        }

        /// <summary>EMU → points.</summary>
        public static double? Emu(string value)
        {
            double? v = Num(value);
            // There are 12700 EMU per point, so "914400" gives 72.
            return v.HasValue ? v.Value / 12700d : null;
        }

        /// <summary>Parse an int attribute, returning <paramref name="dflt"/> on failure.</summary>
        public static int ToInt(string value, int dflt = 0)
        {
            if (value == null) return dflt;
            // The value is parsed as 64-bit, then narrowed by PyX.ClampInt.
            return PyX.TryInt(value, 10, out long v) ? PyX.ClampInt(v) : dflt;
        }

        /// <summary>
        /// Parse a numeric attribute that may carry a ``%`` suffix.
        ///
        /// <para>Strips any run of trailing ``%`` characters, so ``"50%%"``
        /// parses to 50.0.</para>
        /// </summary>
        public static double ToFloat(string value, double dflt = 0)
        {
            if (value == null) return dflt;
            // The percentage is not divided by 100: "50%" gives 50, not 0.5.
            return PyX.TryFloat(PyX.Strip(value).TrimEnd('%'), out double v) ? v : dflt;
        }
    }
}
