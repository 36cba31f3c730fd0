using System.Numerics;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Bode500.Engine;
using SolbeLor.Bode500.MidLayer;

namespace SolbeLor.Tests.Measurement;

/// <summary>
/// Measurement points (tasks) built without an instrument: the frequency and bandwidth of a
/// Bode 500 configuration, samples or a result put in by the test.
/// </summary>
internal static class Points
{
    /// <summary>Sampling rate of the ADC the points are sampled at.</summary>
    public const double SamplingRate = 50_000;

    public static Bode500MeasurementTask At(double frequency, ReceiverBandwidth bandwidth = ReceiverBandwidth.Hz100, IMeasurementSuite? suite = null)
    {
        var setup = new Bode500DeviceConfiguration().AsReadOnly(frequency: frequency, bandwidth: bandwidth);
        var task = new Bode500MeasurementTask
        {
            DeviceConfiguration = setup,
            FrequencyConfiguration = new Bode500FrequencyConfiguration(setup, [], SamplingRate, 210_000),
            Definition = new Bode500CommandDefinition { SourceDeviceFrequency = frequency },
        };
        if (suite != null)
            task.MeasurementSuite = suite;
        return task;
    }

    public static Bode500MeasurementTask WithResult(double frequency, Complex result, IMeasurementSuite? suite = null)
    {
        var task = At(frequency, suite: suite);
        task.Result = result;
        return task;
    }

    /// <summary>Puts <paramref name="count"/> samples into the task, all of the samples it asks for.</summary>
    public static void Sample(Bode500MeasurementTask task, int count, Func<int, Sample> sample)
    {
        task.PrepareSamplesArrays(0, count);
        for (var n = 0; n < count; n++)
            task.Samples.Append(sample(n));
        task.ReceivedSamplesCount = count;
    }
}
