using System;
using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Linq;

namespace Docxpdf.Parser
{
    /// <summary>
    /// libxml2-style recover-mode XML parsing, producing an <see cref="XNode"/> tree.
    /// </summary>
    public static class XmlRecovery
    {
        public const string EntityRefNamespace = "urn:docxpdf:entity-reference";

        /// <summary>Namespace used for emitted entity-reference placeholder nodes.</summary>
        public static readonly XNamespace EntityRefNs = "urn:docxpdf:entity-reference";

        /// <summary>
        /// Maps encoded names back to the originals for DecodeName. It is shared by all parses.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> Encoded = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Parse binary XML with libxml2-recover behaviour, returning a synthetic document
        /// element whose children are the parsed root element(s) and any recovered content
        /// (comments, PIs, entity-reference nodes).
        /// </summary>
        public static XElement Parse(byte[] data)
        {
            return ParseImpl(data);
        }

        /// <summary>
        /// Returns a name that XName accepts, with disallowed characters escaped in XmlConvert's
        /// _xHHHH_ form. It records the mapping so DecodeName can undo it.
        /// </summary>
        internal static string Encode(string local)
        {
            var e = XmlConvert.EncodeLocalName(local);
            // Only escaped names are recorded, and the map is capped at 100000 entries. Names first
            // seen after that stay encoded when passed to DecodeName.
            if (e != local && Encoded.Count < 100000)
            {
                Encoded[e] = local;
            }
            return e;
        }

        /// <summary>
        /// Names that were never passed through Encode, or never recorded, come back unchanged.
        /// </summary>
        public static string DecodeName(string local)
        {
            return Encoded.TryGetValue(local, out var r) ? r : local;
        }

        /// <summary>True if the element is an entity-reference placeholder.</summary>
        public static bool IsEntityRef(XElement el) => el.Name.NamespaceName == EntityRefNamespace;

        internal static XElement ParseImpl(byte[] data)
        {
            return new LibxmlRecoverParser(data).ParseDocument();
        }
    }
}
