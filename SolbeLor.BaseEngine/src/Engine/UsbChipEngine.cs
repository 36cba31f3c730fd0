/*
 * Adds source power-down and a calibration check to the shared engine base for USB-chip devices.
 * Auxiliary measurements and source switch-off both start from copies of the last queued command,
 * built by GetMeasurementCompletedConfig. SwitchSourceOff writes that sequence, waits up to
 * HardwareTimeout for SourceOffCommandReceived to become true, and retries after an engine reset.
 * IsPowerOn is updated by flushing, programming, auxiliary measurement and switch-off. Calibration
 * permission is tested by writing a changed flash byte and reading it back.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.BaseEngine.Extensions;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using static SolbeLor.BaseCommon.ResourceLibrary.LogMessages;
using static SolbeLor.BaseCommon.ResourceLibrary.Exceptions;

namespace SolbeLor.BaseEngine.Engine;

internal abstract class UsbChipEngine<TDevice> : EngineBase<TDevice, IUsbChipCommandDefinition>, IUsbChipEngine
    where TDevice : class, IDevice<TDevice>, new()
{
    internal abstract ushort DeviceRevisionAddress { get; }

    public bool SourceOffCommandReceived { get; set; }
    public int GroundLoopSamplesReceived { get; set; }

    protected UsbChipEngine(string serialNumber) : base(serialNumber)
    {
    }

    /// <summary>
    /// Each read of this property runs CheckIfCalibrationIsAllowed, which writes calibration flash,
    /// reads it twice and sleeps about one second in total.
    /// </summary>
    public override bool IsCalibrationAllowed => CheckIfCalibrationIsAllowed();

    public override bool PerformAuxiliaryMeasurement(bool performGroundLoopCheck = false)
    {
        try
        {
            ThrowIfDisposed();
            ResetCancellationToken();
            Log.Write(() => PerformingAuxiliaryMeasurement, LogSource);
            // These flags are set before ThrowIfNotActive. The finally block clears
            // IsPerformingAuxiliaryMeasurement on every exit, including early returns and
            // exceptions, but it leaves IsPowerOn as set here.
            IsPowerOn = !performGroundLoopCheck;
            IsPerformingAuxiliaryMeasurement = true;
            ThrowIfNotActive();
            if (CancellationToken.IsCancellationRequested)
            {
                return false;
            }

            InitializeCommandStates();
            // Only the last command of the list is used; when nothing was queued before, the list
            // is empty and no measurement is performed.
            List<IUsbChipCommandDefinition> completedConfig = GetMeasurementCompletedConfig(performGroundLoopCheck);
            if (completedConfig.Count == 0)
            {
                return false;
            }

            // In this class's version, a ground-loop check yields two commands and the last one is
            // the DDS power-down command. Otherwise the only command is the clone with
            // InvalidCommandIndex.
            IUsbChipCommandDefinition cmd = completedConfig.Last();
            return EngineCommands.PerformAuxiliaryMeasurement(performGroundLoopCheck, cmd);
        }
        finally
        {
            IsPerformingAuxiliaryMeasurement = false;
            Log.Write(() => PerformingAuxiliaryMeasurementCompleted, LogSource);
        }
    }

    /// <summary>
    /// Marks the source as off before programming, so IsPowerOn does not report a powered source
    /// across a firmware download.
    /// </summary>
    protected override FirmwareErrorCode ProgrammingAndReadingFlash(string fileName, bool enforceProgramming)
    {
        IsPowerOn = false;
        return base.ProgrammingAndReadingFlash(fileName, enforceProgramming);
    }

    protected override void FlushMeasurementCommands()
    {
        // Under cancellation nothing is flushed and IsPowerOn keeps its previous value.
        if (CancellationToken.IsCancellationRequested)
        {
            return;
        }

        CommandPool.Flush();
        if (LastCommandQueued != null)
        {
            // The source counts as on when the last queued command has the DDS enabled and is not
            // the source-off command, which keeps the DDS enabled to power it down.
            IsPowerOn = LastCommandQueued.DdsPowerOn && LastCommandQueued.CommandIndex != CommonDefinitions.SourceOffCommandIndex;
        }
    }

    protected override bool SwitchSourceOff() => SwitchSourceOff(0);

    /// <summary>
    /// The first call (retry 0) clears SourceOffCommandReceived so that only a fresh
    /// acknowledgement counts. Each retry first requires an active engine and resets it; from the
    /// fourth retry on, the log level is raised to Warning.
    /// </summary>
    protected bool SwitchSourceOff(int retry)
    {
        if (retry > 0)
        {
            if (!IsActive)
            {
                return false;
            }

            Log.Write(() => string.Format(RetryForPowerDownSource, retry), LogSource, retry > 3 ? LogLevel.Warning : LogLevel.Trace);
            ResetEngine();
        }
        else SourceOffCommandReceived = false;

        List<IUsbChipCommandDefinition> sourceOffCommands = GetMeasurementCompletedConfig(true);
        if (sourceOffCommands == null || sourceOffCommands.Count <= 0)
        {
            Log.Write(() => NoPowerDownConfigAvailable, LogSource, LogLevel.Warning);
            return false;
        }

        int length = 0;
        // Reserves 32 bytes per command, so each prepared command must fit in 32 bytes. The length
        // value places each command directly after the previous one, and only the first length
        // bytes are sent.
        Memory<byte> commandListMem = new byte[32 * sourceOffCommands.Count];

        foreach (IUsbChipCommandDefinition nextCommand in sourceOffCommands)
        {
            length += nextCommand.PrepareCommand(commandListMem.Slice(length).Span);
        }

        try
        {
            Log.Write(() => $"{nameof(SwitchSourceOff)} -> WriteMeasurementCommand", LogSource, LogLevel.Info);
            if (!EngineCommands.WriteMeasurementCommand(commandListMem.Slice(0, length).Span))
            {
                Log.Write(() => CouldNotWritePowerDownConfig, LogSource, LogLevel.Warning);
                return false;
            }
        }
        catch (TaskCanceledException ex)
        {
            Log.Write(() => UnhandledException, LogSource, LogLevel.Warning, ex);
            return false;
        }

        // Recording the last power-down command means later flushes and completion configs are
        // derived from it.
        LastCommandQueued = sourceOffCommands.Last();

        // The result of WaitUntil is discarded; the flag is read again below instead.
        _ = SolbeLor.Tools.Common.Helper.CommonExtensions.WaitUntil(() => SourceOffCommandReceived, HardwareTimeout);
        IsPowerOn = !SourceOffCommandReceived;
        Log.Write(() => $"{nameof(SwitchSourceOff)} -> {nameof(IsPowerOn)}: {IsPowerOn}", LogSource, LogLevel.Info);
        // If the source-off command is received on the first call, the method returns true,
        // provided MaxErrorCount is above zero. Without an acknowledgement it recurses with retry
        // 1, 2 and so on. Once retry reaches MaxErrorCount it stops recursing and returns false.
        return SourceOffCommandReceived || retry >= CommonDefinitions.MaxErrorCount
            ? retry < CommonDefinitions.MaxErrorCount
            : SwitchSourceOff(++retry);
    }

    /// <summary>
    /// Works on a snapshot of LastCommandQueued. When nothing has been queued yet, it reports an
    /// InvalidOperationException through VnaErrorHandler and returns an empty list rather than
    /// throwing. Both callers treat an empty list as failure.
    /// </summary>
    protected virtual List<IUsbChipCommandDefinition> GetMeasurementCompletedConfig(bool powerDown)
    {
        IUsbChipCommandDefinition lastCommandQueued = LastCommandQueued;
        if (lastCommandQueued == null)
        {
            VnaErrorHandler.OnEngineException(this, ExceptionDispatchInfo.Capture(new InvalidOperationException(NotPossibleToCompleteMeasurementBeforeOneIsDone)));
            return new List<IUsbChipCommandDefinition>();
        }

        List<IUsbChipCommandDefinition> cmds = [];
        IUsbChipCommandDefinition cmd = (IUsbChipCommandDefinition)lastCommandQueued.Clone();
        cmd.CommandIndex = CommonDefinitions.InvalidCommandIndex;
        // Uses twice the minimum command time, truncated to ushort.
        cmd.CommandTime = (ushort)(CommonDefinitions.MinCommandTime * 2);
        cmds.Add(cmd);
        // The first clone is already in the list, so the power-down edits below change that same
        // entry. With power-down it carries SourceOffCommandIndex rather than InvalidCommandIndex.
        if (!powerDown || LastCommandQueued == null)
        {
            return cmds;
        }

        //First we have to go to the pre-power-down-config. From this config we can actually power down the DDS without audible switching artefacts
        cmd.CommandIndex = CommonDefinitions.SourceOffCommandIndex;
        cmd.SourceDdsDacSignalLevel = 0;
        // Combines 0x0001, 0x0002 and 0x0004 into 0x0007, so all three source attenuator switches
        // are set.
        cmd.SourceAttenuator = (ushort)(SourceAttenuator.dB5 | SourceAttenuator.dB10 | SourceAttenuator.dB20);
        // The second step copies the silenced first step, so it keeps the zero signal level and
        // full attenuation.
        cmd = (IUsbChipCommandDefinition)cmd.Clone();
        //Now we can switch the DDS off without audible artefacts
        cmd.CommandIndex = CommonDefinitions.SourceOffCommandIndex;
        cmd.DdsPowerOn = true; //This could be the source or averager DDS. From this config we can power down both DDS without audible switching artefacts
        cmd.SourceDdsFrequency = 0uL; //Keep in mind, because we are powering down the DDS, we shouldn't set the DefinedSourceOnBit, otherwise source and/or averager DDS will always be switched on
        cmds.Add(cmd);
        return cmds;
    }

    /// <summary>
    /// Toggles the third byte from the end of the calibration data, recomputes the checksum, writes
    /// the data back and reads it again. For a 64-byte block, index 61 is changed. The method
    /// returns true only if the reread byte differs from the original, meaning the write took
    /// effect. Data shorter than 3 bytes gives a negative index and throws.
    /// </summary>
    private bool CheckIfCalibrationIsAllowed()
    {
        Log.Write(() => $"{nameof(CheckIfCalibrationIsAllowed)} ...");
        bool wasConnected = IsRegisteredForMeasurement;
        try
        {
            ResetCancellationToken();
            ReadOnlySpan<byte> flashData = ReadCalibrationData();
            int lastByteIndex = flashData.Length - 3;
            byte originalValue = flashData[lastByteIndex];
            byte toToggle = originalValue.Toggle(0, byte.MaxValue);
            byte[] data = flashData.ToArray();
            data[lastByteIndex] = toToggle;
            FlashDataChecker.ApplyCheckSum(data);
            ReadOnlySpan<byte> dataToTest = new(data);
            // Waits 500 ms before the write and again before the reread.
            Thread.Sleep(500);
            _ = WriteCalibrationData(dataToTest);
            Thread.Sleep(500);
            flashData = ReadCalibrationData();
            byte newValue = flashData[lastByteIndex];
            return newValue != originalValue;
        }
        finally
        {
            // The engine is reset only if it was registered for a measurement when the check
            // began, and this happens even if the check throws.
            if (wasConnected)
            {
                Reset();
            }
        }
    }
}
