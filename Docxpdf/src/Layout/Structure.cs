/*
 * Extension methods read and set the Z value of layout items, and WithZ chains that, as Arrowhead
 * does when it returns its path. LineRecord and EngineSnapshot only hold state, with no behaviour
 * of their own.
 */
using System.Collections.Generic;
using Docxpdf.Model;

namespace Docxpdf.Layout
{
    /// <summary>ZOrder.WithZ: reads and stamps the Z value of a layout item.</summary>
    public static class ZOrder
    {
        public static double GetZ(this Item it) { return it.Z; }

        public static void SetZ(this Item it, double z) { it.Z = z; }

        /// <summary>
        /// Sets Z on the same instance and returns it typed as T, so a caller such as Arrowhead
        /// keeps the concrete PathItem type.
        /// </summary>
        public static T WithZ<T>(this T it, double z) where T : Item
        {
            it.SetZ(z);
            return it;
        }
    }
}

namespace Docxpdf.Layout
{
    /// <summary>
    /// Pairs a BreakerState with the y position, item count, footnote count and two flags that go
    /// with it. The constructor stores each argument as given.
    /// </summary>
    internal sealed class LineRecord
    {
        public BreakerState State;
        public double Y;
        public int ItemCount;
        public int FootnoteCount;
        public bool NotFirst;
        public bool AtTop;

        public LineRecord(BreakerState state, double y, int itemCount, int footnoteCount, bool notFirst, bool atTop)
        {
            State = state;
            Y = y;
            ItemCount = itemCount;
            FootnoteCount = footnoteCount;
            NotFirst = notFirst;
            AtTop = atTop;
        }
    }

    /// <summary>Opaque engine state handle. Field names mirror the Python snapshot dict keys.</summary>
    public sealed class EngineSnapshot
    {
        internal IFrameSource Source;
        internal bool Static;
        internal Region Region;
        internal double Y;
        internal bool AtTop;
        internal bool NaturalBreak;
        internal double PendingAfter;
        internal Paragraph PrevPara;
        internal BorderGroup Group;
        internal List<Band> Bands;
        internal List<Item> Band;
        internal double MaxY;
        internal int EmptyFrames;

        internal EngineSnapshot() { }
    }
}
