namespace SolbeLor.Tools.Common.Helper
{
    /// <summary>
    /// Names of the folders the programs keep their data in, below the common application data folder.
    /// </summary>
    public static class CommonPathDefinitions
    {
        public const string CommonAppDataFolder = "SolbeLor";
        public const string CommonBodeFolder = "Bode";
        public const string CommonScpiFolder = "Scpi";
        public const string CommonCalibrationFolder = "Calibration";
        public const string CommonCalibrationDeviceFolder = "DeviceCalibration";
    }
}
