using SolbeLor.BaseCommon;

namespace SolbeLor.Bode100.Engine.FileResources
{
    /// <summary>
    /// Embedded firmware for revision 2 and the version it is expected to report.
    /// </summary>
    internal class Files
    {
        /// <summary>
        /// Bode 100 Revision 2 firmware image
        /// </summary>
        /// <returns>firmware file as byte array</returns>
        public static byte[] Bode100R2 => ResourceHelper.GetBytes<Files>("SolbeLor.Bode100.Engine.FileResources.Bode100Revision2.img");

        /// <summary>
        /// Version number of the newest firmware version for this device type
        /// </summary>
        public static uint CurrentFirmwareVersion => 27;
    }
}
