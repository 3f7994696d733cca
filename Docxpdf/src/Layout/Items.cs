/*
 * Static helpers over layout items. Translate and Clone pass straight to the item's own methods.
 * UnsafeSpans and SafeCut find a y at or above a limit that does not pass through text or images.
 * SliceItems copies the items whose vertical midpoint lies inside a band. All three use the same
 * text band, running from 0.85×Size above the baseline to 0.3×Size below it.
 */
using System.Collections.Generic;
using System.Linq;
using Docxpdf.Model;

namespace Docxpdf.Layout {
    /// <summary>Item helpers: translate, clone and slicing by vertical band</summary>
    public static class Items {
        public static void Translate(Item item, double dx, double dy) => item.Translate(dx, dy);

        public static Item Clone(Item item) => item.Clone();

        /// <summary>Vertical bands that must not be cut.</summary>
        public static void UnsafeSpans(IEnumerable<Item> items, double dy, List<(double, double)> output) {
            foreach (Item it in items) {
                if (it is TextItem t) {
                    output.Add((dy + t.Y - t.Size * 0.85, dy + t.Y + t.Size * 0.3));
                } else if (it is ImageItem im) {
                    output.Add((dy + im.Y, dy + im.Y + im.H));
                } else if (it is GroupItem g) {
                    UnsafeSpans(g.Items, dy, output);
                }
            }
        }

        /// <summary>Greatest y &lt;= limit not inside any unsafe span (plus candidate lower edges)</summary>
        public static double SafeCut(IEnumerable<Item> items, double limit) {
            List<(double, double)> spans = new List<(double, double)>();
            UnsafeSpans(items, 0, spans);
            List<double> cands = new List<double> { limit };
            cands.AddRange(spans.Select(s => s.Item1).Where(a => 0 < a && a < limit));
            // Tries the highest candidate first and returns the first one not strictly inside any
            // span, allowing 0.01 of slack at each edge. With span (91.5, 103) and limit 100, 100
            // is inside, so the span's own top 91.5 is returned. If no candidate fits, the result
            // is 0.
            foreach (double c in cands.OrderByDescending(v => v))
                if (!spans.Any(s => s.Item1 + 0.01 < c && c < s.Item2 - 0.01))
                    return c;
            return 0;
        }

        /// <summary>
        /// Copy of items whose vertical midpoint falls within the y band [lo, hi];
        /// GroupItems are always kept and their children sliced recursively.
        /// </summary>
        public static List<Item> SliceItems(IEnumerable<Item> items, double? lo, double? hi) {
            List<Item> output = new List<Item>();
            foreach (Item it in items) {
                // Groups are rebuilt even when every child is dropped, and they keep their clip, Z
                // and rotation.
                if (it is GroupItem g) {
                    output.Add(new GroupItem(
                        SliceItems(g.Items, lo, hi), g.Clip, g.Z, g.Rotate));
                    continue;
                }
                if (it is TextItem || it is ImageItem) {
                    double top, bot;
                    if (it is TextItem ti) {
                        top = ti.Y - ti.Size * 0.85;
                        bot = ti.Y + ti.Size * 0.3;
                    } else {
                        ImageItem im = (ImageItem)it;
                        top = im.Y;
                        bot = im.Y + im.H;
                    }
                    // A null bound is open, and a midpoint equal to a bound is kept. Text at Y 100
                    // with Size 10 has midpoint 97.25, so hi 97 drops it. Items that are neither
                    // text nor image are always copied.
                    double mid = (top + bot) / 2;
                    if (lo is double l && mid < l) continue;
                    if (hi is double h && mid > h) continue;
                }
                output.Add(it.Clone());
            }
            return output;
        }
    }
}
