/*
 * Checks parsing and formatting of values with units and SI prefixes, and the round trip through
 * DoubleRepresentation.
 */
using System.Globalization;
using SolbeLor.Tools.Common.Units;
using Xunit;

namespace SolbeLor.Tests.Tools;

public class UnitsTests
{
    /// <summary>
    /// Invariant culture makes the dot the decimal separator for both parsing and formatting.
    /// </summary>
    public UnitsTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    [Fact]
    public void ParsesValuesWithSiPrefixesAndTheirAliases()
    {
        // "4.7k" gives 4.7 × 1000 = 4700; the next case shows a space before the prefix and u read
        // as micro, giving 2.2e-6.
        Assert.Equal(4700, new DoubleWithUnit("4.7k", "Ω").Value!.Value, 9);
        Assert.Equal(2.2e-6, new DoubleWithUnit("2.2 u", "F").Value!.Value, 15);
        Assert.Equal(12.5, new DoubleWithUnit("12.5", "V").Value);
        Assert.Equal(double.NegativeInfinity, new DoubleWithUnit("-∞", "dB").Value);
        // Text that is not a number gives a null Value.
        Assert.Null(new DoubleWithUnit("twelve", "V").Value);
    }

    [Fact]
    public void FormatsWithTheLargestFittingPrefixAndResolution()
    {
        Assert.Equal("47 kHz", new DoubleWithUnit(47000d, "Hz").ToString(CultureInfo.InvariantCulture));
        // 1234.5678 becomes 1.2345678 k and is shown as 1.23 with 2 as the third argument; -1.5e6
        // keeps its sign and drops trailing zeros.
        Assert.Equal("1.23 kΩ", new DoubleWithUnit(1234.5678, "Ω", 2).ToString(CultureInfo.InvariantCulture));
        Assert.Equal("-1.5 MHz", new DoubleWithUnit(-1.5e6, "Hz", 3).ToString(CultureInfo.InvariantCulture));
        // With false as the fourth argument 0.5 stays 0.5 V instead of taking a prefix.
        Assert.Equal("0.5 V", new DoubleWithUnit(0.5, "V", 3, false).ToString(CultureInfo.InvariantCulture));
        Assert.Equal("∞", new DoubleWithUnit(double.PositiveInfinity, "V").ToString());
    }

    [Fact]
    public void RepresentationGivesBackTheValue()
    {
        var representation = new DoubleRepresentation(4.7e-9, "F");
        Assert.Equal(ExponentSymbol.n, representation.ExponentSymbol);
        Assert.Equal(4.7, representation.ToDouble()!.Value * 1e9, 9);
    }
}
