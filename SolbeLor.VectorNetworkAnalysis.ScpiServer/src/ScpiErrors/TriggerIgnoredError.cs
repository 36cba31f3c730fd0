/*
 * Describes the trigger ignored error, numbered -211 with its title from ErrorTitles. Unlike the
 * string and syntax errors, it is classed as an execution error; optional detail goes to the
 * DeviceErrorOrEvent base.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors
{
    /// <summary>
    /// -211 "Trigger ignored"
    /// </summary>
    public class TriggerIgnoredError : DeviceErrorOrEvent
    {
        public TriggerIgnoredError(string deviceDependentInfo = "")
            : base(deviceDependentInfo)
        {
        }

        #region IReportableErrorEvent Members

        public override ErrorOrEvents ErrorType
        {
            get { return ErrorOrEvents.ExecutionError; }
        }

        /// <summary>
        /// Number -211 goes with the ExecutionError type above, just as -102 to -158 go with
        /// CommandError.
        /// </summary>
        public override int ErrorNumber
        {
            get { return -211; }
        }

        public override string Description
        {
            get { return ErrorTitles.TriggerIgnored; }
        }

        #endregion
    }
}
