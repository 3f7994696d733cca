using System;
using System.Collections.Generic;
using System.Linq;
using Docxpdf.Fonts;
using Docxpdf.Model;
using Docxpdf.Util;
using P = Docxpdf.Util.Py;

namespace Docxpdf.Layout
{
    // ------------------------------------------------------------------
    // The flow engine. Places paragraphs line by line and records
    // breakpoints so keep-together / widow-control / keep-with-next can
    // move a unit to the next column or page.
    // ------------------------------------------------------------------
    public sealed class FlowEngine
    {
        public readonly LayoutContext Ctx;
        public readonly TextLayout Tl;
        /// <summary>
        /// Supplies the regions the engine fills; Static is copied from it here and in StartSource,
        /// and every frame-change and overflow check tests that copy.
        /// </summary>
        public IFrameSource Source;
        public bool Static;
        public Region Region;
        /// <summary>
        /// Cursor position in the current region's canvas coordinates; Track records its highest
        /// value into MaxY and the canvas bottoms.
        /// </summary>
        public double Y;
        /// <summary>
        /// True until a line is placed in the current frame; while it is true, overflow and keep
        /// rules never push content on, so something always lands on an empty frame.
        /// </summary>
        public bool AtTop = true;
        /// <summary>
        /// Set when the flow broke on its own (overflow or keep rule), which makes DoParagraph drop
        /// the next paragraph's space-before.
        /// </summary>
        public bool NaturalBreak;
        /// <summary>
        /// Space-after of the last paragraph, not yet applied; DoParagraph collapses it with the
        /// next space-before by taking the larger.
        /// </summary>
        public double PendingAfter;
        public Paragraph PrevPara;
        public List<Band> Bands = new List<Band>();
        public BorderGroup Group;
        /// <summary>
        /// Non-null only between BeginBand and EndBand, and Emit mirrors items into it during that
        /// span.
        /// </summary>
        private List<Item> band;
        public double MaxY;
        /// <summary>
        /// Counts consecutive NextFrame calls made while the current frame was still empty, so
        /// layout that cannot place anything is caught.
        /// </summary>
        private int emptyFrames;

        public FlowEngine(LayoutContext ctx, IFrameSource source)
        {
            // The first region comes from the source at construction, so the source must be able
            // to yield one before any block is flowed.
            Ctx = ctx;
            Tl = ctx.Tl;
            Source = source;
            Static = source.Static;
            Region = source.First();
            Y = Region.Top;
            MaxY = Y;
        }

        // -- snapshot / restore --
        public EngineSnapshot Snapshot() => new EngineSnapshot
        {
            Source = Source, Static = Static, Region = Region, Y = Y,
            AtTop = AtTop, NaturalBreak = NaturalBreak, PendingAfter = PendingAfter,
            PrevPara = PrevPara, Group = Group, Bands = Bands, Band = band,
            MaxY = MaxY, EmptyFrames = emptyFrames,
        };
        /// <summary>
        /// Puts back every field that Snapshot captured. The Bands and band lists come back as the
        /// same list objects the snapshot holds, and canvas contents are not part of the snapshot.
        /// </summary>
        public void RestoreSnapshot(EngineSnapshot s)
        {
            Source = s.Source; Static = s.Static; Region = s.Region; Y = s.Y;
            AtTop = s.AtTop; NaturalBreak = s.NaturalBreak; PendingAfter = s.PendingAfter;
            PrevPara = s.PrevPara; Group = s.Group; Bands = s.Bands; band = s.Band;
            MaxY = s.MaxY; emptyFrames = s.EmptyFrames;
        }

        public PageCanvas Canvas => Region.Canvas!;

        /// <summary>
        /// Static layout has no bottom. Otherwise the lower of the region bottom and the canvas
        /// limit is used, so with a region bottom of 720 and a canvas limit of 690 the usable
        /// bottom is 690.
        /// </summary>
        public double Bottom()
        {
            if (Static) return Flow.INF;
            return Math.Min(Region.Bottom, Canvas.BottomLimit());
        }

        /// <summary>
        /// Every item goes to the current canvas, and also to the open band if BeginBand has been
        /// called.
        /// </summary>
        public void Emit(Item item)
        {
            Canvas.Items.Add(item);
            band?.Add(item);
        }

        public void BeginBand() => band = new List<Item>();
        public void EndBand(double top, double bottom)
        {
            // Bands are kept only in static mode; in paged mode the collected list is dropped, and
            // the band is closed either way.
            if (Static && band != null) Bands.Add(new Band(top, bottom, band));
            band = null;
        }

        /// <summary>
        /// Move to the next frame. `natural` marks a break made by the flow
        /// itself — space-before is skipped after it.
        /// </summary>
        public void NextFrame(string kind, bool natural = false)
        {
            // Static sources have a single unbounded frame, so frame changes are ignored.
            if (Static) return;
            // Reaching a frame change while still at the top means nothing was placed; the 51st
            // consecutive such call throws, and any call made after content was placed resets the
            // count.
            if (AtTop)
            {
                emptyFrames++;
                if (emptyFrames > 50)
                    throw new LayoutLoopError("Layout made no progress (content cannot be placed).");
            }
            else emptyFrames = 0;
            // The open border group is drawn without its bottom rule because it continues;
            // PlaceLines starts the continuation with ContinueGroup.
            FlushGroup(false);
            Region = Source.Next(kind)!;
            // A fresh frame starts empty with no pending space-after; natural breaks suppress the
            // next space-before.
            Y = Region.Top; AtTop = true; NaturalBreak = natural; PendingAfter = 0;
        }

        /// <summary>
        /// Includes the unapplied space-after. For example, Y 100 with PendingAfter 6 and MaxY 90
        /// gives 106.
        /// </summary>
        public double ContentHeight() => Math.Max(Y + PendingAfter, MaxY);

        public void Finish() => FlushGroup(true);

