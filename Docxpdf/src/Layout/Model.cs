/*
 * Defines the positioned drawing items that make up a page, and the page itself. Each item keeps
 * its place in layout coordinates, which the renderer turns into h − y, so y grows down from the
 * page top. Translate moves an item in place and Clone returns a copy. Clone is a memberwise copy,
 * so reference fields such as a path list, image data or gradient stay shared between an item and
 * its clone, while GroupItem clones its children one by one. GroupItem nests items under an
 * optional clip rectangle and rotation, and moves both along with its children.
 */
using System.Collections.Generic;
using System.Linq;
using Docxpdf.Imaging;
using Docxpdf.Model;

namespace Docxpdf.Layout {
    public abstract class Item {
        /// <summary>
        /// Every constructor sets it. The defaults are 0 for text, lines, images and groups, −1 for
        /// rects and paths, and 5 for links and destinations.
        /// </summary>
        public double Z;

        public abstract void Translate(double dx, double dy);
        public virtual Item Clone() => (Item)MemberwiseClone();
    }

    public sealed class TextItem : Item {
        public double X, Y;            // baseline left
        public string Text, Font;
        public double Size;
        public string Color;
        public double CharSpace;
        public TextItem(double x, double y, string text, string font, double size,
                        string color, double charSpace = 0, double z = 0) {
            X = x; Y = y; Text = text; Font = font; Size = size; Color = color;
            CharSpace = charSpace; Z = z;
        }
        public override void Translate(double dx, double dy) { X += dx; Y += dy; }
    }

    public sealed class LineItem : Item {
        public double X1, Y1, X2, Y2;
        public double Width;
        public string Color;
        /// <summary>
        /// The renderer reads "dotted" and "dashed"; any other value draws a plain line.
        /// </summary>
        public string Style;
        public LineItem(double x1, double y1, double x2, double y2, double width,
                        string color, string style = "solid", double z = 0) {
            X1 = x1; Y1 = y1; X2 = x2; Y2 = y2; Width = width; Color = color;
            Style = style; Z = z;
        }
        public override void Translate(double dx, double dy) {
            X1 += dx; X2 += dx; Y1 += dy; Y2 += dy;
        }
    }

    public sealed class RectItem : Item {
        public double X, Y, W, H;
        public string Fill, Stroke;
        public double StrokeWidth;
        public string Shape = "rect";   // rect|ellipse|roundRect
        public double Rotation;
        /// <summary>
        /// When this is set and Fill is non-null, the renderer fills the shape with the gradient
        /// instead of the flat Fill color.
        /// </summary>
        public Gradient Gradient;

        public RectItem(double x, double y, double w, double h, string fill = null,
                        string stroke = null, double strokeWidth = 0,
                        string shape = "rect", double rotation = 0, double z = -1,
                        Gradient gradient = null) {
            X = x; Y = y; W = w; H = h; Fill = fill; Stroke = stroke;
            StrokeWidth = strokeWidth; Shape = shape; Rotation = rotation; Z = z;
            Gradient = gradient;
        }
        public override void Translate(double dx, double dy) { X += dx; Y += dy; }
    }

    public sealed class PathItem : Item {
        public double X, Y, W, H;
        /// <summary>
        /// Commands are read with coordinates relative to the item's top-left corner, with y
        /// pointing down. A memberwise clone shares this list with the original.
        /// </summary>
        public List<PathCmd> Path;
        public string Fill, Stroke;
        public double StrokeWidth;
        public double Rotation;
        public Gradient Gradient;

        public PathItem(double x, double y, double w, double h, List<PathCmd> path,
                        string fill = null, string stroke = null, double strokeWidth = 0,
                        double rotation = 0, double z = -1, Gradient gradient = null) {
            X = x; Y = y; W = w; H = h; Path = path; Fill = fill; Stroke = stroke;
            StrokeWidth = strokeWidth; Rotation = rotation; Z = z; Gradient = gradient;
        }
        public override void Translate(double dx, double dy) { X += dx; Y += dy; }
    }

    public sealed class ImageItem : Item {
        public double X, Y, W, H;
        public object Data;            // RasterImage or Vector
        public double Rotation;
        /// <summary>
        /// Each flag mirrors the image about its own center when drawn; setting both turns it half
        /// a turn.
        /// </summary>
        public bool FlipH, FlipV;

        public ImageItem(double x, double y, double w, double h, object data,
                         double z = 0, double rotation = 0, bool flipH = false, bool flipV = false) {
            X = x; Y = y; W = w; H = h; Data = data; Z = z;
            Rotation = rotation; FlipH = flipH; FlipV = flipV;
        }
        public override void Translate(double dx, double dy) { X += dx; Y += dy; }
    }

    public sealed class LinkItem : Item {
        public double X, Y, W, H;
        /// <summary>
        /// A target starting with '#' names a DestItem; any other non-empty target is used as a
        /// URL.
        /// </summary>
        public string Target;
        public LinkItem(double x, double y, double w, double h, string target, double z = 5) {
            X = x; Y = y; W = w; H = h; Target = target; Z = z;
        }
        public override void Translate(double dx, double dy) { X += dx; Y += dy; }
    }

    public sealed class DestItem : Item {
        public string Name;
        public double X, Y;
        public string Title;
        /// <summary>
        /// Outline depth. The renderer clamps it to at most one level deeper than the previous
        /// outline entry.
        /// </summary>
        public int Level;
        public DestItem(string name, double x, double y, string title = null,
                        int level = 0, double z = 5) {
            Name = name; X = x; Y = y; Title = title; Level = level; Z = z;
        }
        public override void Translate(double dx, double dy) { X += dx; Y += dy; }
    }

    /// <summary>
    /// Read-only, so a moved clip or rotation is replaced by a new value rather than changed in
    /// place.
    /// </summary>
    public readonly struct ClipRect {
        public readonly double X, Y, W, H;
        public ClipRect(double x, double y, double w, double h) { X = x; Y = y; W = w; H = h; }
    }

    public readonly struct Rotate {
        public readonly double Deg, Cx, Cy;
        public Rotate(double deg, double cx, double cy) { Deg = deg; Cx = cx; Cy = cy; }
    }

    public sealed class GroupItem : Item {
        public List<Item> Items;
        public ClipRect? Clip;
        public Rotate? Rotate;

        public GroupItem(List<Item> items, ClipRect? clip, double z = 0, Rotate? rotate = null) {
            Items = items; Clip = clip; Z = z; Rotate = rotate;
        }

        /// <summary>
        /// Copies the child list deeply, so slicing or moving a clone leaves the original's
        /// children unchanged. Leaf clones still share their reference fields.
        /// </summary>
        public override Item Clone() => new GroupItem(
            Items.Select(c => c.Clone()).ToList(), Clip, Z, Rotate);

        /// <summary>
        /// Shifts the clip and the rotation center along with the children, so the group keeps the
        /// same cut and turns about the same point relative to its content.
        /// </summary>
        public override void Translate(double dx, double dy) {
            if (Clip is ClipRect c)
                Clip = new ClipRect(c.X + dx, c.Y + dy, c.W, c.H);
            if (Rotate is Rotate r)
                Rotate = new Rotate(r.Deg, r.Cx + dx, r.Cy + dy);
            foreach (Item child in Items) child.Translate(dx, dy);
        }
    }

    public sealed class Page {
        public double Width, Height;
        /// <summary>
        /// New pages start with an empty item list. Number and Display default to 1 and "1".
        /// </summary>
        public List<Item> Items = new List<Item>();
        public int Number = 1;
        public string Display = "1";

        public Page(double width, double height) { Width = width; Height = height; }
    }
}
