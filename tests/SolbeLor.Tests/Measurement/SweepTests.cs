/*
 * Runs sweeps on the simulated instruments of the shared fixture. The result keys must equal the
 * suite's points, and each value must follow from how the channels are related. The Bode 100
 * engine's deviation settings persist across tests in the collection, so each Bode 100 test sets
 * both gain and phase before creating its suite.
 */
using System.Numerics;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Measurement;
using Xunit;

namespace SolbeLor.Tests.Measurement;

/// <summary>Sweeps on the simulated instruments: one result per point, with the values the samples imply.</summary>
[Collection(MeasurementCollection.Name)]
public class SweepTests(Instruments instruments)
{
    [Fact]
    public void GainPhaseSweepOnTheTestEngineGivesTheGainAndPhaseBetweenItsChannels()
    {
        instruments.Bode100Engine.DeviationGain = 6;
        instruments.Bode100Engine.DeviationPhase = 30;
        using var suite = Instruments.Suite(instruments.Bode100, MeasurementMode.GainPhase);

        var results = Instruments.Sweep(suite, 100, 1e6, 5);

        // Both sides are sorted because the order of the result dictionary's keys is not
        // specified.
        Assert.Equal(suite.MeasurementPoints.OrderBy(f => f), results.Keys.OrderBy(f => f));
        Assert.All(results.Values, result =>
        {
            Assert.Equal(6, result.GainPhase.MagnitudeDB, 0.01);
            Assert.Equal(30, result.GainPhase.PhaseDegree, 0.05);
        });
    }

    [Fact]
    public void ImpedanceSweepOnTheTestEngineGivesTheImpedanceOfTheReflection()
    {
        // With an external coupler the reflection is channel 2 over channel 1: at half of
        // channel 1 it is 0.5, the impedance 50 Ω · 1.5 / 0.5 = 150 Ω.
        instruments.Bode100Engine.DeviationGain = 20 * Math.Log10(0.5);
        // A zero phase keeps the reflection real, so the impedance is purely resistive.
        instruments.Bode100Engine.DeviationPhase = 0;
        using var suite = Instruments.Suite(instruments.Bode100, MeasurementMode.ImpedanceExternalCoupler);

        var results = Instruments.Sweep(suite, 100, 1e6, 5);

        Assert.Equal(suite.MeasurementPoints.OrderBy(f => f), results.Keys.OrderBy(f => f));
        Assert.All(results.Values, result =>
        {
            Assert.Equal(150, result.Impedance.Value.Real, 0.1);
            Assert.Equal(0, result.Impedance.Value.Imaginary, 0.1);
            Assert.Equal(150, result.Impedance.Rs, 0.1);
            // The admittance is 1 / 150 Ω ≈ 6.67 mS.
            Assert.Equal(1 / 150.0, result.Admittance.Value.Real, 1e-5);
        });
    }

    [Fact]
    public void GainPhaseSweepOnTheBode500TestDeviceGivesItsEqualChannels()
    {
        // The Bode 500 test device is not adjusted here. Its channels are equal, giving 0 dB and
        // 0°.
        using var suite = Instruments.Suite(instruments.Bode500, MeasurementMode.GainPhase);

        var results = Instruments.Sweep(suite, 1e3, 1e6, 4);

        Assert.Equal(4, results.Count);
        Assert.All(results.Values, result =>
        {
            Assert.Equal(0, result.GainPhase.MagnitudeDB, 0.01);
            Assert.Equal(0, result.GainPhase.PhaseDegree, 0.05);
        });
    }
}
