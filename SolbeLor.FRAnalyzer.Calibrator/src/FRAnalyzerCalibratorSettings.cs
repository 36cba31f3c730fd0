/*
 * Supplies calibration settings for the analyzer. HardwareRevision is the low four bits of the
 * flash byte at the engine's device revision address; for example, a byte of 0x23 gives 3. It
 * returns -1 when the engine is not an FRAnalyzerEngine. GetDeviceCalibration builds a calibrator
 * device calibration from default memory and keeps it in DeviceCalibration. Any failure is logged,
 * shuts the task handler down, and is then rethrown.
 */
using System;
using System.Threading.Tasks;

using SolbeLor.BaseCalibrator;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.FRAnalyzer.Engine;
using SolbeLor.FRAnalyzer.Engine.Default;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.FRAnalyzer.Calibrator;

/// <summary>
/// Default Settings for calibration
/// </summary>
internal class FRAnalyzerCalibratorSettings : CalibratorSettingsBase
{
    /// <summary>
    /// Initializes a new instance of this class.
    /// </summary>
    /// <param name="measurementTaskHandler"></param>
    public FRAnalyzerCalibratorSettings(MeasurementTaskHandler measurementTaskHandler) : base(measurementTaskHandler)
    {
    }

    /// <inheritdoc />
    public override int HardwareRevision =>
        MeasurementTaskHandler.Engine is not FRAnalyzerEngine fraEngine
            ? -1
            : MeasurementTaskHandler.Engine.Flash
                .Span[(int)fraEngine.DeviceRevisionAddress] & 0xf;

    /// <inheritdoc />
    public override DeviceCalibrationBase GetDeviceCalibration(IEngine engine)
    {
        try
        {
            // A null revision is passed, so default memory is built without a specific hardware
            // revision.
            var flash = FRAnalyzerDefaultMemory.DefaultMemory(engine, null);
            var deviceCalibration = new FRAnalyzerCalibratorDeviceCalibration(flash);
            // Stored in the settings before returning, so later users of DeviceCalibration share
            // this instance.
            DeviceCalibration = deviceCalibration;
            return deviceCalibration;
        }
        catch (Exception ex)
        {
            Log.Write(() => $"Unexpected exception: {ex.Message}", "Task Handler", LogLevel.Error, null, ex);
            // Wait blocks until shutdown completes before rethrowing. A failing shutdown surfaces
            // from Wait as an AggregateException instead of the original error.
            Task.Run(async () => { await MeasurementTaskHandler.ShutDownAsync().ConfigureAwait(false); }).Wait();
            throw;
        }
    }
}
