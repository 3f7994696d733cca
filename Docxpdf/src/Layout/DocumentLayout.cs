/*
 * Paginates a document section by section, feeding each section's blocks through one FlowEngine
 * that is carried across sections. NewPage builds a Page and its PageCanvas, lays out that page's
 * header and footer, and sets the body limits. Run makes a first pass, and makes a second pass
 * with the first pass's page and section counts if any field asked for totals. A multi-column
 * section followed by a continuous section is balanced by trial: the state is snapshotted, the
 * section is flowed with a column height target, and on overflow the state is rolled back and the
 * target raised. After all sections, endnotes are appended, and each canvas is finalized with
 * footnotes and column separators before its items are copied into its page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Docxpdf.Model;
using Docxpdf.Util;
using static Docxpdf.Util.Py;

namespace Docxpdf.Layout;

/// <summary>Whole-document pagination driver.</summary>
public sealed class DocumentLayout
{
    private readonly Document doc;
    private readonly TextLayout tl;
    public LayoutContext Ctx;

    /// <summary>Result of the first layout pass (page and section counts).</summary>
    private List<int>? sectionTotals;

    /// <summary>
    /// Pages and Canvases grow in step, one entry each per NewPage. Canvas is the page being
    /// filled, and CanvasTop is the body top below its header.
    /// </summary>
    public List<Page> Pages = new();
    public List<PageCanvas> Canvases = new();
    public PageCanvas? Canvas;
    public double CanvasTop;
    /// <summary>
    /// Page number as displayed; a section's PageNumberStart can reset it, so unlike Pages.Count it
    /// can restart or skip.
    /// </summary>
    private int counter;
    private int sectionIndex;
    /// <summary>
    /// Pages made per section in the current pass, indexed by section; Run hands a copy to the
    /// second pass.
    /// </summary>
    private List<int> sectionCounts = new();

    public DocumentLayout(Document doc, Docxpdf.Fonts.FontLibrary? fonts = null)
    {
        this.doc = doc;
        tl = new TextLayout(fonts ?? Docxpdf.Fonts.FontRegistry.Library, doc.DefaultTab);
    }

    public List<Page> Run()
    {
        // In the first pass no totals are known, so FieldText returns its placeholder for any
        // total field and sets UsesTotals.
        var pages = Pass(null, null);
        if (Ctx.UsesTotals)
        {
            // A copy is taken because Pass replaces sectionCounts with a fresh zeroed list while
            // it reads the per-section totals from this one.
            var counts = new List<int>(sectionCounts);
            pages = Pass(pages.Count, counts);
        }

        return pages;
    }

    private List<Page> Pass(int? total, List<int>? sectionCountsIn)
    {
        // A fresh context each pass, so note numbering, note order, the note cache and UsesTotals
        // start over.
        Ctx = new LayoutContext(doc, tl)
        {
            NumPages = total,
        };
        sectionTotals = sectionCountsIn;
        Pages = new List<Page>();
        Canvases = new List<PageCanvas>();
        Canvas = null;
        CanvasTop = 0.0;
        counter = 0;
        sectionCounts = Enumerable.Repeat(0, doc.Sections.Count).ToList();

        FlowEngine? engine = null;
        for (var i = 0; i < doc.Sections.Count; i++)
        {
            var section = doc.Sections[i];
            sectionIndex = i;
            // Only in the second pass: each section's SECTIONPAGES value is that section's page
            // count from the first pass.
            if (sectionCountsIn != null && sectionCountsIn.Count > 0)
                Ctx.SectionPages = sectionCountsIn[i];

            if (ShouldBalance(i))
            {
                // If balancing succeeds the section is done; otherwise its trial state has been
                // rolled back, and the section falls through to a normal flow on the returned
                // engine.
                var (newEngine, ok) = Balanced(engine, section, i);
                engine = newEngine;
                if (ok)
                    continue;
            }

            // Null is where Balanced passes its column height target, so this source has no
            // balance limit.
            var src = new BodySource(this, section, i, null);
            // The first section creates the engine; every later section is handed to the same
            // engine through StartSource.
            if (engine == null)
                engine = new FlowEngine(Ctx, src);
            else
                engine.StartSource(src);
            engine.FlowBlocks(section.Blocks);
            engine.Finish();
        }

        if (engine != null)
            Endnotes(engine);

        // A document with no content still yields one blank page, using the first section's setup
        // or a default PageSetup. The added slot keeps sectionCounts[sectionIndex] in range when
        // there are no sections.
        if (Pages.Count == 0)
        {
            var first = doc.Sections.Count > 0
                ? doc.Sections[0]
                : new Section(new PageSetup());
            if (sectionCounts.Count == 0)
                sectionCounts.Add(0);
            NewPage(first, null, firstOfSection: true);
        }

        // Finalizing runs only after all flow, when each page's footnotes and separators are
        // complete.
        foreach (var canvas in Canvases)
            FinalizeCanvas(canvas);

        var result = new List<Page>();
        // Pages and canvases are added together in NewPage, so each page receives the items of the
        // canvas at the same index.
        var count = Math.Min(Pages.Count, Canvases.Count);
        for (var i = 0; i < count; i++)
        {
            Pages[i].Items = Canvases[i].Items;
            result.Add(Pages[i]);
        }

        return result;
    }

    /// <summary>
    /// Balances only a section with two or more columns, followed by a section whose Start is
    /// continuous, containing no ColumnBreak and no run text with a vertical tab or form feed. The
    /// last section is never balanced.
    /// </summary>
    private bool ShouldBalance(int i)
    {
        var sections = doc.Sections;
        var section = sections[i];
        if (section.Columns.Count < 2 || i + 1 >= sections.Count)
            return false;

        if (sections[i + 1].Start != "continuous")
            return false;

        foreach (var block in section.Blocks)
        {
            if (block is ColumnBreak)
                return false;
            if (block is Paragraph para)
            {
                if (para.Runs.Any(r => r is Run run && (run.Text.IndexOf('\x0B') >= 0 || run.Text.IndexOf('\x0C') >= 0)))
                    return false;
            }
        }

        return true;
    }

    private (FlowEngine? engine, bool ok) Balanced(FlowEngine? engine, Section section, int i)
    {
        // Starts from the section's single-column height divided by the column count, with a 12pt
        // floor. It retries up to 60 times, adding 6pt after each overflow: 300pt of content in 3
        // columns tries 100, then 106, then 112, and so on.
        var columnCount = section.Columns.Count;
        var src0 = new BodySource(this, section, i, null);
        var columnWidth = src0.Columns()[0].width;
        var height0 = Flow.LayoutStatic(Ctx, section.Blocks, columnWidth, null).height;
        // Drops the note references collected by this measuring layout, which is only used for its
        // height.
        Ctx.StaticNotes.Clear();
        var target = Math.Max(height0 / columnCount, 12.0);

        for (var attempt = 0; attempt < 60; attempt++)
        {
            var snap = TakeSnapshot(engine);
            var src = new BodySource(this, section, i, target);
            if (engine == null)
                engine = new FlowEngine(Ctx, src);
            else
                engine.StartSource(src);

            // If the target would not fit above the current page's body bottom (0.01pt tolerance),
            // balancing is abandoned; the engine is kept only if it existed before this call.
            if (src.Top + target > Canvas!.BodyBottom + 0.01)
            {
                RestoreSnapshot(snap, engine);
                return (snap.Engine != null ? engine : null, false);
            }

            engine.FlowBlocks(section.Blocks);
            engine.Finish();
            if (!src.Overflowed)
                return (engine, true);

            // Rolls back the failed trial. An engine created inside this call is dropped, so the
            // next attempt builds a new one.
            RestoreSnapshot(snap, engine);
            if (snap.Engine == null)
                engine = null;
            target += 6.0;
        }

        // After 60 overflows the section is left unbalanced; the last attempt has already been
        // rolled back.
        return (engine, false);
    }

    /// <summary>
    /// Records only counts for lists that a trial can only append to (pages, items, exclusions,
    /// separators). It copies collections a trial can change in place (footnotes, ids, section
    /// bottoms, note numbering).
    /// </summary>
    private Snap TakeSnapshot(FlowEngine? engine)
    {
        var canvas = Canvas;
        return new Snap
        {
            Pages = Pages.Count,
            Canvas = canvas,
            CanvasTop = CanvasTop,
            Counter = counter,
            SectionCounts = new List<int>(sectionCounts),
            Items = canvas != null ? canvas.Items.Count : 0,
            Excl = canvas != null ? canvas.Exclusions.Count : 0,
            Fn = canvas != null ? new List<FootnoteEntry>(canvas.Footnotes) : new List<FootnoteEntry>(),
            FnIds = canvas != null ? new HashSet<string>(canvas.FootnoteIds) : new HashSet<string>(),
            Used = canvas != null ? canvas.UsedBottom : 0.0,
            SecBottoms = canvas != null ? new Dictionary<int, double>(canvas.SectionBottoms) : new Dictionary<int, double>(),
            Seps = canvas != null ? canvas.Separators.Count : 0,
            CurSec = canvas != null ? canvas.CurrentSection : 0,
            Notes = new Dictionary<(string, string), int>(Ctx.NoteNumbers),
            Order = new List<(string, string)>(Ctx.NoteOrder),
            Display = Ctx.PageDisplay,
            Engine = engine?.Snapshot(),
        };
    }

    /// <summary>
    /// Truncates the appended lists back to their recorded counts and installs the snapshot's own
    /// copies. Later flow mutates those copies, which is why each attempt takes a fresh snapshot.
    /// </summary>
    private void RestoreSnapshot(Snap snap, FlowEngine? engine)
    {
        if (Pages.Count > snap.Pages)
            Pages.RemoveRange(snap.Pages, Pages.Count - snap.Pages);
        // Canvases is cut to the page count as well, since canvases and pages are paired one to
        // one.
        if (Canvases.Count > snap.Pages)
            Canvases.RemoveRange(snap.Pages, Canvases.Count - snap.Pages);
        Canvas = snap.Canvas;
        CanvasTop = snap.CanvasTop;
        counter = snap.Counter;
        sectionCounts = snap.SectionCounts;
        var c = Canvas;
        if (c != null)
        {
            if (c.Items.Count > snap.Items)
                c.Items.RemoveRange(snap.Items, c.Items.Count - snap.Items);
            if (c.Exclusions.Count > snap.Excl)
                c.Exclusions.RemoveRange(snap.Excl, c.Exclusions.Count - snap.Excl);
            c.Footnotes = snap.Fn;
            c.FootnoteIds = snap.FnIds;
            c.UsedBottom = snap.Used;
            c.SectionBottoms = snap.SecBottoms;
            if (c.Separators.Count > snap.Seps)
                c.Separators.RemoveRange(snap.Seps, c.Separators.Count - snap.Seps);
            c.CurrentSection = snap.CurSec;
        }

        Ctx.NoteNumbers = snap.Notes;
        Ctx.NoteOrder = snap.Order;
        Ctx.PageDisplay = snap.Display;
        if (snap.Engine != null && engine != null)
            engine.RestoreSnapshot(snap.Engine);
    }

    private sealed class Snap
    {
        public int Pages;
        public PageCanvas? Canvas;
        public double CanvasTop;
        public int Counter;
        public List<int>? SectionCounts;
        public int Items;
        public int Excl;
        public List<FootnoteEntry>? Fn;
        public HashSet<string>? FnIds;
        public double Used;
        public Dictionary<int, double>? SecBottoms;
        public int Seps;
        public int CurSec;
        public Dictionary<(string, string), int>? Notes;
        public List<(string, string)>? Order;
        public string Display = "";
        public EngineSnapshot? Engine;
    }

    public void NewPage(Section section, IFrameSource? source, bool firstOfSection)
    {
        var page = section.Page;
        // A section's first page restarts at PageNumberStart when it is set; otherwise numbering
        // continues. For example, start 5 gives 5, then 6 on the next page.
        if (firstOfSection && section.PageNumberStart is int start)
            counter = start;
        else
            counter += 1;

        var display = NumFmt.FormatNumber(counter, section.PageNumberFormat);
        // Number is the physical position in the document, while Display is the formatted counter.
        var pg = new Page(page.Width, page.Height) { Number = Pages.Count + 1, Display = display };
        var canvas = new PageCanvas(pg.Width, pg.Height, pg);
        canvas.CurrentSection = sectionIndex;
        Pages.Add(pg);
        Canvases.Add(canvas);
        Canvas = canvas;
        sectionCounts[sectionIndex] += 1;
        Ctx.PageDisplay = display;

        var hfKey = "default";
        // The first header is used only on the first page of a title-page section. The even header
        // is chosen by the displayed counter, not the physical page, and only when even/odd
        // headers are on.
        if (firstOfSection && section.TitlePage)
            hfKey = "first";
        else if (doc.EvenOddHeaders && Mod(counter, 2) == 0)
            hfKey = "even";

        var marginVars = new List<KeyValuePair<string, double>>
        {
            new("page_w", pg.Width),
            new("margin_top", page.MarginTop),
            new("margin_bottom", page.MarginBottom),
            new("margin_left", page.MarginLeft),
            new("margin_right", page.MarginRight),
        };

        // The header flows down from HeaderDistance with no bottom limit. The body then starts at
        // whichever is lower on the page: the top margin or the header's content end.
        var headerBottom = page.MarginTop;
        if (Py.Get(section.Headers, hfKey, null) is { Count: > 0 } headerBlocks)
        {
            var hsrc = new StaticSource(
                new Region(
                    canvas,
                    page.MarginLeft,
                    page.ContentWidth,
                    page.HeaderDistance,
                    Flow.INF,
                    0.0,
                    pg.Width,
                    page.MarginTop,
                    page.MarginBottom,
                    page.MarginLeft,
                    page.MarginRight))
                { HeaderFooter = true };
            var hengine = new FlowEngine(Ctx, hsrc);
            hengine.FlowBlocks(headerBlocks);
            hengine.Finish();
            headerBottom = Math.Max(headerBottom, hengine.ContentHeight());
        }

        var footTop = pg.Height - page.MarginBottom;
        if (Py.Get(section.Footers, hfKey, null) is { Count: > 0 } footerBlocks)
        {
            // The footer is measured first so it can be anchored to the bottom and grow upward.
            // For example, on a 792pt page with FooterDistance 36 and a 30pt footer, the footer
            // starts at y 726.
            var footerHeight = Flow.LayoutStatic(Ctx, footerBlocks, page.ContentWidth, marginVars).height;
            var y = pg.Height - page.FooterDistance - footerHeight;
            var fsrc = new StaticSource(
                new Region(
                    canvas,
                    page.MarginLeft,
                    page.ContentWidth,
                    y,
                    Flow.INF,
                    0.0,
                    pg.Width,
                    page.MarginTop,
                    page.MarginBottom,
                    page.MarginLeft,
                    page.MarginRight))
                { HeaderFooter = true };
            var fengine = new FlowEngine(Ctx, fsrc);
            fengine.FlowBlocks(footerBlocks);
            fengine.Finish();
            // The body ends at whichever is higher: the bottom margin line or the footer's top.
            footTop = Math.Min(footTop, y);
        }

        canvas.BodyBottom = footTop;
        canvas.UsedBottom = headerBottom;
        PageBorders(canvas, section);
        canvas.MarginLeft = page.MarginLeft;
        canvas.ContentWidth = page.ContentWidth;
        CanvasTop = headerBottom;
    }

    /// <summary>Draw w:pgBorders around the page (top-level sectPr only).</summary>
    private void PageBorders(PageCanvas canvas, Section section)
    {
        // A side missing from the border map falls back to the default space passed to sp.
        var borders = section.PageBorders;
        double sp(string side, double dflt) =>
            borders.TryGetValue(side, out var b) ? b.Space : dflt;
        if (borders.Count == 0)
            return;
        var page = section.Page;
        double left;
        double top;
        double right;
        double bottom;
        // Measured from the page, the space is inward from the page edge (default 24). Otherwise
        // it is outward from the text margins (default 4 left and right, 1 top and bottom).
        if (section.PageBorderFrom == "page")
        {
            left = sp("left", 24);
            top = sp("top", 24);
            right = page.Width - sp("right", 24);
            bottom = page.Height - sp("bottom", 24);
        }
        else
        {
            left = page.MarginLeft - sp("left", 4);
            top = page.MarginTop - sp("top", 1);
            right = page.Width - page.MarginRight + sp("right", 4);
            bottom = page.Height - page.MarginBottom + sp("bottom", 1);
        }

        // Each side runs corner to corner of the computed box and is drawn only if that side has a
        // border.
        var sides = new[]
        {
            ("top", left, top, right, top),
            ("bottom", left, bottom, right, bottom),
            ("left", left, top, left, bottom),
            ("right", right, top, right, bottom),
        };
        foreach (var (side, x0, y0, x1, y1) in sides)
        {
            if (borders.TryGetValue(side, out var b))
                canvas.Items.AddRange(Flow.BorderLines(b, x0, y0, x1, y1));
        }
    }

    private void Endnotes(FlowEngine engine)
    {
        // Endnotes come out in first-reference order, because NoteOrder records keys as NoteNumber
        // first numbers them.
        var keys = Ctx.NoteOrder.Where(k => k.Kind == "endnote").ToList();
        if (keys.Count == 0)
            return;

        engine.FlushGroup(true);
        // Leaves a gap of at least 12pt, and moves to the next column if less than 30pt remains,
        // so the 144pt rule is not stranded at the bottom.
        engine.Y += Math.Max(engine.PendingAfter, 12.0);
        if (engine.Y + 30.0 > engine.Bottom())
            engine.NextFrame("column");

        engine.Emit(new LineItem(engine.Region.X, engine.Y, engine.Region.X + 144.0, engine.Y, 0.5, "000000"));
        engine.Y += 6.0;
        engine.PendingAfter = 0.0;
        engine.AtTop = true;
        foreach (var key in keys)
        {
            var (_, noteId) = key;
            var n = Ctx.NoteNumbers[key];
            // Setting CurrentNote makes the note mark inside the endnote body show this note's
            // number.
            Ctx.CurrentNote = Ctx.FormatNote("endnote", n);
            // An endnote id with no body flows an empty list.
            engine.FlowBlocks(Py.Get(doc.Endnotes, noteId, null) ?? new List<Block>());
        }

        engine.Finish();
    }

    /// <summary>Copy an item for footnote placement; group children are shared by reference.</summary>
    private static Item ShallowCopy(Item it)
    {
        if (it is GroupItem g)
            return new GroupItem(g.Items, g.Clip, g.Z, g.Rotate);
        return it.Clone();
    }

    private void FinalizeCanvas(PageCanvas canvas)
    {
        if (canvas.Footnotes.Count > 0)
        {
            // The footnote area sits at the bottom of the body. A rule is drawn 6pt below the area
            // top, and notes start 12pt down, stacked by each entry's height.
            var xStart = canvas.MarginLeft;
            var yArea = canvas.BodyBottom - canvas.FootnoteArea();
            canvas.Items.Add(new LineItem(xStart, yArea + 6.0, xStart + 144.0, yArea + 6.0, 0.5, "000000"));
            var ypos = yArea + 12.0;
            foreach (var fn in canvas.Footnotes)
            {
                foreach (var it in fn.Items)
                {
                    // Copies are translated so that the entry's own items keep their note-local
                    // coordinates.
                    var c = ShallowCopy(it);
                    c.Translate(xStart, ypos);
                    canvas.Items.Add(c);
                }

                ypos += fn.Height;
            }
        }

        foreach (var (x, y0, sec) in canvas.Separators)
        {
            // A separator runs down to its section's recorded bottom on this page, or to the body
            // bottom if none was recorded.
            var bottom = Py.Get(canvas.SectionBottoms, sec, canvas.BodyBottom);
            canvas.Items.Add(new LineItem(x, y0, x, bottom, 0.5, "000000"));
        }
    }
}
