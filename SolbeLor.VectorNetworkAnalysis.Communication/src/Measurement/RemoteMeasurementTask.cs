/*
 * Measurement task whose command definition update ignores the hardware revision and does nothing.
 */
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Measurement;

public class RemoteMeasurementTask : MeasurementTask
{
    public override void UpdateCommandDefinition(int hardwareRevision)
    { }
}
