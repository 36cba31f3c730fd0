/*
 * Checks the demo device's one-port device under test, whose impedance comes from a formula string
 * in its configuration. MeasuredImpedance selects both impedance bridges and turns the ratio of
 * the channels back into an impedance. The tests compare it with the formula at two frequencies
 * and check an infinite impedance and an unreadable formula.
 */
using System.Numerics;
using Mages.Core;
using SolbeLor.DemoDevice.DuTs;
using SolbeLor.DemoDevice.DuTs.Configurations;
using Xunit;

namespace SolbeLor.Tests.Engines;

/// <summary>The devices under test that the demo device measures.</summary>
public class DemoDeviceTests
{
    private static Complex MeasuredImpedance(OnePortDut dut, double frequency)
    {
        // Both impedance bridges on: channel 2 over channel 1 is Z / (Z + 50).
        dut.SelectFunctions(true, true, false, false, false, false, false, false);
        var ratio = dut.FunctionChannel2(frequency, 0, 50) / dut.FunctionChannel1(frequency, 0, 50);
        // Inverts ratio = Z / (Z + 50): Z = 50·ratio / (1 − ratio); a ratio of 0.5 gives 50 Ω.
        return 50 * ratio / (1 - ratio);
    }

    [Fact]
    public void OnePortDutGivesTheImpedanceOfItsFormula()
    {
        var dut = new OnePortDut(new OnePortDutConfiguration { ImpedanceZ = "10 + 2*pi*f*1e-3*i" });

        foreach (var frequency in new[] { 100.0, 5000.0 })
        {
            var impedance = MeasuredImpedance(dut, frequency);
            Assert.Equal(10, impedance.Real, 6);
            Assert.Equal(2 * Math.PI * frequency * 1e-3, impedance.Imaginary, 6);
        }
    }

    [Fact]
    public void OnePortDutWithInfiniteImpedanceIsAnOpenPort()
    {
        var dut = new OnePortDut(new OnePortDutConfiguration { ImpedanceZ = "1/0" });

        dut.SelectFunctions(true, true, false, false, false, false, false, false);

        // With Z infinite, Z / (Z + 50) tends to one, so channel 2 alone gives exactly one.
        Assert.Equal(Complex.One, dut.FunctionChannel2(1000, 0, 50));
    }

    [Fact]
    public void OnePortDutWithAnUnreadableFormulaFailsWhenSelected()
    {
        var dut = new OnePortDut(new OnePortDutConfiguration { ImpedanceZ = "(50 +" });

        // The formula is parsed when the functions are selected, not when the object is
        // constructed.
        Assert.Throws<ParseException>(() => dut.SelectFunctions(true, true, false, false, false, false, false, false));
    }
}
