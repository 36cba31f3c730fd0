/*
 * Registers the channel-gain calibration part of a SCPI command tree. Each AddSubSystem call takes
 * a parent path and a keyword from Commands and returns a string array, and the following calls
 * use that array as their parent path, so a node must be created before anything under it.
 * AddCommand then attaches a leaf keyword to a path together with a CommandMethods handler, a
 * QueryMethods handler, or both. Everything registered here hangs off the calibrate path handed in
 * by the caller.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;

public partial class ScpiParser
{
    #region ChannelGain

    /// <summary>
    /// Builds the ChGain branch beneath the given path. The calibrate parameter is used only as the
    /// parent of the first AddSubSystem call, so every node registered in this method ends up under
    /// it.
    /// </summary>
    private void AddChannelGainCalibratorTasks(string[] calibrate)
    {
        // channelGain is the parent for every other branch in this method, so it has to be created
        // before any of them.
        string[] channelGain = AddSubSystem(calibrate, Commands.ChGain);

        // Frequency and OwnSource sit directly on ChGain and get both a command and a query
        // handler. The only other leaves that get both are the Values leaves under the Results CH1
        // and CH2 nodes.
        AddCommand(channelGain, Commands.Frequency, true,
            CommandMethods.CalibrateChannelGainFrequency,
            QueryMethods.CalibrateChannelGainFrequency);

        AddCommand(channelGain, Commands.OwnSource, true,
            CommandMethods.CalibrateChannelGainOwnSource,
            QueryMethods.CalibrateChannelGainOwnSource);

        // CorrectionFactor groups two Execute leaves, one under AF and one under RF. Like the
        // Execute leaf under FrequencyResponse and the Set leaf under Source Power, they are given
        // a command handler and no query handler argument.
        string[] correctionFactor = AddSubSystem(channelGain, Commands.CorrectionFactor);

        string[] correctionFactorAf = AddSubSystem(correctionFactor, Commands.AF);
        // The two Execute leaves share a keyword but sit under different parent paths (AF and RF),
        // so each is bound to its own handler.
        AddCommand(correctionFactorAf, Commands.Execute, true, CommandMethods.CalibrateChannelGainCorrectionFactorAfExecute);

        string[] correctionFactorRf = AddSubSystem(correctionFactor, Commands.RF);
        AddCommand(correctionFactorRf, Commands.Execute, true, CommandMethods.CalibrateChannelGainCorrectionFactorRfExecute);


        // FrequencyResponse sits directly under ChGain, beside CorrectionFactor, and has a single
        // Execute leaf with no AF or RF level between.
        string[] frequencyResponse = AddSubSystem(channelGain, Commands.FrequencyResponse);
        AddCommand(frequencyResponse, Commands.Execute, true, CommandMethods.CalibrateChannelGainFrequencyResponseExecute);

        // Source has no leaf of its own. It exists only to hold Power, whose Set leaf is
        // command-only.
        string[] source = AddSubSystem(channelGain, Commands.Source);
        string[] sourcePower = AddSubSystem(source, Commands.Power);
        AddCommand(sourcePower, Commands.Set, true, CommandMethods.CalibrateChannelGainSourcePowerSet);

        // The CH1 and CH2 branches mirror each other: each holds AF and RF nodes with a Measure
        // leaf. Passing null as the command handler leaves these four Measure leaves with only a
        // query handler.
        string[] calibrateChannel1 = AddSubSystem(channelGain, Commands.CH1);
        string[] measureChannel1CalibrateChannelAf = AddSubSystem(calibrateChannel1, Commands.AF);
        AddCommand(measureChannel1CalibrateChannelAf, Commands.Measure, true, null, QueryMethods.CalibrateChannelGainChannel1AfMeasure);
        string[] measureChannel1CalibrateChannelRf = AddSubSystem(calibrateChannel1, Commands.RF);
        AddCommand(measureChannel1CalibrateChannelRf, Commands.Measure, true, null, QueryMethods.CalibrateChannelGainChannel1RfMeasure);

        string[] calibrateChannel2 = AddSubSystem(channelGain, Commands.CH2);
        string[] measureChannel2CalibrateChannelAf = AddSubSystem(calibrateChannel2, Commands.AF);
        AddCommand(measureChannel2CalibrateChannelAf, Commands.Measure, true, null, QueryMethods.CalibrateChannelGainChannel2AfMeasure);
        string[] measureChannel2CalibrateChannelRf = AddSubSystem(calibrateChannel2, Commands.RF);
        AddCommand(measureChannel2CalibrateChannelRf, Commands.Measure, true, null, QueryMethods.CalibrateChannelGainChannel2RfMeasure);

        // The Results node reuses keywords seen above, such as CorrectionFactor,
        // FrequencyResponse, CH1, CH2, AF and RF. Because they are added under this separate
        // parent, they form paths distinct from the execute and measure branches. Most leaves
        // under it are query-only.
        string[] results = AddSubSystem(channelGain, Commands.Results);
        string[] cFactors = AddSubSystem(results, Commands.CorrectionFactor);
        // Correction-factor results fan out as Internal/External, then CH1/CH2, then AF/RF, giving
        // 2 × 2 × 2 = 8 Value leaves. Each is bound to its own query handler and none to a command
        // handler.
        string[] cFactorsInternal = AddSubSystem(cFactors, Commands.Internal);
        string[] cFactorsInternalCh1 = AddSubSystem(cFactorsInternal, Commands.CH1);
        string[] cFactorsInternalCh1Af = AddSubSystem(cFactorsInternalCh1, Commands.AF);
        AddCommand(cFactorsInternalCh1Af, Commands.Value, true, null, QueryMethods.CalibrateChannelGainResultsCfactorInternalCh1Af);
        string[] cFactorsInternalCh1Rf = AddSubSystem(cFactorsInternalCh1, Commands.RF);
        AddCommand(cFactorsInternalCh1Rf, Commands.Value, true, null, QueryMethods.CalibrateChannelGainResultsCfactorInternalCh1Rf);
        string[] cFactorsInternalCh2 = AddSubSystem(cFactorsInternal, Commands.CH2);
        string[] cFactorsInternalCh2Af = AddSubSystem(cFactorsInternalCh2, Commands.AF);
        AddCommand(cFactorsInternalCh2Af, Commands.Value, true, null, QueryMethods.CalibrateChannelGainResultsCfactorInternalCh2Af);
        string[] cFactorsInternalCh2Rf = AddSubSystem(cFactorsInternalCh2, Commands.RF);
        AddCommand(cFactorsInternalCh2Rf, Commands.Value, true, null, QueryMethods.CalibrateChannelGainResultsCfactorInternalCh2Rf);

        // External repeats the Internal structure exactly. Only the parent keyword and the
        // QueryMethods entries differ.
        string[] cFactorsExternal = AddSubSystem(cFactors, Commands.External);
        string[] cFactorsExternalCh1 = AddSubSystem(cFactorsExternal, Commands.CH1);
        string[] cFactorsExternalCh1Af = AddSubSystem(cFactorsExternalCh1, Commands.AF);
        AddCommand(cFactorsExternalCh1Af, Commands.Value, true, null, QueryMethods.CalibrateChannelGainResultsCfactorExternalCh1Af);
        string[] cFactorsExternalCh1Rf = AddSubSystem(cFactorsExternalCh1, Commands.RF);
        AddCommand(cFactorsExternalCh1Rf, Commands.Value, true, null, QueryMethods.CalibrateChannelGainResultsCfactorExternalCh1Rf);
        string[] cFactorsExternalCh2 = AddSubSystem(cFactorsExternal, Commands.CH2);
        string[] cFactorsExternalCh2Af = AddSubSystem(cFactorsExternalCh2, Commands.AF);
        AddCommand(cFactorsExternalCh2Af, Commands.Value, true, null, QueryMethods.CalibrateChannelGainResultsCfactorExternalCh2Af);
        string[] cFactorsExternalCh2Rf = AddSubSystem(cFactorsExternalCh2, Commands.RF);
        AddCommand(cFactorsExternalCh2Rf, Commands.Value, true, null, QueryMethods.CalibrateChannelGainResultsCfactorExternalCh2Rf);

        // FrequencyResponse results repeat the same eight-way Internal/External, CH1/CH2, AF/RF
        // fan-out. Here the leaves are named Values rather than Value, so they differ from the
        // correction-factor leaves in keyword as well as in path.
        string[] fresponse = AddSubSystem(results, Commands.FrequencyResponse);
        string[] fresponseInternal = AddSubSystem(fresponse, Commands.Internal);
        string[] fresponseInternalCh1 = AddSubSystem(fresponseInternal, Commands.CH1);
        string[] fresponseInternalCh1Af = AddSubSystem(fresponseInternalCh1, Commands.AF);
        AddCommand(fresponseInternalCh1Af, Commands.Values, true, null, QueryMethods.CalibrateChannelGainResultsFrequencyResponseInternalCh1Af);
        string[] fresponseInternalCh1Rf = AddSubSystem(fresponseInternalCh1, Commands.RF);
        AddCommand(fresponseInternalCh1Rf, Commands.Values, true, null, QueryMethods.CalibrateChannelGainResultsFrequencyResponseInternalCh1Rf);
        string[] fresponseInternalCh2 = AddSubSystem(fresponseInternal, Commands.CH2);
        string[] fresponseInternalCh2Af = AddSubSystem(fresponseInternalCh2, Commands.AF);
        AddCommand(fresponseInternalCh2Af, Commands.Values, true, null, QueryMethods.CalibrateChannelGainResultsFrequencyResponseInternalCh2Af);
        string[] fresponseInternalCh2Rf = AddSubSystem(fresponseInternalCh2, Commands.RF);
        AddCommand(fresponseInternalCh2Rf, Commands.Values, true, null, QueryMethods.CalibrateChannelGainResultsFrequencyResponseInternalCh2Rf);

        string[] fresponseExternal = AddSubSystem(fresponse, Commands.External);
        string[] fresponseExternalCh1 = AddSubSystem(fresponseExternal, Commands.CH1);
        string[] fresponseExternalCh1Af = AddSubSystem(fresponseExternalCh1, Commands.AF);
        AddCommand(fresponseExternalCh1Af, Commands.Values, true, null, QueryMethods.CalibrateChannelGainResultsFrequencyResponseExternalCh1Af);
        string[] fresponseExternalCh1Rf = AddSubSystem(fresponseExternalCh1, Commands.RF);
        AddCommand(fresponseExternalCh1Rf, Commands.Values, true, null, QueryMethods.CalibrateChannelGainResultsFrequencyResponseExternalCh1Rf);
        string[] fresponseExternalCh2 = AddSubSystem(fresponseExternal, Commands.CH2);
        string[] fresponseExternalCh2Af = AddSubSystem(fresponseExternalCh2, Commands.AF);
        AddCommand(fresponseExternalCh2Af, Commands.Values, true, null, QueryMethods.CalibrateChannelGainResultsFrequencyResponseExternalCh2Af);
        string[] fresponseExternalCh2Rf = AddSubSystem(fresponseExternalCh2, Commands.RF);
        AddCommand(fresponseExternalCh2Rf, Commands.Values, true, null, QueryMethods.CalibrateChannelGainResultsFrequencyResponseExternalCh2Rf);

        // AF and RF also appear directly under Results, each with a query-only Frequencies leaf.
        // These are separate from the AF and RF nodes nested under CH1, CH2 and the
        // Internal/External branches.
        string[] resultsAf = AddSubSystem(results, Commands.AF);
        AddCommand(resultsAf, Commands.Frequencies, true, null, QueryMethods.CalibrateChannelGainResultsAfFrequencies);
        string[] resultsRf = AddSubSystem(results, Commands.RF);
        AddCommand(resultsRf, Commands.Frequencies, true, null, QueryMethods.CalibrateChannelGainResultsRfFrequencies);

        // These CH1 and CH2 nodes are children of Results, distinct from the CH1 and CH2 nodes
        // created directly under ChGain for Measure.
        string[] calibrateChannel1Results = AddSubSystem(results, Commands.CH1);
        string[] calibrateChannel1ResultsAf = AddSubSystem(calibrateChannel1Results, Commands.AF);
        // These four Values leaves are the only ones under Results given both a CommandMethods and
        // a QueryMethods handler. The same path therefore accepts both the command and the query
        // form.
        AddCommand(calibrateChannel1ResultsAf, Commands.Values, true, CommandMethods.CalibrateChannelGainResultsChannel1AfValues, QueryMethods.CalibrateChannelGainResultsChannel1AfValues);
        string[] calibrateChannel1ResultsRf = AddSubSystem(calibrateChannel1Results, Commands.RF);
        AddCommand(calibrateChannel1ResultsRf, Commands.Values, true, CommandMethods.CalibrateChannelGainResultsChannel1RfValues, QueryMethods.CalibrateChannelGainResultsChannel1RfValues);

        string[] calibrateChannel2Results = AddSubSystem(results, Commands.CH2);
        string[] calibrateChannel2ResultsAf = AddSubSystem(calibrateChannel2Results, Commands.AF);
        AddCommand(calibrateChannel2ResultsAf, Commands.Values, true, CommandMethods.CalibrateChannelGainResultsChannel2AfValues, QueryMethods.CalibrateChannelGainResultsChannel2AfValues);
        string[] calibrateChannel2ResultsRf = AddSubSystem(calibrateChannel2Results, Commands.RF);
        AddCommand(calibrateChannel2ResultsRf, Commands.Values, true, CommandMethods.CalibrateChannelGainResultsChannel2RfValues, QueryMethods.CalibrateChannelGainResultsChannel2RfValues);
    }
    #endregion
}
