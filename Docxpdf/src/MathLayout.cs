/*
 * Lays out and draws math: a MathBox holds its width, its extents above and below a baseline, and
 * a list of text, line and polyline ops positioned relative to that baseline. Boxes are composed
 * by appending a child's ops into a parent at an offset, and MathPicture renders a finished box as
 * a vector graphic. Drawing puts the baseline Descent above the given y.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Docxpdf.Pdf;

namespace Docxpdf {

    /// <summary>Laid-out math expression; reuses the Vector-picture display list.</summary>
    public sealed class MathBox {
        public double Width;                 // advance width
        public double Ascent;                // baseline→top
        public double Descent;               // baseline→bottom (positive)
        public List<MathOp> Ops = new List<MathOp>();
        public MathBox() { }
        public MathBox(double width, double ascent = 0, double descent = 0) { Width = width; Ascent = ascent; Descent = descent; }

        // Append another box at (dx,dy) with its children shifted.
        public void Add(MathBox other, double dx, double dy) {
            foreach (var op in other.Ops) {
                if (op.Kind == 't') Ops.Add(MathOp.T(op.X + dx, op.Y + dy, op.Text, op.Font, op.Size, op.Color));
                else if (op.Kind == 'l') Ops.Add(MathOp.L(op.X + dx, op.Y + dy, op.X2 + dx, op.Y2 + dy, op.W));
                else if (op.Kind == 'p') Ops.Add(MathOp.P(op.Pts.Select(p => (p.Item1 + dx, p.Item2 + dy)), op.Closed, op.W));
            }
        }
    }

    /// <summary>Math-expression vector graphic derived from MathBox.</summary>
    public sealed class MathPicture : Vector {
        public MathBox Box;
        public MathPicture(MathBox box) => Box = box;
        public override void Draw(PdfCanvas canvas, double x, double y, double w, double h) => DrawImpl(canvas, x, y, w, h);

        private void DrawImpl(PdfCanvas canvas, double x, double y, double w, double h) {
            // y is the box's bottom edge: with y=100 and Descent=4 the baseline is 104, so an op
            // at Y=-4 sits on the bottom.
            double baseline = y + Box.Descent;
            foreach (var op in Box.Ops) {
                if (op.Kind == 't') {
                    // Font and fill colour are set per text op because ops in one box may differ.
                    canvas.SetFillColor(op.Color); canvas.SetFont(op.Font, op.Size);
                    canvas.DrawString(x + op.X, baseline + op.Y, op.Text, 0);
                } else if (op.Kind == 'l') {
                    // Lines and polylines are stroked in black at the op's own width, whatever
                    // colour the text ops use.
                    canvas.SetStrokeColor("000000"); canvas.SetLineWidth(op.W);
                    canvas.Line(x + op.X, baseline + op.Y, x + op.X2, baseline + op.Y2);
                } else if (op.Kind == 'p') {
                    canvas.SetStrokeColor("000000"); canvas.SetLineWidth(op.W);
                    // Needs at least one point: the first starts the path and the rest are joined
                    // in order.
                    PdfPath pp = canvas.BeginPath(); pp.MoveTo(x + op.Pts[0].Item1, baseline + op.Pts[0].Item2);
                    for (int i = 1; i < op.Pts.Count; i++) pp.LineTo(x + op.Pts[i].Item1, baseline + op.Pts[i].Item2);
                    if (op.Closed) pp.Close();
                    canvas.DrawPath(pp, true, false, true);
                }
            }
        }
    }
}
