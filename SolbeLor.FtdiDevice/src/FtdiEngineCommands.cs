using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

using SolbeLor.FtdiDevice.FtdiWin;

namespace SolbeLor.FtdiDevice;

internal abstract partial class FtdiEngineCommands<TDevice> : IEngineCommands
    where TDevice : FtdiUsbDevice<TDevice>, new()
{
    private readonly bool isTestEngine;
    private readonly FtdiEngine<TDevice> engine;
    private Stopwatch? programmingStopwatch;
    private long programmingRuns;
    private long delayProgrammingRuns;
    private long maxProgrammingRuns;
    private long currentProgrammingRun;
    private byte cbusState;

    protected FtdiEngineCommands(FtdiEngine<TDevice> engine)
    {
        this.engine = engine;
        isTestEngine = engine.SerialNumber.Contains(CommonDefinitions.GenericTestDeviceSerialNumber);
    }

    public abstract int FlashMemorySize { get; }
    public abstract byte[] FirmwareFromResource { get; }

    public IEngine? Engine => engine;
    public event EventHandler<EventArgs<double>>? ProgrammingStatusUpdate;

    /// <summary>
    /// This is integer division of flash size by block size, so a partial trailing block is never
    /// written.
    /// </summary>
    public int NumberOfFlashBlocks => (int)(FlashMemorySize / CommonFtdiDefinitions.CalibrationBufferBlockSize);

    public virtual uint? ExpectedFirmwareVersion => null;

    public uint ReadFirmwareVersion()
    {
        // The streams are reset without restarting collectors, so the version response is not
        // consumed by a data collector.
        Reset(false, false, false);
        Thread.Sleep(50);
        SendCommandType(EngineCommand.ReadFirmwareVersion);

        engine.CancellationTokenSource.CancelAfter(CommonFtdiDefinitions.HardwareResponseTimout);

        var usbData = ReadRxBuffer(CommonFtdiDefinitions.ReadVersionBufferSize);
        engine.ResetCancellationToken();
        Reset(false, false, false);

        // A timed-out or cancelled read yields version 0, which never matches a non-null expected
        // version.
        if (usbData == null)
        {
            return 0;
        }
        
        // The version is packed big-endian from bytes 1..3 of the response, e.g. 01 02 03 gives
        // 0x010203; byte 0 is not part of it. Fewer than four bytes would throw here.
        var firmwareVersion = (uint)(usbData[3] | (usbData[2] << 8) | (usbData[1] << 16));
        return firmwareVersion;
    }

    public bool WriteCalibrationData(ReadOnlySpan<byte> data)
    {
        try
        {
            if (Engine is FtdiEngine<TDevice> ftdiEngine)
            {
                if (ftdiEngine.CancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                // Stop datacollectors to give up hardware control.
                ftdiEngine.DataCollectorsStop();
                // The token is replaced after the collectors stop, so a cancel from the stop does
                // not abort the write.
                engine.ResetCancellationToken();

                // Write flash mode
                SendCommandStopCommand();
                SendCommandStartCommand();

                // Enter write flash mode
                if (SendCommandType(EngineCommand.WriteFlash) <= 0)
                {
                    Log.Write(() => LogMessages.SendCommandFailed, "Engine",
                        LogLevel.Error, this);

                    return false;
                }

                if (!WriteCalibrationDataToDevice(data))
                {
                    return false;
                }

                // Check for finished writing
                if (!CheckForStatus())
                {
                    Log.Write(() => LogMessages.CheckForWriteCompletionFailed, "Engine",
                        LogLevel.Error, this);

                    return false;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            Log.Write(() => LogMessages.FailedWritingCalibrationData, "Engine", 
                LogLevel.Error, this, ex);
            return false;
        }
    }

    public ReadOnlySpan<byte> ReadCalibrationData()
    {
        // An early cancel returns an empty span, since a null array converts to default.
        if (Engine.CancellationToken.IsCancellationRequested)
        {
            return null;
        }
        
        bool exceptionAppeared = false;

        try
        {
            Log.Write(() => LogMessages.ReadingCalibrationData, "Engine", LogLevel.Trace, this);

            // Stop datacollectors to give up hardware control.
            engine.DataCollectorsStop();
            engine.ResetCancellationToken();
            if (!Reset(false, false, false))
            {
                throw new EngineException(Exceptions.HardwareResetFailed);
            }

            Thread.Sleep(10);

            // Enter read flash mode
            if (SendCommandType(EngineCommand.ReadFlash) > 0)
            {
                Thread.Sleep(10);
                // The read is bounded by the hardware response timeout through the shared engine
                // token. The check after the read tells a timeout apart from a successful read.
                Engine.CancellationTokenSource.CancelAfter(CommonFtdiDefinitions.HardwareResponseTimout);

                var usbData = ReadCalibrationDataFromDevice();
                var timedOut = Engine.CancellationToken.IsCancellationRequested;
                Reset(false, false, false);

                if (timedOut)
                {
                    exceptionAppeared = true;
                    return null;
                }
                
                Log.Write(() => LogMessages.ReadingCalibrationDataSuccessfully, "Engine", LogLevel.Trace, this);

                return usbData;
            }

            throw new EngineException(Exceptions.SendingReadFlashCommandFailed);
        }
        catch (Exception exp)
        {
            Log.Write(() => exp.Message, "Hardware", LogLevel.Warning, null, exp);
            exceptionAppeared = true;
            throw;
        }
        finally
        {
            // After a failure the token is left as it is, so a cancelled one stays until someone
            // resets it; after a timeout the Reset above has already replaced it.
            if (!exceptionAppeared)
            {
                engine.ResetCancellationToken();
            }
        }
    }

    public bool ResetDevice()
    {
        if (engine.ForceDeviceReset)
        {
            return PerformDeviceReset();
        }

        // Tries a soft stream reset first; only if it fails is the USB device itself reset.
        // ForceDeviceReset skips the soft attempt.
        return Reset() || PerformDeviceReset();
    }

    public bool PerformAuxiliaryMeasurement(bool performGroundLoopCheck, ICommandDefinition? commandDefinition)
    {
        var resultReceived = false;
        using var watchDog = new CancellationTokenSource();
        // The handler sets the result and then cancels the watchdog, so the WaitOne below wakes up
        // early when data arrives. Otherwise the wait lasts until the timeout of two hardware
        // timeouts.
        EventHandler<AuxiliaryMeasurementReadyEventArgs> auxiliaryMeasurementReady = (_, _) =>
        {
            resultReceived = true;
            watchDog.Cancel();
        };

        try
        {
            engine.AuxiliaryMeasurementReady += auxiliaryMeasurementReady;

            engine.ResetCancellationToken();
            // A ground-loop check is only done when the engine supports it. The handshake path
            // with samples also needs a command definition; without one, the LED handshake is used
            // instead, if the engine has LEDs.
            performGroundLoopCheck = performGroundLoopCheck && Engine.SupportGroundLoopMeasurement;
            if (commandDefinition != null && performGroundLoopCheck)
            {
                if (!Reset(true, true, true))
                {
                    return false;
                }

                if (!SendHandshakeRequest(commandDefinition, CommonFtdiDefinitions.AuxMeasurementSamples))
                {
                    return false;
                }
            }
            else if (Engine.HasLedIndicators)
            {
                if (!SendHandshakeRequest(false, true, false))
                {
                    return false;
                }
            }

            if (!Reset(false, false, false))
            {
                return false;
            }

            engine.AuxiliaryDataCollectorStart();

            watchDog.CancelAfter(engine.HardwareTimeout * 2);
            var engineCommand = performGroundLoopCheck ? EngineCommand.GroundLoopMeasurement : 
                EngineCommand.AuxiliaryMeasurement;

            // If the command cannot be sent, the watchdog is cancelled at once, so the wait
            // returns immediately with resultReceived still false.
            if (SendCommandType(engineCommand) <= 0)
            {
                watchDog.Cancel();
            }

            watchDog.Token.WaitHandle.WaitOne();
            return resultReceived;
        }
        finally
        {
            // The handler must always be detached, because the watchdog it captures is disposed at
            // the end of this method.
            engine.AuxiliaryMeasurementReady -= auxiliaryMeasurementReady;
        }
    }

    public FirmwareErrorCode ProgramEngine(string? fileName = null, bool enforceProgramming = true)
    {
        try
        {
            Log.Write(() => LogMessages.ProgrammingEngineStarted, "Engine", LogLevel.Trace, this);

            if (Engine == null || FtdiDevice == null)
            {
                return default;
            }

            // Stop datacollectors to give up hardware control.
            engine.DataCollectorsStop();
            engine.ResetCancellationToken();

            // Now start setting up the ftdi device.
            Log.Write(() => "Set Latency ....", "Engine", LogLevel.Trace, this);
            var status = FtdiDevice.SetLatency(CommonFtdiDefinitions.LatencyTimer).ToDeviceStatus();
            if (status != DeviceStatus.Ok)
            {
                Log.Write(() => "Set Latency failed: " + status, "Engine", LogLevel.Error, this);
                return FirmwareErrorCode.ProgrammingDeviceError;
            }

            Log.Write(() => "Set Latency performed successfully!", "Engine", LogLevel.Trace, this);

            Log.Write(() => "Set Timeouts ....", "Engine", LogLevel.Trace, this);
            status = FtdiDevice.SetTimeouts(CommonFtdiDefinitions.ReadTimeout, CommonFtdiDefinitions.WriteTimeout)
                .ToDeviceStatus();
            if (status != DeviceStatus.Ok)
            {
                Log.Write(() => "Set Timeouts failed: " + status, "Engine", LogLevel.Error, this);
                return FirmwareErrorCode.ProgrammingDeviceError;
            }

            Log.Write(() => "Set Timeouts performed successfully!", "Engine", LogLevel.Trace, this);

            if (status == DeviceStatus.Ok)
            {
                InitCbusPins();
                // FPGA_Config is held low before entering bitbang input mode, so the FPGA stays in
                // reset while its done pin is sampled.
                if (!SetCBUS8PinToLow(true))
                {
                    return FirmwareErrorCode.ProgrammingDeviceError;
                }

                // Set BitMode to PortA as bitbang, all pins input
                status = FtdiDevice.SetBitMode(CommonFtdiDefinitions.PortABitBangMaskInput,
                    CommonFtdiDefinitions.PortAInputBitBangBitMode).ToDeviceStatus();
                if (status != DeviceStatus.Ok)
                {
                    Log.Write(() => LogMessages.SetBitBangModeFailed, "Engine", LogLevel.Error, this);
                    return FirmwareErrorCode.ProgrammingDeviceError;
                }

                // Get Pin states
                byte pinStates = 0;
                status = FtdiDevice.GetPinStates(ref pinStates).ToDeviceStatus();
                if (status != DeviceStatus.Ok)
                {
                    Log.Write(() => LogMessages.CheckProgrammingStateFailed, "Engine", LogLevel.Error, this);
                    return FirmwareErrorCode.ProgrammingDeviceError;
                }

                // Check the FPGA configuration done state.
                bool isCorrectlyProgrammed = (pinStates & CommonFtdiDefinitions.BitBangFpgaProgrammingDonePortA) != 0;
                bool isFirmwareFileDifferent = false;

                if (isCorrectlyProgrammed)
                {
                    // Check version.
                    isFirmwareFileDifferent = CheckFirmwareVersion();
                    if (!isFirmwareFileDifferent)
                    {
                        Log.Write(() => "Firmware version not as expected! Reprogramming device...",
                            "Engine", LogLevel.Warning, this);
                    }
                }

                // Reprogramming happens when the FPGA is not configured, when it is forced, or
                // when the version check fails. CheckFirmwareVersion returns true on a match, so
                // the name isFirmwareFileDifferent is inverted relative to its meaning.
                if (!isCorrectlyProgrammed || enforceProgramming || !isFirmwareFileDifferent)
                {
                    // Now give the ProgrammingPulse to the FPGA
                    var result = SendProgrammingPulse();
                    if (result != FirmwareErrorCode.NoError)
                    {
                        return result;
                    }
                    
                    // The FPGA is held in reset again after the pulse, and then the port is
                    // switched to output mode for the download.
                    if (!SetCBUS8PinToLow(true))
                    {
                        return FirmwareErrorCode.ProgrammingDeviceError;
                    }

                    // Set BitMode to PortA as official FIFO-245-Mode-256.
                    status = FtdiDevice.SetBitMode(CommonFtdiDefinitions.PortABitBangMaskOutput,
                        CommonFtdiDefinitions.FtOutAsynchronousBitMode).ToDeviceStatus();
                    if (status != DeviceStatus.Ok)
                    {
                        return FirmwareErrorCode.ProgrammingDeviceError;
                    }

                    if (!InitializeUsbDriver(CommonFtdiDefinitions.UsbTransferSizeProgramming,
                            CommonFtdiDefinitions.ProgrammingBaudrate))
                    {
                        Log.Write(() => LogMessages.InitializeUsbDriverFailed, "Engine", LogLevel.Error, this);
                        return FirmwareErrorCode.ProgrammingDeviceError;
                    }

                    // Start to download the file.
                    var firmwareCode = DownloadFileToDevice(fileName);
                    if (firmwareCode != FirmwareErrorCode.NoError)
                    {
                        return firmwareCode;
                    }

                    // Check the FPGA configuration done state.
                    if (!IsProgrammingDone())
                    {
                        Log.Write(() => LogMessages.FpgaProgrammingFailed, "Engine", LogLevel.Error, this);

                        return FirmwareErrorCode.ProgrammingDeviceError;
                    }

                    // FPGA_Config is released only after the done pin is seen high. Then
                    // CheckNiosState waits for the soft core to signal that it is running.
                    if (!SetCBUS8PinToHigh(true))
                    {
                        return FirmwareErrorCode.ProgrammingDeviceError;
                    }

                    if (!CheckNiosState())
                    {
                        Log.Write(() => LogMessages.FpgaFirmwareCouldNotBeStarted, "Engine", LogLevel.Error, this);
                        return FirmwareErrorCode.ProgrammingDeviceError;
                    }
                }
                else
                {
                    // Even when no programming is needed, FPGA_Config must be driven high, because
                    // the low level set earlier would keep the FPGA in reset.
                    if (!SetCBUS8PinToHigh(true))
                    {
                        return FirmwareErrorCode.ProgrammingDeviceError;
                    }

                    Log.Write(() => LogMessages.NoProgrammingNecessary, "Engine", LogLevel.Trace, this);
                }

                // Set Flowcontrol
                status = FtdiDevice.SetFlowControl(CommonFtdiDefinitions.FtcLinuxVcpBaseCode, 0, 0).ToDeviceStatus();
                if (status != DeviceStatus.Ok)
                {
                    Log.Write(() => LogMessages.SetFlowControlFailed, "Engine", LogLevel.Error, this);
                    return FirmwareErrorCode.ProgrammingDeviceError;
                }

                // Bitbang mode must be cleared before the working baud rate and transfer size are
                // applied; otherwise the port stays in pin mode.
                if (!ResetBitBangMode())
                {
                    Log.Write(() => LogMessages.ResetBitBangModeFailed, "Engine", LogLevel.Error, this);
                    return FirmwareErrorCode.ProgrammingDeviceError;
                }

                if (!InitializeUsbDriver(CommonFtdiDefinitions.UsbTransferSizeWorking,
                        CommonFtdiDefinitions.WorkingBaudrate))
                {
                    Log.Write(() => LogMessages.InitializeUsbDriverFailed, "Engine", LogLevel.Error, this);
                    return FirmwareErrorCode.ProgrammingDeviceError;
                }

                Log.Write(() => LogMessages.ProgrammingEngineSuccessfull, "Engine", LogLevel.Trace, this);
                return FirmwareErrorCode.NoError;
            }

            return FirmwareErrorCode.ProgrammingDeviceError;
        }
        catch (Exception exp)
        {
            Log.Write(() => exp.Message, "Hardware", LogLevel.Warning, null, exp);
            return FirmwareErrorCode.ProgrammingDeviceError;
        }
    }

    public FirmwareErrorCode CheckFirmwareDownload()
    {
        byte pinStates = 0x00;
        var status = FtdiDevice.GetPinStates(ref pinStates).ToDeviceStatus();
        if (status != DeviceStatus.Ok)
        {
            Log.Write(() => LogMessages.CheckProgrammingStateFailed, "Engine", LogLevel.Error, this);
            return FirmwareErrorCode.ProgrammingDeviceError;
        }

        var doneState = (pinStates & CommonFtdiDefinitions.BitBangFpgaProgrammingDonePortA) != 0;
        if (!doneState)
        {
            return FirmwareErrorCode.ProgrammingDeviceError;
        }

        return FirmwareErrorCode.NoError;
    }

    public bool WriteMeasurementCommand(ReadOnlySpan<byte> command)
    {
        if (Engine is not FtdiEngine<TDevice>)
        {
            return false;
        }

        if (Engine.CancellationToken.IsCancellationRequested)
        {
            Log.Write(() => LogMessages.WriteMeasurementCommandCanceled, "Engine", LogLevel.Warning, this);
            return false;
        }

        int bytesWritten;
        // The test engine never touches hardware and reports a full write.
        if (!isTestEngine)
        {
            bytesWritten = engine.Device.WriteMeasurement(command);
            Log.Write(() => string.Format(LogMessages.WriteMeasurementCommandFinished, bytesWritten), "Engine",
                LogLevel.Trace, this);
        }
        else
        {
            bytesWritten = command.Length;
        }

        return bytesWritten == command.Length;
    }

    public bool Reset() => Reset(true, true, true);

    internal bool SendHandshakeRequest(bool redLed, bool greenLed, bool sourceOff)
    {
        if (Engine.CancellationToken.IsCancellationRequested)
        {
            return false;
        }

        // Stop datacollectors to give up hardware control.
        engine.DataCollectorsStop();
        engine.ResetCancellationToken();

        // Stop/Start datastream to ensure correct calibrationdata are sent.
        // Reset to known state.
        SendCommandStopCommand();

        // Start datastream with new configuration.
        SendCommandStartCommand();

        if (SendCommandType(EngineCommand.FinalizeMeasurement(redLed, greenLed, sourceOff)) > 0)
        {
            if (!CheckForStatus())
            {
                return false;
            }

            return true;
        }

        Log.Write(() => "Send command failed!", "Engine", LogLevel.Error, this);
        return false;
    }

    /// <summary>
    /// Resets datastream and command stream.
    /// </summary>
    internal bool Reset(bool setCBUS6PinFromLowToHigh,
        bool startingDataCollector, bool initMeasurement = false)
    {
        // Cancelling first makes any reader blocked on the engine token return, before the streams
        // are toggled. The token is then replaced, so the reset itself can run.
        if (!Engine.CancellationTokenSource.IsCancellationRequested)
        {
            Engine.CancellationTokenSource.Cancel();
        }

        engine.ResetCancellationToken();
        try
        {
            Log.Write(() => LogMessages.PerformingHardwareReset, "Engine", LogLevel.Debug, this);

            // Stop datacollectors to give up hardware control.
            StopHardwareListeners();

            if (!PerformReset(setCBUS6PinFromLowToHigh, initMeasurement))
            {
                return false;
            }

            // Start datacollectors to give up hardware control.
            if (startingDataCollector)
            {
                StartHardwareListeners();
            }

            if (this.Engine is IInternalEngine internalEngine)
            {
                // Pending sample waits are dropped, because data from before the reset will never
                // arrive for them.
                internalEngine.TasksWaitingForSamples.Clear();
            }

            Log.Write(() => LogMessages.HardwareResetCompletedSuccessfully, "Engine", LogLevel.Debug, this);
            return true;
        }
        catch (Exception exp)
        {
            Log.Write(() => LogMessages.FailedPerformingHardwareReset, "Engine", LogLevel.Error, this, exp);
            return false;
        }
    }

    /// <summary>
    /// Stop the datastream by lowering CBUS5 pin. This pin is our datastream "flag", because if it is low all
    /// datastreaming is off. So we can place some commands to the hardware and get a response from them
    /// when it is convenient for the program / routine which is currently running.
    /// </summary>
    internal bool SendCommandStopCommand()
    {
        engine.ResetCancellationToken();
        Log.Write(() => LogMessages.PerformingCommandStop, "Engine", LogLevel.Debug, this);

        // Stop the datastream by setting CBUS5 to high. This is our commandstream "flag", because if it is high
        // we can change the command, because we know we are not in the datastream, or in other words, we force 
        // a so called "second shot". The command-stream can respond with the following commandstream and with
        // the following datastream. Both streams are then coupled again. In the software we know very clear from
        // the first bytes of the datastream which data sample will follow next! We can couple the streams with
        // any measurement command we like. So we know what data sample comes, measurement or calibration.
        Log.Write(() => LogMessages.SettingCBUS5PinToHigh, "Engine", LogLevel.Trace, this);
        // CBUS5 is raised before it is lowered, so the hardware sees a falling edge even if the
        // pin was already low.
        if (!SetCBUS5PinToHigh(true))
        {
            Log.Write(() => LogMessages.SetCBUS5PinToHighFailed, "Engine", LogLevel.Error, this);
            return false;
        }

        Thread.Sleep(10);

        // And we stop our command-stream also, to singal the hardware, that no program is running anymore
        // and we are no setting a new command to the hardware. So both stream are stopped after this call.
        // Now we should not get any data or commands from the device anymore.
        Log.Write(() => LogMessages.SettingCBUS5PinToLow, "Engine", LogLevel.Trace, this);
        if (!SetCBUS5PinToLow(true))
        {
            Log.Write(() => LogMessages.SetCBUS5PinToLowFailed, "Engine", LogLevel.Error, this);
            return false;
        }
        
        Log.Write(() => LogMessages.SetCBUS5PinToLowPerformed, "Engine", LogLevel.Trace, this);

        if (!HandshakeForCommandStopPerformed())
        {
            Log.Write(() => LogMessages.HandshakeForCommandStopPerformedFailed, "Engine", LogLevel.Error, this);
            return false;
        }

        // Last step, now we can purge both of the streams if we like.
        var purgeStatus = PurgeBuffer(CommonFtdiDefinitions.FtPurgeTx, PurgeMode.UsePurgeMethod);
        if (purgeStatus != FT_STATUS.FT_OK)
        {
            Log.Write(() => string.Format(LogMessages.PurgeBufferFailed, "TX", purgeStatus), "Engine",
                LogLevel.Error, this);

            return false;
        }

        purgeStatus = PurgeBuffer(CommonFtdiDefinitions.FtPurgeRx, PurgeMode.Read);
        if (purgeStatus != FT_STATUS.FT_OK)
        {
            Log.Write(() => string.Format(LogMessages.PurgeBufferFailed, "RX", purgeStatus), "Engine",
                LogLevel.Error, this);

            return false;
        }

        return true;
    }

    /// <summary>
    /// Starts the command stream. After we have stopped this command it is no problem for the hardware
    /// when you restart this stream. The last sample that was measured while this stream was running
    /// will not get lost. It will be placed in the send-buffer of the hardware device. We don't need to restart
    /// the datastream. That will start automatically. Actually a command-stream without a datastream makes also
    /// no sense at all.
    /// </summary>
    internal bool SendCommandStartCommand()
    {
        Log.Write(() => LogMessages.PerformingCommandStart, "Engine", LogLevel.Debug, this);

        // Start the command stream by setting CBUS5 to high, then we can send commands again
        if (!SetCBUS5PinToHigh(true))
        {
            Log.Write(() => LogMessages.SetCBUS5PinToHighFailed, "Engine", LogLevel.Error, this);
            return false;
        }

        Log.Write(() => LogMessages.CommandStartPerformedSuccessfull, "Engine", LogLevel.Trace, this);

        return true;
    }

    /// <summary>
    /// Stops the datastream. This makes only sense if the command stream
    /// is stopped before. If not the data in one of the hardware buffers will get lost or
    /// the buffers will overlap which will stop the hardware!
    /// </summary>
    internal bool SendDataStopCommand()
    {
        engine.ResetCancellationToken();

        Log.Write(() => LogMessages.PerformingDataStop, "Engine", LogLevel.Debug, this);
        Log.Write(() => LogMessages.SettingCBUS6PinToHigh, "Engine", LogLevel.Trace, this);
        if (!SetCBUS6PinToHigh(true))
        {
            Log.Write(() => LogMessages.SetCBUS6PinToHighFailed, "Engine", LogLevel.Error, this);
            return false;
        }

        // This is used to make sure, that we are really out of the datastream. Its not really necessary, but
        // makes everything more reliable. Because the datastream is only stopped for a fraction of a second,
        // while measuring we do not need to purge both buffers. One will be enough to get rid of all unnecessary
        // data.
        // The command-stream is streaming for the complete time while measuring. So we need to purge the buffers
        // once again. That is a really hard thing, because we can only detect, that some data is inside one of the
        // buffers and then we need to read out all of these data. But the problem is: In the time from reading the
        // buffer until writing the buffer also some new data can arrive. So we read the rest and give up. If there
        // remains some left no thing really happens, because the command-stream is more resistant than the
        // data-stream.
        Thread.Sleep(10);
        Log.Write(() => LogMessages.SettingCBUS6PinToLow, "Engine", LogLevel.Trace, this);

        if (!SetCBUS6PinToLow(true))
        {
            Log.Write(() => LogMessages.SetCBUS6PinToLowFailed, "Engine", LogLevel.Error, this);
            return false;
        }

        Log.Write(() => LogMessages.SetCBUS6PinToLowPerformed, "Engine", LogLevel.Trace, this);

        // Purge the buffer.
        var purgeStatus = PurgeBuffer(CommonFtdiDefinitions.FtPurgeRx, PurgeMode.Read);
        if (purgeStatus != FT_STATUS.FT_OK)
        {
            Log.Write(() => string.Format(LogMessages.PurgeBufferFailed, "RX", purgeStatus), "Engine",
                LogLevel.Error, this);

            return false;
        }

        return true;
    }

    /// <summary>
    /// Restarts the data stream. It is a bad idea to start the datastream without starting the command stream,
    /// because no datainterpretator is running than.
    /// </summary>
    internal bool SendDataStartCommand(bool setCBUS6PinFromLowToHigh)
    {
        Log.Write(() => LogMessages.PerformDataStart, "Engine", LogLevel.Debug, this);

        // Restart the datastream by setting CBUS6 (DC_STOP) to high
        if (setCBUS6PinFromLowToHigh && !SetCBUS6PinToHigh(true))
        {
            Log.Write(() => LogMessages.SetCBUS6PinToHighFailed, "Engine", LogLevel.Error, this);
            return false;
        }

        Log.Write(() => LogMessages.DataStartPerformedSuccessfully, "Engine", LogLevel.Trace, this);

        return true;
    }

    protected static bool HandshakeForCommandStopPerformed()
    {
        // The hardware gives response to the command we sent. But this is really unimportant
        // for us at this moment. So we do not need to interprete this command that is responded.
        // We force the device into this command and it will begin purging its buffers. If some data
        // remains in the buffer when we enter the "purge()" - Method, this data will get also purged.
        // We wait here to give the complete hardware time to finish this job when usbLatencyTimerRunning
        // was configured before.

        Thread.Sleep(CommonFtdiDefinitions.CommandStopTime);

        return true;
    }

    protected static bool IsCorrectFirmwareFile(string fileName)
    {
        // Only an existing file with the firmware extension is used; anything else falls back to
        // the embedded resource.
        return !string.IsNullOrEmpty(fileName) &&
               fileName.EndsWith(CommonFtdiDefinitions.FirmwareFileExtension) &&
               File.Exists(fileName);
    }

    /// <summary>
    /// This writes the firmware to the engine using a filestream or the resource stream, if there is no correct
    /// filename given. This function needs initalized bitbang mode to work, because it works with the synchronous
    /// interface of the device.
    /// </summary>
    protected FirmwareErrorCode DownloadFileToDevice(string fileName)
    {
        try
        {
            // We Send the first single byte (one is one, zero is nothing)
            var bytesWritten = engine.Device.WriteCommand([CommonFtdiDefinitions.FirmwareStartCommand]);
            if (bytesWritten < 1)
            {
                return FirmwareErrorCode.ProgrammingDeviceError;
            }

            var progressInfo = new ValueTuple<double, double, double, int>(0, 0, 0, 0);
            using (var firmwareInput = GetProgramFile(fileName))
            {
                var currentPos = 0;
                var firmwareLength = firmwareInput.Length;

                InitializeProgrammingProgress(firmwareLength);
                while (currentPos < firmwareLength)
                {
                    if (engine.CancellationToken.IsCancellationRequested)
                    {
                        return FirmwareErrorCode.ProgrammingAborted;
                    }

                    var buffer = new byte[Math.Min(CommonFtdiDefinitions.UsbTransferSizeProgramming,
                        firmwareLength - currentPos)];
                    // A short read is treated as a corrupt source and thrown as IOException. A
                    // null stream from GetProgramFile faults earlier, at firmwareInput.Length.
                    // Both cases end in the catch below as a device error.
                    if (firmwareInput.Read(buffer, 0, buffer.Length) < buffer.Length)
                    {
                        throw new IOException(nameof(GetProgramFile));
                    }

                    currentPos += buffer.Length;
                    bytesWritten = engine.Device.WriteCommand(buffer);
                    if (bytesWritten < buffer.Length)
                    {
                        Log.Write(() => string.Format(LogMessages.FailedSendingFirmware, bytesWritten, buffer.Length),
                            "Engine", LogLevel.Error, this);

                        return FirmwareErrorCode.ProgrammingDeviceError;
                    }

                    // We don't need to check often.
                    if (currentPos % CommonFtdiDefinitions.UsbTransferSizeProgramming == 0)
                    {
                        progressInfo = GetProgrammingProgress();
                        ProgrammingStatusUpdate?.Invoke(this, new EventArgs<double>(progressInfo.Item1));
                    }
                }

                // This loop only runs the post-programming delay ticks after the last chunk. The
                // start and end come from the tuple fields (current run, max runs). If no progress
                // was ever sampled, both are zero and the loop is skipped.
                for (var i = progressInfo.Item2; i < progressInfo.Item3; i++)
                {
                    if (!Engine.IsActive || Engine.CancellationToken.IsCancellationRequested)
                    {
                        return FirmwareErrorCode.ProgrammingAborted;
                    }

                    progressInfo = GetProgrammingProgress();
                    Thread.Sleep(progressInfo.Item4);
                    ProgrammingStatusUpdate?.Invoke(this, new EventArgs<double>(progressInfo.Item1));
                }

                Log.Write(() => string.Format(LogMessages.KBSent, currentPos / 1024), "Engine",
                    LogLevel.Trace, this);
            }

            if (progressInfo.Item1 < 100)
            {
                ProgrammingStatusUpdate?.Invoke(this, new EventArgs<double>(100));
            }

            return FirmwareErrorCode.NoError;
        }
        catch (Exception ex)
        {
            Log.Write(() => string.Format(LogMessages.UnexpectedException, ex.Message), "Engine",
                LogLevel.Error, this, ex);

            return FirmwareErrorCode.ProgrammingDeviceError;
        }
    }

    protected bool InitializeMeasurement()
    {
        if (Engine.CancellationToken.IsCancellationRequested)
        {
            return false;
        }

        if (SendCommandType(EngineCommand.Measurement) <= 0)
        {
            return false;
        }

        return true;
    }

    protected bool WriteCbus(byte mask, byte bitMode)
    {
        var status = FtdiDevice.SetBitMode(mask, bitMode);
        if (status == FT_STATUS.FT_OK)
        {
            return true;
        }

        Log.Write(() => LogMessages.SetBitModeFailed, "Engine", LogLevel.Error, this);
        return false;
    }

    protected byte ReadCbusPins()
    {
        // A failed read is only logged; it returns 0, which the read-back loops take as all pins
        // low.
        byte pinState = 0;
        FT_STATUS status;
        if ((status = FtdiDevice.GetPinStates(ref pinState)) != FT_STATUS.FT_OK)
        {
            Log.Write(() => LogMessages.GetBitModeFailed, "Engine", LogLevel.Error, this);
        }

        Log.Write(() => LogMessages.ReadCbusPinsPerformed, "Engine", LogLevel.Trace, this);
        return pinState;
    }

    protected bool CheckNiosState()
    {
        byte pinState = 0;
        var loopCounter = 0;
        var maxIterations = 100;
        var fail = false;

        if (WriteCbus(CommonFtdiDefinitions.PortABitBangMaskInput, CommonFtdiDefinitions.PortAInputBitBangBitMode))
        {
            // pinState starts at 0, so the loop runs at least once, unless the check value is 0
            // under the mask. It allows up to 101 polls, 5 ms apart.
            while ((pinState & CommonFtdiDefinitions.BitBangNiosCheckMask) !=
                   CommonFtdiDefinitions.BitBangNiosCheckValue)
            {
                if (Engine.CancellationToken.IsCancellationRequested)
                {
                    fail = true;
                    break;
                }
                
                if (loopCounter > maxIterations)
                {
                    fail = true;
                    break;
                }

                FT_STATUS status;
                if ((status = FtdiDevice.GetPinStates(ref pinState)) != FT_STATUS.FT_OK)
                {
                    fail = true;
                    break;
                }

                Thread.Sleep(5);
                loopCounter++;
            }
        }
        else
        {
            fail = true;
        }

        return !fail;
    }

    protected Stream GetProgramFile(string fileName)
    {
        try
        {
            Stream firmwareInput;
            if (IsCorrectFirmwareFile(fileName))
            {
                Log.Write(() => string.Format(LogMessages.ReadingFirmwareFromFile, fileName), "Engine",
                    LogLevel.Info, this);

                firmwareInput = File.OpenRead(fileName);
            }
            else
            {
                Log.Write(() => LogMessages.ReadingFirmwareFromResources + fileName, "Engine",
                    LogLevel.Info, this);

                firmwareInput = new MemoryStream(FirmwareFromResource);
            }

            return firmwareInput;
        }
        catch (Exception ex)
        {
            Log.Write(() => Exceptions.UnhandledException, "Engine", LogLevel.Error, this, ex);
            // Returning null makes the caller fail on Length, which it reports as a device error.
            return null;
        }
    }

    #region Private members

    private IFtdiDevice? FtdiDevice
    {
        get
        {
            if (Engine is not FtdiEngine<TDevice> ftdiEngine)
            {
                return null;
            }

            return ftdiEngine.Device.FtdiDevice;
        }
    }

    private static ICommandDefinition[] GetCommandDefinitions(ICommandDefinition config, uint commandTime)
    {
        var commandDefinitions = new List<ICommandDefinition>();

        var dueCommandTime = (int)commandTime;
        // The command time is split into ushort-sized pieces, because each definition holds at
        // most 65535. For example, 140000 becomes 65535, 65535 and 8930. A value of 0 yields an
        // empty array.
        while (dueCommandTime - ushort.MaxValue >= 0)
        {
            commandDefinitions.Add(config.Clone(ushort.MaxValue));
            dueCommandTime -= ushort.MaxValue;
        }

        if (dueCommandTime > 0)
        {
            commandDefinitions.Add(config.Clone((ushort)dueCommandTime));
        }

        return commandDefinitions.ToArray();
    }

    private static long MeasureSleepTime(int timeToMeasure)
    {
        var watch = Stopwatch.StartNew();
        Thread.Sleep(timeToMeasure);
        watch.Stop();

        var milliseconds = System.Convert.ToInt64(Math.Ceiling(watch.ElapsedTicks * 1000.0 / Stopwatch.Frequency));
        return milliseconds;
    }

    private bool PerformDeviceReset()
    {
        // Stop datacollectors to give up hardware control.
        StopHardwareListeners();

        // After a hardware reset, the streams are re-synchronized by a full Reset, which also
        // restarts the measurement collector.
        return engine.Device.ResetDevice() && Reset();
    }

    /// <summary>
    /// The order is fixed: stop the command stream, start the command stream, optionally send the
    /// measurement command, then stop and start the data stream. The data stop relies on the
    /// command stream already being coupled, as the summary of SendDataStopCommand explains.
    /// </summary>
    private bool PerformReset(bool setCBUS6PinFromLowToHigh, bool initMeasurement)
    {
        Log.Write(() => LogMessages.PerformingEngineReset, "Engine", LogLevel.Debug, this);
        if (!SendCommandStopCommand())
        {
            Log.Write(() => LogMessages.SendCommandStopCommandFailed, "Engine", LogLevel.Error, this);
            return false;
        }

        Thread.Sleep(10);

        if (!SendCommandStartCommand())
        {
            Log.Write(() => LogMessages.SendCommandStartCommandFailed, "Engine", LogLevel.Error, this);
            return false;
        }

        Thread.Sleep(10);
        if (initMeasurement && !InitializeMeasurement())
        {
            Log.Write(() => Exceptions.InitializeMeasurementFailed, "Engine", LogLevel.Error, this);
            return false;
        }

        if (!SendDataStopCommand())
        {
            Log.Write(() => LogMessages.SendDataStopCommandFailed, "Engine", LogLevel.Error, this);
            return false;
        }

        Thread.Sleep(100);

        // With false, CBUS6 stays low after SendDataStopCommand, and nothing is written here.
        if (!SendDataStartCommand(setCBUS6PinFromLowToHigh))
        {
            Log.Write(() => LogMessages.SendDataStartCommandFailed, "Engine", LogLevel.Error, this);
            return false;
        }

        Log.Write(() => LogMessages.PerformingEngineResetFinished, "Engine", LogLevel.Trace, this);
        return true;
    }

    private void StopHardwareListeners()
    {
        var ftdiEngine = (FtdiEngine<TDevice>)Engine;
        ftdiEngine.DataCollectorsStop();
    }

    private void StartHardwareListeners()
    {
        ((FtdiEngine<TDevice>)Engine).MeasurementDataCollectorStart();
    }

    /// <summary>
    /// This polls up to 20 times, one latency period apart. Each poll does a full PerformReset plus
    /// a status read, so this can take seconds. A null status from cancellation throws on
    /// status[0], and that exception goes to the caller.
    /// </summary>
    private bool CheckForStatus()
    {
        var loopRuns = 20;
        var currentRun = 0;
        do
        {
            Thread.Sleep((int)CommonFtdiDefinitions.LatencyTimer);
            var status = PerformStatusCheck();

            Log.Write(() => status[0].ToString(), "Engine", LogLevel.Debug, this);

            // Response received
            var statusSample = new StatusSampleMask(status);
            // Only the data-written flag of the status sample counts as completion.
            if (statusSample.IsDataWritten)
            {
                return true;
            }

            currentRun++;
        } while (currentRun < loopRuns);

        return false;
    }

    private bool ResetBitBangMode()
    {
        return WriteCbus(0x00, 0x00);
    }

    /// <summary>
    /// Writes the buffer to the hardware device via USB.
    /// </summary>
    /// <param name="data">Data to write to the device. Should be of size FlashBufferBlockSize.</param>
    /// <returns>True if the data was written successfully to the device, false otherwise.</returns>
    private bool WriteCalibrationDataToDevice(ReadOnlySpan<byte> data)
    {
        var currentPos = 0;
        for (var i = 0; i < NumberOfFlashBlocks; i++)
        {
            // data must hold at least NumberOfFlashBlocks * CalibrationBufferBlockSize bytes; a
            // shorter span throws from Slice. Extra bytes are ignored.
            var datagram = data.Slice(currentPos, (int)CommonFtdiDefinitions.CalibrationBufferBlockSize);
            currentPos += datagram.Length;

            if (Engine.CancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // Send data.
            int bytesWritten;
            if ((bytesWritten = engine.Device.WriteCommand(datagram)) != datagram.Length)
            {
                Log.Write(() => LogMessages.DataMismatch, "Engine", LogLevel.Error, this);
                return false;
            }
        }

        // This gives the device time to commit flash after the last block, before the status is
        // polled.
        Thread.Sleep(CommonFtdiDefinitions.FlashProgrammingTime);
        return true;
    }

    private byte[] ReadStatusFromDevice()
    {
        return ReadRxBuffer((int)CommonFtdiDefinitions.StatusCheckBufferSize);
    }

    private byte[] ReadCalibrationDataFromDevice()
    {
        return ReadRxBuffer(FlashMemorySize);
    }

    private byte[] ReadRxBuffer(int bufferSize)
    {
        if (!Engine.CancellationToken.IsCancellationRequested)
        {
            return ReadRxBuffer(bufferSize, 1);
        }

        return null;
    }

    private void InitializeProgrammingProgress(long bufferLength)
    {
        programmingStopwatch = Stopwatch.StartNew();
        currentProgrammingRun = 0;
        programmingRuns = System.Convert.ToInt64(Math.Ceiling((bufferLength / (double)CommonFtdiDefinitions.UsbTransferSizeProgramming)));
    }

    private ValueTuple<double, double, double, int> GetProgrammingProgress()
    {
        if (programmingStopwatch != null)
        {
            programmingStopwatch.Stop();
            var processTime = Math.Max(programmingStopwatch.ElapsedMilliseconds, 1);
            // The elapsed time is converted with Convert.ToInt16, so a programming phase longer
            // than 32767 ms throws OverflowException here. DownloadFileToDevice catches it and
            // reports a device error.
            processTime = FtdiEngineCommands<TDevice>.MeasureSleepTime(System.Convert.ToInt16(processTime));

            // The post-programming delay is spread over extra progress ticks, each lasting one
            // measured sleep. With a delay of 3000 ms and a measured 40 ms, this gives 75 extra
            // runs, so the progress bar keeps moving while the FPGA settles.
            delayProgrammingRuns = System.Convert.ToInt64(Math.Ceiling((double)CommonFtdiDefinitions.PostProgrammingDelay / processTime));
            maxProgrammingRuns = delayProgrammingRuns + programmingRuns;

            programmingStopwatch = null;
        }

        // This divides by delayProgrammingRuns, which is only set on the first call after
        // InitializeProgrammingProgress. If it is still zero, an integer division would throw.
        // Each tick sleeps delay / runs milliseconds, e.g. 3000 / 75 = 40.
        var sleepTime = (int)(CommonFtdiDefinitions.PostProgrammingDelay / delayProgrammingRuns);
        // currentProgrammingRun is reset in InitializeProgrammingProgress, so each download starts
        // from zero. The Math.Min clamp keeps the percent at or below 100.
        var percent = Math.Min(++currentProgrammingRun * 100.0 / maxProgrammingRuns, 100);

        return new ValueTuple<double, double, double, int>(percent, currentProgrammingRun, maxProgrammingRuns,
            sleepTime);
    }

    private bool CheckFirmwareVersion()
    {
        var firmwareVersion = ReadFirmwareVersion();
        Log.Write(() => $"Expected firmware version: {ExpectedFirmwareVersion}, actual: {firmwareVersion}.",
            "Engine", LogLevel.Info, this);
        
        // With no expected version, any value read counts as a match, including 0 from a failed
        // read.
        if (ExpectedFirmwareVersion != null && firmwareVersion != ExpectedFirmwareVersion)
        {
            return false;
        }

        return true;
    }

    private bool InitializeUsbDriver(uint transferSize, uint baudRate)
    {
        // The baud rate is set first; the transfer size is skipped if it fails.
        return SetBaudRate(baudRate) && InitUsbInTransferSize(transferSize);
    }

    /// <summary>
    /// The pulse is a high-low-high on CBUS9 at the pulse baud rate. The baud rate is then switched
    /// back to the programming rate for the download. Read-back is skipped, so the pin changes are
    /// not confirmed.
    /// </summary>
    private FirmwareErrorCode SendProgrammingPulse()
    {
        // First step, set baudrate to the programming pulse baudrate, which means that we need to stop
        // the FT device and change it
        if (!SetBaudRate(CommonFtdiDefinitions.ProgrammingPulseBaudrate))
        {
            return FirmwareErrorCode.ProgrammingDeviceError;
        }

        // and start the FT device with the new settings
        if (!SetCBUS9PinToHigh(false))
        {
            return FirmwareErrorCode.ProgrammingDeviceError;
        }

        // low
        if (!SetCBUS9PinToLow(false))
        {
            return FirmwareErrorCode.ProgrammingDeviceError;
        }

        // and high state to give the puls
        if (!SetCBUS9PinToHigh(false))
        {
            return FirmwareErrorCode.ProgrammingDeviceError;
        }

        if (!SetBaudRate(CommonFtdiDefinitions.ProgrammingBaudrate))
        {
            return FirmwareErrorCode.ProgrammingDeviceError;
        }

        return FirmwareErrorCode.NoError;
    }

    private FT_STATUS StopInTask()
    {
        var ftdiStatus = FT_STATUS.FT_OTHER_ERROR;
        // The call is retried until it returns OK or the reset timeout elapses. The last status is
        // returned, so a timeout yields the last driver error, not a timeout code.
        SpinWait.SpinUntil(() =>
            (ftdiStatus = FtdiDevice.StopInTask()).IsOk(), CommonDefinitions.ResetDeviceTimeout);

        return ftdiStatus;
    }

    private FT_STATUS RestartInTask()
    {
        var ftdiStatus = FT_STATUS.FT_OTHER_ERROR;
        SpinWait.SpinUntil(() =>
            (ftdiStatus = FtdiDevice.RestartInTask()).IsOk(), CommonDefinitions.ResetDeviceTimeout);

        return ftdiStatus;
    }

    private bool IsProgrammingDone()
    {
        byte pinStates = 0x00;
        var status = FtdiDevice.SetBitMode(CommonFtdiDefinitions.PortABitBangMaskInput,
            CommonFtdiDefinitions.PortAInputBitBangBitMode);

        if (status == FT_STATUS.FT_OK)
        {
            var loopCounter = 0;
            var maxIterations = 100;

            // pinStates starts at 0, so at least one read happens. This waits up to about 100
            // polls of 2 ms for the done bit.
            while ((pinStates & CommonFtdiDefinitions.BitBangFpgaProgrammingDonePortA) == 0)
            {
                if (Engine.CancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                if (loopCounter >= maxIterations)
                {
                    return false;
                }

                Thread.Sleep(2);
                status = FtdiDevice.GetPinStates(ref pinStates);
                if (status != FT_STATUS.FT_OK)
                {
                    return false;
                }

                loopCounter++;
            }

            // Some additional delay.
            Thread.Sleep(1);
            return true;
        }

        return false;
    }

    private int SendCommandType(EngineCommand command)
    {
        int bytesWritten;
        try
        {
            bytesWritten = engine.Device.WriteCommand(command.Command);
            Log.Write(() => string.Format(LogMessages.CommandTypeSent, command.Command[0], bytesWritten, command.Command.Length),
                "Engine", LogLevel.Trace, this);
            return bytesWritten;
        }
        catch (Exception exp)
        {
            Log.Write(() => exp.Message, "Hardware", LogLevel.Warning, null, exp);
            return 0;
        }
    }

    [ExcludeFromCodeCoverage]
    private bool SendHandshakeRequest(ICommandDefinition commandDefinition, uint expectedAmountOfSamples)
    {
        var ftdiEngine = (FtdiEngine<TDevice>)Engine;
        if (commandDefinition == null || ftdiEngine.CancellationToken.IsCancellationRequested)
        {
            return false;
        }

        // This watchdog bounds the sample wait even if the engine token never fires.
        using var watchDog = new CancellationTokenSource(CommonFtdiDefinitions.AuxMeasurementHardwareTimeout);
        try
        {
            // The engine token is linked to the watchdog, so an engine cancel also ends the sample
            // wait below. The registration is disposed before the watchdog when this block ends.
            using var registration = ftdiEngine.CancellationToken.Register(watchDog.Cancel);
            commandDefinition = commandDefinition.Clone();
            commandDefinition.CommandIndex = CommonDefinitions.GroundLoopCommandIndex;

            engine.GroundLoopSamplesReceived = 0;
            var definitions = GetCommandDefinitions(commandDefinition, expectedAmountOfSamples);
            var amount = 0;

            // Each definition is assumed to fill at most GroundLoopBufferPackageSize bytes. The
            // slice offset advances by what PrepareCommand reports, so the buffer stays packed
            // without gaps.
            Span<byte> commandBuffer = new byte[CommonFtdiDefinitions.GroundLoopBufferPackageSize * definitions.Length];
            foreach (var definition in definitions)
            {
                amount += definition.PrepareCommand(commandBuffer[amount..]);
            }

            // The write result is ignored; a failed write shows up as a sample timeout.
            WriteMeasurementCommand(commandBuffer);
            // This polls until the collector has counted enough ground-loop samples, or the
            // watchdog has fired. The caller only sees the count comparison, not the reason the
            // wait ended.
            while (!watchDog.IsCancellationRequested && engine.GroundLoopSamplesReceived < expectedAmountOfSamples)
            {
                ThreadTools.WaitDefault();
            }

            return engine.GroundLoopSamplesReceived >= expectedAmountOfSamples;
        }
        catch (Exception ex)
        {
            Log.Write(() => string.Format(LogMessages.ExceptionOccurred, ex.Message), "Engine", LogLevel.Info, this, ex);
            return false;
        }
    }

    private byte[] PerformStatusCheck()
    {
        if (Engine.CancellationToken.IsCancellationRequested)
        {
            return null;
        }

        var exceptionAppeared = false;
        try
        {
            Log.Write(() => LogMessages.ReadingStatus, "Engine", LogLevel.Trace, this);

            // Stop datacollectors to give up hardware control.
            var ftdiEngine = (FtdiEngine<TDevice>)Engine;
            ftdiEngine.DataCollectorsStop();
            engine.ResetCancellationToken();

            // Perform the reset phase to give up all control to the data stream
            if (!PerformReset(false, false))
            {
                throw new EngineException(Exceptions.HardwareResetFailed);
            }

            if (SendCommandType(EngineCommand.StatusTest) > 0)
            {
                // The timeout cancels the engine token. ReadRxBuffer then stops, and the check
                // below turns that into a null result.
                Engine.CancellationTokenSource.CancelAfter(CommonFtdiDefinitions.HardwareResponseTimout);

                var usbData = ReadStatusFromDevice();
                if (Engine.CancellationToken.IsCancellationRequested)
                {
                    exceptionAppeared = true;
                    return null;
                }

                return usbData;
            }

            throw new EngineException(Exceptions.SendingReadFlashCommandFailed);
        }
        catch
        {
            exceptionAppeared = true;
            throw;
        }
        finally
        {
            if (!exceptionAppeared)
            {
                engine.ResetCancellationToken();
            }
        }
    }

    private FT_STATUS PurgeBufferUsingPurge(uint purgeMask)
    {
        if (purgeMask != CommonFtdiDefinitions.FtPurgeTx)
        {
            // No other needed for the programmer.
            return FT_STATUS.FT_OTHER_ERROR;
        }

        var ftdiStatus = FT_STATUS.FT_OTHER_ERROR;
        if (StopInTask().IsOk())
        {
            SpinWait.SpinUntil(() =>
                (ftdiStatus = Purge(purgeMask, true)).IsOk(), CommonDefinitions.ResetDeviceTimeout);

            if (ftdiStatus.IsNotOk())
            {
                return ftdiStatus;
            }
            
            return RestartInTask();
        }

        return FT_STATUS.FT_OTHER_ERROR;
    }

    private FT_STATUS Purge(uint purgeMask, bool checkBuffer)
    {
        var status = FT_STATUS.FT_OTHER_ERROR;
        uint bufferSize = 0;
        if (purgeMask != CommonFtdiDefinitions.FtPurgeRx && purgeMask != CommonFtdiDefinitions.FtPurgeTx)
        {
            return status;
        }

        status = FtdiDevice.Purge(purgeMask);
        if (status.IsNotOk())
        {
            return status;
        }

        if (checkBuffer)
        {
            Thread.Sleep((int)CommonFtdiDefinitions.LatencyTimer);

            status = purgeMask == CommonFtdiDefinitions.FtPurgeTx ?
                FtdiDevice.GetTxBytesWaiting(ref bufferSize) :
                FtdiDevice.GetRxBytesWaiting(ref bufferSize);

            // A purge that leaves bytes still queued after one latency period counts as failed.
            // The SpinUntil caller then retries it until the timeout.
            if (status.IsOk() && bufferSize > 0)
            {
                status = FT_STATUS.FT_OTHER_ERROR;
            }
        }

        return status;
    }

    private FT_STATUS PurgeBufferUsingRead(uint purgeMask, uint zeroHitsNeeded = 3)
    {
        if (purgeMask != CommonFtdiDefinitions.FtPurgeRx)
        {
            // Only RX can be drained by reading; any other mask is a programming error and throws.
            throw new ArgumentException(LogMessages.PurgeBufferUsingRead + purgeMask);
        }

        uint bufferSize = 0, bytesRead = 0;
        int bytesPurged = 0;
        int loopCount = 0;
        var zeroHits = 0;
        // Draining ends only after zeroHitsNeeded consecutive empty polls, each one latency period
        // apart. Any data resets the count, so a device that keeps streaming keeps this loop
        // running.
        while (zeroHits < zeroHitsNeeded)
        {
            var status = FtdiDevice.GetRxBytesWaiting(ref bufferSize);
            if (status.IsNotOk())
            {
                return status;
            }

            if (bufferSize > 0)
            {
                zeroHits = 0;
                var buffer = new byte[(int)bufferSize];
                status = FtdiDevice.Read(buffer, bufferSize, ref bytesRead);
                bytesPurged += (int)bytesRead;
                if (status.IsNotOk())
                {
                    return status;
                }
            }
            else
            {
                zeroHits++;
            }

            Thread.Sleep((int)CommonFtdiDefinitions.LatencyTimer);
            loopCount++;
        }

        Log.Write(() => string.Format(LogMessages.PurgeBufferUsingReadBytesPurged, bytesPurged, loopCount), 
            "Engine", LogLevel.Trace, this);
        
        return FT_STATUS.FT_OK;
    }

    private FT_STATUS PurgeBuffer(uint purgeMask, PurgeMode purgeMode)
    {
        if (purgeMask != CommonFtdiDefinitions.FtPurgeRx && purgeMask != CommonFtdiDefinitions.FtPurgeTx)
        {
            return FT_STATUS.FT_OTHER_ERROR;
        }

        switch (purgeMode)
        {
            case PurgeMode.Read:
                return PurgeBufferUsingRead(purgeMask);

            case PurgeMode.UsePurgeMethod:
                return PurgeBufferUsingPurge(purgeMask);

            default:
                return FT_STATUS.FT_OTHER_ERROR;
        }
    }

    private void InitCbusPins()
    {
        // The pin shadow starts with all bits set, and each pin helper flips one mask bit in it.
        // Writes from anywhere other than these helpers would make it stale.
        cbusState = 0xFF;
        WriteCbus(cbusState, CommonFtdiDefinitions.CbusConfigLow);
    }

    /// <summary>
    /// Set Pin CBUS 5 (Dev_Stop) to high.
    /// NOTE: The Dev_Stop Pin needs to be high to allow the
    ///       command stream to transmit commands to the device.
    /// </summary>
    private bool SetCBUS5PinToHigh(bool readBack)
    {
        cbusState |= CommonFtdiDefinitions.CbusDevStopPinMask;
        if (WriteCbus(cbusState, CommonFtdiDefinitions.CbusConfigLow))
        {
            if (readBack)
            {
                // Only the CBUS5-high wait sleeps between reads. The other read-back loops spin
                // without a delay until the pin matches or the token is cancelled. None of them
                // has its own timeout.
                while ((ReadCbusPins() & CommonFtdiDefinitions.CbusDevStopPinMask) == 0)
                {
                    Log.Write(() => "SetCBUS5PinToHigh ...", "Engine", LogLevel.Debug, this);
                    if (Engine.CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    Thread.Sleep(2);
                }
            }

            Log.Write(() => string.Format(LogMessages.SetCBUS5PinToHigh, ReadCbusPins() & CommonFtdiDefinitions.CbusDevStopPinMask), 
                "Engine", LogLevel.Trace, this);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Set Pin CBUS 5 (DEV_STOP) to low.
    /// NOTE: The Dev_Stop Pin needs to be low to prevent the
    ///       command stream from transmitting commands to the device.
    /// </summary>
    private bool SetCBUS5PinToLow(bool readBack)
    {
        cbusState &= (byte)~CommonFtdiDefinitions.CbusDevStopPinMask;
        if (WriteCbus(cbusState, CommonFtdiDefinitions.CbusConfigLow))
        {
            if (readBack)
            {
                while ((ReadCbusPins() & CommonFtdiDefinitions.CbusDevStopPinMask) != 0)
                {
                    if (Engine.CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }
                }
            }
            
            Log.Write(() => string.Format(LogMessages.SetCBUS5PinToLow, ReadCbusPins() & CommonFtdiDefinitions.CbusDevStopPinMask), 
                "Engine", LogLevel.Trace, this);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Set Pin CBUS 6 (DC_Stop) to high.
    /// NOTE: The DC_Stop Pin needs to be high for reset mode.
    /// this will allow the datastream to get disabled.
    /// </summary>
    private bool SetCBUS6PinToHigh(bool readBack)
    {
        cbusState |= CommonFtdiDefinitions.CbusDcStopPinMask;
        if (WriteCbus(cbusState, CommonFtdiDefinitions.CbusConfigLow))
        {
            if (readBack)
            {
                while ((ReadCbusPins() & CommonFtdiDefinitions.CbusDcStopPinMask) != CommonFtdiDefinitions.CbusDcStopPinMask)
                {
                    if (Engine.CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }
                }
            }
            
            Log.Write(() => string.Format(LogMessages.SetCBUS6PinToHigh, ReadCbusPins() & CommonFtdiDefinitions.CbusDcStopPinMask), 
                "Engine", LogLevel.Trace, this);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Set Pin CBUS 6 (DC_Stop) to low.
    /// NOTE: The DC_Stop Pin needs to be low for normal mode.
    /// this allows the datastream.
    /// </summary>
    private bool SetCBUS6PinToLow(bool readBack)
    {
        cbusState &= (byte)~CommonFtdiDefinitions.CbusDcStopPinMask;
        if (WriteCbus(cbusState, CommonFtdiDefinitions.CbusConfigLow))
        {
            if (readBack)
            {
                while ((ReadCbusPins() & CommonFtdiDefinitions.CbusDcStopPinMask) ==
                       CommonFtdiDefinitions.CbusDcStopPinMask)
                {
                    if (Engine.CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }
                }
            }
            
            Log.Write(() => string.Format(LogMessages.SetCBUS6PinToLow, ReadCbusPins() & CommonFtdiDefinitions.CbusDcStopPinMask), 
                "Engine", LogLevel.Trace, this);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Set Pin CBUS 8 (FPGA_Config) to high. If the pin was not low before
    /// the FPGA will be reset. NOTE: The FPGA_Config Pin needs to be high 
    /// for normal mode.
    /// </summary>
    private bool SetCBUS8PinToHigh(bool readBack)
    {
        cbusState |= CommonFtdiDefinitions.CbusProgrammingPinMask;
        if (WriteCbus(cbusState, CommonFtdiDefinitions.CbusConfigLow))
        {
            if (readBack)
            {
                // wait until the value is set.
                while ((ReadCbusPins() & CommonFtdiDefinitions.CbusProgrammingPinMask) !=
                       CommonFtdiDefinitions.CbusProgrammingPinMask)
                {
                    if (Engine.CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }
                }
            }
            
            Log.Write(() => string.Format(LogMessages.SetCBUS8PinToHigh, 
                    ReadCbusPins() & CommonFtdiDefinitions.CbusProgrammingPinMask),
                "Engine", LogLevel.Trace, this);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Set Pin CBUS 8 (FPGA_Config) to low. If the pin was not high before
    /// the FPGA will be reset. NOTE: The FPGA_Config Pin needs to be low 
    /// to keep the fpga in reset mode.
    /// </summary>
    private bool SetCBUS8PinToLow(bool readBack)
    {
        cbusState &= (byte)~CommonFtdiDefinitions.CbusProgrammingPinMask;
        if (WriteCbus(cbusState, CommonFtdiDefinitions.CbusConfigLow))
        {
            if (readBack)
            {
                while ((ReadCbusPins() & CommonFtdiDefinitions.CbusProgrammingPinMask) ==
                       CommonFtdiDefinitions.CbusProgrammingPinMask)
                {
                    if (Engine.CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }
                }
            }
            
            Log.Write(() => string.Format(LogMessages.SetCBUS8PinToLow, 
                    ReadCbusPins() & CommonFtdiDefinitions.CbusProgrammingPinMask), 
                "Engine", LogLevel.Trace, this);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Set Pin CBUS 9 (ProgrammingPulse) to high. This pin is toggled for
    /// a few times with 115.2kb/s baudrate to give the programming puls in the
    /// first step of the firmware-download-routine
    /// </summary>
    private bool SetCBUS9PinToHigh(bool readBack)
    {
        cbusState |= CommonFtdiDefinitions.CbusProgPulsePinMask;
        if (WriteCbus(cbusState, CommonFtdiDefinitions.CbusConfigLow))
        {
            if (readBack)
            {
                while ((ReadCbusPins() & CommonFtdiDefinitions.CbusProgPulsePinMask) !=
                       CommonFtdiDefinitions.CbusProgPulsePinMask)
                {
                    if (Engine.CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }
                }
            }
            
            Log.Write(() => string.Format(LogMessages.SetCBUS9PinToHigh, 
                    ReadCbusPins() & CommonFtdiDefinitions.CbusProgPulsePinMask), 
                "Engine", LogLevel.Trace, this);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Set Pin CBUS 9 (ProgrammingPulse) to low. This pin is toggled for
    /// a few times with 115.2kb/s baudrate to give the programming puls in the
    /// first step of the firmware-download-routine
    /// </summary>
    private bool SetCBUS9PinToLow(bool readBack)
    {
        cbusState &= (byte)~CommonFtdiDefinitions.CbusProgPulsePinMask;
        if (WriteCbus(cbusState, CommonFtdiDefinitions.CbusConfigLow))
        {
            if (readBack)
            {
                while ((ReadCbusPins() & CommonFtdiDefinitions.CbusProgPulsePinMask) ==
                       CommonFtdiDefinitions.CbusProgPulsePinMask)
                {
                    if (Engine.CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }
                }
            }
            
            Log.Write(() => string.Format(LogMessages.SetCBUS9PinToLow, 
                    ReadCbusPins() & CommonFtdiDefinitions.CbusProgPulsePinMask), 
                "Engine", LogLevel.Trace, this);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Set the baudrate, which is used by the virtual com port.
    /// </summary>
    private bool SetBaudRate(uint baudRate)
    {
        var status = FtdiDevice.SetBaudRate(baudRate);
        if (status == FT_STATUS.FT_OK)
        {
            Log.Write(() => string.Format(LogMessages.BaudRateSet, baudRate), "Engine", LogLevel.Trace, this);
            return true;
        }

        Log.Write(() => LogMessages.BaudRateSetFailed, "Engine", LogLevel.Warning, this);
        return false;
    }

    /// <summary>
    /// Sets the USB inbound transfer size.
    /// </summary>
    private bool InitUsbInTransferSize(uint inTransferSize)
    {
        var status = FtdiDevice.InTransferSize(inTransferSize);
        if (status == FT_STATUS.FT_OK)
        {
            Log.Write(() => string.Format(SolbeLor.BaseCommon.ResourceLibrary.Common.USBINTransferSizeSet, inTransferSize), "Engine", LogLevel.Trace, this);
            return true;
        }

        Log.Write(() => LogMessages.USBINTransferSizeCouldNOTBeSet, "Engine", LogLevel.Warning, this);
        return false;
    }

    #endregion

}
