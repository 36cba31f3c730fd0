/*
 * Describes the error for string data used where it is not allowed, reported as a command error
 * numbered -158. The title comes from ErrorTitles, and any device-dependent detail is handed to
 * the DeviceErrorOrEvent base.
 */
using System;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors
{
    /// <summary>
    /// -158 "String data not allowed"
    /// </summary>
    public class StringNotAllowedError : DeviceErrorOrEvent
    {
        public StringNotAllowedError(string deviceDependentInfo = "")
            : base(deviceDependentInfo)
        {
        }

        #region IReportableErrorEvent Members

        public override ErrorOrEvents ErrorType
        {
            get { return ErrorOrEvents.CommandError; }
        }

        /// <summary>
        /// This sits in the same -15x range as StringDataError (-150), and both are command errors.
        /// </summary>
        public override int ErrorNumber
        {
            get { return -158; }
        }

        public override string Description
        {
            get { return ErrorTitles.StringNotAllowed; }
        }

        #endregion
    }
}
