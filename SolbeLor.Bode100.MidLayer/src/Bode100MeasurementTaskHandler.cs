/*
 * Creates and prepares the measurement tasks of a Bode 100 device. GetDeviceCalibration decides
 * from the engine type whether calibration comes from an R1 flash image, a demo device or an R2
 * flash image, and records the hardware revision as a side effect. HardwareRevision returns that
 * recorded value once the handler is configured for measurement. PrepareSamplesProcessors appends
 * Bode-specific processors after the base ones, using the calibration objects obtained earlier.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Testing;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.BaseMidLayer.SamplesProcessors;
using SolbeLor.Bode.Engine.Interfaces;
using SolbeLor.Bode100.Engine.Interfaces;
using SolbeLor.DemoDevice.DemoDevices;
using SolbeLor.DemoDevice.DemoDevices.Configurations;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.ResourceLibrary;
using System;
using System.Threading.Tasks;

namespace SolbeLor.Bode100.MidLayer
{
    internal class Bode100MeasurementTaskHandler : MeasurementTaskHandler<Bode100MeasurementTask>
    {
        // for R1 has to filled (determined from flash)
        // for R2 will be filled from the generic flash loader
        private int hardwareRevision;

        /// <summary>
        /// Before the handler is configured for measurement, the value comes from the calibrator
        /// settings instead of the field.
        /// </summary>
        public override int HardwareRevision => IsConfiguredForMeasurement ? hardwareRevision : DeviceCalibratorSettings.HardwareRevision;
        /// <summary>
        /// Every read of DeviceOption throws, whatever the engine.
        /// </summary>
        public override int DeviceOption => throw new NotSupportedException();

        public Func<MeasurementTaskHandler, MeasurementMode, MeasurementSuiteBase<Bode100DeviceConfiguration, MeasurementTask>> SuiteFactory { get; }

        internal Bode100MeasurementTaskHandler(DeviceInformation device, IInternalEngine<ICommandDefinition> engine, Func<MeasurementTaskHandler, MeasurementMode, MeasurementSuiteBase<Bode100DeviceConfiguration, MeasurementTask>> suiteFactory, ITaskPipeline pipeline = null) : base(device, engine, pipeline)
      => this.SuiteFactory = suiteFactory;

        internal override DeviceCalibrationBase GetDeviceCalibration(IEngine engine)
        {
            try
            {
                DeviceCalibrationBase ret;

                // A test engine takes the R1 path unless its device type is DemoDevice; in that
                // case it goes to the else branch.
                if (engine is IBode100R1Engine || (engine is TestEngine testEngin && testEngin.Device.DeviceType != Tools.Common.Devices.DeviceType.DemoDevice))
                {
                    Bode100R1DeviceCalibration calibration = engine is TestEngine testEngine ? new TestEngineCalibration(testEngine, engine.Flash.Span) : new Bode100R1DeviceCalibration(engine.Flash.Span);
                    // The revision is the sixth serial-number character code minus 66, e.g. 67
                    // gives 1. Bode100R1DeviceCalibration.ReadHardwareRevision uses the same
                    // formula.
                    hardwareRevision = calibration.SerialNumber[5] - 66;
                    ret = calibration;
                }
                else
                {
                    if (engine is IEngine<IDemoDevice<Bode100DemoDeviceConfiguration, Bode100DemoDevice>> demoDeviceEngine)
                    {
                        Bode100DemoDevice device = (Bode100DemoDevice)demoDeviceEngine.Device;
                        // Demo devices report revision 0 and supply their own calibration object.
                        hardwareRevision = 0;
                        ret = (DeviceCalibrationBase)device.DeviceCalibration;
                    }
                    else
                    {
                        // Any other engine is read as an R2 flash image, and the revision comes
                        // from that calibration.
                        Bode100R2DeviceCalibration calibration = new(engine.Flash.Span);
                        hardwareRevision = calibration.HardwareRevision;
                        ret = calibration;
                    }
                }

                return ret;
            }
            catch (Exception ex)
            {
                Log.Write(() => Exceptions.UnhandledException, "Task Handler", LogLevel.Error, null, ex);
                // Shutdown runs on the thread pool and is waited for synchronously. The handler is
                // therefore shut down before the original exception is rethrown with its stack
                // trace.
                Task.Run(async () => await ShutDownAsync().ConfigureAwait(false)).Wait();
                throw;
            }
        }

        internal override InternalCalibrationBase GetInternalCalibration() => new Bode100InternalCalibration(DeviceCalibration);

        internal override void PrepareSamplesProcessors()
        {
            base.PrepareSamplesProcessors();

            // Processor order matters: base processors run first, AC coupling correction is added
            // only for calibrations that request it, and the RMS calculator is appended last. The
            // cast requires InternalCalibration to implement IVRmsCalibration, or it throws
            // InvalidCastException.
            if (DeviceCalibration is Bode100DeviceCalibrationBase calibration && calibration.RequiresAcCouplingCorrection)
                SamplesProcessors.Add(new AcCouplingCorrection(DeviceCalibration));

            SamplesProcessors.Add(new VRmsCalculator((IVRmsCalibration)InternalCalibration));
        }
    }
}
