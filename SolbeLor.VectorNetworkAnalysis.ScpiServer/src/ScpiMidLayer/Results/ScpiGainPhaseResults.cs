using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer.Results
{
    /// <summary>
    /// class for gain phase measurement results (only for scpi server usage!)
    /// </summary>
    internal class ScpiGainPhaseResults : ScpiResults
    {
        #region public methods

        /// <summary>
        /// class for gain phase measurement results (only for scpi server usage!)
        /// </summary>
        /// <param name="suite">measurement suite which is used for ranges</param>
        public ScpiGainPhaseResults(IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> suite) : base(suite)
        {
        }
        #endregion

        #region protected methods

        /// <inheritdoc cref="ScpiResults.ResultTransform"/>
        protected override IResult ResultTransform(MeasurementTask task)
        {
            // Used for both gain-phase and S21 measurements.
            return task.GainPhase;
        }
        #endregion
    }
}
