using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Testing;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode100.MidLayer;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.VectorNetworkAnalysis.MidLayer.Helper;
using Xunit;

namespace SolbeLor.Tests.Measurement;

/// <summary>
/// The tests that open instruments run one after the other, after the parallel ones: a device
/// runs one suite at a time, and the demo devices live in the one demo folder of the process.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class MeasurementCollection : ICollectionFixture<Instruments>
{
    public const string Name = "Measurement layer";
}

/// <summary>
/// The simulated instruments, opened once for the collection: the Bode 100 test engine (its
/// internal calibration runs at open) and the Bode 500 test device.
/// </summary>
public sealed class Instruments : IDisposable
{
    private readonly Lazy<IMeasurementTaskHandler> bode100 = new(() =>
    {
        Bode100Device.IsTestEngineAvailable = true;
        var device = Bode100Device.QueryConnectedDevices().Values.Single(d => d.SerialNumber.StartsWith(CommonDefinitions.Bode100TestDeviceSerialNumber));
        return Bode100Device.Open(device, (h, m) => new VnaMeasurementSuite<Bode100DeviceConfiguration>(h, m))!;
    });

    private readonly Lazy<IMeasurementTaskHandler> bode500 = new(() =>
    {
        Bode500Device.IsTestEngineAvailable = true;
        var device = Bode500Device.QueryConnectedDevices().Values.Single(d => d.SerialNumber.StartsWith(CommonDefinitions.Bode500TestDeviceSerialNumber));
        return Bode500Device.Open(device, (h, m) => new VnaMeasurementSuite<Bode500DeviceConfiguration>(h, m))!;
    });

    public IMeasurementTaskHandler Bode100 => bode100.Value;

    public IMeasurementTaskHandler Bode500 => bode500.Value;

    /// <summary>
    /// The engine behind the Bode 100 test device: channel 2 is channel 1 shifted by
    /// <see cref="TestEngine.DeviationGain"/> (dB) and <see cref="TestEngine.DeviationPhase"/> (°).
    /// </summary>
    internal TestEngine Bode100Engine => (TestEngine)((MeasurementTaskHandler)Bode100).Engine;

    /// <summary>
    /// Runs one sweep of <paramref name="points"/> logarithmic points and returns the results by frequency.
    /// </summary>
    public static IReadOnlyDictionary<double, MeasurementTask> Sweep(IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> suite, double start, double stop, int points)
    {
        suite.ConfigureSweep(new FrequencySweepSettings(start, stop, points, SweepMode.Logarithmic));
        Assert.True(suite.Execute());
        return suite.Results;
    }

    public static IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> Suite(IMeasurementTaskHandler handler, MeasurementMode mode) => handler.CreateSuite(mode);

    public void Dispose()
    {
        if (bode100.IsValueCreated)
            bode100.Value.ShutDownAsync().Wait();
        if (bode500.IsValueCreated)
            bode500.Value.ShutDownAsync().Wait();
    }
}
