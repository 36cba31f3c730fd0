namespace SolbeLor.FtdiDevice;

/// <summary>
/// Settings of the FTDI chip and of the FPGA programming and command handshake through it. Times
/// are in milliseconds. The CBUS pin masks are the value bits of the CBUS bit-bang mode.
/// </summary>
internal static class CommonFtdiDefinitions
{
    public static readonly int HardwareTimeout = 1000;
    public static readonly int HardwareResponseTimout = 2000;
    public static readonly int AuxMeasurementHardwareTimeout = 2000;
    public static readonly int CommandStopTime = 50;
    public static readonly int FlashProgrammingTime = 100;
    public static readonly int PostProgrammingDelay = 1000;
    public static readonly uint ReadTimeout = 1000;
    public static readonly uint WriteTimeout = 1000;
    public static readonly byte LatencyTimer = 2;

    /// <summary>Version response: a leading byte and the version in bytes 1 to 3.</summary>
    public static readonly int ReadVersionBufferSize = 4;
    public static readonly uint StatusCheckBufferSize = 64;
    public static readonly uint CalibrationBufferBlockSize = 64;
    public static readonly uint AuxMeasurementSamples = 100;

    /// <summary>Bytes of one prepared measurement command.</summary>
    public static readonly int GroundLoopBufferPackageSize = 32;

    public static readonly uint UsbTransferSizeProgramming = 4096;
    public static readonly uint UsbTransferSizeWorking = 65536;
    public static readonly uint ProgrammingPulseBaudrate = 9600;
    public static readonly uint ProgrammingBaudrate = 3000000;
    public static readonly uint WorkingBaudrate = 3000000;
    public static readonly ushort FtcLinuxVcpBaseCode = 0x0100;

    // FT_Purge masks.
    public static readonly uint FtPurgeRx = 1;
    public static readonly uint FtPurgeTx = 2;

    // Port A: all pins input to read the FPGA state, all pins output to write the image.
    public static readonly byte PortABitBangMaskInput = 0x00;
    public static readonly byte PortABitBangMaskOutput = 0xFF;
    public static readonly byte PortAInputBitBangBitMode = 0x01;
    public static readonly byte FtOutAsynchronousBitMode = 0x01;
    public static readonly byte BitBangFpgaProgrammingDonePortA = 0x04;
    public static readonly byte BitBangNiosCheckMask = 0x08;
    public static readonly byte BitBangNiosCheckValue = 0x08;

    // CBUS bit-bang mode and its pins: data stop (CBUS5), data-collector stop (CBUS6), FPGA
    // configuration (CBUS8) and programming pulse (CBUS9).
    public static readonly byte CbusConfigLow = 0x20;
    public static readonly byte CbusDevStopPinMask = 0x01;
    public static readonly byte CbusDcStopPinMask = 0x02;
    public static readonly byte CbusProgrammingPinMask = 0x04;
    public static readonly byte CbusProgPulsePinMask = 0x08;

    /// <summary>The first byte of a firmware download.</summary>
    public static readonly byte FirmwareStartCommand = 0x01;
    public static readonly string FirmwareFileExtension = ".img";
}
