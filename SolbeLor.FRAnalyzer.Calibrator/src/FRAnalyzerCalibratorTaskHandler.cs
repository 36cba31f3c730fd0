/*
 * Supplies calibration for frequency-response-analyzer measurement tasks. The constructor picks
 * the device calibration once: from calibrator settings when the handler is configured for
 * calibration, otherwise built from the engine's default memory. If that choice fails, the handler
 * logs the error, shuts down and rethrows, so construction fails.
 */
using SolbeLor.BaseCalibrator;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.FRAnalyzer.Engine;
using SolbeLor.FRAnalyzer.Engine.Default;
using SolbeLor.FRAnalyzer.MidLayer;
using SolbeLor.Tools.Common.Logging;
using System;
using System.Threading.Tasks;

namespace SolbeLor.FRAnalyzer.Calibrator
{
    internal sealed class FRAnalyzerCalibratorTaskHandler :
        CalibratorTaskHandlerBase<FRAnalyzerMeasurementTask>
    {
        public FRAnalyzerCalibratorTaskHandler(DeviceInformation device,
            IInternalEngine<ICommandDefinition> engine,
            int revision)
            : base(device, engine, revision)
        {
            // Runs after the base constructor, so the engine and base configuration are already
            // set when calibration is chosen.
            DeviceCalibration = GetDeviceCalibration(engine);
        }

        public override int DeviceOption
        {
            get
            {
                var internalEngine = Engine as FRAnalyzerEngine;
                if (internalEngine == null)
                {
                    // Any other engine type, or a null engine, reports option 0.
                    return 0;
                }
                else
                {
                    return internalEngine.DeviceOption;
                }
            }
        }

        internal override DeviceCalibrationBase GetDeviceCalibration(IEngine engine)
        {
            try
            {
                if (IsConfiguredForCalibration)
                {
                    return DeviceCalibratorSettings.GetDeviceCalibration(engine);
                }
                else
                {
                    var defaultMemory = FRAnalyzerDefaultMemory.DefaultMemory(engine, null);
                    return new FRAnalyzerCalibratorDeviceCalibration(defaultMemory);
                }
            }
            catch (Exception ex)
            {
                Log.Write(() => $"Unexpected exception: {ex.Message}", "Task Handler", LogLevel.Error, exception: ex);

                // Blocks until shutdown finishes, so cleanup completes before the exception leaves
                // the constructor.
                Task.Run(async () => await ShutDownAsync().ConfigureAwait(false)).Wait();
                // A bare throw keeps the original stack trace.
                throw;
            }
        }
    }
}
