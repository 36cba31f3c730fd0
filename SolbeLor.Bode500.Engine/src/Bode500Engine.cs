/*
 * Bode500 engine built on the generic embedded engine. It supplies the device's product number,
 * flash checker and sample-block parser, rejects operations Bode500 does not support, and builds
 * the command list that ends a measurement. IsCalibrationAllowed is evaluated on every read by
 * probing the calibration file for write access. The end-of-measurement list is derived from the
 * last queued command, so it can only be built after a command has been queued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.Embedded.Engine;
using static SolbeLor.BaseCommon.CommonBode500Definitions;
using static SolbeLor.BaseCommon.CommonDefinitions;
using static SolbeLor.BaseCommon.CommonBodeDefinitions;

namespace SolbeLor.Bode500.Engine;

/// <inheritdoc />
internal class Bode500Engine<TDevice> : EmbeddedEngine<TDevice, Bode500CommandDefinition> where TDevice : class, IDevice<TDevice>, IEmbeddedDevice, new()
{
    /// <inheritdoc />
    public override bool IsCalibrationAllowed => CheckIfCalibrationIsAllowed();

    /// <inheritdoc />
    internal override uint ProductId => 23u;

    /// <inheritdoc />
    internal override byte[] DefaultCalibrationData => throw new NotSupportedException();

    /// <inheritdoc />
    public override FlashDataCheckBase FlashDataChecker { get; } = new Bode500FlashDataChecker();

    /// <inheritdoc />
    internal override IMeasurementSamplesMask MeasurementSamplesMask { get; } = new Bode500SamplesMask();

    /// <inheritdoc />
    public Bode500Engine(string serialNumber) : base(serialNumber)
    {
    }

    /// <inheritdoc />
    /// <exception cref="NotSupportedException">Thrown because measurement of auxiliary channels is not supported by Bode500.</exception>
    public override bool PerformAuxiliaryMeasurement(bool performGroundLoopCheck = false)
    {
        // Always throws, whatever performGroundLoopCheck is.
        throw new NotSupportedException(Exceptions.NotSupportedByDevice);
    }

    /// <inheritdoc />
    protected override List<Bode500CommandDefinition> GetMeasurementCompletedConfig(bool powerDown)
    {
        // Read once, so the null check and the clone below use the same command.
        var lastCommandQueued = this.LastCommandQueued;
        if (lastCommandQueued is null)
        {
            // The error is reported to the handler instead of being thrown, and the caller gets an
            // empty list.
            VnaErrorHandler.OnEngineException(this, ExceptionDispatchInfo.Capture(new InvalidOperationException(Exceptions.NotPossibleToCompleteMeasurementBeforeOneIsDone)));
            return new List<Bode500CommandDefinition>();
        }

        // Last command has to be the source off - keep hardware configuration from the last command.
        // Move source off behind the end of the last command.
        // Distinguish between OK and invalid command in calibration. 

        var commandList = new List<Bode500CommandDefinition>();

        // Clone keeps every hardware setting of the last command, so this closing command changes
        // no switch. Its command time is then overwritten below.
        var offMoveCommand = (Bode500CommandDefinition) lastCommandQueued.Clone(newCommandTime: default, newTotalCommandTime: default);
        offMoveCommand.CommandIndex = InvalidCommandIndex;
        // Twice CommonDefinitions.MinCommandTime; the setter still raises it to the Bode500
        // minimum if that is larger.
        offMoveCommand.CommandTime = (uint)(CommonDefinitions.MinCommandTime * 2);
        commandList.Add(offMoveCommand);
        // With powerDown, this same object, already in the list, is changed in place, so its
        // InvalidCommandIndex is replaced by SourceOffCommandIndex.
        if (powerDown && this.LastCommandQueued is not null)
        {
            offMoveCommand.CommandIndex = SourceOffCommandIndex;
            offMoveCommand.SourceDdsDacSignalLevel = 0;
            // Switches in every attenuator of both placements, which packs to 63 in each six-bit
            // field, together with a DAC level of 0.
            offMoveCommand.SourceAttenuator = Bode500SourceAttenuator.Attenuator1_0P5dB
                                              | Bode500SourceAttenuator.Attenuator1_1dB
                                              | Bode500SourceAttenuator.Attenuator1_2dB
                                              | Bode500SourceAttenuator.Attenuator1_4dB
                                              | Bode500SourceAttenuator.Attenuator1_8dB
                                              | Bode500SourceAttenuator.Attenuator1_16dB
                                              | Bode500SourceAttenuator.Attenuator2_0P5dB
                                              | Bode500SourceAttenuator.Attenuator2_1dB
                                              | Bode500SourceAttenuator.Attenuator2_2dB
                                              | Bode500SourceAttenuator.Attenuator2_4dB
                                              | Bode500SourceAttenuator.Attenuator2_8dB
                                              | Bode500SourceAttenuator.Attenuator2_16dB;
            // The second command copies the first, including the shortened time, zero level and
            // full attenuation, and also clears the DDS phase and frequency. With powerDown, the
            // list thus holds two source-off commands, and the first keeps the last frequency.
            offMoveCommand = (Bode500CommandDefinition) offMoveCommand.Clone(default, default);
            offMoveCommand.CommandIndex = SourceOffCommandIndex;
            offMoveCommand.SourceDdsPhase = 0;
            offMoveCommand.SourceDdsFrequency = 0;
            commandList.Add(offMoveCommand);
        }

        return commandList;
    }

    private static bool CheckIfCalibrationIsAllowed()
    {
        try
        {
            // A missing file means calibration is not allowed.
            if (!File.Exists(CalibrationFile))
            {
                return false;
            }

            // Opening an existing file for write, without creating or truncating it, tests write
            // access. The stream is closed as soon as the method returns.
            using var file = new FileStream(CalibrationFile, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Raised, for example, for a read-only file or missing permission.
            return false;
        }
        catch (IOException)
        {
            // Raised, for example, when another process holds the file without sharing; exception
            // types not caught here propagate to the caller.
            return false;
        }
    }
}
