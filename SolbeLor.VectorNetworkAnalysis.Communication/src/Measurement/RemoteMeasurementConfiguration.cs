/*
 * Settable data object that carries the measurement mode, suite id, sequence number and device
 * configuration; DeviceConfiguration is null-forgiven, so callers must assign it before reading
 * it.
 */
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Measurement;

public class RemoteMeasurementConfiguration
{
    public MeasurementMode MeasurementMode { get; set; }
    public Guid MeasurementSuiteId { get; set; }
    public int SequenceNumber { get; set; }
    public ReadOnlyDeviceConfiguration DeviceConfiguration { get; set; } = null!;
}
