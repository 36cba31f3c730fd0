using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer.Results
{
    /// <summary>
    /// Class for admittance measurement results (only for scpi server usage!).
    /// </summary>
    internal class ScpiAdmittanceResults : ScpiResults
    {
        #region Public elements

        /// <summary>
        /// Initializes a new instance of the <see cref="ScpiAdmittanceResults"/> class.
        /// </summary>
        /// <inheritdoc cref="ScpiResults(IMeasurementSuite{DeviceConfigurationBase, MeasurementTask})"/>
        public ScpiAdmittanceResults(IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> suite) : base(suite)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScpiAdmittanceResults"/> class.
        /// </summary>
        /// <inheritdoc cref="ScpiResults(ScpiResults)"/>
        public ScpiAdmittanceResults(ScpiResults results) : base(results)
        {
        }

        #endregion

        #region Protected elements

        /// <summary>
        /// Returns admittance of <paramref name="task"/>.
        /// </summary>
        /// <inheritdoc cref="ScpiResults.ResultTransform(MeasurementTask)"/>
        protected override IResult ResultTransform(MeasurementTask task)
        {
            // Picks the admittance view of each task; the base class applies this per measured
            // task.
            return task.Admittance;
        }

        #endregion
    }
}
