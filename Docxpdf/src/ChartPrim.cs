/*
 * A flat record for one chart drawing instruction: a Kind tag plus every geometry, style,
 * transform and text field a shape may need, with defaults of black stroke and fill, width 1, an
 * identity transform and 10-point Times-Roman.
 */
namespace Docxpdf
{
    /// <summary>One drawing primitive produced by a chart canvas.</summary>
    public sealed class ChartPrim
    {
        public string Kind = "";
        /// <summary>
        /// A six-number affine matrix that starts as the identity.
        /// </summary>
        public double[] Ctm = new double[] { 1, 0, 0, 1, 0, 0 };
        public string Stroke = "000000";
        public string Fill = "000000";
        public double StrokeWidth = 1;
        public int LineCap;
        public int LineJoin;
        public double[] Dash;
        public double X;
        public double Y;
        public double W;
        public double H;
        public double X1;
        public double Y1;
        public double X2;
        public double Y2;
        public double Cx;
        public double Cy;
        public double R;
        public double Rx;
        public double Ry;
        public double A0;
        public double A1;
        public double YRadius;
        public double? Radius1;
        public double? YRadius1;
        public string FontName = "Times-Roman";
        public double FontSize = 10;
        public string TextAnchor = "start";
        public double[] Points = new double[0];
        public string Text = "";

        /// <summary>
        /// MemberwiseClone is shallow: the Ctm, Dash and Points arrays are shared with the
        /// original, so replace them on the copy rather than editing them in place.
        /// </summary>
        public ChartPrim Clone() => (ChartPrim)MemberwiseClone();
    }
}
