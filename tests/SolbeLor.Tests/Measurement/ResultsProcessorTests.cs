/*
 * Tests post-processors and results processors on known values. Averaging and port extension run
 * on a Bode 500 suite from the shared Instruments fixture. FResQ and stability margins run on
 * synthetic curves built with Points.WithResult, with no instrument. Every expected value is
 * computed in the test from a closed-form formula: the averaging recurrence, the delayed
 * reflection of a cable, the edges of a second-order peak, and the crossings of a loop with a
 * delay.
 */
using System.Numerics;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Enumerations;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Helper;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.PostProcessors;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.ResultsProcessors.FResQ;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.ResultsProcessors.StabilityMargin;
using Xunit;

namespace SolbeLor.Tests.Measurement;

/// <summary>The post-processors (averaging, port extension) on known results.</summary>
[Collection(MeasurementCollection.Name)]
public class PostProcessorTests(Instruments instruments)
{
    /// <summary>
    /// Overrides the three hooks with empty bodies, so only the averaging done in Execute is
    /// exercised.
    /// </summary>
    private sealed class Averaging : AveragingPostProcessor
    {
        protected override void RecalculateAveraging(MeasurementType type) { }
        protected override void AddAveragingTraceCommand() { }
        protected override void RemoveAveragingTraceCommand() { }
    }

    [Fact]
    public void AveragingWeighsEachNewSweepByOneOverTheDepth()
    {
        using var suite = Instruments.Suite(instruments.Bode500, MeasurementMode.GainPhase);
        // One point per sweep: every result at 1 kHz completes a sweep.
        suite.ConfigureCustomSweep([1000]);
        var averaging = new Averaging();
        averaging.Settings.IsGainPhaseEnabled = true;
        // A depth of 4 gives each new sweep a weight of 1/4 and the old average 3/4.
        averaging.Settings.GainPhaseDepth = 4;
        var task = Points.At(1000, suite: suite);

        var averages = new[] { new Complex(1, 0), new Complex(2, 0), new Complex(3, 1) }.Select(value =>
        {
            task.Result = value;
            Assert.True(averaging.Execute(task));
            return task.Result;
        }).ToList();

        // The first sweep seeds the average; then average = new / 4 + average · 3 / 4.
        Assert.Equal(new Complex(1, 0), averages[0]);
        Assert.Equal(new Complex(1.25, 0), averages[1]);
        // For the third value: (3 + 1i)/4 + 1.25 · 3/4 = 0.75 + 0.9375 = 1.6875, with imaginary
        // part 0.25.
        Assert.Equal(new Complex(3 / 4.0 + 1.25 * 3 / 4, 0.25), averages[2]);
        // Each of the three results at 1 kHz counted as one completed sweep.
        Assert.Equal(3, averaging.Settings.GainPhaseCycles);

        // A re-read of the point whose value moved keeps its measured value; the average is dropped.
        task.UsageState |= ResultStates.Valid;
        task.Result = new Complex(9, 0);
        Assert.True(averaging.Execute(task));
        // Had the value been averaged, it would have been 9/4 + 1.6875 · 3/4 ≈ 3.52 instead of 9.
        Assert.Equal(new Complex(9, 0), task.Result);
    }

    [Fact]
    public void PortExtensionTurnsTheReflectionByTheDelayOfTheCable()
    {
        using var suite = Instruments.Suite(instruments.Bode500, MeasurementMode.ImpedanceOnePort);
        // 1 m of cable with a velocity factor of 0.66, at 10 MHz.
        var portExtension = new PortExtensionPostProcessor(0.66, 1) { IsEnabled = true };
        const double frequency = 10e6;
        var task = Points.WithResult(frequency, new Complex(150, 0), suite);

        Assert.True(portExtension.Execute(task));

        // One-way delay of 1 m at 0.66 c ≈ 1 / 1.979e8 ≈ 5.05 ns.
        var delay = 1 / (0.66 * PortExtensionCalculator.SpeedOfLight);
        // The reflection is turned by the round trip, 2 · ω · delay. At 10 MHz this is ≈ 0.635
        // rad, about 36.4°.
        var reflection = 0.5 * Complex.Exp(new Complex(0, 2 * 2 * Math.PI * frequency * delay));
        // Converts the turned reflection back to impedance with the 50 Ω reference.
        var expected = 50 * (1 + reflection) / (1 - reflection);
        Assert.Equal(delay, portExtension.TimeDelay!.Value, 1e-15);
        Assert.Equal(expected.Real, task.Result.Real, 1e-9);
        Assert.Equal(expected.Imaginary, task.Result.Imaginary, 1e-9);
    }
}

