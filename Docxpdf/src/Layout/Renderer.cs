/*
 * Draws laid-out pages onto a PdfCanvas and saves it to a stream. RenderPdfImpl first gathers
 * every destination name across all pages. It then draws each page's items sorted by ZOrder.GetZ,
 * recursing into groups, and ends each page with ShowPage. A single RenderState carries across
 * pages the destinations already bookmarked, the last outline level and the set of link targets
 * that exist. Layout y runs down from the page top, so each drawing helper converts it using the
 * page height. Rotated or flipped items are drawn inside a saved graphics state that the same
 * helper restores.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Docxpdf.Model;
using Docxpdf.Pdf;
using Docxpdf.Imaging;

namespace Docxpdf.Layout {
    /// <summary>Paint laid-out pages onto a PDF canvas.</summary>
    public static class Renderer {

        /// <summary>
        /// Render <paramref name="pages"/> to a PDF stream.
        /// </summary>
        public static void RenderPdf(
            List<Page> pages,
            Stream output,
            string title = null,
            string author = null)
            => RenderPdfImpl(pages, output, title, author);

        private static string Color(string hexRgb) {
            // Null or empty becomes "000000". A longer value keeps only its last six characters,
            // so "FF112233" becomes "112233".
            string c = string.IsNullOrEmpty(hexRgb) ? "000000" : hexRgb;
            return c.Length > 6 ? c.Substring(c.Length - 6) : c;
        }

        private static IEnumerable<string> Dests(IEnumerable<Item> items) {
            foreach (Item it in items) {
                if (it is DestItem d) yield return d.Name;
                else if (it is GroupItem g) foreach (string n in Dests(g.Items)) yield return n;
            }
        }

        private static void RenderPdfImpl(
            List<Page> pages,
            Stream output,
            string title,
            string author) {
            // Needs at least one page, because the first page sets the initial page size before
            // any drawing.
            Page first = pages[0];
            PdfCanvas c = new PdfCanvas(output);
            c.SetPageSize(first.Width, first.Height);
            c.SetCreator("docxpdf");
            if (!string.IsNullOrEmpty(title)) c.SetTitle(title);
            if (!string.IsNullOrEmpty(author)) c.SetAuthor(author);
            RenderState state = new RenderState();
            // Names are gathered from every page before any drawing, so a link to a destination on
            // a later page is still emitted.
            foreach (Page p in pages)
                foreach (string n in Dests(p.Items))
                    state.DestNames.Add(n);
            foreach (Page p in pages) {
                c.SetPageSize(p.Width, p.Height);
                DrawItems(c, p.Items, p.Height, state);
                c.ShowPage();
            }
            c.Save();
        }

        private sealed class RenderState {
            public HashSet<string> Defined = new HashSet<string>();
            public int OutlineLevel = -1;
            public HashSet<string> DestNames = new HashSet<string>();
        }

        private static void DrawItems(PdfCanvas c, List<Item> items, double h, RenderState state) {
            // OrderBy is stable, so items with equal keys keep their list order.
            foreach (Item it in items.OrderBy(it => ZOrder.GetZ(it))) {
                if (it is TextItem t) {
                    c.SetFillColor(Color(t.Color));
                    c.SetFont(t.Font, t.Size);
                    if (t.CharSpace != 0) c.DrawString(t.X, h - t.Y, t.Text, t.CharSpace);
                    else c.DrawString(t.X, h - t.Y, t.Text);
                } else if (it is LineItem ln) {
                    c.SetStrokeColor(Color(ln.Color));
                    c.SetLineWidth(ln.Width);
                    // Dotted lines use a 0.01 dash, a gap of 2.5×Width and round caps (cap style
                    // 1), so each dash shows as a dot. Dashed lines use 4×Width on and 3×Width
                    // off.
                    if (ln.Style == "dotted") {
                        c.SetDash(0.01, ln.Width * 2.5);
                        c.SetLineCap(1);
                    } else if (ln.Style == "dashed") {
                        c.SetDash(ln.Width * 4, ln.Width * 3);
                    }
                    c.Line(ln.X1, h - ln.Y1, ln.X2, h - ln.Y2);
                    // Resets dash and cap so the next item starts from the defaults. This runs for
                    // any style other than "solid".
                    if (ln.Style != "solid") { c.SetDash(); c.SetLineCap(0); }
                } else if (it is RectItem rect) {
                    DrawShape(c, rect, h);
                } else if (it is PathItem pth) {
                    DrawPathItem(c, pth, h);
                } else if (it is ImageItem img) {
                    DrawImageItem(c, img, h);
                } else if (it is GroupItem grp) {
                    c.SaveState();
                    // The clip is set before the rotation, so it stays in unrotated page space
                    // while the children turn.
                    if (grp.Clip is ClipRect cr) {
                        PdfPath p = c.BeginPath();
                        // The lower-left corner in canvas space is at h − Y − H. For example, Y
                        // 100 and H 50 on an 800-high page give 650.
                        p.Rect(cr.X, h - cr.Y - cr.H, cr.W, cr.H);
                        c.ClipPath(p, true);
                    }
                    if (grp.Rotate is Rotate r) {
                        // Rotates by −Deg about the center (Cx, h − Cy) by moving that point to
                        // the origin and back. This uses the same sign as Rotated.
                        c.Translate(r.Cx, h - r.Cy);
                        c.Rotate(-r.Deg);
                        c.Translate(-r.Cx, -(h - r.Cy));
                    }
                    DrawItems(c, grp.Items, h, state);
                    c.RestoreState();
                } else if (it is DestItem dest) {
                    // Only the first destination with a given name is bookmarked; later duplicates
                    // are skipped.
                    if (!state.Defined.Contains(dest.Name)) {
                        state.Defined.Add(dest.Name);
                        c.BookmarkPage(dest.Name, dest.X, h - dest.Y);
                        if (!string.IsNullOrEmpty(dest.Title)) {
                            // The level is clamped to at least 0 and at most one deeper than the
                            // previous outline entry. OutlineLevel starts at −1, so the first
                            // entry is level 0, and levels 0 then 3 come out as 0 then 1.
                            int lvl = Math.Min(Math.Max(dest.Level, 0), state.OutlineLevel + 1);
                            c.AddOutlineEntry(Truncate(dest.Title, 200), dest.Name, lvl);
                            state.OutlineLevel = lvl;
                        }
                    }
                } else if (it is LinkItem link) {
                    // Converts the link box to canvas corners, lower-left first and then
                    // upper-right.
                    double x1 = link.X, y1 = h - link.Y - link.H, x2 = link.X + link.W, y2 = h - link.Y;
                    // Internal links are emitted only when the named destination exists somewhere
                    // in the document. An empty target draws nothing.
                    if (link.Target.StartsWith("#", StringComparison.Ordinal)) {
                        string name = link.Target.Substring(1);
                        if (state.DestNames.Contains(name)) c.LinkAbsolute(name, x1, y1, x2, y2);
                    } else if (!string.IsNullOrEmpty(link.Target))
                        c.LinkUrl(link.Target, x1, y1, x2, y2);
                }
            }
        }

        private static string Truncate(string s, int n) {
            // Counts a surrogate pair as one character, so the cut never splits a pair. A string
            // of n or fewer characters comes back whole.
            int count = 0;
            for (int i = 0; i < s.Length; ++i) {
                if (count == n) return s.Substring(0, i);
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) i++;
                count++;
            }
            return s;
        }

        private static (double, double, bool) Rotated(
            PdfCanvas c, double ix, double iy, double iw, double ih, double rot, double pageH) {
            // Bottom edge in canvas coordinates; for example, iy 20, ih 50 and pageH 800 give 730.
            double y = pageH - iy - ih;
            if (rot == 0) return (ix, y, false);
            // The caller must call RestoreState when the third value is true. The shape is then
            // drawn centered on the new origin, so it turns about its own center.
            c.SaveState();
            double cx = ix + iw / 2, cy = y + ih / 2;
            c.Translate(cx, cy);
            c.Rotate(-rot);
            return (-iw / 2, -ih / 2, true);
        }

        private static void DrawShape(PdfCanvas c, RectItem item, double h) {
            bool filled = item.Fill != null;
            bool stroked = item.Stroke != null && item.StrokeWidth > 0;
            if (!filled && !stroked) return;
            var (x, y, save) = Rotated(c, item.X, item.Y, item.W, item.H, item.Rotation, h);

            // Paints the gradient clipped to the shape, then clears filled so that only a stroke,
            // if there is one, remains to draw.
            if (item.Gradient != null && filled) {
                PdfPath cp = c.BeginPath();
                if (item.Shape == "ellipse") cp.Ellipse(x, y, item.W, item.H);
                else if (item.Shape == "roundRect")
                    cp.RoundRect(x, y, item.W, item.H, Math.Min(item.W, item.H) * 0.1667);
                else cp.Rect(x, y, item.W, item.H);
                GradientFill(c, cp, item.Gradient, x, y, item.W, item.H);
                filled = false;
            }
            if (filled) c.SetFillColor(Color(item.Fill));
            if (stroked) { c.SetStrokeColor(Color(item.Stroke)); c.SetLineWidth(item.StrokeWidth); }
            // Reached when the gradient took the fill and there is no stroke. The saved rotation
            // state still has to be restored here.
            if (!filled && !stroked) {
                if (save) c.RestoreState();
                return;
            }

            if (item.Shape == "ellipse")
                c.Ellipse(x, y, x + item.W, y + item.H, stroked, filled);
            else if (item.Shape == "roundRect") {
                // The corner radius is 0.1667 of the shorter side; W 60 and H 30 give about 5.
                double r = Math.Min(item.W, item.H) * 0.1667;
                c.RoundRect(x, y, item.W, item.H, r, stroked, filled);
            } else
                c.Rect(x, y, item.W, item.H, stroked, filled);
            if (save) c.RestoreState();
        }

        private static void DrawPathItem(PdfCanvas c, PathItem item, double h) {
            bool filled = item.Fill != null;
            bool stroked = item.Stroke != null && item.StrokeWidth > 0;
            if (!filled && !stroked) return;
            // Here top is the canvas y of the item's bottom edge, so bot is the canvas y of its
            // top edge.
            var (x, top, save) = Rotated(c, item.X, item.Y, item.W, item.H, item.Rotation, h);
            double bot = top + item.H;

            PdfPath p = c.BeginPath();
            foreach (PathCmd seg in item.Path) {
                double[] a = seg.A;
                switch (seg.Op) {
                    // Path y runs down from the item's top. With Y 100 and H 50 on an 800-high
                    // page, bot is 700, so a[1] of 0 maps to 700 and a[1] of 50 maps to 650.
                    // Unknown ops are skipped.
                    case 'M': p.MoveTo(x + a[0], bot - a[1]); break;
                    case 'L': p.LineTo(x + a[0], bot - a[1]); break;
                    case 'C': p.CurveTo(x + a[0], bot - a[1], x + a[2], bot - a[3],
                                        x + a[4], bot - a[5]); break;
                    case 'Z': p.Close(); break;
                }
            }
            if (item.Gradient != null && filled) {
                GradientFill(c, p, item.Gradient, x, top, item.W, item.H);
                filled = false;
            }
            if (filled) c.SetFillColor(Color(item.Fill));
            if (stroked) { c.SetStrokeColor(Color(item.Stroke)); c.SetLineWidth(item.StrokeWidth); }
            if (filled || stroked) c.DrawPath(p, stroked, filled);
            if (save) c.RestoreState();
        }

        private static void GradientFill(
            PdfCanvas c, PdfPath path, Gradient grad, double x, double y, double w, double h) {
            List<GradientStop> stops = grad.Stops;
            List<string> colors = stops.Select(s => Color(s.Color)).ToList();
            // Stop positions are clamped to [0, 1]. A single stop is widened to a flat color
            // running from 0 to 1.
            List<double> positions = stops.Select(s => Math.Max(0.0, Math.Min(1.0, s.Pos))).ToList();
            if (colors.Count == 1) {
                colors = new List<string> { colors[0], colors[0] };
                positions = new List<double> { 0, 1 };
            }
            // Clipping inside a saved state keeps the gradient within the path, and the restore
            // removes the clip afterwards.
            c.SaveState();
            c.ClipPath(path, true);
            if (grad.Type == "radial")
                c.RadialGradient(x + w / 2, y + h / 2, Math.Sqrt(w * w + h * h) / 2, colors, positions);
            else {
                double theta = PyText.Radians(grad.Angle);
                double cx = x + w / 2, cy = y + h / 2;
                // The linear axis passes through the box center and is scaled by half the width
                // and half the height. An angle of 0 runs from the left edge to the right edge at
                // mid height.
                double dx = Math.Cos(theta) * w / 2, dy = -Math.Sin(theta) * h / 2;
                c.LinearGradient(cx - dx, cy - dy, cx + dx, cy + dy, colors, positions);
            }
            c.RestoreState();
        }

        private static void DrawImageItem(PdfCanvas c, ImageItem item, double h) {
            var (x, y, save) = Rotated(c, item.X, item.Y, item.W, item.H, item.Rotation, h);
            bool flip = item.FlipH || item.FlipV;
            if (flip) {
                // A flip needs its own saved state when Rotated did not save one. The mirror is
                // taken about the image center, after any rotation.
                if (!save) { c.SaveState(); save = true; }
                c.Translate(x + item.W / 2, y + item.H / 2);
                c.Scale(item.FlipH ? -1 : 1, item.FlipV ? -1 : 1);
                x = -item.W / 2;
                y = -item.H / 2;
            }
            if (item.Data is Vector vec) {
                // A drawing exception is caught, so that image is left out and the graphics state
                // is still restored.
                try { vec.Draw(c, x, y, item.W, item.H); } catch (Exception) { }
            } else if (item.Data is RasterImage raw) {
                try { c.DrawImage(raw, x, y, item.W, item.H); } catch (Exception) { }
            }
            if (save) c.RestoreState();
        }
    }
}
