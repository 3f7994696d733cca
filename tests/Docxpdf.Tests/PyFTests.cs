using Docxpdf;
using Xunit;

namespace Docxpdf.Tests;

public class PyFTests
{
    [Fact]
    public void GeneralFormatFollowsPython()
    {
        Assert.Equal("0.0001", PyF.G(0.0001, 6));
        Assert.Equal("1e-05", PyF.G(0.00001, 6));
        Assert.Equal("123457", PyF.G(123456.7, 6));
        Assert.Equal("1.23457e+06", PyF.G(1234567, 6));
        Assert.Equal("nan", PyF.G(double.NaN, 12));
        Assert.Equal("1,234.50", PyF.Fixed(1234.5, 2, true));
    }
}
