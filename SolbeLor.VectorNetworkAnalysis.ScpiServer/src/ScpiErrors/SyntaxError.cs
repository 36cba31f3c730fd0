/*
 * Describes the generic syntax error, reported as a command error numbered -102 with its title
 * from ErrorTitles. Optional device-dependent detail goes to the DeviceErrorOrEvent base.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors
{
    /// <summary>
    /// -102 "Syntax error"
    /// </summary>
    public class SyntaxError : DeviceErrorOrEvent
    {
        public SyntaxError(string deviceDependentInfo = "")
            : base(deviceDependentInfo)
        {
        }

        #region IReportableErrorEvent Members

        /// <summary>
        /// This is the same error class as the string errors -150 and -158.
        /// </summary>
        public override ErrorOrEvents ErrorType
        {
            get { return ErrorOrEvents.CommandError; }
        }

        public override int ErrorNumber
        {
            get { return -102; }
        }

        public override string Description
        {
            get { return ErrorTitles.SyntaxError; }
        }

        #endregion
    }
}
