/*
 * Reads embedded resources by fixed manifest names through ResourceHelper, once per property
 * access, since nothing here caches the result. Each name must match its embedded file exactly.
 */
using SolbeLor.BaseCommon;

namespace SolbeLor.EmbeddedDevice.FileResources
{
    internal class Files
    {
        public static byte[] FpgaImage
        {
            get { return SolbeLor.BaseCommon.ResourceHelper.GetBytes<Files>("SolbeLor.EmbeddedDevice.FileResources.Bode500Image.img"); }
        }

        public static string FpgaVersion
        {
            get { return SolbeLor.BaseCommon.ResourceHelper.GetString<Files>("SolbeLor.EmbeddedDevice.FileResources.version.vhd"); }
        }

        public static byte[] TestCalibrationData
        {
            get { return SolbeLor.BaseCommon.ResourceHelper.GetBytes<Files>("SolbeLor.EmbeddedDevice.FileResources.calibration.xml"); }
        }
    }
}
