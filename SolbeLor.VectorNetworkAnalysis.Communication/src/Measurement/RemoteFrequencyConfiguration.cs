/*
 * Derives from FrequencyConfiguration and replaces its frequency and timing properties with plain
 * stored auto-properties, so their values are assigned directly instead of being derived; the
 * constructor passes all three arguments to the base unchanged.
 */
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Measurement;

internal class RemoteFrequencyConfiguration(IReadOnlyDeviceConfiguration setup, IEnumerable<ISamplesProcessor> filters, double fSAdc)
    : FrequencyConfiguration(setup, filters, fSAdc)
{
    public override double IntermediateFrequency { get; protected set; }
    public override double SwitchoverFrequency { get; protected set; }
    internal override int HardwareSettlingTime { get; set; }
    internal override int DetectorTime { get; set; }
    internal override int DetectorMeasurementInterval { get; set; }
}
