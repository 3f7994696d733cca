/*
 * Holds the result of laying out a table. A RowBox keeps a row's cell boxes and height. Each
 * CellBox keeps a cell's horizontal place, drawn items, content height, bands, margins, row span
 * and notes.
 */
using System.Collections.Generic;
using System.Linq;
using Docxpdf.Model;

namespace Docxpdf.Layout {
    public sealed class CellBox {
        public Cell Cell;
        public double X, W;
        public List<Item> Items;
        public double ContentH;
        public List<Band> Bands;
        public Dictionary<string, double> Margins;
        public int Rowspan = 1;
        public bool Cont;
        public List<NoteRef> Notes;

        public CellBox(Cell cell, double x, double w, List<Item> items, double contentH,
                       List<Band> bands, Dictionary<string, double> margins, int rowspan = 1,
                       bool cont = false, List<NoteRef> notes = null) {
            Cell = cell;
            X = x;
            W = w;
            Items = items;
            ContentH = contentH;
            Bands = bands;
            Margins = margins;
            Rowspan = rowspan;
            Cont = cont;
            // A null notes list becomes an empty one, so callers can add to or loop over Notes
            // without a null check.
            Notes = notes ?? new List<NoteRef>();
        }
    }

    public sealed class RowBox {
        public Row Row;
        public List<CellBox> Cells;
        public double Height;

        public RowBox(Row row, List<CellBox> cells, double height = 0) {
            Row = row;
            Cells = cells;
            Height = height;
        }

        /// <summary>
        /// True when any cell has Cont set or spans more than one row.
        /// </summary>
        public bool Merged => Cells.Any(c => c.Cont || c.Rowspan > 1);
    }
}
