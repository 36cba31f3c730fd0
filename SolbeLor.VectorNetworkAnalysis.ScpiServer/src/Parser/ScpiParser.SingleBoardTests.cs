/*
 * Builds the single-board test branch of the SCPI command tree. It adds an engine root node, then
 * subsystems beneath it for levels, frequency, output level, settings and trigger, and ties each
 * leaf to a set method, a query method or both. Each AddSubSystem call returns a path that later
 * calls use as the parent, so every parent must be registered before its children. Most leaves go
 * through AddCommand. The calibrate leaves and the source attenuation leaf are built as
 * CommandNode objects and added straight to commandTree, using the first short and long name of
 * the command.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.CommandTreeStructure;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;

/// <summary>
///     Parser implementation
/// </summary>
public partial class ScpiParser
{
    /// <summary>
    ///     Add commands for single board test
    /// </summary>
    private void AddSingleBoardTests()
    {
#pragma warning disable IDE0305
        // Engine
        var engine = Commands.Engine.ToShortName(true).First();
        // The engine node is added at the root, so its parent path is empty. It takes its short
        // name from the first entry of ToShortName(true) and its long name from the first entry of
        // ToLongName(true). Every later path starts from the single-element array holding this
        // short name.
        commandTree.AddNode(
            Array.Empty<string>(),
            new CommandNode(
                engine,
                Commands.Engine.ToLongName(true).First()
                )
            );

        // Measure
        var level = AddSubSystem(
            new[] { engine },
            Commands.Levels
            );
        // Under the levels subsystem, Measure has only a query method, so it can be read but not
        // set.
        AddCommand(
            level,
            Commands.Measure,
            true,
            queryMethod: QueryMethods.GetEngineLevels
            );

        // Frequency
        var frequency = AddSubSystem(
            new[] { engine },
            Commands.Frequency
            );

        // The reference-input subsystem is nested under the path returned for frequency rather
        // than under the engine directly, which gives an engine, frequency, reference input chain.
        var frequencyReferenceInput = AddSubSystem(
            frequency,
            Commands.ReferenceInput
            );
        // Commands.Measure is reused here as a query-only leaf. Because it hangs under a different
        // parent path from the Measure under levels, the two do not collide.
        AddCommand(
            frequencyReferenceInput,
            Commands.Measure,
            true,
            queryMethod: QueryMethods.GetEngineFrequencyReferenceInputState
            );

        // Serial
        AddCommand(
            new[] { engine },
            Commands.Serial,
            true,
            queryMethod: QueryMethods.GetEngineSerial
            );

        // LocalOscillatorFrequency
        AddCommand(
            new[] { engine },
            Commands.LocalOscillatorFrequency,
            true,
            CommandMethods.SetEngineLocalOscillatorFrequency,
            QueryMethods.GetEngineLocalOscillatorFrequency
            );

        // SourceFrequency
        AddCommand(
            new[] { engine },
            Commands.SourceFrequency,
            true,
            CommandMethods.SetEngineSourceFrequency,
            QueryMethods.GetEngineSourceFrequency
            );

        // ExternalCommand
        AddCommand(
            new[] { engine },
            Commands.SendCommand,
            true,
            CommandMethods.EngineSendCommand
            );

        // HardwareReset
        AddCommand(
            new[] { engine },
            Commands.HardwareReset,
            true,
            CommandMethods.EngineHardwareReset
            );

        // WriteDefaultDeviceCalibration
        AddCommand(
            new[] { engine },
            Commands.WriteDeviceCalibration,
            true,
            CommandMethods.EngineWriteDefaultDeviceCalibration
            );

        // OutputLevel
        var outputLevel = AddSubSystem(
            new[] { engine },
            Commands.OutputLevel
            );
        // The output level can be set and read in two units: VPP here, and dBm on the next leaf.
        // Each unit has its own pair of command and query methods.
        AddCommand(
            outputLevel,
            Commands.VPP,
            true,
            CommandMethods.SetEngineOutputLevelVpp,
            QueryMethods.GetEngineOutputLevelVpp
            );
        AddCommand(
            outputLevel,
            Commands.dBm,
            true,
            CommandMethods.SetEngineOutputLevelDBm,
            QueryMethods.GetEngineOutputLevelDBm
            );

        // Settings
        var setting = AddSubSystem(
            new[] { engine },
            Commands.Settings
            );
        // Settings leaves from here on hang off the settings path and pair a setter with a
        // matching getter, except ResetSettings.
        AddCommand(
            setting,
            Commands.CommonIn,
            true,
            CommandMethods.SetEngineCommonIn,
            QueryMethods.GetEngineCommonIn
            );
        AddCommand(
            setting,
            Commands.DdsPower,
            true,
            CommandMethods.SetEngineDdsPowerOn,
            QueryMethods.GetEngineDdsPowerOn
            );
        AddCommand(
            setting,
            Commands.IntermediateFrequency,
            true,
            CommandMethods.SetEngineIntermediateFrequency,
            QueryMethods.GetEngineIntermediateFrequency
            );
        // ResetSettings registers only a command method and no query method.
        AddCommand(
            setting,
            Commands.ResetSettings,
            true,
            CommandMethods.SetEngineResetToDefault
            );
        // --Measure
        var settingMeasure = AddSubSystem(
            setting,
            Commands.Measure
            );
        // Under settings, Measure is a subsystem that has its own detector and RF signal leaves,
        // whereas elsewhere it is a leaf command.
        AddCommand(
            settingMeasure,
            Commands.DETSignals,
            true,
            CommandMethods.SetEngineMeasureDetectorSignals,
            QueryMethods.GetEngineMeasureDetectorSignals
            );
        AddCommand(
            settingMeasure,
            Commands.RFSignals,
            true,
            CommandMethods.SetEngineMeasureRFSignals,
            QueryMethods.GetEngineMeasureRFSignals
            );
        // --CH1
        var settingCh1 = AddSubSystem(
            setting,
            Commands.CH1
            );
        // The CH1 leaves DC, ImpBridge and On reuse the same Commands entries as CH2 below. The
        // parent path keeps them apart, and each one binds channel-specific methods.
        AddCommand(
            settingCh1,
            Commands.DC,
            true,
            CommandMethods.SetEngineChannel1DirectCurrent,
            QueryMethods.GetEngineChannel1DirectCurrent
            );
        AddCommand(
            settingCh1,
            Commands.ImpBridge,
            true,
            CommandMethods.SetEngineChannel1ImpedanceBridge,
            QueryMethods.GetEngineChannel1ImpedanceBridge
            );
        AddCommand(
            settingCh1,
            Commands.On,
            true,
            CommandMethods.SetEngineChannel1On,
            QueryMethods.GetEngineChannel1On
            );
        // --CH1-Resistor
        var settingCh1Resistor = AddSubSystem(
            settingCh1,
            Commands.Resistor
            );
        // The resistor subsystem holds the single 50 ohm switch for channel 1.
        AddCommand(
            settingCh1Resistor,
            Commands.Ohm50,
            true,
            CommandMethods.SetEngineChannel1Resistor50Ohm,
            QueryMethods.GetEngineChannel1Resistor50Ohm
            );
        // --CH1-Attenuation
        var settingCh1Attenuation = AddSubSystem(
            settingCh1,
            Commands.Attenuation
            );
        // Channel 1 has three separately switchable attenuation leaves: two 10 dB steps (Attn10DB1
        // and Attn10DB2) and one 20 dB step. Each is bound to its own setter and getter.
        AddCommand(
            settingCh1Attenuation,
            Commands.Attn10DB1,
            true,
            CommandMethods.SetEngineChannel1AttenuationFirst10Decibel,
            QueryMethods.GetEngineChannel1AttenuationFirst10Decibel
            );
        AddCommand(
            settingCh1Attenuation,
            Commands.Attn10DB2,
            true,
            CommandMethods.SetEngineChannel1AttenuationSecond10Decibel,
            QueryMethods.GetEngineChannel1AttenuationSecond10Decibel
            );
        AddCommand(
            settingCh1Attenuation,
            Commands.Attn20DB,
            true,
            CommandMethods.SetEngineChannel1Attenuation20Decibel,
            QueryMethods.GetEngineChannel1Attenuation20Decibel
            );
        // --CH2
        var settingCh2 = AddSubSystem(
            setting,
            Commands.CH2
            );
        // This mirrors the CH1 layout one for one, but binds Channel2 methods. A change to one
        // channel's tree needs the same change here to keep the two symmetric.
        AddCommand(
            settingCh2,
            Commands.DC,
            true,
            CommandMethods.SetEngineChannel2DirectCurrent,
            QueryMethods.GetEngineChannel2DirectCurrent
            );
        AddCommand(
            settingCh2,
            Commands.ImpBridge,
            true,
            CommandMethods.SetEngineChannel2ImpedanceBridge,
            QueryMethods.GetEngineChannel2ImpedanceBridge
            );
        AddCommand(
            settingCh2,
            Commands.On,
            true,
            CommandMethods.SetEngineChannel2On,
            QueryMethods.GetEngineChannel2On
            );
        // --CH2-Resistor
        var settingCh2Resistor = AddSubSystem(
            settingCh2,
            Commands.Resistor
            );
        // This is the channel 2 counterpart of the 50 ohm resistor leaf.
        AddCommand(
            settingCh2Resistor,
            Commands.Ohm50,
            true,
            CommandMethods.SetEngineChannel2Resistor50Ohm,
            QueryMethods.GetEngineChannel2Resistor50Ohm
            );
        // --CH2.Attenuation
        var settingCh2Attenuation = AddSubSystem(
            settingCh2,
            Commands.Attenuation
            );
        // These are the channel 2 attenuation steps, matching the three CH1 attenuation leaves.
        AddCommand(
            settingCh2Attenuation,
            Commands.Attn10DB1,
            true,
            CommandMethods.SetEngineChannel2AttenuationFirst10Decibel,
            QueryMethods.GetEngineChannel2AttenuationFirst10Decibel
            );
        AddCommand(
            settingCh2Attenuation,
            Commands.Attn10DB2,
            true,
            CommandMethods.SetEngineChannel2AttenuationSecond10Decibel,
            QueryMethods.GetEngineChannel2AttenuationSecond10Decibel
            );
        AddCommand(
            settingCh2Attenuation,
            Commands.Attn20DB,
            true,
            CommandMethods.SetEngineChannel2Attenuation20Decibel,
            QueryMethods.GetEngineChannel2Attenuation20Decibel
            );

        // Calibrate
        var calibrate = AddSubSystem(
            setting,
            Commands.Calibrate
            );
        // The Calibrate subsystem sits under settings. Its leaves are created by hand: the first
        // short and long name of the Commands entry are taken, and the node is added to
        // commandTree directly instead of through AddCommand.
        var futureCommand = Commands.Ohm50.ToShortName(true).First();
        var futureCommandLong = Commands.Ohm50.ToLongName(true).First();
        // The 50 ohm calibration node is built with both a set method and a query method on the
        // calibrate path.
        commandTree.AddNode(
            calibrate,
            new CommandNode(
                futureCommand,
                futureCommandLong,
                CommandMethods.SetEngine50Ohms,
                QueryMethods.GetEngine50Ohms
                )
            );
        // futureCommand and futureCommandLong are reassigned for each calibration leaf. Each
        // assignment pair must stay right before its AddNode call, or the node would take the
        // previous command's names.
        futureCommand = Commands.Short.ToShortName(true).First();
        futureCommandLong = Commands.Short.ToLongName(true).First();
        commandTree.AddNode(
            calibrate,
            new CommandNode(
                futureCommand,
                futureCommandLong,
                CommandMethods.SetEngineShort,
                QueryMethods.GetEngineShort
                )
            );
        // The Open calibration node follows the same pattern as Short.
        futureCommand = Commands.Open.ToShortName(true).First();
        futureCommandLong = Commands.Open.ToLongName(true).First();
        commandTree.AddNode(
            calibrate,
            new CommandNode(
                futureCommand,
                futureCommandLong,
                CommandMethods.SetEngineOpen,
                QueryMethods.GetEngineOpen
                )
            );
        // Commands.DC is reused here under calibrate, so it is a separate node from the CH1 and
        // CH2 DC leaves.
        futureCommand = Commands.DC.ToShortName(true).First();
        futureCommandLong = Commands.DC.ToLongName(true).First();
        commandTree.AddNode(
            calibrate,
            new CommandNode(
                futureCommand,
                futureCommandLong,
                CommandMethods.SetEngineDirectCurrent,
                QueryMethods.GetEngineDirectCurrent
                )
            );
        // --CMD
        var calibrateCmd = AddSubSystem(
            setting,
            Commands.CMD
            );
        // The CMD subsystem is attached to the settings path beside Calibrate, not inside it. Its
        // Index and Time leaves each have a setter and a getter.
        AddCommand(
            calibrateCmd,
            Commands.Index,
            true,
            CommandMethods.SetEngineCommandIndex,
            QueryMethods.GetEngineCommandIndex
            );
        AddCommand(
            calibrateCmd,
            Commands.Time,
            true,
            CommandMethods.SetEngineCommandTime,
            QueryMethods.GetEngineCommandTime
            );
        // --Source
        var source = AddSubSystem(
            setting,
            Commands.Source
            );
        // The source Offset leaf registers only a command method, so it cannot be queried.
        AddCommand(
            source,
            Commands.Offset,
            true,
            CommandMethods.SetEngineSourceOffsets
            );
        // Source attenuation is added by hand like the calibration leaves, with the same variables
        // reassigned. The node carries both a setter and a getter.
        futureCommand = Commands.Attenuation.ToShortName(true).First();
        futureCommandLong = Commands.Attenuation.ToLongName(true).First();
        commandTree.AddNode(
            source,
            new CommandNode(
                futureCommand,
                futureCommandLong,
                CommandMethods.SetEngineSourceAttenuation,
                QueryMethods.GetEngineSourceAttenuation
                )
            );
        // --Source-DDS
        var sourceDds = AddSubSystem(
            source,
            Commands.DDS
            );
        // The DDS subsystem under source holds the DAC signal level, frequency and multiplier
        // leaves.
        AddCommand(
            sourceDds,
            Commands.DACSignalLevel,
            true,
            CommandMethods.SetEngineDacSignalLevel,
            QueryMethods.GetEngineDacSignalLevel
            );
        // Commands.Frequency is used here as a leaf under source DDS, while at the engine level it
        // is a subsystem. The parent path separates the two.
        AddCommand(
            sourceDds,
            Commands.Frequency,
            true,
            CommandMethods.SetEngineSourceDdsFrequency,
            QueryMethods.GetEngineSourceDdsFrequency
            );
        AddCommand(
            sourceDds,
            Commands.Multiplier,
            true,
            CommandMethods.SetEngineSourceDdsMultiplier,
            QueryMethods.GetEngineSourceDdsMultiplier
            );
        // --Source-Device
        var sourceDevice = AddSubSystem(
            source,
            Commands.Device
            );
        // This device frequency leaf under source is separate from the DDS frequency leaf because
        // its parent subsystem differs.
        AddCommand(
            sourceDevice,
            Commands.Frequency,
            true,
            CommandMethods.SetEngineSourceDeviceFrequency,
            QueryMethods.GetEngineSourceDeviceFrequency
            );

        // Trigger
        var triggerLong = Commands.TriggerLong.FirstToUpperOthersToLower();
        // The trigger subsystem is named from Commands.TriggerLong after FirstToUpperOthersToLower
        // is applied, not from a Commands entry passed unchanged as the other subsystems are.
        var trigger = AddSubSystem(
            new[] { engine },
            triggerLong
            );
        var triggerInput = AddSubSystem(
            trigger,
            Commands.Input
            );
        // The trigger input frequency is query-only: null is passed explicitly for the command
        // method, because the query method is given positionally after it.
        AddCommand(
            triggerInput,
            Commands.Frequency,
            true,
            null,
            QueryMethods.GetEngineTriggerInputFrequency
            );
        // Duty cycle is query-only as well, with the same explicit null for the command method.
        AddCommand(
            triggerInput,
            Commands.DutyCycle,
            true,
            null,
            QueryMethods.GetEngineTriggerInputDutyCycle
            );
        // Trigger Output sits directly under trigger, not under input, and registers only a
        // command method.
        AddCommand(
            trigger,
            Commands.Output,
            true,
            CommandMethods.SetEngineTriggerOutput
            );
#pragma warning restore IDE0305
    }
}
