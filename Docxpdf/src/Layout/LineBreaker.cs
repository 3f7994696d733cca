using System;
using System.Collections.Generic;
using System.Linq;
using Docxpdf.Fonts;
using Docxpdf.Model;

namespace Docxpdf.Layout;

/// <summary>
/// Greedy first-fit line breaker: cuts a paragraph's atoms into lines, one call per line, so the
/// flow engine can ask for each line at the width of the frame it lands in.
/// </summary>
internal sealed class LineBreaker
{
    readonly TextLayout tl;
    readonly ParagraphProps props;
    // Replaced by a copy, never edited in place, when a word is split: a saved state may hold
    // the previous list.
    List<Atom> atoms;
    int i;
    bool first = true;
    bool finished;

    public LineBreaker(TextLayout tl, List<Atom> atoms, ParagraphProps props)
    {
        this.tl = tl;
        this.atoms = atoms;
        this.props = props;
    }

    /// <summary>True once the last line of the paragraph has been handed out.</summary>
    public bool Finished => finished;

    public BreakerState State() => new BreakerState(i, first, finished, atoms);

    public void Restore(BreakerState state)
    {
        i = state.I;
        first = state.First;
        finished = state.Finished;
        atoms = state.Atoms;
    }

    static bool IsBreak(Atom a) => a.Kind == "newline" || a.Kind == "pagebreak" || a.Kind == "columnbreak";

    /// <summary>
    /// A line may end before atom k when k is not a space (spaces hang at the end of the line)
    /// and it follows a space or tab, or is a word directly after a word (the pieces of a
    /// hyphenated word, CJK characters, inline pictures). Bookmarks and anchors are passed over
    /// when looking back, but not between two words: "foo[bookmark]bar" stays one word.
    /// </summary>
    bool CanBreakBefore(int s, int k)
    {
        var kind = atoms[k].Kind;
        if (kind == "space") return false;
        if (kind == "word" && atoms[k - 1].Kind == "word") return true;
        int p = k - 1;
        while (p >= s && (atoms[p].Kind == "mark" || atoms[p].Kind == "anchor")) p--;
        return p >= s && (atoms[p].Kind == "space" || atoms[p].Kind == "tab");
    }

    /// <summary>Atoms s..e without the trailing spaces, bookmarks and anchors that PlaceLine
    /// drops as well.</summary>
    List<Atom> Measured(int s, int e)
    {
        while (e > s)
        {
            var k = atoms[e - 1].Kind;
            if (k != "space" && k != "mark" && k != "anchor") break;
            e--;
        }
        return atoms.GetRange(s, e - s);
    }

    bool Fits(int s, int e, double start, double right)
        => tl.Positions(Measured(s, e), start, props).Width <= right + 0.01;

    public Line NextLine(double left, double right)
    {
        if (i >= atoms.Count)
        {
            if (finished) return null;
            // An empty paragraph, or the paragraph mark after a line break that ended the text,
            // still takes one empty line.
            finished = true;
            var mark = new Line(new List<Atom>(), first, i);
            first = false;
            return mark;
        }
        double start = Math.Max(props.IndentLeft + (first ? props.IndentFirst : 0), left);
        int s = i;
        // A break atom ends the line whatever the width.
        int limit = s;
        while (limit < atoms.Count && !IsBreak(atoms[limit])) limit++;

        int end = -1, firstCut = -1;
        for (int e = s + 1; e <= limit; e++)
        {
            if (e < limit && !CanBreakBefore(s, e)) continue;
            if (firstCut < 0) firstCut = e;
            // Widths only grow as atoms are added, so the first cut that overflows ends the
            // search.
            if (!Fits(s, e, start, right)) break;
            end = e;
        }
        if (limit == s) end = s;   // the break atom opens the line: an empty line
        else if (end < 0) end = Overflow(s, firstCut, start, right);

        var line = new Line(atoms.GetRange(s, end - s), first, s);
        first = false;
        i = end;
        if (i < atoms.Count && IsBreak(atoms[i]))
        {
            line.EndsWithBreak = true;
            line.BreakKind = atoms[i].Kind;
            i++;
            // A line break that is the last atom leaves the paragraph mark a line of its own; after
            // a page or column break the mark stays with the break and the paragraph is done.
            finished = i >= atoms.Count && line.BreakKind != "newline";
            return line;
        }
        finished = i >= atoms.Count;
        return line;
    }

