/*
 * Builds the attenuation and offset branches of the calibration command tree. Each AddSubSystem
 * call returns the path array that the next level hangs from, and AddCommand attaches leaves to
 * that path. Execute leaves bind only a write handler and result leaves bind only a query handler,
 * while the overload Adc and Multiplier leaves bind both. Most of the offset branch is registered
 * twice, directly under Offset and again under Offset:Adc, with the same handlers, so both
 * spellings reach the same behaviour. Both methods take the calibrate path as the parent for
 * everything they add.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using System.Net.Sockets;
using SolbeLor.VectorNetworkAnalysis.Communication;
using System.Collections.Concurrent;
using SolbeLor.Tools.ResourceLibrary;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using System.Linq.Expressions;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser
{
    public partial class ScpiParser
    {
        /// <summary>
        /// Registers three attenuation calibration runs (Channel, Input and Linear), each started
        /// by an Execute write command, and a Results subtree of read-only queries for their
        /// outcomes. Each returned array serves only as the parent for the calls that follow it, so
        /// passing the wrong one would put a command under a different path.
        /// </summary>
        private void AddAttenuatorCalibratorTasks(string[] calibrate)
        {
            string[] calibrateAttenuation = AddSubSystem(calibrate, Commands.Attenuation);

            string[] calibrateAttenuationChannel = AddSubSystem(calibrateAttenuation, Commands.Channel);
            AddCommand(calibrateAttenuationChannel, Commands.Execute, true, writeMethod: CommandMethods.CalibrateChannelAttenuationExecute);

            string[] calibrateAttenuationInput = AddSubSystem(calibrateAttenuation, Commands.Input);
            AddCommand(calibrateAttenuationInput, Commands.Execute, true, writeMethod: CommandMethods.CalibrateInputAttenuationExecute);

            string[] calibrateAttenuationLinear = AddSubSystem(calibrateAttenuation, Commands.Linear);
            AddCommand(calibrateAttenuationLinear, Commands.Execute, true, writeMethod: CommandMethods.CalibrateLinearAttenuationExecute);

            string[] calibrateAttenuationResults = AddSubSystem(calibrateAttenuation, Commands.Results);

            // Channel run results are split by channel, and each channel has the same four leaf
            // names: AF1, AF2, RF1 and RF2. The same leaf name under CH1 and under CH2 maps to a
            // different query handler, so swapping the parent arrays would cross the channels.
            string[] calibrateAttenuationResultsChannel1 = AddSubSystem(calibrateAttenuationResults, Commands.CH1);
            AddCommand(calibrateAttenuationResultsChannel1, Commands.AF1, true, queryMethod: QueryMethods.CalibrateAttenuatorChannel1AudioFrequency1);
            AddCommand(calibrateAttenuationResultsChannel1, Commands.AF2, true, queryMethod: QueryMethods.CalibrateAttenuatorChannel1AudioFrequency2);
            AddCommand(calibrateAttenuationResultsChannel1, Commands.RF1, true, queryMethod: QueryMethods.CalibrateAttenuatorChannel1RadioFrequency1);
            AddCommand(calibrateAttenuationResultsChannel1, Commands.RF2, true, queryMethod: QueryMethods.CalibrateAttenuatorChannel1RadioFrequency2);

            string[] calibrateAttenuationResultsChannel2 = AddSubSystem(calibrateAttenuationResults, Commands.CH2);
            AddCommand(calibrateAttenuationResultsChannel2, Commands.AF1, true, queryMethod: QueryMethods.CalibrateAttenuatorChannel2AudioFrequency1);
            AddCommand(calibrateAttenuationResultsChannel2, Commands.AF2, true, queryMethod: QueryMethods.CalibrateAttenuatorChannel2AudioFrequency2);
            AddCommand(calibrateAttenuationResultsChannel2, Commands.RF1, true, queryMethod: QueryMethods.CalibrateAttenuatorChannel2RadioFrequency1);
            AddCommand(calibrateAttenuationResultsChannel2, Commands.RF2, true, queryMethod: QueryMethods.CalibrateAttenuatorChannel2RadioFrequency2);

            // Input results use CH1 and CH2 as leaves rather than subsystems, plus a Frequencies
            // query. This Input node is separate from the Input run node above because its parent
            // is Results, not Attenuation.
            string[] calibrateAttenuationResultsInput = AddSubSystem(calibrateAttenuationResults, Commands.Input);
            AddCommand(calibrateAttenuationResultsInput, Commands.CH1, true, queryMethod: QueryMethods.CalibrateAttenuatorChannel1Input);
            AddCommand(calibrateAttenuationResultsInput, Commands.CH2, true, queryMethod: QueryMethods.CalibrateAttenuatorChannel2Input);
            AddCommand(calibrateAttenuationResultsInput, Commands.Frequencies, true, queryMethod: QueryMethods.CalibrateAttenuatorInputFrequencies);

            // Linear results follow the same layout as the Input results: one query per channel
            // plus a Frequencies query.
            string[] calibrateAttenuationResultsLinear = AddSubSystem(calibrateAttenuationResults, Commands.Linear);
            AddCommand(calibrateAttenuationResultsLinear, Commands.CH1, true, queryMethod: QueryMethods.CalibrateAttenuatorChannel1Linear);
            AddCommand(calibrateAttenuationResultsLinear, Commands.CH2, true, queryMethod: QueryMethods.CalibrateAttenuatorChannel2Linear);
            AddCommand(calibrateAttenuationResultsLinear, Commands.Frequencies, true, queryMethod: QueryMethods.CalibrateAttenuatorLinearFrequencies);
        }
        /// <summary>
        /// Registers the offset calibration tree. From Results downward, the paths are built in
        /// pairs, one hanging from Offset and one from Offset:Adc. A change to one path therefore
        /// needs the matching change to its twin to keep the two aliases alike.
        /// </summary>
        private void AddOffsetCalibratorTasks(string[] calibrate)
        {
            string[] calibrateOffset = AddSubSystem(calibrate, Commands.Offset);
            string[] calibrateOffsetAdc = AddSubSystem(calibrateOffset, Commands.Adc);
            // Both Execute leaves bind the same write handler, so Offset:Execute and
            // Offset:Adc:Execute start the same run.
            AddCommand(calibrateOffset, Commands.Execute, true, writeMethod: CommandMethods.CalibrateOffsetExecute);
            AddCommand(calibrateOffsetAdc, Commands.Execute, true, writeMethod: CommandMethods.CalibrateOffsetExecute);
            string[] calibrateOffsetResults = AddSubSystem(calibrateOffset, Commands.Results);
            string[] calibrateOffsetAdcResults = AddSubSystem(calibrateOffsetAdc, Commands.Results);
            // CH1 is added here as a query leaf and, just below, as a subsystem under the same
            // Results parent. The CH1 node thus answers a query itself while also holding the
            // Overload children.
            AddCommand(calibrateOffsetResults, Commands.CH1, true, queryMethod: QueryMethods.CalibrateOffsetChannel1);
            AddCommand(calibrateOffsetAdcResults, Commands.CH1, true, queryMethod: QueryMethods.CalibrateOffsetChannel1);

            string[] calibrateOffsetResultsChannel1 = AddSubSystem(calibrateOffsetResults, Commands.CH1);
            string[] calibrateOffsetAdcResultsChannel1 = AddSubSystem(calibrateOffsetAdcResults, Commands.CH1);

            string[] calibrateOffsetResultsChannel1Overload = AddSubSystem(calibrateOffsetResultsChannel1, Commands.Overload);
            string[] calibrateOffsetAdcResultsChannel1Overload = AddSubSystem(calibrateOffsetAdcResultsChannel1, Commands.Overload);
            // Adc and Multiplier take both a CommandMethods and a QueryMethods handler, passed by
            // position in the same write-then-query pairing used by name elsewhere. These overload
            // values can therefore be set as well as read.
            AddCommand(calibrateOffsetResultsChannel1Overload, Commands.Adc, true, CommandMethods.CalibrateOffsetChannel1Adc, QueryMethods.CalibrateOffsetChannel1Adc);
            AddCommand(calibrateOffsetAdcResultsChannel1Overload, Commands.Adc, true, CommandMethods.CalibrateOffsetChannel1Adc, QueryMethods.CalibrateOffsetChannel1Adc);
            AddCommand(calibrateOffsetResultsChannel1Overload, Commands.Multiplier, true, CommandMethods.CalibrateOffsetChannel1Multiplier, QueryMethods.CalibrateOffsetChannel1Multiplier);
            AddCommand(calibrateOffsetAdcResultsChannel1Overload, Commands.Multiplier, true, CommandMethods.CalibrateOffsetChannel1Multiplier, QueryMethods.CalibrateOffsetChannel1Multiplier);
            // CH2 repeats the CH1 pattern: a query leaf on Results and a subsystem of the same
            // name that carries Overload with its own channel 2 handlers.
            AddCommand(calibrateOffsetResults, Commands.CH2, true, queryMethod: QueryMethods.CalibrateOffsetChannel2);
            AddCommand(calibrateOffsetAdcResults, Commands.CH2, true, queryMethod: QueryMethods.CalibrateOffsetChannel2);

            string[] calibrateOffsetResultsChannel2 = AddSubSystem(calibrateOffsetResults, Commands.CH2);
            string[] calibrateOffsetAdcResultsChannel2 = AddSubSystem(calibrateOffsetAdcResults, Commands.CH2);

            string[] calibrateOffsetResultsChannel2Overload = AddSubSystem(calibrateOffsetResultsChannel2, Commands.Overload);
            string[] calibrateOffsetAdcResultsChannel2Overload = AddSubSystem(calibrateOffsetAdcResultsChannel2, Commands.Overload);
            AddCommand(calibrateOffsetResultsChannel2Overload, Commands.Adc, true, CommandMethods.CalibrateOffsetChannel2Adc, QueryMethods.CalibrateOffsetChannel2Adc);
            AddCommand(calibrateOffsetAdcResultsChannel2Overload, Commands.Adc, true, CommandMethods.CalibrateOffsetChannel2Adc, QueryMethods.CalibrateOffsetChannel2Adc);
            AddCommand(calibrateOffsetResultsChannel2Overload, Commands.Multiplier, true, CommandMethods.CalibrateOffsetChannel2Multiplier, QueryMethods.CalibrateOffsetChannel2Multiplier);
            AddCommand(calibrateOffsetAdcResultsChannel2Overload, Commands.Multiplier, true, CommandMethods.CalibrateOffsetChannel2Multiplier, QueryMethods.CalibrateOffsetChannel2Multiplier);

            // The detector offset hangs only from Offset and not from Offset:Adc, so it has one
            // path. Its Execute command and per-channel Results queries use handlers separate from
            // the ADC offset ones.
            string[] calibrateOffsetDetector = AddSubSystem(calibrateOffset, Commands.Detector);
            AddCommand(calibrateOffsetDetector, Commands.Execute, true, writeMethod: CommandMethods.CalibrateDetectorOffsetExecute);

            string[] calibrateOffsetDetectorResults = AddSubSystem(calibrateOffsetDetector, Commands.Results);
            AddCommand(calibrateOffsetDetectorResults, Commands.CH1, true, queryMethod: QueryMethods.CalibrateDetectorResultsOffsetChannel1);
            AddCommand(calibrateOffsetDetectorResults, Commands.CH2, true, queryMethod: QueryMethods.CalibrateDetectorResultsOffsetChannel2);
        }
    }
}
