/*
 * Runs board-init checks against a Bode500R1Device held in `Device`. InitBodeDevice must run
 * first; until it sets `Device`, the public checks return without doing anything.
 * CheckCommandSpiAndQspi re-initialises the device and reads the FPGA data stream, requiring its
 * first three bytes to be zero. It then queues measurement commands for 2, 100, 84 and 1041
 * samples and compares chosen bytes of each read buffer with expected values, logging Ok or NotOk.
 * CheckStatusSpi sends a status query, an LED command and a second status query, and Dispose
 * releases the device.
 */
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.EmbeddedDevice;
using SolbeLor.EmbeddedDevice.Commands;
using SolbeLor.EmbeddedDevice.Data;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Embedded.Helper.Properties;

namespace SolbeLor.Embedded.BoardInit;
internal class FpgaCheck : IDisposable
{
    #region Properties
    /// <summary>
    /// Set only by InitBodeDevice; every internal entry point tests it for null before using the
    /// device.
    /// </summary>
    private Bode500R1Device Device { get; set; }
    #endregion

    #region Initialization
    internal FpgaCheck()
    {
        Log.Write(() => Resources.FpgaCheck_Header);
    }
    #endregion

    #region Public methods
    public void Dispose()
    {
        // Device is null if InitBodeDevice was never called or if its construction failed.
        Device?.Dispose();
    }
    #endregion

    #region Internal methods
    internal void InitBodeDevice()
    {
        // The loop bound `i <= 3` gives four attempts. Any exception from construction or Init is
        // logged as a warning and the next attempt starts. The first attempt that completes hits
        // `break`. `Device` is assigned before `Init` runs, so after a failing `Init` it still
        // refers to that instance.
        for (int i = 0; i <= 3; i++)
        {
            try
            {
                Device = new Bode500R1Device();
                Device.Init();
            }
            catch (Exception e)
            {
                Log.Write(() => $"{Resources.FpgaCheck_InitError} {e}", ILogger.DEFAULT_CATEGORY, LogLevel.Warning);
                continue;
            }
            break;
        }
    }

    internal void ProgramFirmware()
    {
        if (Device is null) return;
        Log.Write(() => Resources.FpgaCheck_StartPrograming);
        // Passes an empty callback, so nothing is reported while programming runs.
        Device.ProgramEngine(s => { }, null);
        Log.Write(() => Resources.FpgaCheck_ProgramingFpgaDone);
        Thread.Sleep(10);
    }

    internal bool FirmwareAlreadyProgrammed()
    {
        // Returns false when no device exists, so callers cannot tell "no device" from "not
        // programmed".
        return Device != null && Device.IsProgrammed;
    }

