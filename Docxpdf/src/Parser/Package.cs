/*
 * Gives access to parts of an OPC zip package by name and resolves their relationships. Read
 * accepts names with or without a leading slash. Rels loads and caches each part's relationships
 * file, turning internal targets into package-root paths that Read and Names accept directly.
 * MainPart uses the root relationships, then a fixed name and the content-type list, to pick the
 * main document part, and PartOfType finds a related part by the suffix of its relationship type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Docxpdf.Util;
using static Docxpdf.Util.Py;

namespace Docxpdf.Parser
{
    /// <summary>A relationship entry; part-relative targets normalised to base_dir.</summary>
    internal sealed class Rel
    {
        /// <summary>
        /// Target is a package-root path for internal relationships and the raw target text for
        /// external ones.
        /// </summary>
        public readonly string Target;
        public readonly bool External;
        public readonly string Type;

        public Rel(string target, bool external, string type)
        {
            Target = target;
            External = external;
            Type = type;
        }
    }


    internal sealed class Package
    {
        public readonly ZipPackage Zf;
        public readonly HashSet<string> Names;
        private readonly Dictionary<string, Dictionary<string, Rel>> _rels = new Dictionary<string, Dictionary<string, Rel>>();

        public Package(ZipPackage zf)
        {
            Zf = zf;
            // Snapshot of entry names that Read and MainPart use for existence checks.
            Names = new HashSet<string>(zf.NameList);
        }

        public byte[] Read(string name)
        {
            name = name.TrimStart('/');
            return Names.Contains(name) ? Zf.Read(name) : null;
        }

        /// <summary>
        /// Step 1 skips relationships whose target part is absent, so a dangling officeDocument
        /// link falls through to the next step.
        /// </summary>
        public string MainPart()
        {
            // 1. Primary relationship of type .../officeDocument.
            foreach (var rel in Rels("").Values)
                if (rel.Type.EndsWith("/officeDocument", StringComparison.Ordinal) && !rel.External && Names.Contains(rel.Target))
                    return rel.Target;

            // 2. The conventional location.
            if (Names.Contains("word/document.xml"))
                return "word/document.xml";

            // 3. [Content_Types].xml override scanned first-match-in-ordinal-sort-order.
            var ct = Read("[Content_Types].xml") ?? new byte[0];
            foreach (var n in Names.OrderBy(x => x, StringComparer.Ordinal))
            {
                if (n.StartsWith("word/", StringComparison.Ordinal) && n.EndsWith(".xml", StringComparison.Ordinal))
                {
                    byte[] marker = Encoding.UTF8.GetBytes("PartName=\"/" + n + "\"");
                    int pos = IndexOf(ct, marker);
                    if (pos >= 0)
                    {
                        // The window starts after the marker and spans at most 200 bytes, cut
                        // short at a repeat of the same marker; a marker ending at byte 130 with
                        // no repeat gives bytes 130 to 329.
                        int start = pos + marker.Length;
                        int nxt = IndexOf(ct, marker, start);
                        int end = nxt < 0 ? ct.Length : nxt;
                        var window = Slice(ct, start, Math.Min(200, end - start));
                        if (IndexOf(window, Py.Ascii("document.main+xml")) >= 0)
                            return n;
                    }
                }
            }

            // Returned even when absent; Validator rejects a main part that is not in the package.
            return "word/document.xml";
        }

        public Dictionary<string, Rel> Rels(string part)
        {
            // Results are cached per part string, including empty ones for parts without a
            // relationships file.
            if (_rels.TryGetValue(part, out var cached)) return cached;
            var (baseDir, fname) = PyX.PathSplit(part);
            // An empty part name means the package root, whose relationships live in _rels/.rels;
            // word/document.xml maps to word/_rels/document.xml.rels.
            string relPath = part.Length > 0 ? PyX.PathJoin(baseDir, new[] { "_rels", fname + ".rels" }) : "_rels/.rels";
            var dict = new Dictionary<string, Rel>();
            var data = Read(relPath);
            if (data != null && data.Length > 0)
            {
                var root = Xml.ParseXml(data);
                foreach (var rel in Xml.FindAll(root, "rel:Relationship"))
                {
                    string target = Xml.Get(rel, "Target", "");
                    bool external = Xml.Get(rel, "TargetMode", null) == "External";
                    // Targets starting with / are already package-absolute; others are relative to
                    // the source part's folder, so media/image1.png from word/document.xml becomes
                    // word/media/image1.png.
                    if (!external)
                    {
                        if (target.StartsWith("/", StringComparison.Ordinal))
                            target = target.TrimStart('/');
                        else
                            target = PyX.NormPath(PyX.PathJoin(baseDir, new[] { target }));
                    }
                    // A repeated Id replaces the earlier relationship.
                    dict[PyX.K(Xml.Get(rel, "Id", null))] = new Rel(target, external, Xml.Get(rel, "Type", ""));
                }
            }

            _rels[part] = dict;
            return dict;
        }

        public Rel Rel(string part, string rid)
        {
            var rels = Rels(part);
            // Unknown ids give null.
            return rels.TryGetValue(PyX.K(rid), out var r) ? r : null;
        }

        public string PartOfType(string part, string suffix)
        {
            // Returns the first internal relationship enumerated whose type ends with the suffix,
            // or null when none matches.
            foreach (var rel in Rels(part).Values)
                if (rel.Type.EndsWith(suffix, StringComparison.Ordinal) && !rel.External)
                    return rel.Target;
            return null;
        }
    }
}
