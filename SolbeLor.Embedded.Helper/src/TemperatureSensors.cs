using System.Device.I2c;
using System.Globalization;
using Iot.Device.CpuTemperature;
using Iot.Device.Lm75;

namespace SolbeLor.Embedded.Helper;

/// <summary>
/// Temperatures of the board as texts with unit, e.g. "41.50°C"; "N/A" if a sensor cannot be read.
/// </summary>
public static class TemperatureSensors
{
    private const string Unit = "°C";
    private const string NotAvailable = "N/A";

    /// <summary>
    /// I2C bus of the two LM75 sensors: source at 0x48, local oscillator at 0x49.
    /// </summary>
    private const int SensorBus = 2;
    private const int SourceSensorAddress = 0x48;
    private const int LocalOscillatorSensorAddress = 0x49;

    public static string GetCpuTemperature()
    {
        using var cpuTemperature = new CpuTemperature();
        return cpuTemperature.IsAvailable ? Format(cpuTemperature.Temperature.DegreesCelsius) : NotAvailable;
    }

    public static string GetSourceTemperature() => ReadLm75(SourceSensorAddress);

    public static string GetLocalOscillatorTemperature() => ReadLm75(LocalOscillatorSensorAddress);

    private static string ReadLm75(int address)
    {
        try
        {
            using var sensor = new Lm75(I2cDevice.Create(new I2cConnectionSettings(SensorBus, address)));
            return Format(sensor.Temperature.DegreesCelsius);
        }
        catch (IOException)
        {
            return NotAvailable;
        }
    }

    private static string Format(double degreesCelsius) => degreesCelsius.ToString("0.00", CultureInfo.InvariantCulture) + Unit;
}
