using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;

namespace SolbeLor.BaseMidLayer.Interfaces
{
    /// <summary>
    /// gives access to all measurement parameters of this frequency point
    /// </summary>
    public interface IFrequencyConfiguration
    {
        /// <summary>
        /// The per-point device configuration these parameters were built from.
        /// </summary>
        IReadOnlyDeviceConfiguration DeviceConfiguration { get; }

        double Frequency { get; }
        ReceiverBandwidth Bandwidth { get; }
        MeasurementAlgorithm Algorithm { get; }
        /// <summary>
        /// Taken from the device, depends on frequency, bandwidth and measurement mode.
        /// </summary>
        double IntermediateFrequency { get; }
        double AdcSamplingFrequency { get; }

    }
}
