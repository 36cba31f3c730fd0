/*
 * Writes a one-port DUT configuration and a Bode 100 demo device configuration as XML into the
 * demo folder, then opens the demo device by its serial number. It runs a four-point logarithmic
 * impedance sweep from 100 Hz to 100 kHz and checks each result against 10 Ω in series with 1 mH.
 * Both files are deleted in a finally block. The test belongs to the measurement collection
 * because the demo folder is shared by the whole process.
 */
using System.Numerics;
using System.Xml.Serialization;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode100.MidLayer;
using SolbeLor.DemoDevice;
using SolbeLor.DemoDevice.DemoDevices.Configurations;
using SolbeLor.DemoDevice.DuTs.Configurations;
using Xunit;

namespace SolbeLor.Tests.Measurement;

/// <summary>
/// A demo Bode 100 measuring a one-port DUT: the internal calibration runs on the demo samples
/// at open, the impedance measurement then gives the DUT's formula.
/// </summary>
[Collection(MeasurementCollection.Name)]
public class DemoDeviceMeasurementTests
{
    [Fact]
    public void OnePortImpedanceOfTheDemoDutIsTheImpedanceOfItsFormula()
    {
        var dut = Path.Combine(Bode100Device.DemoDeviceFolderPath, CommonDemoDeviceDefinitions.DuTDirectory, "Coil" + CommonDemoDeviceDefinitions.OnePortDuTExtension);
        var device = Path.Combine(Bode100Device.DemoDeviceFolderPath, CommonDemoDeviceDefinitions.DemoDeviceDirectory, "DEMOTEST" + CommonDemoDeviceDefinitions.Bode100DemoDeviceExtension);
        // The DUT's id "Coil" is what the device configuration refers to. The impedance formula is
        // written in terms of f and i.
        Write(dut, new OnePortDutConfiguration { DutConfigurationId = "Coil", ImpedanceZ = "10 + 2*pi*f*1e-3*i" });
        Write(device, new Bode100DemoDeviceConfiguration { SerialNumber = "DEMOTEST", Name = "Demo", DutConfigurationId = "Coil" });
        try
        {
            // The query is keyed by serial number, and DEMOTEST is found only because its file was
            // written just before.
            var information = Bode100Device.QueryDemoDevices()["DEMOTEST"];
            var handler = Bode100Device.Open(information, (h, m) => new VnaMeasurementSuite<Bode100DeviceConfiguration>(h, m))!;
            try
            {
                using var suite = Instruments.Suite(handler, MeasurementMode.ImpedanceOnePort);

                var results = Instruments.Sweep(suite, 100, 100e3, 4);

                Assert.Equal(4, results.Count);
                Assert.All(results, result =>
                {
                    // 10 Ω in series with 1 mH.
                    var expected = new Complex(10, 2 * Math.PI * result.Key * 1e-3);
                    // The tolerance is 0.5 % of |Z|. At 100 Hz the expected value is 10 + 0.628i,
                    // |Z| ≈ 10.02, so the allowed error is ≈ 0.05 Ω.
                    Assert.True((result.Value.Impedance.Value - expected).Magnitude < 0.005 * expected.Magnitude,
                        $"{result.Value.Impedance.Value} @ {result.Key} Hz, expected {expected}");
                    // The series inductance must come out as 1 mH, to within 10 µH.
                    Assert.Equal(1e-3, result.Value.Impedance.Ls, 1e-5);
                });
            }
            finally
            {
                // The handler is shut down even when an assertion fails, and before the
                // configuration files are deleted.
                handler.ShutDownAsync().Wait();
            }
        }
        finally
        {
            File.Delete(device);
            File.Delete(dut);
        }
    }

    /// <summary>
    /// Creates the folder if it is missing and overwrites any existing file at the path before
    /// serializing.
    /// </summary>
    private static void Write<T>(string path, T configuration)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = File.Create(path);
        new XmlSerializer(typeof(T)).Serialize(stream, configuration);
    }
}
