/*
 * Supplies the calibrator's device settings: revision values read from the engine's flash, and a
 * device calibration object built from default memory. DeviceRevision and HardwareRevision look at
 * MeasurementTaskHandler.Engine, while GetDeviceCalibration takes its engine as an argument and
 * passes DeviceRevision along with it. On success the new calibration is stored in
 * DeviceCalibration with SettingsOverruling wired in. An invalid-flash error falls back to default
 * memory without the revision, and any other error shuts the task handler down before rethrowing.
 */
using SolbeLor.Bode100.Engine;
using SolbeLor.Bode100.Engine.Default;
using SolbeLor.Bode100.Engine.Interfaces;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseCalibrator;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.LibUsbDevice;
using System;
using System.Threading.Tasks;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.BaseCommon.ResourceLibrary;

// ReSharper disable once CheckNamespace
namespace SolbeLor.Bode100.Calibrator;

internal class Bode100CalibratorSettings : CalibratorSettingsBase
{
    public Bode100CalibratorSettings(MeasurementTaskHandler measurementTaskHandler) : base(measurementTaskHandler)
    {
    }

    /// <summary>
    /// Raw revision byte from flash for an R1 or R2 engine. Any other engine gets null, which
    /// GetDeviceCalibration passes on to DefaultMemory.
    /// </summary>
    public uint? DeviceRevision
    {
        get
        {
            if (MeasurementTaskHandler.Engine is Bode100R1Engine<Bode100R1Device> r1Engine)
            {
                return MeasurementTaskHandler.Engine.Flash.Span[r1Engine.DeviceRevisionAddress];
            }
            if (MeasurementTaskHandler.Engine is Bode100R2Engine r2Engine)
            {
                return MeasurementTaskHandler.Engine.Flash.Span[r2Engine.DeviceRevisionAddress];
            }
            return null;
        }
    }

    /// <summary>
    /// Only the low nibble of the same flash byte is kept; for example a byte of 0x23 gives 3.
    /// Returns -1 when the engine is neither R1 nor R2.
    /// </summary>
    public override int HardwareRevision
    {
        get
        {
            if (MeasurementTaskHandler.Engine is Bode100R1Engine<Bode100R1Device> r1Engine)
            {
                return MeasurementTaskHandler.Engine.Flash.Span[r1Engine.DeviceRevisionAddress] & 0x0F;
            }
            if (MeasurementTaskHandler.Engine is Bode100R2Engine r2Engine)
            {
                return MeasurementTaskHandler.Engine.Flash.Span[r2Engine.DeviceRevisionAddress] & 0x0F;
            }
            return -1;
        }
    }

    public override DeviceCalibrationBase GetDeviceCalibration(IEngine engine)
    {
        try
        {
            var flash = Bode100DefaultMemory.DefaultMemory(engine, DeviceRevision);

            // Any engine that does not implement IBode100R1Engine gets the R2 calibration type.
            DeviceCalibrationBase deviceCalibration = engine is IBode100R1Engine
                ? new Bode100R1CalibratorDeviceCalibration(flash)
                : new Bode100R2CalibratorDeviceCalibration(flash);

            if (deviceCalibration is ICalibratorDeviceCalibration calibData)
            {
                // Lets the settings overrule the output level each time the calibration runs
                // CalibrateSource.
                calibData.OutputLevelOverrulingAction = SettingsOverruling;
            }

            DeviceCalibration = deviceCalibration;
            return deviceCalibration;
        }
        catch (Exception e)
        {
            //During development and before Calibration Data is added to xml. By default create Calibration object.
            if (e.Message == Exceptions.InvalidFlashData)
            {
                // Retries without the revision; this path stores the calibration but does not
                // attach SettingsOverruling.
                var flash = Bode100DefaultMemory.DefaultMemory(engine);
                DeviceCalibrationBase deviceCalibration = engine is IBode100R1Engine
                    ? new Bode100R1CalibratorDeviceCalibration(flash)
                    : new Bode100R2CalibratorDeviceCalibration(flash);
                DeviceCalibration = deviceCalibration;
                return deviceCalibration;
            }

            Log.Write(() => $"Unexpected exception: {e.Message}", "Task Handler",
                LogLevel.Error, exception: e);

            // Have to do it on different thread, because here we are already inside the measurement task handler lock.
            Task.Run(async () => await MeasurementTaskHandler.ShutDownAsync().ConfigureAwait(false)).Wait();
            throw;
        }
    }
}
