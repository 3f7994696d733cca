/*
 * Lays out a list of blocks in one tall, unsplit region and returns the positioned items, the
 * content height and the border bands, using FlowEngine over a StaticSource. It also gives the
 * shared helpers for that layout: a grouping key for bordered or shaded paragraphs, point rotation
 * and arrowhead geometry, border line styles, and field-wise equality for run properties and note
 * references. ObjectId gives each object a small number, per thread, in first-seen order, and
 * ResetObjectIds starts that numbering over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Docxpdf.Model;
using Docxpdf.Util;
using static Docxpdf.Layout.PyText;

namespace Docxpdf.Layout
{
    /// <summary>
    /// Block flow, page split, paragraph layout, borders. Python <c>_Flow</c>.
    /// </summary>
    public static class Flow
    {
        /// <summary>
        /// Used as the canvas and region height in LayoutStatic, so static layout in practice never
        /// runs out of room and breaks to a new frame.
        /// </summary>
        public const double INF = 1e9;
        public const double FootnoteSeparator = 12.0;           // reserve: separator rule + its gap

        /// <summary>
        /// Each thread gets its own map, and it starts as null on every thread, which is why
        /// ObjectId creates it lazily.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<object, long> ids;

        /// <summary>
        /// Nested static layouts share ctx.StaticDepth. The counter rises on entry and falls in the
        /// finally block, so it stays balanced even when the flow throws.
        /// </summary>
        public static (List<Item> items, double height, List<Band> bands) LayoutStatic(
            LayoutContext ctx, List<Block> blocks, double width,
            IList<KeyValuePair<string, double>> pageGeometry = null)
        {
            // Python: RecursionError ("maximum recursion depth exceeded").
            const int MaxStaticDepth = 200;
            // The check runs before the increment, so a call that throws here never reaches the
            // finally block and leaves the counter unchanged.
            if (ctx.StaticDepth > MaxStaticDepth)
                throw new InvalidOperationException("maximum recursion depth exceeded");

            ctx.StaticDepth++;
            try
            {
                var canvas = new PageCanvas(width, INF, null);
                var region = new Region(canvas, 0.0, width, 0.0, INF);
                // A null list and an empty list are handled the same way. Given entries are copied
                // into the region key by key, and otherwise only PageW is set to the layout width.
                if (pageGeometry != null && pageGeometry.Count > 0)
                {
                    foreach (var kv in pageGeometry)
                        region.Set(kv.Key, kv.Value);
                }
                else
                {
                    region.PageW = width;
                }
                // FlowBlocks and then Finish must both run before the canvas items, ContentHeight
                // and Bands are read.
                var eng = new FlowEngine(ctx, new StaticSource(region));
                eng.FlowBlocks(blocks);
                eng.Finish();
                return (canvas.Items, eng.ContentHeight(), eng.Bands);
            }
            finally
            {
                ctx.StaticDepth--;
            }
        }

        // ───────────── helpers ─────────────

        /// <summary>Python <c>round(v, 2)</c> — banker's rounding to 2 places, echoed via <c>repr</c>.</summary>
        private static string R2(double v)
        {
            // "R" prints the shortest round-trip form, so 0.5 gives "0.5" and not "0.50". With
            // ToEven, 0.125 rounds to 0.12.
            return Math.Round(v, 2, MidpointRounding.ToEven).ToString("R", Py.Inv);
        }

        /// <summary>Border groups merge paragraphs with equal (idempotent) border/shade sets.</summary>
        public static string BorderKey(ParagraphProps props)
        {
            // Paragraphs with no borders and no shading get a null key, so they never join a
            // group.
            if (props.Borders.Count == 0 && string.IsNullOrEmpty(props.Shading)) return null;
            var parts = new List<string>();
            // Sides are sorted by ordinal key, so dictionary order cannot change the key. Widths
            // and spaces are rounded, so values within 0.005 still match. \x01 separates fields,
            // \x02 separates sides and \x03 separates the sections.
            foreach (var k in props.Borders.Keys.OrderBy(key => key, StringComparer.Ordinal))
            {
                var b = props.Borders[k];
                parts.Add(k + "\x01" + b.Style + "\x01" + R2(b.Width) + "\x01" + b.Color + "\x01" + R2(b.Space));
            }
            return string.Join("\x02", parts)
                   + "\x03" + (props.Shading ?? "\x00None") + "\x03" + R2(props.IndentLeft) + "\x03" + R2(props.IndentRight);
        }

        /// <summary>Rotate a point about a centre by deg degrees.</summary>
        public static (double x, double y) RotatePt(double px, double py, double cx, double cy, double deg)
        {
            // This is the standard 2-D rotation. For example, (1,0) about (0,0) by 90 degrees
            // gives about (0,1).
            double a = Radians(deg);
            double dx = px - cx, dy = py - cy;
            return (cx + dx * Math.Cos(a) - dy * Math.Sin(a),
                    cy + dx * Math.Sin(a) + dy * Math.Cos(a));
        }

        /// <summary>Closed filled triangle for an arrow tip at (tip_x, tip_y) pointing along (from → tip).</summary>
        public static PathItem Arrowhead(double tipX, double tipY, double fromX, double fromY,
                                  double width, string color, double z)
        {
            // ang points from the tail toward the tip. Each wing sits length back from the tip,
            // 0.4 radians either side of that direction.
            double ang = Math.Atan2(tipY - fromY, tipX - fromX);
            // A width of 1 gives 4.5, which is raised to the 5.0 floor. A width of 2 gives 9.
            double length = Math.Max(width * 4.5, 5.0);
            double spread = 0.4;
            double lx = tipX - length * Math.Cos(ang - spread);
            double ly = tipY - length * Math.Sin(ang - spread);
            double rx = tipX - length * Math.Cos(ang + spread);
            double ry = tipY - length * Math.Sin(ang + spread);
            double[] xs = { tipX, lx, rx };
            double[] ys = { tipY, ly, ry };
            // The path commands are made relative to the triangle's bounding-box corner (ox, oy),
            // and the item's size is the box extent.
            double ox = xs.Min(), oy = ys.Min();
            var cmds = new List<PathCmd>
            {
                PathCmd.M(tipX - ox, tipY - oy),
                PathCmd.L(lx - ox, ly - oy),
                PathCmd.L(rx - ox, ry - oy),
                PathCmd.Z
            };
            return new PathItem(ox, oy, xs.Max() - ox, ys.Max() - oy, cmds, color).WithZ(z);
        }

        internal static void ResetObjectIds()
        {
            // Replaces the map, so the next ObjectId call starts numbering again at 1.
            ids = new Dictionary<object, long>(RefComparer.Instance);
        }

        public static long ObjectId(object o)
        {
            // Entries are never removed, so Count+1 gives 1, 2, 3 … in first-seen order. The map
            // holds each object until it is reset.
            if (ids == null) ids = new Dictionary<object, long>(RefComparer.Instance);
            if (ids.TryGetValue(o, out long id)) return id;
            long next = ids.Count + 1;
            ids.Add(o, next);
            return next;
        }

        /// <summary>contextual spacing: equal style and at least one side opts in.</summary>
        public static bool Contextual(Paragraph a, Paragraph b)
        {
            // Both paragraphs must share a StyleId, and the flag on either one is enough.
            return a.Props.StyleId == b.Props.StyleId
                   && (a.Props.ContextualSpacing || b.Props.ContextualSpacing);
        }

        /// <summary>Lines approximating one border: dotted, dashed, doubled or solid.</summary>
        public static List<Item> BorderLines(Border border, double x1, double y1, double x2, double y2)
        {
            // Four dash variants map to "dashed", and six multi-line styles draw two thin lines.
            // Any other style, including unknown ones, draws one solid line at full width.
            string st = border.Style;
            if (st == "dotted")
                return new List<Item> { new LineItem(x1, y1, x2, y2, border.Width, border.Color, "dotted") };
            if (st == "dashed" || st == "dashSmallGap" || st == "dotDash" || st == "dotDotDash")
                return new List<Item> { new LineItem(x1, y1, x2, y2, border.Width, border.Color, "dashed") };
            if (st == "double" || st == "thinThickSmallGap" || st == "thickThinSmallGap"
                || st == "triple" || st == "thinThickMediumGap" || st == "thickThinMediumGap")
            {
                // Width 0.75 gives t = max(0.25, 0.4) = 0.4 and gap 1.0. Width 3 gives t = 1 and
                // gap 1.5.
                double t = Math.Max(border.Width / 3.0, 0.4);
                double gap = border.Width > 1.2 ? t * 1.5 : 1.0;
                // A horizontal segment offsets its two lines in y. Any other segment offsets them
                // in x.
                if (y1 == y2)
                    return new List<Item>
                    {
                        new LineItem(x1, y1 - gap, x2, y2 - gap, t, border.Color),
                        new LineItem(x1, y1 + gap, x2, y2 + gap, t, border.Color)
                    };
                return new List<Item>
                {
                    new LineItem(x1 - gap, y1, x2 - gap, y2, t, border.Color),
                    new LineItem(x1 + gap, y1, x2 + gap, y2, t, border.Color)
                };
            }
            return new List<Item> { new LineItem(x1, y1, x2, y2, border.Width, border.Color) };
        }

        /// <summary>Field-wise RunProps equality, matching the Python dataclass comparison.</summary>
        public static bool PropsEqual(RunProps a, RunProps b)
        {
            // After the same-instance shortcut, every listed field must match with ==.
            if (ReferenceEquals(a, b)) return true;
            return a.Font == b.Font && a.Size == b.Size && a.Bold == b.Bold && a.Italic == b.Italic
                   && a.Underline == b.Underline && a.DoubleUnderline == b.DoubleUnderline && a.Strike == b.Strike
                   && a.Color == b.Color && a.Caps == b.Caps && a.SmallCaps == b.SmallCaps
                   && a.VertAlign == b.VertAlign && a.Position == b.Position
                   && a.CharSpacing == b.CharSpacing && a.Highlight == b.Highlight
                   && a.Rtl == b.Rtl && a.CsFont == b.CsFont && a.CsSize == b.CsSize
                   && a.CsBold == b.CsBold && a.CsItalic == b.CsItalic;
        }

        /// <summary>Field-wise NoteRef equality, same reasoning as PropsEqual.</summary>
        public static bool NoteRefEqual(NoteRef a, NoteRef b)
        {
            // A NoteRef matches when it is the same instance, or when NoteId, Kind and run
            // properties all match.
            return ReferenceEquals(a, b) || (a.NoteId == b.NoteId && a.Kind == b.Kind
                                             && PropsEqual(a.Props, b.Props));
        }
    }
}