        /// <summary>
        /// Raises MaxY, the canvas's used bottom and the current section's bottom to the cursor;
        /// P.Get supplies 0.0 for a section not yet recorded.
        /// </summary>
        public void Track()
        {
            MaxY = Math.Max(MaxY, Y);
            var c = Canvas;
            if (Y > c.UsedBottom) c.UsedBottom = Y;
            var si = c.CurrentSection;
            if (Y > P.Get(c.SectionBottoms, si, 0.0)) c.SectionBottoms[si] = Y;
        }

        public void StartSource(IFrameSource source)
        {
            // The open border group is closed with its bottom rule before the source changes.
            FlushGroup(true);
            Source = source;
            Static = source.Static;
            Region = source.First();
            // A continued source takes up the pending space-after by moving its top down and
            // rebuilding the region, which assumes a continued source is a BodySource.
            if (source.Continued && PendingAfter != 0)
            {
                var b = (BodySource)source;
                b.Top += PendingAfter;
                Region = b.MakeRegion()!;
                PendingAfter = 0;
            }
            Y = Region.Top;
            // A continued source does not count as an empty frame, so keep rules and overflow
            // moves still apply to its first paragraph.
            AtTop = !source.Continued;
            NaturalBreak = false;
            // A fresh source forgets the previous paragraph so contextual spacing and pending
            // space do not carry into it.
            if (!source.Continued) { PendingAfter = 0; PrevPara = null; }
        }

        // -- body blocks --
        public void FlowBlocks(List<Block> blocks)
        {
            // Tables close any border group and reset PrevPara, so spacing and grouping do not
            // join across a table. An explicit column break is not natural, so the next
            // space-before still applies.
            for (var bi = 0; bi < blocks.Count; bi++)
            {
                var b = blocks[bi];
                if (b is Paragraph p) DoParagraph(p, blocks, bi);
                else if (b is Model.Table tbl) { FlushGroup(true); TableLayout.PlaceTable(this, tbl); PrevPara = null; }
                else if (b is ColumnBreak) NextFrame("column");
            }
        }

        /// <summary>
        /// Dry run of the line breaker from a left offset of 0 across the region width less the
        /// right indent, used only to measure line heights; nothing is emitted. The loop stops when
        /// the breaker has no more lines or after 401 heights. A paragraph with no lines counts as
        /// one line of 1.2 times its mark size, so 10 pt gives 12.
        /// </summary>
        private List<double> EstimateHeight(Paragraph para, double? width = null)
        {
            var w = width ?? Region.Width;
            var avail = w - para.Props.IndentRight;
            var atoms = Tl.Atomize(para, Ctx);
            var breaker = new LineBreaker(Tl, atoms, para.Props);
            var heights = new List<double>();
            do
            {
                var ln = breaker.NextLine(0, avail);
                if (ln == null) break;
                Tl.PlaceLine(ln, para.Props,
                    Math.Max(para.Props.IndentLeft + (ln.First ? para.Props.IndentFirst : 0), 0),
                    avail, breaker.Finished, para.MarkProps);
                heights.Add(ln.Height);
            } while (heights.Count <= 400);
            if (heights.Count == 0) heights.Add(para.MarkProps.Size * 1.2);
            return heights;
        }

        /// <summary>
        /// Space needed below Y before the paragraph may start on this frame. For example, gap 6
        /// plus a keep-with-next paragraph of two 12 pt lines gives 30; the next paragraph adds
        /// max(space-after 4, its space-before 8) = 8, then, if it has widow control and three 12
        /// pt lines, its first two lines, 24, for a total of 62.
        /// </summary>
        private double KeepNeed(List<Block> blocks, int index, double gap)
        {
            var cur = (Paragraph)blocks[index];
            var h = EstimateHeight(cur);
            var need = gap + (cur.Props.KeepLines || cur.Props.KeepNext ? PyText.Sum(h) : h[0]);
            var j = index + 1;
            var spaceAfter = cur.Props.SpaceAfter;
            var keepNext = cur.Props.KeepNext;
            while (keepNext && j < blocks.Count)
            {
                // A non-paragraph block in the chain is counted as a flat 30 and ends the chain.
                if (!(blocks[j] is Paragraph nxt)) { need += 30; break; }
                var h2 = EstimateHeight(nxt);
                var sb = Math.Max(spaceAfter, nxt.Props.SpaceBefore);
                need += sb;
                if (nxt.Props.KeepNext)
                {
                    need += PyText.Sum(h2);
                    spaceAfter = nxt.Props.SpaceAfter;
                    j++;
                }
                else
                {
                    need += nxt.Props.WidowControl && h2.Count > 1 ? PyText.Sum(h2.Take(2)) : h2[0];
                    break;
                }
            }
            return need;
        }