/// <summary>The results processors (FResQ, stability margin) on known curves.</summary>
public class CurveProcessorTests
{
    /// <summary>
    /// Both ends are included, in points − 1 equal steps. Here 2001 points over 500 Hz to 1500 Hz
    /// give 0.5 Hz steps. For points = 1 the step is 0/0, which gives NaN.
    /// </summary>
    private static IEnumerable<double> Linear(double start, double stop, int points) =>
        Enumerable.Range(0, points).Select(i => start + (stop - start) * i / (points - 1));

    [Fact]
    public void FResQFindsTheResonanceBandwidthAndQOfASecondOrderPeak()
    {
        // A band pass at 1 kHz with Q = 10: |H| falls to 1/√2 at points f0/Q = 100 Hz apart.
        const double f0 = 1000, q = 10;
        // H(f) = 1 / (1 + jQ(f/f0 − f0/f)), with magnitude 1 at f0.
        var curve = Linear(500, 1500, 2001)
            .Select(f => (IMeasurementTask)Points.WithResult(f, 1 / new Complex(1, q * (f / f0 - f0 / f))))
            .ToList();
        var settings = new FResQSettings
        {
            Format = FResQFormats.Magnitude, MeasurementType = MeasurementType.GainPhase, SearchForPeak = true,
            StartFrequency = 500, StopFrequency = 1500, CenterFrequency = 1000, FrequencySpan = 1000,
        };
        var processor = new FResQProcessor();

        var (left, right, resonance) = processor.FindPeak(curve, settings);
        // Takes no curve or settings, so it works on what FindPeak left in the processor and must
        // be called after it.
        var (center, bandwidth, quality) = processor.CalculateValues();

        Assert.Equal(f0, resonance!.Value, 1e-9);
        Assert.Equal(f0, center!.Value, 1e-9);
        // With Q = 10, √(1 + 1/400) ≈ 1.00125. The edges are then 1000 · (1.00125 ∓ 0.05) = 951.25
        // Hz and 1051.25 Hz, which are 100 Hz apart.
        Assert.Equal(f0 * (Math.Sqrt(1 + 1 / (4 * q * q)) - 1 / (2 * q)), left!.Value, 0.05);
        Assert.Equal(f0 * (Math.Sqrt(1 + 1 / (4 * q * q)) + 1 / (2 * q)), right!.Value, 0.05);
        Assert.Equal(f0 / q, bandwidth!.Value, 0.05);
        Assert.Equal(q, quality!.Value, 0.01);
    }

    [Fact]
    public void StabilityMarginsOfALoopWithKnownCrossings()
    {
        // L(f) = (1 kHz / f) · e^(j(90° − 360° · f · 125 µs)) against the instability point +1:
        // 0 dB at 1 kHz, where the phase is 45° (the phase margin); 0° at 2 kHz, where the gain
        // is 1/2, -6.02 dB (the gain margin).
        const double crossover = 1000, delay = 125e-6;
        Complex Loop(double f) => Complex.FromPolarCoordinates(crossover / f, (90 - 360 * f * delay) * Math.PI / 180);
        // 2901 points over 100 Hz to 3000 Hz give 1 Hz steps, so both crossings at 1 kHz and 2 kHz
        // fall on grid points.
        var frequencies = Linear(100, 3000, 2901).ToList();
        var curve = frequencies.Select(f => (IMeasurementTask)Points.WithResult(f, Loop(f))).ToList();
        var settings = new StabilityMarginSettings
        {
            InstabilityPointReal = 1, MeasurementType = MeasurementType.GainPhase,
            StartFrequency = 100, StopFrequency = 3000, CenterFrequency = 1550, FrequencySpan = 2900,
            ZeroCrossingHysteresisMagnitudeDecibel = StabilityMarginProcessor.ZeroCrossingHysteresisMagnitudeDecibel,
            ZeroCrossingHysteresisPhaseDegree = StabilityMarginProcessor.ZeroCrossingHysteresisPhaseDegree,
        };
        var processor = new StabilityMarginProcessor();

        var (stabilityFrequency, gainFrequency, phaseFrequency) = processor.FindStabilityMargin(curve, settings);
        var (phaseMargin, gainMargin, stabilityMargin) = processor.CalculateStabilityMargins(curve, settings);

        Assert.Equal(crossover, phaseFrequency!.Value, 0.5);
        Assert.Equal(2000, gainFrequency!.Value, 0.5);
        Assert.Equal(45, phaseMargin!.Value, 0.05);
        // The gain at the 0° crossing is 1/2, so the gain margin is +20·log10(2) ≈ 6.02 dB.
        Assert.Equal(20 * Math.Log10(2), gainMargin!.Value, 0.01);
        // The nearest point of the curve to +1, and its distance.
        var nearest = frequencies.MinBy(f => (1 - Loop(f)).Magnitude);
        // The tolerance is 1e-9, so the stability frequency must be the grid point itself.
        Assert.Equal(nearest, stabilityFrequency!.Value, 1e-9);
        Assert.Equal((1 - Loop(nearest)).Magnitude, stabilityMargin!.Value, 1e-9);
    }
}
