/*
 * Builds the calibrator's task handler for a Bode 100 and gives it a device calibration as soon as
 * it is constructed. The calibration comes from default memory for the given engine, without a
 * device revision, and is R1 or R2 depending on whether the engine implements IBode100R1Engine.
 * Unlike the settings class, GetDeviceCalibration returns the calibration rather than storing it,
 * and no overruling action is attached.
 */
using SolbeLor.Bode100.Engine.Default;
using SolbeLor.Bode100.Engine.Interfaces;
using SolbeLor.Bode100.MidLayer;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCalibrator;
using SolbeLor.BaseMidLayer.Calibration;
using System;
using System.Threading.Tasks;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.BaseCommon.ResourceLibrary;

namespace SolbeLor.Bode100.Calibrator;

internal sealed class Bode100CalibratorTaskHandler : CalibratorTaskHandlerBase<Bode100MeasurementTask>
{
    public Bode100CalibratorTaskHandler(DeviceInformation device, IInternalEngine<ICommandDefinition> engine, int revision) : base(device, engine, revision)
    {
        // Runs during construction, so an unexpected error here shuts the handler down and the
        // rethrown exception aborts the constructor.
        DeviceCalibration = GetDeviceCalibration(engine);
    }

    /// <summary>
    /// Any read of DeviceOption throws, so callers cannot use it for this device.
    /// </summary>
    public override int DeviceOption => throw new NotSupportedException();

    internal override DeviceCalibrationBase GetDeviceCalibration(IEngine engine)
    {
        try
        {
            var flash = Bode100DefaultMemory.DefaultMemory(engine);

            DeviceCalibrationBase deviceCalibration = engine is IBode100R1Engine
                ? new Bode100R1CalibratorDeviceCalibration(flash)
                : new Bode100R2CalibratorDeviceCalibration(flash);

            return deviceCalibration;
        }
        catch (Exception e)
        {
            //During development and before Calibration Data is added to xml. By default create Calibration object.
            if (e.Message == Exceptions.InvalidFlashData)
            {
                // Only an exception whose message equals the InvalidFlashData resource text
                // reaches this fallback; it builds the same kind of default calibration as the try
                // block.
                var flash = Bode100DefaultMemory.DefaultMemory(engine);
                DeviceCalibrationBase deviceCalibration = engine is IBode100R1Engine
                    ? new Bode100R1CalibratorDeviceCalibration(flash)
                    : new Bode100R2CalibratorDeviceCalibration(flash);

                return deviceCalibration;
            }

            Log.Write(() => $"Unexpected exception: {e.Message}", "Task Handler",
                LogLevel.Error, exception: e);

            // Have to do it on different thread, because here we are already inside the measurement task handler lock.
            Task.Run(async () => await ShutDownAsync().ConfigureAwait(false)).Wait();
            throw;
        }
    }
}
