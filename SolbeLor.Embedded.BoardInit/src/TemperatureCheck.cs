/*
 * Runs a start-up temperature check: the CPU temperature first, then two LM75 sensors on I2C bus
 * 2, each compared against its own lower and upper limit. Each failed part logs a message and
 * clears one shared result flag. The checks do not stop early, so all three values are logged on
 * every run. The method returns true only when the CPU value is available and both sensor readings
 * lie within their limits.
 */
using Iot.Device.Lm75;
using SolbeLor.BaseCommon;
using System.Device.I2c;
using SolbeLor.Tools.Common.Logging;
using Properties = SolbeLor.Embedded.Helper.Properties;
using Iot.Device.CpuTemperature;

namespace SolbeLor.Embedded.BoardInit;

/// <summary>
/// This class implements the temperature checks
/// </summary>
internal static class TemperatureCheck
{
    /// <summary>
    /// The checking implementation.
    /// </summary>
    /// <returns>True if the values are in the tolerance, otherwise false.</returns>
    internal static bool RunTest()
    {
        Log.Write(() => Properties.Resources.TempCheck_Header);

        // CPU Status
        var ret = true;
        var CpuTemp = new CpuTemperature();
        // If the CPU temperature cannot be read, the sensor checks still run; only the returned
        // result becomes false.
        if (CpuTemp.IsAvailable == true)
            Log.Write(() => $"{Properties.Resources.TempCheck_CpuTemp}{CpuTemp.Temperature.DegreesCelsius:0.00}{Properties.Resources.TempCheck_Celsius}");
        else
        {
            Log.Write(() => Properties.Resources.TempCheck_NoValue ?? "", LogLevel.Error);
            ret = false;
        }
        // The two sensors share bus 2 and their addresses differ only in the lowest bit.
        var connectionSettings = new I2cConnectionSettings(2, 0b1001000);

        var device = I2cDevice.Create(connectionSettings);
        using (var tmp007 = new Lm75(device))
        {
            // Temp1
            var temp1String = $"{tmp007.Temperature.DegreesCelsius:0.00}";

            // A reading equal to a limit counts as in tolerance, because only values strictly
            // below the lower or above the upper limit fail; with a lower limit of 10, a reading
            // of 9.5 fails and 10.0 passes.
            if ((CommonBode500Definitions.LowerTempSensor1Limit > tmp007.Temperature.DegreesCelsius) ||
                (CommonBode500Definitions.UpperTempSensor1Limit < tmp007.Temperature.DegreesCelsius))
            {
                Log.Write(
                    () =>
                        $"{Properties.Resources.TempCheck_OneOutOfLimit}! :{temp1String} " +
                        $"({CommonBode500Definitions.LowerTempSensor1Limit}{Properties.Resources.TempCheck_Celsius} - {CommonBode500Definitions.UpperTempSensor1Limit}{Properties.Resources.TempCheck_Celsius})",
                    LogLevel.Warning);
                ret = false;
            }
            else
            {
                Log.Write(() => Properties.Resources.TempCheck_OneInLimit + " :" + temp1String);
            }

            var connectionSettings2 = new I2cConnectionSettings(2, 0b1001001);

            var device2 = I2cDevice.Create(connectionSettings2);
            using var tmp007_2 = new Lm75(device2);
            // Temp2
            var temp2String = $"{tmp007_2.Temperature.DegreesCelsius:0.00}{Properties.Resources.TempCheck_Celsius}";
            if (CommonBode500Definitions.LowerTempSensor2Limit > tmp007_2.Temperature.DegreesCelsius ||
                CommonBode500Definitions.UpperTempSensor2Limit < tmp007_2.Temperature.DegreesCelsius)
            {
                Log.Write(
                    () =>
                        $"{Properties.Resources.TempCheck_TwoOutOfLimit}! :{temp2String} " +
                        $"({CommonBode500Definitions.LowerTempSensor2Limit}°C - {CommonBode500Definitions.UpperTempSensor2Limit}{Properties.Resources.TempCheck_Celsius})",
                    LogLevel.Warning);
                ret = false;
            }
            else
            {
                Log.Write(() => Properties.Resources.TempCheck_TwoInLimit + " :" + temp2String);
            }
            // Returning from inside the using blocks still disposes both sensor objects, the
            // second one first.
            return ret;
        }
    }
}
