/*
 * Holds the per-pass layout state shared by DocumentLayout and the flow code: page number display,
 * page and section totals, note numbering and a cache of laid-out note bodies. As a TextContext,
 * it answers text layout's questions about field text, note numbers and note marks. DocumentLayout
 * replaces NoteNumbers, NoteOrder and PageDisplay wholesale when it rolls back a balancing trial.
 */
using System;
using System.Collections.Generic;
using Docxpdf.Model;
using Docxpdf.Util;
using static Docxpdf.Util.Py;

namespace Docxpdf.Layout;

/// <summary>Mutable document state available to all layout code.</summary>
public sealed class LayoutContext : TextContext
{
    public Document Doc;
    public TextLayout Tl;
    public int? NumPages;
    public int? SectionPages;
    public bool UsesTotals;
    public int CompatMode;
    internal int StaticDepth;
    public string PageDisplay = "1";
    public Dictionary<(string Kind, string NoteId), int> NoteNumbers = new();
    public List<(string Kind, string NoteId)> NoteOrder = new();
    public string CurrentNote = "";
    private readonly Dictionary<(string Kind, string NoteId, double W), (List<Item> Items, double Height)> noteCache = new();
    public List<NoteRef> StaticNotes = new();
    public Dictionary<string, List<Item>> Chains = new();
    public Dictionary<string, (PageCanvas Canvas, Floating Obj, double X, double Y)> ChainWait = new();

    public LayoutContext(Document doc, TextLayout tl)
    {
        Doc = doc;
        Tl = tl;
        CompatMode = doc.CompatMode;
    }

    public override string FieldText(string field, string fmt)
    {
        if (field == "PAGE")
        {
            // Reformats only when the display is all digits, so a display produced by non-decimal
            // numbering is returned as is.
            if (!string.IsNullOrEmpty(fmt) && PyText.IsDigit(PageDisplay) && PyText.TryInt(PageDisplay, out var nPage))
                return NumFmt.FormatNumber(nPage, fmt);
            return PageDisplay;
        }

        // Any field other than PAGE is treated as a total: NUMPAGES reads NumPages, and every
        // other field reads SectionPages. Setting the flag makes Run do a second pass.
        UsesTotals = true;
        int? value = field == "NUMPAGES" ? NumPages : SectionPages;
        if (value == null)
            return "99";
        if (string.IsNullOrEmpty(fmt))
            return value.Value.ToString(Inv);

        return NumFmt.FormatNumber(value.Value, fmt);
    }

    public override string NoteNumber(NoteRef r)
    {
        var key = (r.Kind, r.NoteId);
        // A note is numbered the first time it is seen, as one more than the notes of its kind
        // already numbered. Footnotes and endnotes therefore count separately: two footnotes
        // followed by an endnote give endnote 1.
        if (!NoteNumbers.ContainsKey(key))
        {
            var kindCount = 0;
            foreach (var k in NoteNumbers.Keys)
            {
                if (k.Kind == r.Kind)
                    kindCount++;
            }

            NoteNumbers[key] = kindCount + 1;
            NoteOrder.Add(key);
        }

        return FormatNote(r.Kind, NoteNumbers[key]);
    }

    /// <summary>Format a note number per footnote/endnote numFmt/start.</summary>
    public string FormatNote(string kind, int n)
    {
        var d = Doc;
        if (kind == "endnote")
            return NumFmt.FormatNumber(n + d.EndnoteStart - 1, d.EndnoteFormat);
        return NumFmt.FormatNumber(n + d.FootnoteStart - 1, d.FootnoteFormat);
    }

    public override string NoteMark() => CurrentNote;

    /// <summary>Lay out a note body at <paramref name="width"/>; cached per note and width.</summary>
    public (List<Item> Items, double Height) NoteLayout(string kind, string noteId, double width)
    {
        // Width is rounded to 2 decimals so that near-equal widths share one cache entry.
        var key = (kind, noteId, Math.Round(width, 2, MidpointRounding.ToEven));
        if (!noteCache.TryGetValue(key, out var cached))
        {
            var body = (kind == "footnote" ? Doc.Footnotes : Doc.Endnotes).Get(noteId, null)
                ?? new List<Block>();
            // A note that has not been numbered yet gets 0, which is formatted as start minus one.
            // CurrentNote stays set after this call.
            var num = NoteNumbers.Get((kind, noteId), 0);
            CurrentNote = FormatNote(kind, num);
            var (items, height, _) = Flow.LayoutStatic(this, body, width);
            cached = (items, height);
            noteCache[key] = cached;
        }

        return cached;
    }

}
