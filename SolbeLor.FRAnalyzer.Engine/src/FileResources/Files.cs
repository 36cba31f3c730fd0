using SolbeLor.BaseCommon;

namespace SolbeLor.FRAnalyzer.Engine.FileResources
{
    /// <summary>
    /// Provides access to firmware resources for the FRA 3.
    /// </summary>
    internal class Files
    {
        /// <summary>
        /// Gets the firmware data for the FRAnalyzer V3 product.
        /// </summary>
        /// <returns>The firmware as a byte array.</returns>
        public static byte[] FRAnalyzer => ResourceHelper.GetBytes<Files>("SolbeLor.FRAnalyzer.Engine.FileResources.FRAIII.img");
    }
}
