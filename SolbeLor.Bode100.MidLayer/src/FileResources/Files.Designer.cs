namespace SolbeLor.Bode100.MidLayer.FileResources {
    using SolbeLor.BaseCommon;
    
    /// <summary>
    ///   Provides access to the embedded calibration file resources.
    /// </summary>
    internal class Files {
        /// <summary>
        ///   Gets the embedded calibration image for R1 devices.
        /// </summary>
        public static byte[] CalibrationR1 =>
            ResourceHelper.GetBytes<Files>("SolbeLor.Bode100.MidLayer.FileResources.CalibrationR1.bin");

        /// <summary>
        ///   Gets the embedded calibration image for R2 devices.
        /// </summary>
        public static byte[] CalibrationR2 =>
            ResourceHelper.GetBytes<Files>("SolbeLor.Bode100.MidLayer.FileResources.CalibrationR2.bin");
    }
}
