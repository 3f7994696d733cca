/*
 * Reads an XmlReader forward once and builds the element tree with an explicit list of open
 * elements instead of recursion, returning the first element read. Text is collected in a buffer
 * and flushed as one text node whenever an element starts or ends, which keeps text and child
 * elements in document order. Element and attribute names come from a cache keyed on the reader's
 * interned strings.
 */
using System.Xml.Linq;
using System.Collections.Generic;
using System.Text;

namespace Docxpdf.Parser;

// Build the tree without the depth recursion LINQ to XML imposes. Ordinary prose arrives in
// runs of kilobytes, so accumulate the text and add one node per run.
internal static class XmlTreeBuilder
{
    public static XElement Build(System.Xml.XmlReader reader, int maxDepth)
    {
        // Source documents repeat the same few namespaces on every element.
        var names = new Dictionary<(string, string), XName>(RefPairComparer.Instance);
        // Adding the namespace to the reader's name table returns its interned copy, so namespace
        // declarations can be matched by reference.
        var xmlns = reader.NameTable.Add("http://www.w3.org/2000/xmlns/");
        var open = new List<XElement>();
        XElement root = null;
        XElement cur = null;
        StringBuilder text = null;

        while (reader.Read())
        {
            switch (reader.NodeType)
            {
                case System.Xml.XmlNodeType.Element:
                    Flush();
                    var e = new XElement(Name(reader.NamespaceURI, reader.LocalName));
                    if (reader.MoveToFirstAttribute())
                    {
                        do
                        {
                            // Namespace declaration attributes are skipped. The string comparison
                            // also catches a URI that is equal but is a different instance.
                            if (!ReferenceEquals(reader.NamespaceURI, xmlns) && reader.NamespaceURI != xmlns)
                                e.Add(new XAttribute(Name(reader.NamespaceURI, reader.LocalName), reader.Value));
                        }
                        while (reader.MoveToNextAttribute());
                        reader.MoveToElement();
                    }
                    if (cur != null) cur.Add(e);
                    else if (root == null) root = e;
                    // Example: with maxDepth 1 the root passes (0 + 1), but any child of the root
                    // throws (1 + 1 > 1).
                    if (open.Count + 1 > maxDepth) throw new System.Xml.XmlException("Excessive depth in document: " + maxDepth);
                    // An empty element gets no end-tag event, so it is never pushed onto the open
                    // list.
                    if (!reader.IsEmptyElement) { open.Add(e); cur = e; }
                    break;
                case System.Xml.XmlNodeType.EndElement:
                    Flush();
                    open.RemoveAt(open.Count - 1);
                    cur = open.Count > 0 ? open[open.Count - 1] : null;
                    break;
                case System.Xml.XmlNodeType.Text:
                case System.Xml.XmlNodeType.CDATA:
                case System.Xml.XmlNodeType.Whitespace:
                case System.Xml.XmlNodeType.SignificantWhitespace:
                    // Text outside any open element is dropped.
                    if (cur != null) (text ??= new StringBuilder()).Append(reader.Value);
                    break;
            }
        }
        if (root == null) throw new System.Xml.XmlException("empty document");
        return root;

        XName Name(string ns, string local)
        {
            var key = (ns, local);
            if (!names.TryGetValue(key, out var name))
                names[key] = name = ns.Length == 0 ? XName.Get(local) : System.Xml.Linq.XNamespace.Get(ns) + local;
            return name;
        }
        void Flush()
        {
            // An empty buffer adds no node, and the buffer is cleared and reused instead of being
            // reallocated.
            if (text != null && text.Length > 0 && cur != null) cur.Add(new XText(text.ToString()));
            text?.Clear();
        }
    }

    // Reference-pair comparer, so a dictionary keyed on a lookup tuple of interned strings
    // needs no per-attribute allocation.
    private sealed class RefPairComparer : IEqualityComparer<(string, string)>
    {
        public static readonly RefPairComparer Instance = new();
        public bool Equals((string, string) a, (string, string) b) => ReferenceEquals(a.Item1, b.Item1) && ReferenceEquals(a.Item2, b.Item2);
        /// <summary>
        /// Identity hashes match the reference equality above. Equal strings that are different
        /// instances fall into separate cache entries but still yield the same XName.
        /// </summary>
        public int GetHashCode((string, string) k) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(k.Item1) * 31 + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(k.Item2);
    }
}
