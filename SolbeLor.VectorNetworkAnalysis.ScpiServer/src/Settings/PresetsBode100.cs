/*
 * Supplies fixed preset values through IPresetsScpiDevice: the S11 parameter with the P1
 * reflection Z method, an internal trigger that is not in continuous mode, linear magnitude
 * results, Z impedance and ASCII data transfer. The Z0 maximum, minimum and default come from
 * BaseCommon.CommonDefinitions and are not fixed here.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Settings
{
    public class PresetsBode100 : IPresetsScpiDevice
    {
        public bool SourceAutoOff => true;

        public MeasurementParameters MeasurementParameter => MeasurementParameters.S11;

        public ZMethods ZMethod => ZMethods.P1Reflection;

        public TriggerSourceOptions TriggerSource => TriggerSourceOptions.Internal;

        public bool IsTriggerInContinuousMode => false;

        public ResultsFormats ResultsFormat => ResultsFormats.MagnitudeLinear;

        public ImpedanceMeasurements ImpedanceMeasurement => ImpedanceMeasurements.Z;

        public double Z0Maximum => BaseCommon.CommonDefinitions.MaxNominalImpedanceZ0;

        public double Z0Minimum => BaseCommon.CommonDefinitions.MinNominalImpedanceZ0;

        public double Z0Default => BaseCommon.CommonDefinitions.DefaultNominalImpedanceZ0;

        public DataTransmissionFormats DataTransmissionFormat => DataTransmissionFormats.Ascii;

        /// <summary>
        /// A new array is built on each read, so a caller that changes it leaves the preset
        /// untouched; Bus is the only option offered besides Internal.
        /// </summary>
        public TriggerSourceOptions[] PossibleTriggerSources => new []
            {
                TriggerSourceOptions.Internal,
                TriggerSourceOptions.Bus
            };
    }
}
