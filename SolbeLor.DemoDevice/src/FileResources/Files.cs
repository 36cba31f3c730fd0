namespace SolbeLor.DemoDevice.FileResources
{
    using System.Linq;
    using System.Text;

    // ReSharper disable once UnusedMember.Global
    // ReSharper disable once CheckNamespace
    /// <summary>
    /// Files that is needed to compile.
    /// </summary>
    /// <remarks>
    /// For example, all configurations files.
    /// </remarks>
    public class Files
    {
        /// <summary>Gets the calibration demo device used to recall all error terms</summary>
        /// <value>The demo device read from a binary file.</value>
        public static byte[] CalibrationDemoDevice => BaseCommon.ResourceHelper.GetBytes<Files>(
            "SolbeLor.DemoDevice.FileResources.CalibrationDemoDevice.bin");
    }
}
