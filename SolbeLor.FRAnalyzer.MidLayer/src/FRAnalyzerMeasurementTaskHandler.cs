/*
 * Handles measurement tasks for the FRAnalyzer engine. It reads the hardware revision from the
 * device flash once, at construction. It builds the device calibration from the same flash and
 * shuts the handler down if parsing fails.
 */
using System;
using System.Threading.Tasks;
using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.FtdiDevice;
using SolbeLor.FRAnalyzer.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseCommon.ResourceLibrary;

namespace SolbeLor.FRAnalyzer.MidLayer;

internal class FRAnalyzerMeasurementTaskHandler : MeasurementTaskHandler<FRAnalyzerMeasurementTask>
{
    private readonly int hardwareRevision;

    /// <summary>
    /// While not configured for measurement, the revision comes from the calibrator settings
    /// instead of flash.
    /// </summary>
    public override int HardwareRevision => IsConfiguredForMeasurement ? hardwareRevision : DeviceCalibratorSettings.HardwareRevision;
    public override int DeviceOption => Engine is FRAnalyzerEngine engine ? engine.DeviceOption : 0;

    internal FRAnalyzerMeasurementTaskHandler(
        DeviceInformation device, 
        IInternalEngine<ICommandDefinition> engine,
        ITaskPipeline pipeline = null) : 
        base(device, engine, pipeline)
    {
        // Keeps the low four bits of the revision byte in flash, giving 0 to 15. For example, 0x23
        // gives 3. The value is -1 for any other engine type.
        hardwareRevision = engine is FRAnalyzerEngine fengine ? ((IEngine)engine).Flash.Span[(int)fengine.DeviceRevisionAddress] & 0xf : -1;
    }

    internal override DeviceCalibrationBase GetDeviceCalibration(IEngine engine)
    {
        try
        {
            return new FRAnalyzerDeviceCalibration(engine.Flash.Span);
        }
        catch (Exception ex)
        {
            Log.Write(() => Exceptions.UnhandledException, "Task Handler", LogLevel.Error, null, ex);
            // Waits on the asynchronous shutdown from a synchronous method, then rethrows with the
            // original stack trace.
            Task.Run(async () => await ShutDownAsync().ConfigureAwait(false)).Wait();
            throw;
        }
    }
}
