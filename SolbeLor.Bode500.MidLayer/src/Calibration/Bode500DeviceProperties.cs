/*
 * Holds the device identification strings and frequency limits used as calibration data, each
 * wrapped in a calibration value object that carries a pattern or unit, numeric bounds and a
 * description. DefaultInitialization assigns all eight properties in one pass and overwrites
 * anything set before, so reading them after it always gives the factory defaults.
 */
using SolbeLor.BaseMidLayer.Calibration.Serialization;

namespace SolbeLor.Bode500.MidLayer.Calibration;

public class Bode500DeviceProperties
{
    #region Properties
    //Information
    public CalibrationInformationValue DeviceType { get; set; }
    public CalibrationInformationValue DeviceRevision { get; set; }
    public CalibrationInformationValue DeviceSerial { get; set; }
    public CalibrationInformationValue BoardSerial { get; set; }
    public CalibrationValue NominalQuartzFrequency { get; set; }
    public CalibrationValue MaxAFFrequency { get; set; }
    public CalibrationValue MinRFFrequency { get; set; }
    public CalibrationValue MinLinearPathFrequency { get; set; }
    #endregion

    #region Methods

    /// <summary>
    /// Initializes the object with default calibration data
    /// </summary>
    public void DefaultInitialization()
    {
        // Each alternative is anchored with ^ and $, so the pattern accepts exactly three whole
        // strings, the default among them, and rejects any text before or after them.
        DeviceType = new CalibrationInformationValue("Bode 500", "Bode 500",
            @"^Bode (1|5)00$|^FRANEO 800$", "Device Type String");

        // Only uppercase hex digits match, so "0x5A" passes and "0x5a" fails; for 0x50 the high
        // nibble is 5 and the low nibble is 0.
        DeviceRevision = new CalibrationInformationValue("0x50", "0x50",
            @"^0x[0-9A-F]{2}$",
            "DeviceRevision identifier (hexadecimal number, 0x50 for Bode 500). The DeviceRevision can be split in the high nibble (DeviceDefinition) and the low nibble (HardwareRevision).");

        DeviceSerial = new CalibrationInformationValue(string.Empty, string.Empty, @"^\d{9}$",
            "Serial number of the device (9 digit numeric number)");

        BoardSerial = new CalibrationInformationValue(string.Empty, string.Empty, @"^\d{9}$",
            "Serial number of the board (9 digit numeric number)");

        NominalQuartzFrequency = new CalibrationValue(32000000.0, 32000000.0, "Hz", 1000000.0,
            100000000.0, "'fQnom' Nominal quartz frequency");

        // Uses the same numbers as MinRFFrequency (210000 Hz, bounds 1000 to 300000), so by
        // default both limits sit at the same frequency.
        MaxAFFrequency = new CalibrationValue(210000.0, 210000.0, "Hz", 1000.0, 300000.0,
            "Maximum frequency in AF range");

        MinRFFrequency = new CalibrationValue(210000.0, 210000.0, "Hz", 1000.0, 300000.0,
            "Minimum frequency in RF range");

        MinLinearPathFrequency = new CalibrationValue(10000000, 10000000, "Hz", 0.0, 450000000,
            "Minimum frequency for linear path");
    }
    #endregion
}
