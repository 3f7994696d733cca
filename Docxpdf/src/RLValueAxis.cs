using System;
using System.Collections.Generic;
using System.Linq;

namespace Docxpdf
{
    /// <summary>The value axis of the bar, line and scatter charts, a port of
    /// reportlab.graphics.charts.axes.ValueAxis (XValueAxis / YValueAxis): range from the data or the
    /// preset limits, a nice 1-2-5 step, and the axis-line / tick / label / grid drawing. The
    /// rounding, bound avoidance, sub-tick and annotation options are left out, as they are off by
    /// default there.</summary>
    internal sealed class RLValueAxis
    {
        public readonly bool IsY;
        public double _x = 50, _y = 50, _length = 100;
        public readonly RLLabel labels = new RLLabel();
        public string strokeColor = "000000";
        public bool visibleGrid, visibleAxis = true, visibleTicks = true;
        public string gridStrokeColor = "000000";
        public double gridStrokeWidth = 0.25;
        /// <summary>Preset range and step; null lets Configure work them out.</summary>
        public double? valueMin, valueMax, valueStep;
        public double _valueMin, _valueMax;
        /// <summary>An X axis that joins the bottom of the other axis: when drawn, its line moves to
        /// joinY().</summary>
        public bool joinBottom;
        public Func<double> joinY;

        private double _valueStep, _scaleFactor;
        private List<double> _tickValues = new List<double>();

        private const double strokeWidth = 1, loLLen = 0, hiLLen = 0;
        // Ticks run 5 outward (down from an X axis, left of a Y axis) and 0 inward.
        private const double tickIn = 0, tickOut = 5;
        private const double minimumTickSpacing = 10;
        private const int maximumTicks = 7;

        public RLValueAxis(bool isY)
        {
            IsY = isY;
            // Y labels are right-aligned 5 units left of the axis. X labels hang 5 units below it.
            if (isY) { labels.BoxAnchor = "e"; labels.Dx = -5; }
            else { labels.BoxAnchor = "n"; labels.Dy = -5; }
        }

        public void SetPosition(double x, double y, double length) { _x = x; _y = y; _length = length; }

        /// <summary>Sets the range, the step and the tick values, then the scale factor.</summary>
        public void Configure(IList<IList<double?>> data)
        {
            SetRange(data);
            _tickValues = CalcTickPositions();
            _scaleFactor = _length / (_valueMax - _valueMin);
        }

        /// <summary>Smallest or largest value over every series, nulls skipped; 0 when there is
        /// none.</summary>
        private static double FindMinMax(IList<IList<double?>> data, bool max)
        {
            var per = data.Select(r => r.Where(v => v.HasValue).Select(v => v.Value).ToList())
                .Where(r => r.Count > 0).Select(r => max ? ChartPy.Max(r) : ChartPy.Min(r)).ToList();
            if (per.Count == 0) return 0;
            return max ? ChartPy.Max(per) : ChartPy.Min(per);
        }

        private void SetRange(IList<IList<double?>> data)
        {
            double vMin = valueMin ?? FindMinMax(data, false);
            double vMax = valueMax ?? FindMinMax(data, true);
            if (vMin == vMax)
            {
                if (vMax == 0)
                {
                    // An all-zero range opens to ±0.01 on the side that was not preset, or both
                    // sides when neither was.
                    if (valueMin == null && valueMax == null) { vMax = 0.01; vMin = -0.01; }
                    else if (valueMin == null) vMin = -0.01;
                    else vMax = 0.01;
                }
                else if (vMax > 0) { vMax = 1.2 * vMax; vMin = 0.0; }
                else { vMax = 0.0; vMin = 1.2 * vMin; }
            }
            _valueMin = vMin; _valueMax = vMax;
        }

        /// <summary>
        /// reportlab.graphics.charts.utils.nextRoundNumber: the first of 1, 2, 5, 10 times a power
        /// of ten at or above x. Example: 17.4 gives 20, 0.4 gives 0.5.
        /// </summary>
        private static double NextRoundNumber(double x)
        {
            if (x == 0 || x == 1) return x;
            if (x < 0) return -1.0 * NextRoundNumber(-x);
            // int() truncates toward zero, so 0.4 gives lg 0 and 0.04 gives lg -1.
            long lg = Charts.PyIntOfFloat(Math.Log10(x));
            double b;
            if (lg == 0) b = x < 1 ? 0.1 : 1.0;
            else if (lg < 0) b = Math.Pow(10.0, lg - 1);
            else b = Math.Pow(10.0, lg);
            if (b >= x) return b * 1.0;
            if (b * 2 >= x) return b * 2.0;
            if (b * 5 >= x) return b * 5.0;
            return b * 10.0;
        }

