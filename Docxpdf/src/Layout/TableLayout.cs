/*
 * Lays out a table in the flowing page layout. Column widths are resolved from the grid and the
 * table width, each cell's blocks are laid out statically into cell boxes, and row heights are
 * raised to cover vertically merged cells. PlaceTable then walks the rows against the engine's
 * remaining space, drawing each row, splitting a row that is too tall at a cut that avoids unsafe
 * spans, or moving to the next frame and repeating header rows. Vertically merged cells wait in a
 * pending list until their last row is placed or the frame changes. Footnote references collected
 * from cells are measured before a row is placed and registered on the canvas after it is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Docxpdf.Model;
using Docxpdf.Util;
using static Docxpdf.Layout.PyText;
using static Docxpdf.Util.Py;

namespace Docxpdf.Layout
{
    public static class TableLayout
    {
        /// <summary>
        /// Cell content whose GroupItem nesting is deeper than this makes SplitRow throw instead of
        /// slicing it.
        /// </summary>
        const int MaxSplitNesting = 975;

        /// <summary>
        /// The target width is WidthPct times avail when that is set and nonzero, else the absolute
        /// Width, else avail. Columns of zero or negative width share what is left of that width,
        /// each getting at least 18. When a target is set and the widths miss it by more than 1,
        /// every column is scaled. Example: grid [100, 0, 50] with avail 400 and no target gives
        /// fill 250 and [100, 250, 50]; grid [100, 100] with Width 300 scales by 1.5 to [150, 150].
        /// </summary>
        public static List<double> ColumnWidths(Table table, double avail)
        {
            var widths = table.Grid.Count > 0 ? new List<double>(table.Grid) : new List<double> { avail };
            double? target = null;
            if (table.WidthPct.HasValue && table.WidthPct != 0) target = avail * table.WidthPct;
            else if (table.Width.HasValue && table.Width != 0) target = table.Width;
            double tw = target.HasValue && target != 0 ? target.Value : avail;
            double sum = Sum(widths);
            // When the grid sums to zero or less, every column gets an equal share of the width.
            if (sum <= 0) return Enumerable.Repeat(tw / widths.Count, widths.Count).ToList();
            if (widths.Any(g => g <= 0.0))
            {
                double fill = (tw - sum) / Math.Max(1, widths.Count(g => g <= 0.0));
                widths = widths.Select(g => g > 0 ? g : Math.Max(fill, 18.0)).ToList();
            }
            if (target.HasValue && target != 0 && Math.Abs(Sum(widths) - target.Value) > 1.0)
            {
                double k = target.Value / Sum(widths);
                widths = widths.Select(g => g * k).ToList();
            }
            return widths;
        }

        /// <summary>
        /// Returns a new dictionary with b's entries overriding a's, so neither input is changed.
        /// </summary>
        static Dictionary<string, double> Merge(Dictionary<string, double> a, Dictionary<string, double> b)
        {
            var m = new Dictionary<string, double>(a);
            foreach (var kv in b) m[kv.Key] = kv.Value;
            return m;
        }

        static List<RowBox> BuildRows(FlowEngine engine, Table table, List<double> widths, double x0)
        {
            var ctx = engine.Ctx;
            var xs = new List<double> { x0 };
            // xs holds the column edges, with one more entry than widths, so a cell spanning
            // columns c to c+span runs from xs[c] to xs[c+span].
            foreach (var w in widths) xs.Add(xs[xs.Count - 1] + w);
            var region = engine.Region;
            List<KeyValuePair<string, double>> geometry = new List<KeyValuePair<string, double>>
            {
                new KeyValuePair<string,double>("page_w", region.PageW),
                new KeyValuePair<string,double>("margin_left", region.MarginLeft),
                new KeyValuePair<string,double>("margin_right", region.MarginRight),
                new KeyValuePair<string,double>("margin_top", region.MarginTop),
                new KeyValuePair<string,double>("margin_bottom", region.MarginBottom),
            };
            var rows = new List<RowBox>();
            foreach (var row in table.Rows)
            {
                int col = row.GridBefore;
                var boxes = new List<CellBox>();
                foreach (var cell in row.Cells)
                {
                    // A span is clamped to the columns left in the grid, and cells that start past
                    // the last column are dropped.
                    int span = col < widths.Count ? Math.Max(1, Math.Min(cell.Span, widths.Count - col)) : 1;
                    if (col >= widths.Count) break;
                    double x = xs[col];
                    double w = xs[col + span] - x;
                    Dictionary<string, double> m = Merge(table.CellMargins, cell.Margins);
                    // When left plus right margins take more than 80% of the cell width, both are
                    // scaled so that together they take 20%. Example: w = 50 with margins 30 and
                    // 20 gives k = 0.2, so the margins become 6 and 4.
                    if (m["left"] + m["right"] > w * 0.8)
                    {
                        double k = w * 0.2 / Math.Max(m["left"] + m["right"], 1e-6);
                        m = new Dictionary<string, double>(m) { ["left"] = m["left"] * k, ["right"] = m["right"] * k };
                    }
                    if (cell.VMerge == "continue")
                    {
                        // A continued vertical-merge cell gets an empty box flagged as
                        // continuation; its content comes from the cell that started the merge.
                        boxes.Add(new CellBox(cell, x, w, new List<Item>(), 0, new List<Band>(), m, 1, true, null));
                    }
                    else
                    {
                        // Footnote references produced while laying out this cell are appended to
                        // the shared StaticNotes list, so they are taken from the mark onward and
                        // removed again. This ties them to this cell's box, to be measured and
                        // registered when the row is placed.
                        int mark = ctx.StaticNotes.Count;
                        double innerW = Math.Max(w - m["left"] - m["right"], 1.0);
                        List<Item> items;
                        double contentH;
                        List<Band> bands;
                        if (cell.TextDirection == "tbRl" || cell.TextDirection == "btLr")
                        {
                            (items, contentH) = VerticalCell(ctx, cell, row, innerW, m, geometry);
                            bands = new List<Band>();
                        }
                        else
                        {
                            (items, contentH, bands) = Flow.LayoutStatic(ctx, cell.Blocks, innerW, geometry);
                        }
                        List<NoteRef> notes = ctx.StaticNotes.Skip(mark).ToList();
                        ctx.StaticNotes.RemoveRange(mark, ctx.StaticNotes.Count - mark);
                        boxes.Add(new CellBox(cell, x, w, items, contentH, bands, m, 1, false, notes));
                    }
                    col += span;
                }
                rows.Add(new RowBox(row, boxes, 0));
            }
            // vertical merge spans
            for (int i = 0; i < rows.Count; i++)
            {
                foreach (var b in rows[i].Cells)
                {
                    // A restart cell spans itself plus each following row that has a continuation
                    // cell at the same x (within 0.5). Counting stops at the first row without
                    // one.
                    if (b.Cell.VMerge != "restart") continue;
                    int n = 1;
                    for (int j = i + 1; j < rows.Count; j++)
                    {
                        bool cont = rows[j].Cells.Any(c => c.Cont && Math.Abs(c.X - b.X) < 0.5);
                        if (!cont) break;
                        n++;
                    }
                    b.Rowspan = n;
                }
            }
            foreach (var rb in rows)
            {
                // topW is the widest top border among the row's cells and is added to the height
                // of every single-row cell.
                double h = 0; double topW = 0; bool any = false;
                foreach (var b in rb.Cells)
                {
                    if (b.Cell.Borders.TryGetValue("top", out var bo))
                    {
                        topW = any ? Math.Max(topW, bo.Width) : bo.Width;
                        any = true;
                    }
                }
                foreach (var b in rb.Cells)
                    if (b.Rowspan == 1 && !b.Cont)
                        h = Math.Max(h, b.ContentH + b.Margins["top"] + b.Margins["bottom"] + topW);
                // An exact rule with a positive height replaces the content height; any other
                // nonzero height acts as a minimum. The height never falls below 1.
                if (rb.Row.HeightRule == "exact" && rb.Row.Height > 0) h = rb.Row.Height;
                else if (rb.Row.Height != 0) h = Math.Max(h, rb.Row.Height);
                rb.Height = Math.Max(h, 1.0);
            }
            for (int i = 0; i < rows.Count; i++)
            {
                foreach (var b in rows[i].Cells)
                {
                    // When a merged cell needs more than its rows supply, the shortfall goes to
                    // the last spanned row unless that row has an exact height. Example: need 90
                    // over three rows of 20 makes the last row 50.
                    if (b.Rowspan <= 1) continue;
                    double need = b.ContentH + b.Margins["top"] + b.Margins["bottom"];
                    var last = rows[Math.Min(i + b.Rowspan - 1, rows.Count - 1)];
                    double have = Sum(rows.Skip(i).Take(b.Rowspan).Select(x => x.Height));
                    if (need > have && last.Row.HeightRule != "exact")
                        last.Height += need - have;
                }
            }
            return rows;
        }

        /// <summary>
        /// Lays out rotated text. The run length is the extent along which the text flows before
        /// rotation: a fixed row height minus the vertical margins, or else an estimate from an
        /// unconstrained layout at width 2000, taking the furthest X + 0.6·size·Len(text), plus 2,
        /// and at least 6. The result is centred on (innerW/2, runLength/2), then wrapped in a
        /// group rotated 90° for tbRl or −90° for btLr about that point. The run length is returned
        /// as the content height.
        /// </summary>
        static (List<Item>, double) VerticalCell(LayoutContext ctx, Cell cell, Row row, double innerW, Dictionary<string, double> margins, IList<KeyValuePair<string, double>> geometry)
        {
            double runLength;
            if (row.Height != 0 && (row.HeightRule == "exact" || row.HeightRule == "atLeast"))
                runLength = Math.Max(row.Height - margins["top"] - margins["bottom"], 6.0);
            else
            {
                var natural = Flow.LayoutStatic(ctx, cell.Blocks, 2000.0, geometry).Item1.OfType<TextItem>().ToList();
                runLength = Math.Max((natural.Count > 0 ? natural.Max(it => it.X + 0.6 * it.Size * Len(it.Text)) : 6.0) + 2.0, 6.0);
            }
            var (items, h, _) = Flow.LayoutStatic(ctx, cell.Blocks, runLength, geometry);
            double cx = innerW / 2.0;
            double cy = runLength / 2.0;
            // Content of width runLength and height h is shifted so its centre lands on (cx, cy),
            // the pivot of the rotation.
            foreach (var it in items) it.Translate(cx - runLength / 2.0, cy - h / 2.0);
            double rot = cell.TextDirection == "tbRl" ? 90.0 : -90.0;
            var grp = new GroupItem(items, null, 0.0, new Rotate(rot, cx, cy));
            return (new List<Item>{ grp }, runLength);
        }

        /// <summary>
        /// Items are cloned before being translated, so the box's own items stay at cell-relative
        /// positions and the same RowBox can be drawn again, as repeated header rows are.
        /// </summary>
        static void DrawCell(FlowEngine engine, CellBox box, double y, double h)
        {
            var cell = box.Cell;
            if (!string.IsNullOrEmpty(cell.Shading))
                engine.Emit(new RectItem(box.X, y, box.W, h, fill: cell.Shading));
            var m = box.Margins;
            double inner = h - m["top"] - m["bottom"];
            double off = 0.0;
            // Centre and bottom offsets are clamped at 0, so content taller than the inner height
            // starts at the top.
            if (cell.VAlign == "center") off = Math.Max((inner - box.ContentH) / 2, 0);
            else if (cell.VAlign == "bottom") off = Math.Max(inner - box.ContentH, 0);
            foreach (var it in box.Items)
            {
                var c = it.Clone();
                c.Translate(box.X + m["left"], y + m["top"] + off);
                engine.Emit(c);
            }
            var br = cell.Borders;
            // Borders are emitted after the content, along the box edges over the full drawn
            // height h.
            if (br.TryGetValue("top", out var t)) foreach (var ln in Flow.BorderLines(t, box.X, y, box.X + box.W, y)) engine.Emit(ln);
            if (br.TryGetValue("bottom", out var b)) foreach (var ln in Flow.BorderLines(b, box.X, y + h, box.X + box.W, y + h)) engine.Emit(ln);
            if (br.TryGetValue("left", out var l)) foreach (var ln in Flow.BorderLines(l, box.X, y, box.X, y + h)) engine.Emit(ln);
            if (br.TryGetValue("right", out var r)) foreach (var ln in Flow.BorderLines(r, box.X + box.W, y, box.X + box.W, y + h)) engine.Emit(ln);
        }

        /// <summary>
        /// A merged cell waiting to be drawn: Key is its x rounded to 0.1, Top and H are the y
        /// where it started and the height gathered so far, and Left is the number of rows still to
        /// come.
        /// </summary>
        sealed class MergeEntry
        {
            public double Key; public CellBox Box; public double Top; public double H; public int Left;
            public MergeEntry(double key, CellBox box, double top, double h, int left) { Key = key; Box = box; Top = top; H = h; Left = left; }
        }

        /// <summary>
        /// Chooses the largest cut, at most avail, that does not fall strictly inside any unsafe
        /// span. Candidates are avail and each span start inside (0, avail). Example: avail 100
        /// with spans (80,120) and (30,50) tries 100 (inside the first span), then 80, which is
        /// accepted. A cut under 6, including the case where no candidate works and cut stays 0,
        /// gives null.
        /// </summary>
        static (RowBox, RowBox)? SplitRow(RowBox rb, double avail)
        {
            // Rows flagged Merged are not split, and neither is a row when no space is available.
            if (rb.Merged || avail <= 0) return null;
            foreach (var b in rb.Cells)
                if (GroupDepth(b.Items) > MaxSplitNesting) throw new InvalidOperationException("maximum recursion depth exceeded");
            var spans = new List<(double, double)>();
            foreach (var b in rb.Cells) Items.UnsafeSpans(b.Items, b.Margins["top"], spans);
            var cands = new List<double> { avail };
            foreach (var (s, _) in spans) if (0 < s && s < avail) cands.Add(s);
            double cut = 0;
            foreach (var c in cands.OrderByDescending(v => v))
            {
                bool bad = false;
                foreach (var (s, e) in spans) if (s + 0.01 < c && c < e - 0.01) { bad = true; break; }
                if (!bad) { cut = c; break; }
            }
            if (cut < 6.0) return null;
            var h1 = new List<CellBox>();
            var h2 = new List<CellBox>();
            foreach (var b in rb.Cells)
            {
                double t = b.Margins["top"];
                // remT is the cut in content coordinates, below the top margin. The first part
                // keeps the items above it and is clipped at remT; the rest is shifted up by remT
                // and clipped at 0.
                double remT = cut - t;
                var part1 = new List<Item> { new GroupItem(Items.SliceItems(b.Items, null, remT), clip: new ClipRect(-100000.0, -100000.0, 200000.0, 100000.0 + remT)) };
                var rest = Items.SliceItems(b.Items, remT, null);
                foreach (var it in rest) it.Translate(0.0, -remT);
                var part2 = new List<Item> { new GroupItem(rest, clip: new ClipRect(-100000.0, 0.0, 200000.0, 100000.0)) };
                // Both halves become single-row, non-continuation boxes. Only the first half keeps
                // the cell's footnote references.
                h1.Add(new CellBox(b.Cell, b.X, b.W, part1, Math.Max(remT, 0.0), new List<Band>(), b.Margins, 1, false, b.Notes));
                h2.Add(new CellBox(b.Cell, b.X, b.W, part2, Math.Max(b.ContentH - remT, 0.0), new List<Band>(), b.Margins, 1, false, null));
            }
            var rb1 = new RowBox(rb.Row, h1, cut);
            var rb2 = new RowBox(rb.Row, h2, 0);
            double hh = 1.0;
            foreach (var b in h2) hh = Math.Max(hh, b.ContentH + b.Margins["top"] + b.Margins["bottom"]);
            rb2.Height = hh;
            // Both halves are forced to top alignment, so DrawCell adds no centre or bottom offset
            // to the sliced content.
            foreach (var b in h1.Concat(h2)) b.Cell = TopAligned(b.Cell);
            return (rb1, rb2);
        }

        /// <summary>
        /// Walks nested GroupItems with an explicit stack instead of recursion and returns the
        /// deepest level; top-level items are depth 0.
        /// </summary>
        static int GroupDepth(List<Item> items)
        {
            int max = 0;
            var stack = new Stack<(List<Item>, int)>();
            stack.Push((items, 0));
            while (stack.Count > 0)
            {
                var (it, d) = stack.Pop();
                if (d > max) max = d;
                foreach (var x in it)
                    if (x is GroupItem g) stack.Push((g.Items, d + 1));
            }
            return max;
        }

        /// <summary>
        /// The copy shares Blocks, Borders and Margins with the original and changes only VAlign.
        /// </summary>
        static Cell TopAligned(Cell cell)
        {
            if (cell.VAlign == "top") return cell;
            return new Cell(cell.Blocks) { Span = cell.Span, VMerge = cell.VMerge, Borders = cell.Borders, Shading = cell.Shading, VAlign = "top", Margins = cell.Margins, Width = cell.Width, TextDirection = cell.TextDirection };
        }

        public static void PlaceTable(FlowEngine engine, Table table)
        {
            var region = engine.Region;
            double width = region.Width;
            var widths = ColumnWidths(table, width);
            double tblW = Sum(widths);
            double x0;
            switch (table.Alignment)
            {
                case "center": x0 = region.X + (width - tblW) / 2.0; break;
                case "right": x0 = region.X + width - tblW; break;
                default:
                    x0 = region.X + table.Indent;
                    // When CompatMode is below 15, a left-aligned table is shifted left by the
                    // first cell's left margin, or by the table's default left margin (0 if
                    // absent), so that cell's text lines up with the indent.
                    if (engine.Ctx.CompatMode < 15)
                    {
                        var firstCell = table.Rows.Count > 0 && table.Rows[0].Cells.Count > 0 ? table.Rows[0].Cells[0] : null;
                        double? cellL = (firstCell != null && firstCell.Margins.TryGetValue("left", out var cl)) ? cl : null;
                        x0 -= cellL.HasValue ? cellL.Value : Py.Get(table.CellMargins, "left", 0.0);
                    }
                    break;
            }
            // Keeps at least a quarter of the table on the page. Example: tblW 400 on a 600-wide
            // page limits x0 to the range [−300, 500].
            if (region.PageW != 0)
                x0 = Math.Max(Math.Min(x0, region.PageW - tblW * 0.25), -tblW * 0.75);
            var rows = BuildRows(engine, table, widths, x0);
            if (rows.Count == 0) return;
            var headers = new List<RowBox>();
            // Header rows are the leading run of rows flagged Header; the first row without the
            // flag ends the run.
            foreach (var rb in rows)
            {
                if (!rb.Row.Header) break;
                headers.Add(rb);
            }
            // Space left pending after the previous block is added only when not at the top of a
            // frame, and it is cleared in either case.
            if (!engine.AtTop) engine.Y += engine.PendingAfter;
            engine.PendingAfter = 0.0;
            var merges = new List<MergeEntry>();
            MergeEntry FindMerge(double key)
            {
                // Exact key equality works because keys are rounded to 0.1 before they are stored
                // or looked up.
                foreach (var e in merges) if (e.Key == key) return e;
                return null;
            }
            void FlushMerges()
            {
                // Merged cells still pending are drawn with only the height gathered so far, which
                // happens before a frame break and at the end of the table.
                foreach (var e in merges.ToList()) DrawCell(engine, e.Box, e.Top, e.H);
                merges.Clear();
            }
            void DrawRow(RowBox rb)
            {
                double y = engine.Y;
                engine.BeginBand();
                foreach (var b in rb.Cells)
                {
                    double key = Math.Round(b.X, 1, MidpointRounding.ToEven);
                    if (b.Cont)
                    {
                        // A continuation cell adds its row height to the pending merge and draws
                        // the merged cell once its last row is reached. With no pending entry, for
                        // example after a flush at a frame break, it is drawn as its own box, with
                        // shading and borders but no content.
                        var e = FindMerge(key);
                        if (e != null)
                        {
                            e.H += rb.Height;
                            e.Left--;
                            if (e.Left <= 0)
                            {
                                merges.Remove(e);
                                DrawCell(engine, e.Box, e.Top, e.H);
                            }
                        }
                        else
                        {
                            DrawCell(engine, b, y, rb.Height);
                        }
                    }
                    else if (b.Rowspan > 1)
                    {
                        var e = FindMerge(key);
                        // A restart cell registers a pending merge, or takes over an entry left at
                        // the same x.
                        if (e != null) { e.Box = b; e.Top = y; e.H = rb.Height; e.Left = b.Rowspan - 1; }
                        else merges.Add(new MergeEntry(key, b, y, rb.Height, b.Rowspan - 1));
                    }
                    else
                    {
                        DrawCell(engine, b, y, rb.Height);
                    }
                }
                engine.EndBand(y, y + rb.Height);
                // Footnotes are registered only after the row is drawn and only for non-static
                // engines; RegisterNote skips ids already on the canvas.
                if (!engine.Static)
                    foreach (var b in rb.Cells)
                        foreach (var r in b.Notes.ToList())
                            RegisterNote(engine, r);
                engine.Y += rb.Height;
                engine.AtTop = false;
                engine.Track();
            }
            int i = 0; bool carried = false;
            while (i < rows.Count)
            {
                var rb = rows[i];
                double notes = NotesHeight(engine, rb);
                double avail = engine.Bottom() - engine.Y;
                // A row that does not fit together with its footnotes (0.01 tolerance) is first
                // split, if the row allows it. The split is accepted only with more than 24
                // available or at the top of a frame. The remainder replaces the row and the loop
                // runs again without advancing i. Static engines draw every row without breaking.
                if (rb.Height + notes > avail + 0.01 && !engine.Static)
                {
                    if (!rb.Row.CantSplit)
                    {
                        var parts = SplitRow(rb, avail - NotesHeight(engine, rb));
                        if (parts != null && parts.Value.Item1.Height > 0 && (avail > 24.0 || engine.AtTop))
                        {
                            DrawRow(parts.Value.Item1);
                            rows[i] = parts.Value.Item2;
                            FlushMerges();
                            engine.NextFrame("column", true);
                            RepeatHeaders(engine, headers, i, DrawRow);
                            continue;
                        }
                    }
                    // Otherwise the row moves to the next frame once. carried makes the second
                    // attempt draw the row even if it still overflows, so the loop cannot keep
                    // breaking frames for the same row.
                    if (!engine.AtTop && !carried)
                    {
                        FlushMerges();
                        engine.NextFrame("column", true);
                        RepeatHeaders(engine, headers, i, DrawRow);
                        carried = true;
                        continue;
                    }
                }
                DrawRow(rb);
                carried = false;
                i++;
            }
            FlushMerges();
            engine.AtTop = false;
        }

        /// <summary>
        /// Headers are repeated only when the current row is past the header rows, so a header row
        /// is not drawn twice. They are also repeated only when their total height is at most half
        /// of the frame height. Example: with a 700-high frame, headers totalling 400 are not
        /// repeated.
        /// </summary>
        static void RepeatHeaders(FlowEngine engine, List<RowBox> headers, int i, Action<RowBox> draw)
        {
            if (headers.Count > 0 && i >= headers.Count)
            {
                double pageH = engine.Bottom() - engine.Region.Top;
                if (Sum(headers.Select(h => h.Height)) <= 0.5 * pageH)
                    foreach (var h in headers) draw(h);
            }
        }

        /// <summary>
        /// Sums the laid-out heights of the row's footnotes not yet on the canvas, measured at the
        /// width between the page margins. The separator height is added only when the canvas has
        /// no footnotes yet.
        /// </summary>
        static double NotesHeight(FlowEngine engine, RowBox rb)
        {
            if (engine.Static) return 0.0;
            var ids = rb.Cells.SelectMany(c => c.Notes).Where(n => !engine.Canvas.FootnoteIds.Contains(n.NoteId)).ToList();
            if (ids.Count == 0) return 0.0;
            double width = engine.Region.PageW - engine.Region.MarginLeft - engine.Region.MarginRight;
            double h = Sum(ids.Select(n => engine.Ctx.NoteLayout("footnote", n.NoteId, width).Item2));
            return h + (engine.Canvas.Footnotes.Count > 0 ? 0.0 : Flow.FootnoteSeparator);
        }

        static void RegisterNote(FlowEngine engine, NoteRef r)
        {
            // Each note id is added once; the id set stops a later row from adding the same note
            // again.
            if (engine.Canvas.FootnoteIds.Contains(r.NoteId)) return;
            double width = engine.Region.PageW - engine.Region.MarginLeft - engine.Region.MarginRight;
            var (items, h) = engine.Ctx.NoteLayout("footnote", r.NoteId, width);
            engine.Canvas.Footnotes.Add(new FootnoteEntry(r.NoteId, items, h));
            engine.Canvas.FootnoteIds.Add(r.NoteId);
        }
    }
}
