using System;
using System.Collections.Generic;

namespace Docxpdf;

internal sealed class RLValueAxis
{
    public readonly bool IsY;
    public double _x = 50, _y = 50, _length = 100;
    public readonly RLLabel labels = new RLLabel();
    public string strokeColor = "000000";
    public bool visibleGrid, visibleAxis = true, visibleTicks = true;
    public string gridStrokeColor = "000000";
    public double gridStrokeWidth = 0.25;
    public double? valueMin, valueMax, valueStep;
    public double _valueMin, _valueMax;
    public bool joinBottom;
    public Func<double> joinY;
    public RLValueAxis(bool isY) { IsY = isY; }
    public void SetPosition(double x, double y, double length) { _x = x; _y = y; _length = length; }
    public void Configure(IList<IList<double?>> data) => throw new NotImplementedException();
    public double Scale(double v) => throw new NotImplementedException();
    public void Draw(ChartCanvas cc) => throw new NotImplementedException();
    public void MakeGrid(ChartCanvas cc, (double start, double end) dims) => throw new NotImplementedException();
}