        /// <summary>
        /// The step is the preset one, else the range split into at most maximumTicks - 1
        /// intervals and at most one per minimumTickSpacing points, rounded up to a nice number.
        /// Ticks are the step multiples inside the range, with a relative fuzz of 1e-8 at the ends.
        /// Example: 0 to 40 over 100 points gives step 10 and ticks 0, 10, 20, 30, 40.
        /// </summary>
        private List<double> CalcTickPositions()
        {
            if (valueStep == null)
            {
                double rawRange = _valueMax - _valueMin;
                double rawInterval = rawRange / Math.Min(maximumTicks - 1.0, _length / minimumTickSpacing);
                _valueStep = NextRoundNumber(rawInterval);
            }
            else _valueStep = valueStep.Value;
            double step = _valueStep, fuzz = 1e-8 * step;
            long i0 = Charts.PyIntOfFloat(_valueMin / step);
            if (i0 * step < _valueMin - fuzz) i0 += 1;
            long i1 = Charts.PyIntOfFloat(_valueMax / step);
            if (i1 * step > _valueMax + fuzz) i1 -= 1;
            var ticks = new List<double>();
            for (long i = i0; i <= i1; i++) ticks.Add(i * step);
            return ticks;
        }

        /// <summary>Drawing position of a value along this axis.</summary>
        public double Scale(double v) => (IsY ? _y : _x) + _scaleFactor * (v - _valueMin);

        /// <summary>ValueAxis.draw: the axis line, outward ticks and one label per tick.</summary>
        public void Draw(ChartCanvas cc)
        {
            // The join is read only now, so the other axis may move after this one is configured.
            if (joinBottom) _y = joinY();
            if (visibleAxis)
            {
                if (IsY) cc.Line(_x, _y - loLLen, _x, _y + _length + hiLLen, strokeColor, strokeWidth);
                else cc.Line(_x - loLLen, _y, _x + _length + hiLLen, _y, strokeColor, strokeWidth);
            }
            if (visibleTicks) MakeLines(cc, tickIn, -tickOut, strokeColor, strokeWidth);
            // Whole ticks print without decimals; otherwise up to 12 significant digits, so 0.5
            // steps give 0, 0.5, 1, 1.5.
            bool allInt = _tickValues.All(t => double.IsFinite(t) && Math.Truncate(t) == t);
            if (!labels.Visible) return;
            foreach (double t in _tickValues)
            {
                string txt = allInt ? ChartPy.Pct0f(t) : ChartPy.Pct12g(t);
                if (IsY) labels.Draw(cc, _x, Scale(t), txt);
                else labels.Draw(cc, Scale(t), _y, txt);
            }
        }

        /// <summary>Grid lines across the other axis's extent at every tick, when visibleGrid is
        /// on and a grid colour and width are set.</summary>
        public void MakeGrid(ChartCanvas cc, (double start, double end) dims)
        {
            if (gridStrokeWidth == 0 || string.IsNullOrEmpty(gridStrokeColor) || !visibleGrid) return;
            double s = dims.start, e = dims.end;
            // A zero extent at both ends draws nothing.
            if (s == 0 && e == 0) return;
            double offs = IsY ? _x : _y;
            MakeLines(cc, s - offs, e - offs, gridStrokeColor, gridStrokeWidth);
        }

        /// <summary>One line per tick, from start to end across the axis relative to its line: right
        /// of a Y axis, up from an X axis.</summary>
        private void MakeLines(ChartCanvas cc, double start, double end, string color, double width)
        {
            foreach (double t in _tickValues)
            {
                double v = Scale(t);
                if (IsY) cc.Line(_x + start, v, _x + end, v, color, width);
                else cc.Line(v, _y + start, v, _y + end, color, width);
            }
        }
    }
}
