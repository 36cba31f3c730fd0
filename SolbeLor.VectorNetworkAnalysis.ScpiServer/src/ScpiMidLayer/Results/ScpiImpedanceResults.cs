using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer.Results;

/// <summary>
/// Represents the Impedance nuber result holder in SCPI server
/// </summary>
class ScpiImpedanceResults : ScpiResults
{
    /// <summary>
    /// Constructor of the Impedance results in Bode100
    /// </summary>
    /// <param name="suite">The measurement task settings object</param>
    public ScpiImpedanceResults(IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> suite) : base(suite) { }
    
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="results">base folder which provides suite pointer</param>
    public ScpiImpedanceResults(ScpiResults results) : base(results) { }
    
    /// <summary>
    /// Transforms the task into a measurement result
    /// </summary>
    /// <param name="task">The measurement task in which data are stored</param>
    /// <returns>reference to the stored data vector</returns>
    protected override IResult ResultTransform(MeasurementTask task) => task.Impedance;
}
