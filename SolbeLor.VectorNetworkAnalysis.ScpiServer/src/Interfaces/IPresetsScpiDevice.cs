/*
 * Read-only device presets. They cover the measurement parameter and Z method, the trigger source
 * and mode, the result and impedance formats, the Z0 limits and default, and the data format.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Interfaces
{
	public interface IPresetsScpiDevice
	{
        bool SourceAutoOff { get; }
        MeasurementParameters MeasurementParameter { get; }
        ZMethods ZMethod { get; }
        TriggerSourceOptions TriggerSource { get; }
        bool IsTriggerInContinuousMode { get; }
		
        ResultsFormats ResultsFormat { get; }
        ImpedanceMeasurements ImpedanceMeasurement { get; }
		
        double Z0Maximum { get; }
        double Z0Minimum { get; }
        double Z0Default { get; }

        DataTransmissionFormats DataTransmissionFormat { get; }
        /// <summary>
        /// The set of trigger sources a device accepts, kept apart from the single preset
        /// TriggerSource.
        /// </summary>
        TriggerSourceOptions[] PossibleTriggerSources { get; }
	}
}
