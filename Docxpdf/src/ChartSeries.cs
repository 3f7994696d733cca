using System.Collections.Generic;

namespace Docxpdf;

/// <summary>One series of a c:chartSpace chart: its name, category labels, values (null where a
/// point is missing), scatter X values (null unless every one parses) and srgb colour (null for the
/// palette).</summary>
public sealed class ChartSeries
{
    public string Name { get; }
    public List<string> Categories { get; }
    public List<double?> Values { get; }
    public List<double?> XValues { get; }
    public string Color { get; }
    public ChartSeries(string name, List<string> categories, List<double?> values, List<double?> xValues, string color)
    { Name = name; Categories = categories; Values = values; XValues = xValues; Color = color; }
}

/// <summary>One series of a cx:chartSpace chart: its layoutId, name, category levels (outermost
/// first, the leaf labels last) and values.</summary>
public sealed class ChartExSeries
{
    public string Layout { get; }
    public string Name { get; }
    public List<List<string>> Levels { get; }
    public List<double?> Values { get; }
    public ChartExSeries(string layout, string name, List<List<string>> levels, List<double?> values)
    { Layout = layout; Name = name; Levels = levels; Values = values; }
}