    internal async Task CheckCommandSpiAndQspi()
    {
        Log.Write(() => Resources.FpgaCheck_CommandHeader);
        if (Device is null) return;
        // The buffer has the same size as a measurement read, and QRead fills it from the FPGA
        // data stream.
        int readDataLength = CommonBode500Definitions.MeasurementDataReadBufferSize;
        var data = new byte[readDataLength];
        Device.Init();
        Log.Write(() => Resources.FpgaCheck_MemoryEmpty);
        // Reads one package from the start of the stream and prints its first 128 bytes. If
        // `FpgaData` is null, `data` stays all zero and the check below passes.
        QRead(ref data, 1);

        // Only bytes 0 to 2 are checked. Any nonzero byte logs an error and skips all the
        // measurement checks that follow.
        if (data[0] != 0x00 || data[1] != 0x00 || data[2] != 0x00)
        {
            Log.Write(() => Resources.FpgaCheck_ErrorByteCheck, ILogger.DEFAULT_CATEGORY, LogLevel.Error);
            return;
        }

        Log.Write(() => Resources.FpgaCheck_Command2Samples);
        RunMeasurementCommand(2);
        // Passing 128 prints the first 128 bytes of this buffer. A failed read returns an empty
        // array, which CheckByteArray reports as NotOk.
        data = await ReadMeasurementDataAsync(128).ConfigureAwait(false);
        // Expected values pair with positions by index: data[0], data[1] and data[2] must be 0x00,
        // data[7] must be 0x02 and data[20] must be 0x00.
        Log.Write(() => Resources.FpgaCheck_ByteCheck + " " + CheckByteArrayString(data, [0x00, 0x00, 0x00, 0x02, 0x00], [0, 1, 2, 7, 20]));
        Log.Write(() => Resources.FpgaCheck_Command100Samples);
        RunMeasurementCommand(100);
        data = await ReadMeasurementDataAsync().ConfigureAwait(false);
        Log.Write(() => Resources.FpgaCheck_ByteCheck + " " + CheckByteArrayString(data, [0x02, 0x00, 0x00, 0x54, 0x04, 0x00, 0x00, 0x10], [0, 1, 2, 7, 512, 513, 514, 519]));
        Log.Write(() => Resources.FpgaCheck_Command84Samples);
        RunMeasurementCommand(84);
        data = await ReadMeasurementDataAsync().ConfigureAwait(false);
        Log.Write(() => Resources.FpgaCheck_ByteCheck + " " + CheckByteArrayString(data, [0x06, 0x00, 0x00, 0x54, 0x00], [0, 1, 2, 7, 512]));
        Log.Write(() => Resources.FpgaCheck_Command1041Samples);
        RunMeasurementCommand(1041);
        // Waits 2 ms before reading the 1041-sample result. That result is read twice, and each
        // buffer is checked against its own positions.
        await Task.Delay(2).ConfigureAwait(false);
        data = await ReadMeasurementDataAsync().ConfigureAwait(false);
        Log.Write(() => Resources.FpgaCheck_ByteCheck + " " + CheckByteArrayString(data, [0x08, 0x00, 0x00, 0x54, 0x0A, 0x54, 0x0C, 0x54], [0, 1, 2, 7, 512, 519, 1024, 1031]));
        data = await ReadMeasurementDataAsync().ConfigureAwait(false);
        // Positions 2560 and 2561 must lie inside the read buffer, or the index check fails and
        // NotOk is logged.
        Log.Write(() => Resources.FpgaCheck_ByteCheck + " " + CheckByteArrayString(data, [0x18, 0x54, 0x1A, 0x54, 0x00, 0x00], [0, 7, 512, 519, 2560, 2561]));
    }

    internal void CheckStatusSpi()
    {
        Log.Write(() => Resources.FpgaCheck_StatusHeader);
        if (Device is null) return;
        RunGetStatusCommand();
        RunSetLedConfig();
        RunGetStatusCommand();
    }

    internal void SetDeviceLedColorFormSettings()
    {
        if (Device is null) return;
        var setLedCommand = new SetLedCommand();
        var ledConfiguration = SettingsContainer.Deserialize(false).LedConfiguration;
        ledConfiguration.UpdateLedData(setLedCommand.LedData);
        // 0x32 is 50, the same on and off time that RunSetLedConfig uses.
        setLedCommand.LedData.PowerLedOnTime = 0x32;
        setLedCommand.LedData.PowerLedOffTime = 0x32;
        Device.WriteCommand(setLedCommand);
        Log.Write(() => Resources.FpgaCheck_SetLedPowerStatus + " " + ledConfiguration.StatusLedColor);
    }
    #endregion

    #region Private methods
    /// <summary>
    /// Walks `positions` and advances `i` in step, so `array[i]` is the value expected at
    /// `data[positions[i]]`. It returns false at the first mismatch and logs the index and both
    /// values. A position beyond `data`, or an `array` shorter than `positions`, is caught as
    /// IndexOutOfRangeException and also yields false. Empty `positions` yields true.
    /// </summary>
    private static bool CheckByteArray(byte[] data, byte[] array, int[] positions)
    {
        int i = 0;
        try
        {
            foreach (int p in positions)
            {
                if (data[p] != array[i])
                {
                    Log.Write(() => $"data[{p}] != array[{i}] -> {data[p]} != {array[i]}");
                    return false;
                }

                i++;
            }
        }
        catch (IndexOutOfRangeException) { return false; }
        return true;
    }

    private static string CheckByteArrayString(byte[] data, byte[] array, int[] positions)
    {
        return CheckByteArray(data, array, positions) ? Resources.Ok : Resources.NotOk;
    }

