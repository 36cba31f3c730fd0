/*
 * Supplies IPresetsScpiDevice preset values for gain/phase measurement with the S11 external
 * coupler Z method, an internal trigger that is not in continuous mode, linear magnitude results,
 * Z impedance and ASCII data transfer.
 */
using System;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Settings
{
    internal class PresetsFraneo800 : IPresetsScpiDevice
    {
        public bool SourceAutoOff => true;

        public MeasurementParameters MeasurementParameter => MeasurementParameters.GainPhase;

        public ZMethods ZMethod => ZMethods.S11ExternalCoupler;

        public TriggerSourceOptions TriggerSource => TriggerSourceOptions.Internal;

        public bool IsTriggerInContinuousMode => false;

        public ResultsFormats ResultsFormat => ResultsFormats.MagnitudeLinear;

        public ImpedanceMeasurements ImpedanceMeasurement => ImpedanceMeasurements.Z;

        /// <summary>
        /// Reading Z0Maximum, Z0Minimum or Z0Default throws NotSupportedException, so code that
        /// takes this preset must not query Z0 limits or the default.
        /// </summary>
        public double Z0Maximum => throw new NotSupportedException();
        
        public double Z0Minimum => throw new NotSupportedException();

        public double Z0Default => throw new NotSupportedException();

        public DataTransmissionFormats DataTransmissionFormat => DataTransmissionFormats.Ascii;

        /// <summary>
        /// A new array is built on each read, with the same two trigger sources as PresetsBode100.
        /// </summary>
        public TriggerSourceOptions[] PossibleTriggerSources => new []
            {
                TriggerSourceOptions.Internal,
                TriggerSourceOptions.Bus
            };
    }
}
