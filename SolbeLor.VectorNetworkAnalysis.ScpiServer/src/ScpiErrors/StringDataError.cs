/*
 * Describes the string data error as a reportable command error numbered -150, with its title read
 * from the ErrorTitles resources. Any device-dependent detail given at construction is passed
 * unchanged to the DeviceErrorOrEvent base.
 */
using System;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors
{
    /// <summary>
    /// -150 "String data error"
    /// </summary>
    public class StringDataError : DeviceErrorOrEvent
    {
        /// <summary>
        /// The detail is optional, so the error can be raised without extra context.
        /// </summary>
        public StringDataError(string deviceDependentInfo = "")
            : base(deviceDependentInfo)
        {
        }

        #region IReportableErrorEvent Members

        public override ErrorOrEvents ErrorType
        {
            get { return ErrorOrEvents.CommandError; }
        }

        public override int ErrorNumber
        {
            get { return -150; }
        }

        public override string Description
        {
            get { return ErrorTitles.StringDataError; }
        }

        #endregion
    }
}
