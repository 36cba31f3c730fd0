/*
 * Specializes the generic measurement task handler for the Bode 500. It reports the hardware
 * revision of the R1 device and reads three sensor temperatures from it. It also creates the Bode
 * 500 device calibration and appends AC-coupling correction and RMS voltage calculation to the
 * samples processors.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.BaseMidLayer.SamplesProcessors;
using SolbeLor.EmbeddedDevice;
using SolbeLor.EmbeddedDevice.Interfaces;

namespace SolbeLor.Bode500.MidLayer
{
    internal class Bode500MeasurementTaskHandler : MeasurementTaskHandler<Bode500MeasurementTask>
    {
        public override int HardwareRevision => Bode500R1Device.Revision;

        /// <summary>
        /// The temperatures are read synchronously and wrapped in a completed task; when the engine
        /// has no Bode500R1Device, every entry stays 0.0.
        /// </summary>
        public override Task<Dictionary<SensorType, Double>> GetSensorTemperaturesAsync()
        {
            Double sensorCpuTemperature      = 0.0;
            Double sensorAmbientTemperature  = 0.0;
            Double sensorChassisTemperature  = 0.0;


            IEmbeddedDevice? device = (Engine as IEngine<IEmbeddedDevice>)?.Device;
            if (device is Bode500R1Device bodeDevice)
            {
                var result = bodeDevice.ReadSensorTemperatures();
                sensorCpuTemperature        = result.Item1;
                sensorAmbientTemperature    = result.Item2;
                sensorChassisTemperature    = result.Item3;

            }

            // The ambient reading is stored under the ADC key.
            Dictionary<SensorType, Double> resultList = new Dictionary<SensorType, Double>()
            {
                { SensorType.CPU, sensorCpuTemperature },
                { SensorType.ADC, sensorAmbientTemperature },
                { SensorType.Chassis, sensorChassisTemperature }
            };


            return Task.FromResult(resultList);
        }

        /// <summary>
        /// Reading the device option always throws NotSupportedException.
        /// </summary>
        public override int DeviceOption => throw new NotSupportedException();

        #region Constructor

        public Bode500MeasurementTaskHandler(DeviceInformation device, IInternalEngine<ICommandDefinition> engine, ITaskPipeline? pipeline = null)
            : base(device, engine, pipeline) { }

        #endregion
        
        #region Internal Methods

        /// <summary>
        /// The `as` cast passes null to the calibration when the engine is not an embedded-device
        /// engine.
        /// </summary>
        internal override DeviceCalibrationBase GetDeviceCalibration(IEngine engine)
            => new Bode500DeviceCalibration(engine as IEngine<IEmbeddedDevice>, false);

        /// <summary>
        /// The two Bode 500 processors are appended after the base processors, AC-coupling
        /// correction first. The calibration must also implement IVRmsCalibration, or the cast
        /// throws.
        /// </summary>
        internal override void PrepareSamplesProcessors()
        {
            base.PrepareSamplesProcessors();
            SamplesProcessors.Add(new AcCouplingCorrection(DeviceCalibration));
            SamplesProcessors.Add(new VRmsCalculator((IVRmsCalibration)DeviceCalibration));
        }

        #endregion
    }
}
