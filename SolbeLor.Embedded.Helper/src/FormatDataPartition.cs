using SolbeLor.Embedded.Helper.Common;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Tools.Common.Logging;
using System;

namespace SolbeLor.Embedded.Helper
{
    /// <summary>
    /// Handles resetting <see cref="DeviceOperations.DataPartition"/>
    /// </summary>
    public static class FormatDataPartition
    {
        /// <summary>
        /// Environment variable related to reset of Data Partition
        /// </summary>
        private static readonly string environmentVariable = "data_reset";

        /// <summary>
        /// Sets <see cref="environmentVariable"/>
        /// <exception cref="ArgumentNullException">/exec is null or empty</exception>
        /// <exception cref="Exception">cmd failed or an exception was thrown</exception>
        /// </summary>
        public static void Execute()
        {
            // Writes data_reset=true to the firmware environment via fw_setenv; the data partition
            // is reset on next boot, not immediately, and failures surface from Shell.Ash.
            Shell.Ash($"fw_setenv {environmentVariable} {bool.TrueString.ToLower()}");
        }
    }
}
