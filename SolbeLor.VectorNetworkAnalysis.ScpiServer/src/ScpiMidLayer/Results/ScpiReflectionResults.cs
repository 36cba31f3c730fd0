using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer.Results;

/// <summary>
/// Represents the Reflection result holder in SCPI server
/// </summary>
class ScpiReflectionResults : ScpiResults
{
    /// <summary>
    /// Constructor of the Reflection results in Bode100
    /// </summary>
    /// <param name="suite">The measurement task settings object</param>
    public ScpiReflectionResults(IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> suite) : base(suite) { }
    
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="results">base folder which provides suite pointer</param>
    public ScpiReflectionResults(ScpiResults results) : base(results) { }
    
    /// <summary>
    /// Transforms the task into a measurement result
    /// </summary>
    /// <param name="task">The measurement task in which data are stored</param>
    /// <returns>reference to the stored data vector</returns>
    protected override IResult ResultTransform(MeasurementTask task) => task.Reflection;
}