    /// <summary>
    /// The text up to the first place where the line could end is wider than the line. The line
    /// ends before the atom that overflows, or that atom (a word) is split where it reaches the
    /// right edge; when nothing else is on the line at least one character or the whole atom is
    /// taken. Returns where the line ends.
    /// </summary>
    int Overflow(int s, int cut, double start, double right)
    {
        var unit = atoms.GetRange(s, cut - s);
        var (pos, _, _) = tl.Positions(unit, start, props);
        int j = -1;
        for (int k = 0; k < unit.Count; k++)
        {
            if (unit[k].Kind == "space") continue;
            if (pos[k] + unit[k].Width > right + 0.01) { j = k; break; }
        }
        // Nothing overflows by itself (a tab or a right stop pushed the end out): take it all.
        if (j < 0) return cut;
        var split = unit[j].Kind == "word" ? Split(unit[j], right - pos[j], j == 0) : null;
        if (split != null)
        {
            var copy = new List<Atom>(atoms);
            copy[s + j] = split.Value.head;
            copy.Insert(s + j + 1, split.Value.tail);
            atoms = copy;
            return s + j + 1;
        }
        if (j > 0) return s + j;
        // A lone atom that cannot be split is placed although it overflows, with the spaces
        // after it hanging.
        int end = s + 1;
        while (end < cut && atoms[end].Kind == "space") end++;
        return end;
    }

    /// <summary>
    /// Splits a word into a head no wider than room and the rest, at a fragment or character
    /// boundary. With force the head keeps at least one character (or one fragment). Null when
    /// there is no useful split.
    /// </summary>
    static (Atom head, Atom tail)? Split(Atom word, double room, bool force)
    {
        var head = new List<Fragment>();
        var tail = new List<Fragment>();
        double w = 0;
        int f = 0;
        for (; f < word.Frags.Count; f++)
        {
            var fr = word.Frags[f];
            if (w + fr.Width <= room + 0.01)
            {
                head.Add(fr);
                w += fr.Width;
                continue;
            }
            var chars = fr.Kind == "text" ? PyText.Chars(fr.Text) : null;
            if (chars != null && chars.Count > 1)
            {
                // Right-to-left text is stored in visual order, so its logical start is at the end.
                bool rtl = fr.Dir == 'R';
                int n = 0;
                for (int c = 1; c < chars.Count; c++)
                {
                    if (w + PieceWidth(fr, Piece(chars, rtl, 0, c)) > room + 0.01) break;
                    n = c;
                }
                if (n == 0 && head.Count == 0 && force) n = 1;
                if (n > 0)
                {
                    head.Add(Piece(fr, Piece(chars, rtl, 0, n)));
                    tail.Add(Piece(fr, Piece(chars, rtl, n, chars.Count)));
                    f++;
                }
            }
            else if (head.Count == 0 && force && f + 1 < word.Frags.Count)
            {
                head.Add(fr);
                f++;
            }
            break;
        }
        for (; f < word.Frags.Count; f++) tail.Add(word.Frags[f]);
        if (head.Count == 0 || tail.Count == 0) return null;
        return (new Atom(word.Kind, head, word.Payload, word.Align),
                new Atom(word.Kind, tail, word.Payload, word.Align));
    }

    /// <summary>Characters a..b in logical order, taken from the visual text.</summary>
    static string Piece(List<string> chars, bool rtl, int a, int b)
        => rtl ? string.Concat(chars.Skip(chars.Count - b).Take(b - a))
               : string.Concat(chars.Skip(a).Take(b - a));

    static double PieceWidth(Fragment fr, string text)
        => FontRegistry.StringWidth(text, fr.Font, fr.Size) + fr.CharSpace * PyText.Len(text);

    static Fragment Piece(Fragment fr, string text)
    {
        var copy = fr.Copy();
        copy.Text = text;
        copy.Width = PieceWidth(fr, text);
        return copy;
    }
}