        private void DoParagraph(Paragraph para, List<Block> blocks, int index)
        {
            var props = para.Props;
            var next = index + 1 < blocks.Count ? blocks[index + 1] : null;
            // A page break before the paragraph is skipped when the frame is still empty, so no
            // blank page is produced.
            if (props.PageBreakBefore && !AtTop && !Static) NextFrame("page");
            var sb = props.SpaceBefore;
            // Contextual spacing between like paragraphs drops both this space-before and the
            // pending space-after.
            if (PrevPara != null && Flow.Contextual(PrevPara, para)) { sb = 0; PendingAfter = 0; }
            if (AtTop && NaturalBreak) sb = 0;
            // At the top of a frame only the space-before counts. Otherwise the two spaces
            // collapse to the larger: space-before 12 after pending 6 gives 12.
            double gap = AtTop ? sb : Math.Max(sb, PendingAfter);
            var borderKey = Flow.BorderKey(props);
            // A paragraph joins the open group only when the border keys match and the group lives
            // in this very region object, so groups never span frames.
            bool grouped = borderKey != null && Group != null && Group.Key == borderKey &&
                           ReferenceEquals(Group.Region, Region);
            if (!grouped)
            {
                // A new group starts here, so the previous one is closed with its bottom rule and
                // room is made for this paragraph's top border.
                FlushGroup(true);
                if (borderKey != null && props.Borders.TryGetValue("top", out var tb))
                    gap += tb.Space + tb.Width;
            }
            else if (props.Borders.TryGetValue("between", out var bb))
            {
                // Inside a group, the between-border's space and width separate the paragraphs
                // instead.
                gap += bb.Space + bb.Width;
            }

            // Does what follows have to land on the same page (keepNext chain
            // or keepLines).
            if (!Static && !AtTop)
            {
                if (props.KeepNext || props.KeepLines)
                {
                    var need = KeepNeed(blocks, index, gap);
                    var colHeight = Region.Bottom - Region.Top;
                    // The paragraph moves on only if the kept material does not fit below Y and
                    // does fit in an empty column. Content taller than a column stays and splits,
                    // which keeps it from moving forever.
                    if (Y + need > Bottom() && need <= colHeight)
                    {
                        FlushGroup(true);
                        grouped = false;
                        NextFrame("column", true);
                        // After the move the frame is empty, so the gap is reset and only the top
                        // border's room is added back.
                        gap = 0;
                        if (borderKey != null && props.Borders.TryGetValue("top", out var tb3))
                            gap += tb3.Space + tb3.Width;
                    }
                }
            }

            var atoms = Tl.Atomize(para, Ctx);
            var breaker = new LineBreaker(Tl, atoms, props);
            double? firstH = null;

            // A paragraph carrying an anchored object whose first line does
            // not fit moves to the next column first.
            if (atoms.Any(a => a.Kind == "anchor") && !Static && !AtTop)
            {
                var estH = EstimateHeight(para)[0];
                if (Y + gap + estH > Bottom() + 0.01)
                {
                    FlushGroup(true);
                    grouped = false;
                    NextFrame("column", true);
                    gap = 0;
                    if (borderKey != null && props.Borders.TryGetValue("top", out var tb2))
                        gap += tb2.Space + tb2.Width;
                    firstH = estH;
                }
            }

            // paraTop is taken after the gap, so floats anchored to the paragraph are measured
            // from where its text begins.
            Y += gap;
            double paraTop = Y;
            if (borderKey != null)
            {
                if (grouped)
                {
                    // The between rule is drawn at the centre of the between border, above this
                    // paragraph's gap-adjusted top.
                    if (props.Borders.TryGetValue("between", out var bb2))
                        Group.Between.Add(Y - bb2.Space - bb2.Width / 2);
                }
                else
                {
                    var gtop = Y;
                    // The group's top includes the top border's space and width, so shading and
                    // the top rule cover that area.
                    if (props.Borders.TryGetValue("top", out var tb))
                        gtop -= tb.Space + tb.Width;
                    Group = new BorderGroup(borderKey, Region, props, gtop, gtop, startsHere: true);
                }
            }
            // Floats are placed before any line so their exclusion rectangles already shape this
            // paragraph's lines.
            foreach (var a in atoms)
                if (a.Kind == "anchor") PlaceFloat((Floating)a.Payload!, paraTop);

            PlaceLines(para, breaker, firstH);
            if (borderKey != null && Group != null)
            {
                Group.Bottom = Y;
                // Paragraph bottom border: only when the group ends here
                // (the next block is not a member of it).
                var sib = next as Paragraph;
                // The group ends when the next block is not a paragraph with the same border key,
                // including when this is the last block; only then is the bottom border added and
                // the group drawn.
                if ((sib != null ? Flow.BorderKey(sib.Props) : null) != borderKey)
                {
                    if (props.Borders.TryGetValue("bottom", out var bb))
                    {
                        Y += bb.Space + bb.Width;
                        Group.Bottom = Y;
                    }
                    FlushGroup(true);
                }
            }
            // Space-after is left pending so the next paragraph or source can collapse or use it.
            PendingAfter = props.SpaceAfter;
            PrevPara = para;
            Track();
        }

        /// <summary>
        /// Horizontal extent for a line at y..y+h, flowing around floats.
        /// </summary>
        private (double left, double right, double y) LineExtent(ParagraphProps props, double y, double h)
        {
            // Returns left and right relative to the region's X, plus a y that may have been
            // pushed down past floats.
            var reg = Region;
            var avail = reg.Width - props.IndentRight;
            for (var tries = 0; tries < 50; tries++)
            {
                var relevant = new List<ExclRect>();
                // Exclusions count when they overlap the line's vertical band and the region's
                // horizontal span.
                foreach (var r in Canvas.Exclusions)
                    if (r.Y1 < y + h && r.Y2 > y && r.X1 < reg.X + reg.Width && r.X2 > reg.X)
                        relevant.Add(r);
                if (relevant.Count == 0) return (0, avail, y);
                // Starting from the full region width, each exclusion is cut out of the free
                // intervals, splitting an interval when the exclusion lies inside it.
                var occ = new List<(double, double)> { (reg.X, reg.X + reg.Width) };
                foreach (var r in relevant)
                {
                    var newOcc = new List<(double, double)>();
                    foreach (var (ox, ox2) in occ)
                    {
                        if (r.X2 <= ox || r.X1 >= ox2) { newOcc.Add((ox, ox2)); continue; }
                        if (r.X1 > ox) newOcc.Add((ox, r.X1));
                        if (r.X2 < ox2) newOcc.Add((r.X2, ox2));
                    }
                    occ = newOcc;
                }
                if (occ.Count > 0)
                {
                    var best = occ[0];
                    // The widest free interval is chosen. For example, region X 72, width 468 and
                    // a float covering 72–222 leave 222–540, so left is 150 and right is
                    // min(avail, 468).
                    foreach (var o in occ) if (o.Item2 - o.Item1 > best.Item2 - best.Item1) best = o;
                    double left = best.Item1 - reg.X, right = Math.Min(avail, best.Item2 - reg.X);
                    // At least 36 points must remain past the left indent, or the line drops below
                    // the exclusion that ends soonest and tries again.
                    if (right - Math.Max(left, props.IndentLeft) >= 36) return (left, right, y);
                }
                y = relevant.Min(e => e.Y2) + 0.01;
            }
            // After 50 tries the full width is used at the last y reached.
            return (0, avail, y);
        }

