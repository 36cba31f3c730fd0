using System.IO;

namespace SolbeLor.BaseCommon;

internal static class CommonBode500Definitions
{
    /// <summary>
    /// One block of measurement data: an 8-byte header (status, command index, detector values,
    /// value count) and 84 pairs of 3-byte channel values.
    /// </summary>
    public const int MeasurementBlockSize = 512;

    /// <summary>
    /// One measurement command: 7 header bytes (report id, command index, command time) and 30
    /// hardware configuration bytes.
    /// </summary>
    public const int MeasurementQueueSize = 37;

    /// <summary>
    /// Report id of a measurement command, the command code that makes the device deliver data.
    /// </summary>
    public const byte Bsp1ReportIndex = 0x03;

    public const uint MinCommandTime = 10;
    public const uint MaxCommandTime = ushort.MaxValue;

    /// <summary>
    /// The calibration is a file; this is the length the flash data check would look at.
    /// </summary>
    public const int CalibrationBufferSize = 0x400;

    public static readonly string BoardSerialNumberFile = Path.Combine(CommonBodeDefinitions.PathToVariablesFolder, "boardserialnumber");

    /// <summary>
    /// Board serial number of a board that has none written yet ("-" as in DeviceInformation).
    /// </summary>
    public const string InitializationBoardSerialNumber = "-";

    /// <summary>
    /// The first analyzer suite version that handles the Bode 500 configuration with offset correction.
    /// </summary>
    public static readonly Version MinimalBASVersion = new(3, 53, 3376);
}
