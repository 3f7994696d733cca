/*
 * Defines the XML names and element sets that decide how run content is walked, and parses field
 * instruction text. Transparent marks wrappers whose children are walked as if inline, and Hidden
 * marks subtrees that are dropped. FieldInfo reads an instruction string and returns a triple: a
 * kind, a page-number format and a link target. Only page fields get a format, and only HYPERLINK
 * gets a target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Docxpdf.Util;
using Docxpdf;

namespace Docxpdf.Parser
{
    /// <summary>
    /// Shared namespaces and run-content grammar.
    /// </summary>
    internal static class DocNames
    {
        /// <summary>
        /// W is taken from the shared Xml helper, so parser lookups use the same namespace as the
        /// rest of the program.
        /// </summary>
        public static readonly XNamespace W = Xml.WNs;
        public const string M_NS = "http://schemas.openxmlformats.org/officeDocument/2006/math";
        public static readonly XNamespace M = M_NS;

        public static readonly XName MMath = M + "oMath";
        public static readonly XName MMathPara = M + "oMathPara";
        public static readonly XName MText = M + "t";

        // Transparent containers: recurse into children.
        public static readonly HashSet<XName> Transparent = new HashSet<XName>
        {
            W + "ins", W + "smartTag", W + "customXml", W + "moveTo",
            W + "sdtContent", W + "sdt", W + "dir", W + "bdo",
        };

        // Subtrees dropped silently (deleted or metadata-only).
        public static readonly HashSet<XName> Hidden = new HashSet<XName>
        {
            W + "del", W + "moveFrom", W + "sdtPr", W + "sdtEndPr",
            W + "proofErr", W + "pPr", W + "bookmarkEnd",
            W + "commentRangeStart", W + "commentRangeEnd",
            W + "permStart", W + "permEnd",
        };

        public static bool IsAlternateContent(XElement el)
        {
            if (XmlRecovery.IsEntityRef(el)) {{ throw new PyError("'cython_function_or_method' object has no attribute 'endswith'"); }}
            // Any element named AlternateContent in a non-empty namespace matches. The namespace
            // URI itself is not checked.
            return el.Name.LocalName == "AlternateContent"
                   && el.Name.NamespaceName.Length > 0;
        }

        // ---- simple field instructions --------------------------------

        public static readonly HashSet<string> PageFields = new HashSet<string>
        {
            "PAGE", "NUMPAGES", "SECTIONPAGES",
        };

        /// <summary>
        /// Lookup is case-sensitive. "roman" and "ROMAN" give different numbering formats, and a
        /// switch value missing from this table gives no format.
        /// </summary>
        public static readonly Dictionary<string, string> FieldFmt = new Dictionary<string, string>
        {
            ["roman"] = "lowerRoman", ["ROMAN"] = "upperRoman",
            ["alphabetic"] = "lowerLetter", ["ALPHABETIC"] = "upperLetter",
            ["Arabic"] = "decimal", ["arabic"] = "decimal",
        };

        private static readonly Regex FmtRe = new Regex(@"\\\*\s*(\w+)");
        private static readonly Regex AnchorRe = new Regex(@"\\l\s+""([^""]*)""");
        private static readonly Regex UrlRe = new Regex(@"HYPERLINK\s+""([^""]*)""",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Given "PAGE \* ROMAN", the first token is upper-cased to "PAGE" and the \* switch gives
        /// "upperRoman", so the result is ("PAGE", "upperRoman", null). The format is only found
        /// here; other field kinds discard it.
        /// </summary>
        public static ValueTuple<string, string, string> FieldInfo(string instr)
        {
            List<string> parts = PyX.Split(instr);
            // An instruction with no tokens cannot name a field, so it is reported as "other".
            if (parts.Count == 0) { return ("other", null, null); }
            string code = parts[0].ToUpperInvariant();
            string fmt = null;
            Match m = FmtRe.Match(instr);
            if (m.Success) { fmt = Py.Get<string, string>(FieldFmt, m.Groups[1].Value, null); }
            if (PageFields.Contains(code)) { return (code, fmt, null); }
            if (code == "HYPERLINK")
            {
                Match anchorMatch = AnchorRe.Match(instr);
                Match urlMatch = UrlRe.Match(instr);
                // A \l anchor wins over a quoted URL. For HYPERLINK "a" \l "b" the target is "#b",
                // which marks it as an in-document bookmark.
                if (anchorMatch.Success) { return ("HYPERLINK", null, "#" + anchorMatch.Groups[1].Value); }
                if (urlMatch.Success) { return ("HYPERLINK", null, urlMatch.Groups[1].Value); }
                return ("HYPERLINK", null, null);
            }
            return ("other", null, null);
        }
    }
}
