/*
 * Collects a table style's properties: table and cell elements as lists, paragraph and run
 * settings as Props bags.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace Docxpdf.Parser
{
    internal sealed class TableStyleInfo
    {
        public List<XElement> TblPr = new();
        public List<XElement> TcPr = new();
        public Props PPr = new();
        public Props RPr = new();
        /// <summary>
        /// Overrides keyed by a string, each holding its own paragraph, run and cell properties.
        /// </summary>
        public Dictionary<string, (Props PPr, Props RPr, List<XElement> TcPr)> Conditional = new();
    }
}