        private void PlaceLines(Paragraph para, LineBreaker breaker, double? firstH)
        {
            var props = para.Props;
            var records = new List<LineRecord>();
            double lh;
            // The first probe height is the estimated first line if one was given. Otherwise auto
            // spacing gives mark size × 1.2 × max(spacing, 1), so 11 pt at 1.15 gives 15.18, and
            // other rules use the spacing value itself. After each line, that line's height is
            // used for the next probe.
            if (firstH != null && firstH != 0) lh = firstH.Value;
            else if (props.LineRule == "auto")
                lh = para.MarkProps.Size * 1.2 * Math.Max(props.LineSpacing, 1.0);
            else lh = props.LineSpacing;

            // Bookmark text for outlines.
            string? outlineText = null;
            // Outline paragraphs collect their run text, prefixed by a non-empty label, as the
            // bookmark title.
            if (props.OutlineLevel != null)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var r in para.Runs) if (r is Run rr) sb.Append(rr.Text);
                outlineText = PyText.Strip(sb.ToString());
                if (para.Label != null && PyText.Strip(para.Label.Text).Length > 0)
                    outlineText = PyText.Strip(PyText.Strip(para.Label.Text) + " " + outlineText);
            }

            while (true)
            {
                // The breaker state is saved before each line so an overflowing line can be
                // rewound.
                var state = breaker.State();
                var (left, right, py) = LineExtent(props, Y, lh);
                var line = breaker.NextLine(left, right);
                if (line == null) break;
                // The line starts at the larger of the indent (plus first-line indent) and the
                // float-free left edge.
                var lx0 = Math.Max(props.IndentLeft + (line.First ? props.IndentFirst : 0), left);
                Tl.PlaceLine(line, props, lx0, right, breaker.Finished, para.MarkProps);
                lh = line.Height;
                var newNotes = NewFootnotes(line);
                var notesH = PyText.Sum(newNotes.Select(n => n.Height));
                // The footnote separator's height is added only when this page has no footnotes
                // yet.
                if (newNotes.Count > 0 && Canvas.Footnotes.Count == 0) notesH += Flow.FootnoteSeparator;
                var bottom = Bottom();
                // Overflow is tested with 0.01 tolerance. A line at the top of a frame, or in
                // static layout, is always placed, which guarantees progress.
                if (!(py + line.Height + notesH <= bottom + 0.01) && !AtTop && !Static)
                {
                    // Lines can be pushed back only if this paragraph's first recorded line was
                    // not itself at the top of a frame.
                    var canMove = records.Count > 0 && !records[0].AtTop;
                    int move = 0;
                    if (props.WidowControl && canMove)
                    {
                        // With widow control, a lone first line is moved along (orphan), and when
                        // the overflowing line is the last, the last placed line goes with it
                        // (widow). For example, with five placed lines, the state of line five is
                        // restored, so lines five and six go to the next frame.
                        if (records.Count == 1 && !records[0].NotFirst) move = 1;
                        else if (records.Count >= 2 && breaker.Finished) move = 1;
                    }
                    // Keep-lines moves every recorded line when the paragraph began on this frame,
                    // overriding the widow choice.
                    if (props.KeepLines && canMove && !records[0].NotFirst) move = records.Count;
                    if (move > 0)
                    {
                        var keep = records[records.Count - move];
                        breaker.Restore(keep.State);
                        // Items and footnotes emitted after the kept line are removed by count,
                        // and the footnote id set is rebuilt from what remains.
                        Canvas.Items.RemoveRange(keep.ItemCount, Canvas.Items.Count - keep.ItemCount);
                        Canvas.Footnotes.RemoveRange(keep.FootnoteCount, Canvas.Footnotes.Count - keep.FootnoteCount);
                        Canvas.FootnoteIds = new HashSet<string>(
                            Canvas.Footnotes.Select(f => f.NoteId));
                        Y = keep.Y;
                        if (Group != null) Group.Bottom = Y;
                    }
                    else breaker.Restore(state);
                    records = new List<LineRecord>();
                    NextFrame("column", true);
                    // A bordered paragraph continues its group on the new frame without a top
                    // rule.
                    if (Flow.BorderKey(props) != null) ContinueGroup(props);
                    continue;
                }
                records.Add(new LineRecord(state, Y, Canvas.Items.Count, Canvas.Footnotes.Count,
                    notFirst: records.Count > 0 || !line.First, atTop: AtTop));
                // The cursor follows any downward shift made by LineExtent to clear floats.
                Y = py;
                BeginBand();
                // Outline bookmarks are emitted at the first line only, with an id derived from
                // the paragraph object.
                if (outlineText != null && line.First)
                    Emit(new DestItem("_outline_" + Flow.ObjectId(para).ToString(P.Inv), Region.X, Y, outlineText,
                        props.OutlineLevel.Value, 5.0));
                EmitLine(line, props);
                EndBand(Y, Y + line.Height);
                // Footnotes are registered only after their line is placed, so rewinding by count
                // stays consistent.
                foreach (var n in newNotes)
                {
                    Canvas.Footnotes.Add(new FootnoteEntry(n.NoteId, n.Items, n.Height));
                    Canvas.FootnoteIds.Add(n.NoteId);
                }
                Y += line.Height;
                AtTop = false;
                Track();
                // The group bottom follows the text only while this paragraph's key matches the
                // open group.
                if (Group != null && Flow.BorderKey(props) == Group.Key) Group.Bottom = Y;
                // Explicit page or column breaks inside the text are not natural, so the next
                // space-before still applies, and records reset because earlier lines cannot be
                // pushed past them.
                if (line.BreakKind == "pagebreak") { NextFrame("page"); records = new List<LineRecord>(); if (Flow.BorderKey(props) != null) ContinueGroup(props); }
                else if (line.BreakKind == "columnbreak") { NextFrame("column"); records = new List<LineRecord>(); if (Flow.BorderKey(props) != null) ContinueGroup(props); }
            }
        }

        private void ContinueGroup(ParagraphProps props)
        {
            // startsHere is false, so FlushGroup draws no top rule for the continued part.
            Group = new BorderGroup(Flow.BorderKey(props), Region, props, Y, Y, false);
        }

        // -- footnotes --
        private List<NewNote> NewFootnotes(Line line)
        {
            var add = new List<NewNote>();
            // Static layout reserves no footnote space. It only collects distinct footnote
            // references into Ctx.StaticNotes and returns an empty list.
            if (Static)
            {
                foreach (var pl in line.Placed)
                {
                    if (pl.Frag.Payload is Model.NoteRef nr && nr.Kind == "footnote" &&
                        !Ctx.StaticNotes.Any(s => Flow.NoteRefEqual(s, nr)))
                        Ctx.StaticNotes.Add(nr);
                }
                return add;
            }
            var seen = new HashSet<string>();
            foreach (var pl in line.Placed)
            {
                if (!(pl.Frag.Payload is Model.NoteRef nr) || nr.Kind != "footnote") continue;
                // A note already on this page, or earlier in this line, is laid out only once.
                if (Canvas.FootnoteIds.Contains(nr.NoteId) || seen.Contains(nr.NoteId)) continue;
                seen.Add(nr.NoteId);
                // Notes are laid out at the page width less the margins when a page width is
                // known, otherwise at the region width.
                var (nitems, nh) = Ctx.NoteLayout("footnote", nr.NoteId,
                    Region.PageW != 0 ? Region.PageW - Region.MarginLeft - Region.MarginRight : Region.Width);
                add.Add(new NewNote(nr.NoteId, nitems, nh));
            }
            return add;
        }

        private sealed class NewNote
        {
            public string NoteId; public List<Item> Items; public double Height;
            public NewNote(string noteId, List<Item> items, double height) { NoteId = noteId; Items = items; Height = height; }
        }

        private void EmitLine(Line line, ParagraphProps props)
        {
            // Fragment x is relative to the region, and fragment shift raises text above the
            // baseline.
            var lx = Region.X;
            var ytop = Y;
            var baseline = ytop + line.Baseline;
            TextItem? tiCur = null;
            double lastEnd = 0.0;
            var links = new List<LinkSpan>();
            foreach (var pl in line.Placed)
            {
                var f = pl.Frag;
                double x = pl.X, stretch = pl.Stretch;
                var ax = lx + x;
                var by = baseline - f.Shift;
                if (!string.IsNullOrEmpty(f.Link))
                {
                    // adjacent pieces of one hyperlink merge into one annotation
                    if (links.Count > 0 && links[links.Count - 1].Target == f.Link &&
                        Math.Abs(links[links.Count - 1].B - ax) < 1.0)
                        links[links.Count - 1].B = ax + f.Width + stretch;
                    else
                        links.Add(new LinkSpan(f.Link, ax, ax + f.Width + stretch));
                }
                if (f.Kind == "image")
                {
                    // The image is drawn upward from the baseline by its ascent, with height equal
                    // to ascent plus descent.
                    Emit(new ImageItem(ax, by - f.Ascent, f.Width, f.Ascent + f.Descent, f.Payload));
                    tiCur = null;
                }
                else if (f.Kind == "object")
                {
                    DrawFloat((Floating)f.Payload!, ax, by - f.Ascent);
                    tiCur = null;
                }
                else
                {
                    if (!string.IsNullOrEmpty(f.Props.Highlight) && f.Text.Length > 0)
                        Emit(new RectItem(ax, by - f.Ascent, f.Width + stretch, f.Ascent + f.Descent, f.Props.Highlight!));
                    // Text joins the current item when font, size, colour, baseline and character
                    // spacing match and it starts within 0.01 of where the last piece ended. Blank
                    // text starts a new item only if an item is already open, so leading blanks
                    // emit nothing.
                    if (tiCur != null && tiCur.Font == f.Font && tiCur.Size == f.Size &&
                        tiCur.Color == f.Props.Color && tiCur.Y == by && tiCur.CharSpace == f.CharSpace &&
                        Math.Abs(ax - lastEnd) < 0.01)
                    {
                        tiCur.Text += f.Text;
                    }
                    else if (!PyText.IsBlank(f.Text) || tiCur != null)
                    {
                        tiCur = new TextItem(ax, by, f.Text, f.Font, f.Size, f.Props.Color, f.CharSpace);
                        Emit(tiCur);
                    }
                    lastEnd = ax + f.Width;
                    // A justified (stretched) piece ends the run because later text no longer
                    // lines up with the item's natural advance.
                    if (stretch != 0) tiCur = null;
                    var tw = f.Width + stretch;
                    // Rule thickness is 5% of the size, at least 0.5. For 12 pt, the underline
                    // sits 1.44 below the baseline at 0.6 thick, and a double underline adds a
                    // second rule 1.2 lower.
                    var th = Math.Max(f.Size * 0.05, 0.5);
                    if (f.Props.Underline && f.Text.Length > 0)
                    {
                        var y1 = by + f.Size * 0.12;
                        Emit(new LineItem(ax, y1, ax + tw, y1, th, f.Props.Color));
                        if (f.Props.DoubleUnderline)
                            Emit(new LineItem(ax, y1 + th * 2, ax + tw, y1 + th * 2, th, f.Props.Color));
                    }
                    if (f.Props.Strike && f.Text.Length > 0)
                    {
                        // Strike-through sits 0.28 of the size above the baseline.
                        var y1 = by - f.Size * 0.28;
                        Emit(new LineItem(ax, y1, ax + tw, y1, th, f.Props.Color));
                    }
                }
            }
            foreach (var ld in line.Leaders)
            {
                var kind = ld.Kind;
                var f = ld.Frag;
                if (kind == "dot" || kind == "middleDot" || kind == "hyphen")
                {
                    // Dot and hyphen leaders are inset 2 points at each end and drawn dotted or
                    // dashed; underscore and heavy leaders are solid rules at underline depth.
                    var y1 = baseline - (kind == "dot" ? f.Size * 0.05 : f.Size * 0.25);
                    Emit(new LineItem(lx + ld.FromX + 2, y1, lx + ld.ToX - 2, y1,
                        Math.Max(f.Size * 0.08, 0.6), f.Props.Color, kind == "hyphen" ? "dashed" : "dotted"));
                }
                else if (kind == "underscore" || kind == "heavy")
                {
                    var y1 = baseline + f.Size * 0.12;
                    Emit(new LineItem(lx + ld.FromX, y1, lx + ld.ToX, y1,
                        Math.Max(f.Size * 0.05, 0.5), f.Props.Color));
                }
            }
            foreach (var ln in links)
            {
                // Link areas span the full line height from its top.
                Emit(new LinkItem(ln.A, ytop, ln.B - ln.A, line.Height, ln.Target));
            }
            foreach (var mk in line.Marks)
            {
                // Only mark atoms become named destinations, at their x on the line's top.
                if (mk.Atom.Kind == "mark")
                    Emit(new DestItem((string)mk.Atom.Payload!, lx + mk.X.GetValueOrDefault(), ytop));
            }
        }

        private sealed class LinkSpan
        {
            public string Target; public double A; public double B;
            public LinkSpan(string target, double a, double b) { Target = target; A = a; B = b; }
        }

        // -- overflow chaining ------------------------------------------
        /// <summary>
        /// Cut a chain-box's laid content to its height (overflow moves to
        /// the chain-next box on the same page). Returns what stays and
        /// its height.
        /// </summary>
        private (List<Item> stay, double height) ChainSlice(Floating fl, List<Item> items, double h, double avail)
        {
            // Content within 0.5 of the box height stays whole, as does content with no usable cut
            // point.
            if (h <= avail + 0.5) return (items, h);
            var cut = Items.SafeCut(items, avail);
            if (cut <= 0) return (items, h);
            var over = Items.SliceItems(items, cut, null);
            // Overflow is shifted up by the cut height so it starts at the top of the next box.
            foreach (var it in over) it.Translate(0, -cut);
            var nxt = fl.ChainNext!;
            // If the next box was drawn earlier and is waiting, it is filled at once, which can
            // cascade further down the chain. Otherwise the overflow is stored until that box is
            // drawn.
            if (Ctx.ChainWait.TryGetValue(nxt, out var waiting))
            {
                Ctx.ChainWait.Remove(nxt);
                FillChainBox(waiting.Item1, waiting.Item2, waiting.Item3, waiting.Item4, over);
            }
            else Ctx.Chains[nxt] = over;
            return (Items.SliceItems(items, null, cut), cut);
        }

        /// <summary>
        /// Fills a linked box on the canvas recorded for it, which may be an earlier page's canvas.
        /// </summary>
        private void FillChainBox(PageCanvas canvas, Floating fl, double x, double y, List<Item> items)
        {
            var ins = fl.Insets;
            var avail = fl.Height - ins["top"] - ins["bottom"];
            var cut = 0.0; var have = false;
            // The content height is taken as the largest TextItem Y, or 0 when there is no text.
            foreach (var it in items)
                if (it is TextItem ti) { cut = have ? Math.Max(cut, ti.Y) : ti.Y; have = true; }
            if (!string.IsNullOrEmpty(fl.ChainNext))
            {
                var (stay, h) = ChainSlice(fl, items, cut, avail);
                items = stay; cut = h;
            }
            foreach (var it in items)
            {
                it.Translate(x + ins["left"], y + ins["top"]);
                canvas.Items.Add(it);
            }
        }

        private void AutoSize(Floating fl)
        {
            // Each float is sized once; the Sized flag stops repeat layout on later calls.
            if ((!fl.AutoWidth && !fl.AutoHeight) || fl.Sized) return;
            var wPass = fl.AutoWidth ? Region.Width : fl.Width;
            var (laid, hneed, _) = Flow.LayoutStatic(Ctx, fl.Blocks!, Math.Max(wPass, 1));
            if (fl.AutoWidth)
            {
                var texts = laid.OfType<TextItem>().ToList();
                if (texts.Count > 0)
                {
                    // The auto width is the measured text extent plus 0.5. Text from x 0 to 80.3
                    // gives 80.8.
                    var x2 = texts.Max(it => it.X + FontRegistry.StringWidth(it.Text, it.Font, it.Size));
                    var x1 = texts.Min(it => it.X);
                    fl.Width = Math.Max(x2 - Math.Min(x1, 0), 1) + 0.5;
                }
                else fl.Width = wPass;
            }
            // Auto height only grows the box, never shrinks it.
            if (fl.AutoHeight) fl.Height = Math.Max(fl.Height, hneed);
            fl.Sized = true;
        }

        // -- floating objects (wp:anchor) --------------------------------
        public void PlaceFloat(Floating fl, double paraTop)
        {
            AutoSize(fl);
            var reg = Region;
            var page = reg.PageW != 0 ? reg.PageW : reg.Width;
            // An unbounded canvas has no page height. Then the page, margin and bottom-margin
            // vertical references fall through to the paragraph.
            var pageH = Canvas.Height < Flow.INF ? Canvas.Height : 0;

            double x1, x2, y1, y2;
            var hrel = fl.HRelative;
            if (hrel == "page") { x1 = 0; x2 = page; }
            else if (hrel == "margin") { x1 = reg.MarginLeft; x2 = page - reg.MarginRight; }
            else if (hrel == "leftMargin" || hrel == "insideMargin") { x1 = 0; x2 = reg.MarginLeft; }
            else if (hrel == "rightMargin" || hrel == "outsideMargin") { x1 = page - reg.MarginRight; x2 = page; }
            else { x1 = reg.X; x2 = reg.X + reg.Width; }
            double fx;
            if (fl.HAlign == "center") fx = x1 + (x2 - x1 - fl.Width) / 2;
            else if (fl.HAlign == "right" || fl.HAlign == "outside") fx = x2 - fl.Width;
            else if (fl.HAlign == "left" || fl.HAlign == "inside") fx = x1;
            else if (fl.HPct != null) fx = x1 + fl.HPct.Value * (x2 - x1);
            else fx = x1 + fl.HOffset;

            var vrel = fl.VRelative;
            if (vrel == "page" && pageH != 0) { y1 = 0; y2 = pageH; }
            else if (vrel == "margin" && pageH != 0) { y1 = reg.MarginTop; y2 = pageH - reg.MarginBottom; }
            else if (vrel == "topMargin") { y1 = 0; y2 = reg.MarginTop; }
            else if (vrel == "bottomMargin" && pageH != 0) { y1 = pageH - reg.MarginBottom; y2 = pageH; }
            else if (vrel == "line") { y1 = paraTop; y2 = paraTop + 14; }
            else { y1 = paraTop; y2 = paraTop; }
            double fy;
            if (fl.VAlign == "center") fy = y1 + (y2 - y1 - fl.Height) / 2;
            else if (fl.VAlign == "bottom") fy = y2 - fl.Height;
            else if (fl.VAlign == "top") fy = y1;
            else if (fl.VPct != null) fy = y1 + fl.VPct.Value * (y2 > y1 ? y2 - y1 : pageH);
            else fy = y1 + fl.VOffset;

            // On paged layout the float is clamped onto the page: with page height 792, height 100
            // and fy 750, fy becomes 692.
            if (pageH != 0 && !Static) fy = Math.Max(0, Math.Min(fy, pageH - fl.Height));

            DrawFloat(fl, fx, fy);

            // Floats behind text or without wrapping add no exclusion, so text flows over them.
            if (fl.Behind || fl.Wrap == "none") return;
            var dist = fl.Dist;
            if (fl.Wrap == "topAndBottom")
                Canvas.Exclusions.Add(new ExclRect(-Flow.INF, fy - dist["top"], Flow.INF, fy + fl.Height + dist["bottom"]));
            else
                Canvas.Exclusions.Add(new ExclRect(fx - dist["left"], fy - dist["top"],
                    fx + fl.Width + dist["right"], fy + fl.Height + dist["bottom"]));
            // In static layout a paragraph-relative float can extend the content height.
            if (Static && fl.VRelative == "paragraph")
                MaxY = Math.Max(MaxY, fy + fl.Height);
        }

        public void DrawFloat(Floating fl, double x, double y, double? baseZ = null)
        {
            double z;
            if (baseZ == null)
            {
                // Behind objects sit at -3 and others at 2, with header and footer objects at -4.
                // The stacking order adds a fraction up to 0.1 so it never crosses these layers.
                z = fl.Behind ? -3 : 2;
                if (Source.HeaderFooter) z = -4;
                z += Math.Min(fl.Stack, 1e9) / 1e10;
            }
            else z = baseZ.Value;
            if (fl.Kind == "group")
            {
                // Group children inherit Behind and offset from the group origin. Each gets a z
                // 1e-6 above the previous one so drawing order is kept.
                for (var ci = 0; ci < fl.Children.Count; ci++)
                {
                    var child = fl.Children[ci];
                    child.Behind = fl.Behind;
                    DrawFloat(child, x + child.HOffset, y + child.VOffset, z + ci * 1e-6);
                }
                return;
            }
            var rot = fl.Rotation != 0 ? P.Mod(fl.Rotation, 360.0) : 0.0;
            if (fl.Kind == "image" && fl.Image != null)
            {
                Emit(ZOrder.WithZ(new ImageItem(x, y, fl.Width, fl.Height, fl.Image, 0, rot, fl.FlipH, fl.FlipV), z));
                return;
            }
            if (fl.Geometry == "line")
            {
                if (!string.IsNullOrEmpty(fl.LineColor))
                {
                    // Flips swap the line's endpoints; rotation then turns both endpoints about
                    // the box centre.
                    double x1 = fl.FlipH ? x + fl.Width : x, x2 = fl.FlipH ? x : x + fl.Width;
                    double y1 = fl.FlipV ? y + fl.Height : y, y2 = fl.FlipV ? y : y + fl.Height;
                    if (rot != 0)
                    {
                        var cx = x + fl.Width / 2;
                        var cy = y + fl.Height / 2;
                        (x1, y1) = Flow.RotatePt(x1, y1, cx, cy, rot);
                        (x2, y2) = Flow.RotatePt(x2, y2, cx, cy, rot);
                    }
                    Emit(ZOrder.WithZ(new LineItem(x1, y1, x2, y2, fl.LineWidth, fl.LineColor!), z));
                    if (fl.ArrowTail)
                        Emit(Flow.Arrowhead(x1, y1, x2, y2, fl.LineWidth, fl.LineColor, z));
                    if (fl.ArrowHead)
                        Emit(Flow.Arrowhead(x2, y2, x1, y1, fl.LineWidth, fl.LineColor, z));
                }
            }
            else if (!string.IsNullOrEmpty(fl.Fill) || !string.IsNullOrEmpty(fl.LineColor))
            {
                var hasLine = !string.IsNullOrEmpty(fl.LineColor);
                if (fl.Geometry == "path" && fl.Path != null && fl.Path.Count > 0)
                    Emit(ZOrder.WithZ(new PathItem(x, y, fl.Width, fl.Height, fl.Path!, fl.Fill,
                        fl.LineColor, hasLine ? fl.LineWidth : 0.0, rot, -1, fl.Gradient),
                        z - 1));
                else
                    Emit(ZOrder.WithZ(new RectItem(x, y, fl.Width, fl.Height, fl.Fill,
                        fl.LineColor, hasLine ? fl.LineWidth : 0.0,
                        fl.Geometry, rot, -1, fl.Gradient), z - 1));
            }
            if (fl.Kind == "textbox" && fl.Blocks.Count > 0 && !string.IsNullOrEmpty(fl.Vertical))
            {
                // Vertical text: lay out wide, rotate the result.
                var ins = fl.Insets;
                // Vertical text is laid out with the inner height as its width, then rotated 90
                // degrees clockwise ("cw") or -90 otherwise about the box centre; the vertical
                // anchor offset is measured against the inner width.
                var avail = Math.Max(fl.Height - ins["top"] - ins["bottom"], 1.0);
                var wide = Math.Max(fl.Width - ins["left"] - ins["right"], 1.0);
                var (vitems, hh, _) = Flow.LayoutStatic(Ctx, fl.Blocks, avail);
                var dy = fl.VAnchorText == "center" ? (wide - hh) / 2 :
                         fl.VAnchorText == "bottom" ? wide - hh : 0.0;
                var cx = x + fl.Width / 2;
                var cy = y + fl.Height / 2;
                foreach (var it in vitems) it.Translate(cx - avail / 2, cy - wide / 2 + Math.Max(dy, 0));
                Emit(ZOrder.WithZ(new GroupItem(vitems, null, 0.0, new Rotate(
                    fl.Vertical == "cw" ? 90 : -90, cx, cy)), z));
                return;
            }
            // linked-textbox overflow: empty box wires itself to the chain,
            // taking over any text an earlier box spilled into it.
            if (fl.Kind == "textbox" && fl.Blocks.Count == 0 && !string.IsNullOrEmpty(fl.ChainId))
            {
                // An empty linked box either takes stored overflow now or registers itself, with
                // its canvas and position, to be filled when the earlier box spills.
                if (Ctx.Chains.TryGetValue(fl.ChainId, out var overflow))
                {
                    Ctx.Chains.Remove(fl.ChainId);
                    FillChainBox(Canvas, fl, x, y, overflow);
                }
                else Ctx.ChainWait[fl.ChainId] = (Canvas, fl, x, y);
                return;
            }
            if (fl.Kind == "textbox" && fl.Blocks.Count > 0)
            {
                var ins = fl.Insets;
                var wpass = Math.Max(fl.Width - ins["left"] - ins["right"], 1.0);
                List<Item> laid;
                double hneed;
                if (fl.NoWrap)
                {
                    // No-wrap text is laid out at a 5000-point width and its width estimated at
                    // 0.6 of the size per character. The box widens symmetrically: an extent of
                    // 120 in a width of 100 grows it by 22 and shifts x left by 11.
                    var wide = Flow.LayoutStatic(Ctx, fl.Blocks, 5000).Item1.OfType<TextItem>()
                        .Select(it => (lo: it.X, hi: it.X + 0.6 * it.Size * PyText.Len(it.Text))).ToList();
                    var ext = (wide.Count > 0 ? wide.Max(t => t.hi) : 0) - (wide.Count > 0 ? wide.Min(t => t.lo) : 0);
                    if (ext > wpass)
                    {
                        var grow = ext - wpass + 2;
                        wpass += grow;
                        x -= grow / 2;
                    }
                }
                (laid, hneed, _) = Flow.LayoutStatic(Ctx, fl.Blocks, wpass);
                var avail = fl.Height - ins["top"] - ins["bottom"];
                if (!string.IsNullOrEmpty(fl.ChainNext))
                {
                    var (stay, h2) = ChainSlice(fl, laid, hneed, avail);
                    laid = stay;
                    hneed = h2;
                }
                var dy = fl.VAnchorText == "center" ? (avail - hneed) / 2 :
                         fl.VAnchorText == "bottom" ? avail - hneed : 0.0;
                foreach (var it in laid)
                {
                    it.Translate(x + ins["left"], y + ins["top"] + Math.Max(dy, 0));
                    // Laid-out items keep their relative order but are compressed to a tenth and
                    // placed at the object's z.
                    ZOrder.SetZ(it, z + ZOrder.GetZ(it) * 0.1);
                    Emit(it);
                }
            }
        }

        // -- border/shading group emission ------------------------------
        public void FlushGroup(bool ends)
        {
            // The group is cleared before drawing, so a second call does nothing.
            var group = Group;
            if (group == null) return;
            Group = null;
            var props = group.Props;
            var reg = group.Region;
            var borders = props.Borders;
            // The side edges extend outward to the centre of the left and right borders.
            var x1 = reg.X + props.IndentLeft - (borders.TryGetValue("left", out var lb) ? lb.Space + lb.Width / 2 : 0);
            var x2 = reg.X + reg.Width - props.IndentRight + (borders.TryGetValue("right", out var rb) ? rb.Space + rb.Width / 2 : 0);
            var ytop = group.Top;
            var ybot = group.Bottom;
            // A group with no height draws nothing.
            if (ybot <= ytop) return;
            var o = new List<Item>();
            if (!string.IsNullOrEmpty(props.Shading))
                o.Add(new RectItem(x1, ytop, x2 - x1, ybot - ytop, props.Shading!, null, 0.0, "rect", 0.0, -2, null));
            // The top rule is drawn only where the group started; the bottom rule only when the
            // caller says the group ends.
            if (borders.TryGetValue("top", out var bt) && group.StartsHere)
                o.AddRange(Flow.BorderLines(bt, x1, ytop + bt.Width / 2, x2, ytop + bt.Width / 2));
            if (borders.TryGetValue("bottom", out var bb) && ends)
                o.AddRange(Flow.BorderLines(bb, x1, ybot - bb.Width / 2, x2, ybot - bb.Width / 2));
            if (lb != null) o.AddRange(Flow.BorderLines(lb, x1, ytop, x1, ybot));
            if (rb != null) o.AddRange(Flow.BorderLines(rb, x2, ytop, x2, ybot));
            if (borders.TryGetValue("between", out var bw))
                foreach (var ybv in group.Between) o.AddRange(Flow.BorderLines(bw, x1, ybv, x2, ybv));
            // Output goes to the group's own region canvas, which NextFrame flushes before
            // switching regions.
            reg.Canvas!.Items.AddRange(o);
        }
    }
}