    /// <summary>
    /// Does not work for set spi or qspi status commands! 
    /// Use RunGetStatusCommand(), RunSetLedConfig(), RunGetStatusCommand() instead!
    /// </summary>
    /// <param name="nrOfSamples"></param>
    private void RunMeasurementCommand(int nrOfSamples)
    {
        if (Device is null) return;

        // GetBytes gives the four bytes of the count in machine byte order. On little-endian, 1041
        // (0x411) becomes 0x11, 0x04, 0x00, 0x00 in bytes 3 to 6. Bytes 1 and 2, and everything
        // past byte 6, stay zero.
        var bytes = BitConverter.GetBytes(nrOfSamples);
        var command = new byte[CommonBode500Definitions.MeasurementQueueSize];
        command[0] = CommonBode500Definitions.MeasurementQueueCommandType;
        command[1] = 0x00;
        command[2] = 0x00;
        command[3] = bytes[0];
        command[4] = bytes[1];
        command[5] = bytes[2];
        command[6] = bytes[3];
        Device.WriteMeasurement(command);
    }

    private async Task<byte[]> ReadMeasurementDataAsync(int printBytes = 0)
    {
        // The token cancels the read after 1000 ms.
        using var readDataCancellationTokenSource = new CancellationTokenSource(1000);
        var buffer = new byte[CommonBode500Definitions.MeasurementDataReadBufferSize];
        var bytesRead = await Device.ReadMeasurementDataAsync(buffer, readDataCancellationTokenSource.Token).ConfigureAwait(false);
        // The read counts as failed if no bytes arrived or the token had already fired, even when
        // some bytes were read.
        if (bytesRead <= 0 || readDataCancellationTokenSource.IsCancellationRequested)
        {
            Log.Write(() => $"{Resources.FpgaCheck_ErrorReadAsync} Bytes Read: {bytesRead} Cancellation({readDataCancellationTokenSource.IsCancellationRequested})", ILogger.DEFAULT_CATEGORY, LogLevel.Error);
            return [];
        }

        if (printBytes > 0)
        {
            Helper.Array.PrintLine(buffer, string.Format(Resources.FpgaCheck_PrintBytesLine, bytesRead, printBytes), false, false, false, printBytes);
        }

        // Returns the whole buffer, not just `bytesRead` bytes, so positions past the data
        // actually read are still compared.
        return buffer;
    }

    private void RunGetStatusCommand()
    {
        if (Device is null) return;
        var result = Device.WriteCommand(new GetStatusCommand());
        if (!result.OperationOk)
        {
            Log.Write(() => Resources.FpgaCheck_ErrorGetStatus, ILogger.DEFAULT_CATEGORY, LogLevel.Error);
            return;
        }

        Log.Write(() => Resources.FpgaCheck_GetStatusOk);
    }

    private void RunSetLedConfig()
    {
        // `data` only holds a copy of the LED settings for printing. The command sends its own
        // LedData.
        var data = new byte[LedData.Length];
        var setLedCommand = new SetLedCommand();
        setLedCommand.LedData.PowerLedColor = System.Drawing.Color.Green;
        setLedCommand.LedData.PowerLedOnTime = 50;
        setLedCommand.LedData.PowerLedOffTime = 50;
        setLedCommand.LedData.WriteRawData(data);
        Helper.Array.Print(data, Resources.FpgaCheck_LedConfig);
        var result = Device.WriteCommand(setLedCommand);
        if (!result.OperationOk)
        {
            Log.Write(() => Resources.FpgaCheck_ErrorGetStatus, ILogger.DEFAULT_CATEGORY, LogLevel.Error);
            return;
        }

        Log.Write(() => Resources.FpgaCheck_GetStatusOk);
    }

    /// <summary>
    /// Each pass seeks to offset 0, so repeated passes re-read the same start of the stream into
    /// the same buffer. Exceptions are logged and not rethrown, which leaves `buffer` as it was.
    /// </summary>
    private void QRead(ref byte[] buffer, int read4KPackages = 10, int printBytes = 128)
    {
        try
        {
            if (Device.FpgaData is not null)
            {
                for (var i = 0; i < read4KPackages; i++)
                {
                    Device.FpgaData.Seek(0, SeekOrigin.Begin);
                    var length = Device.FpgaData.Read(buffer, 0, buffer.Length);
                    Helper.Array.PrintLine(buffer, string.Format(Resources.FpgaCheck_QRead, length, buffer.Length, printBytes), false, false, false, printBytes);
                }
            }
        }
        catch (Exception e)
        {
            Log.Write(() => Resources.FpgaCheck_ErrorQRead + " " + e.Message, ILogger.DEFAULT_CATEGORY, LogLevel.Error);
        }
    }
    #endregion
}
