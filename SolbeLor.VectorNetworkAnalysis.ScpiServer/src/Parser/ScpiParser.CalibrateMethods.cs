/*
 * Builds the calibration branch of the SCPI command tree by joining keyword paths and binding each
 * leaf to a command handler, a query handler, or both. Each method takes the parent path it is
 * given, derives nested paths with AddSubSystem and registers leaves under them with AddCommand.
 * Together the three methods cover activation and general results, clock calibration and source
 * calibration. A leaf given only queryMethod gets no command handler, and a leaf given only a
 * command method gets no query handler. Keywords such as Values, Results, Execute and Deviation
 * appear under several paths, and which handler runs depends on where the keyword sits.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;
public partial class ScpiParser
{
    private void AddGeneralCalibratorTasks(string[] calibrate)
    {

        // Activation is both a leaf, queried through GetCalibrateStatus, and the parent of Status,
        // Request and Release below. A bare activation query and its Status child therefore reach
        // the same handler.
        AddCommand(calibrate, Commands.Activation, true, queryMethod: QueryMethods.GetCalibrateStatus);


        // The activation path is built by appending the first short form from ToShortName(true) to
        // the calibration path rather than through AddSubSystem. The three children below hang off
        // that short keyword.
        var calibrateAct = calibrate.Append(Commands.Activation.ToShortName(true).First()).ToArray();
        AddCommand(calibrateAct, Commands.Status, true, queryMethod: QueryMethods.GetCalibrateStatus);
        // Request is bound only as a query, so activation is requested through the query form and
        // answered by RequestActivationForCalibration. Release, on the next line, has only a
        // command form.
        AddCommand(calibrateAct, Commands.Request, true, queryMethod: QueryMethods.RequestActivationForCalibration);
        AddCommand(calibrateAct, Commands.Release, true, CommandMethods.ReleaseActivationForCalibration);

        var calibrateRes = AddSubSystem(calibrate, Commands.Results);

        AddCommand(calibrateRes, Commands.ReadFlash, true, CommandMethods.CalibrateReadFlash);
        AddCommand(calibrateRes, Commands.WriteFlash, true, CommandMethods.CalibrateWriteFlash);
        AddCommand(calibrateRes, Commands.WriteFile, true, CommandMethods.CalibrateWriteFile);

        var calibrateDev = AddSubSystem(calibrate, Commands.Device);

        var calibrateDevCheck = AddSubSystem(calibrateDev, Commands.Check);
        // The write-protection check is registered as a query only, with no command form.
        AddCommand(calibrateDevCheck, Commands.WriteProtection, true,
            queryMethod: QueryMethods.CalibrateCheckWriteProtection);

        var calibrateDevRes = AddSubSystem(calibrateDev, Commands.Results);
        AddCommand(calibrateDevRes, Commands.Serials, true, CommandMethods.CalibrateResultsSerials,
            queryMethod: QueryMethods.CalibrateResultsSerials);
        AddCommand(calibrateDevRes, Commands.Option, true, CommandMethods.CalibrateResultsDeviceOption,
            queryMethod: QueryMethods.CalibrateResultsDeviceOption);
        AddCommand(calibrateDevRes, Commands.Frequencies, true, CommandMethods.CalibrateResultsFrequencies);
        AddCommand(calibrateDevRes, Commands.Powers, true, CommandMethods.CalibrateResultsPowers);
        AddCommand(calibrateDevRes, Commands.Voltages, true, CommandMethods.CalibrateResultsVoltages);

        // Device revision is query-only here, while the quartz oscillator frequency on the next
        // registration is command-only.
        AddCommand(calibrateDevRes, Commands.DeviceRevision, true,
            queryMethod: QueryMethods.CalibrateResultsDeviceRevision);
        AddCommand(calibrateDevRes, Commands.QuartzOscillatorFrequency, true,
            CommandMethods.CalibrateResultsQuartzOscillatorFrequency);

        var calibrateGen = AddSubSystem(calibrate, Commands.General);
        var calibrateGenRes = AddSubSystem(calibrateGen, Commands.Results);

        AddCommand(calibrateGenRes, Commands.Operator, true, CommandMethods.CalibrateResultsCalibrationOperatorName,
            queryMethod: QueryMethods.CalibrateResultsCalibrationOperatorName);
        AddCommand(calibrateGenRes, Commands.Company, true, CommandMethods.CalibrateResultsCalibrationCompanyName,
            queryMethod: QueryMethods.CalibrateResultsCalibrationCompanyName);
        // Operator and company can both be set and queried, but the calibration date and time can
        // only be queried.
        AddCommand(calibrateGenRes, Commands.CalibrationDateTime, true,
            queryMethod: QueryMethods.CalibrateResultsCalibrationDateTime);
    }

    /// <summary>
    /// Registers the clock calibration branch under the given path: voltage set and query, set and
    /// execute commands, DDS frequency query, and deviation results.
    /// </summary>
    private void AddClockCalibratorTasks(string[] calibrate)
    {
        var calibrateClock = AddSubSystem(calibrate, Commands.Clock);

        AddCommand(calibrateClock, Commands.Voltage, true, CommandMethods.CalibrateClockVoltage,
            queryMethod: QueryMethods.CalibrateClockVoltage);
        AddCommand(calibrateClock, Commands.Set, true, CommandMethods.CalibrateClockSet);
        AddCommand(calibrateClock, Commands.DdsFrequency, true, queryMethod: QueryMethods.CalibrateClockDdsFrequency);
        AddCommand(calibrateClock, Commands.Execute, true, CommandMethods.CalibrateClockExecute);

        var calibrateClockRes = AddSubSystem(calibrateClock, Commands.Results);

        // Deviation is reachable directly under Results and again under Results:DDS on the later
        // registration. Both paths use CalibrateClockDeviation, while the ADC branch uses
        // CalibrateAdcClockDeviation.
        AddCommand(calibrateClockRes, Commands.Deviation, true, queryMethod: QueryMethods.CalibrateClockDeviation);

        var calibrateClockResDDS = AddSubSystem(calibrateClockRes, Commands.DDS);

        AddCommand(calibrateClockResDDS, Commands.Deviation, true, queryMethod: QueryMethods.CalibrateClockDeviation);

        var calibrateClockResADC = AddSubSystem(calibrateClockRes, Commands.Adc);

        AddCommand(calibrateClockResADC, Commands.Deviation, true, queryMethod: QueryMethods.CalibrateAdcClockDeviation);
    }

    /// <summary>
    /// Registers the source calibration branch, the deepest of the three: frequency, attenuation,
    /// results, power and DC compensation, with DC compensation nesting up to four keyword levels
    /// below the source node.
    /// </summary>
    private void AddSourceCalibratorTasks(string[] calibrate)
    {
        var calibrateSour = AddSubSystem(calibrate, Commands.Source);

        AddCommand(calibrateSour, Commands.Frequency, true, CommandMethods.CalibrateSourceFrequency,
            queryMethod: QueryMethods.CalibrateSourceFrequency);

        var calibrateSourAtt = AddSubSystem(calibrateSour, Commands.Attenuation);

        AddCommand(calibrateSourAtt, Commands.Execute, true, CommandMethods.CalibrateSourceAttenuationExecute);
        AddCommand(calibrateSourAtt, Commands.Values, true, CommandMethods.CalibrateSourceAttenuators,
            queryMethod: QueryMethods.CalibrateSourceAttenuators);


        var calibrateSourRes = AddSubSystem(calibrateSour, Commands.Results);
        AddCommand(calibrateSourRes, Commands.DdsDeviation, true,
            queryMethod: QueryMethods.CalibrateSourceDdsDeviation);
        AddCommand(calibrateSourRes, Commands.PowerDeviation, true, queryMethod: QueryMethods.CalibrateSourcePowerDeviation);


        // Attenuation appears twice under the source node. Directly below it, Attenuation holds
        // execute and attenuator values. Under Results, it holds per-step deviation queries and
        // output attenuator values, each with distinct handlers.
        var calibrateSourResAtt = AddSubSystem(calibrateSourRes, Commands.Attenuation);
        AddCommand(calibrateSourResAtt, Commands.Attn5DB, true,
            queryMethod: QueryMethods.CalibrateSource5DecibelDeviation);
        AddCommand(calibrateSourResAtt, Commands.Attn10DB, true,
            queryMethod: QueryMethods.CalibrateSource10DecibelDeviation);
        AddCommand(calibrateSourResAtt, Commands.Attn20DB, true,
            queryMethod: QueryMethods.CalibrateSource20DecibelDeviation);
        // Values here is command-only and bound to CalibrateOutputAttenuators. This differs from
        // Values under the non-results Attenuation node, which also has a query form.
        AddCommand(calibrateSourResAtt, Commands.Values, true, CommandMethods.CalibrateOutputAttenuators);

        AddCommand(calibrateSourRes, Commands.PNominal, true, CommandMethods.CalibrateOutputNominalPower);
        AddCommand(calibrateSourRes, Commands.Frequencies, true,
            queryMethod: QueryMethods.CalibrateOutputPowerFrequencyResponseFrequencies);
        AddCommand(calibrateSourRes, Commands.Values, true,
            CommandMethods.CalibrateOutputPowerFrequencyResponseValues);

        var calibrateSourPower = AddSubSystem(calibrateSour, Commands.Power);

        AddCommand(calibrateSourPower, Commands.Set, true, CommandMethods.CalibrateSourcePowerSet);
        AddCommand(calibrateSourPower, Commands.Execute, true, CommandMethods.CalibrateSourcePowerExecute);


        var calibrateSourDcCompensation = AddSubSystem(calibrateSour, Commands.DcCompensation);

        AddCommand(calibrateSourDcCompensation, Commands.Frequency, true,
            CommandMethods.CalibrateSourceDcCompensationFrequency,
            queryMethod: QueryMethods.CalibrateSourceDcCompensationFrequency);
        AddCommand(calibrateSourDcCompensation, Commands.Execute, true,
            CommandMethods.CalibrateSourceDcCompensationExecute);

        // FineAdjust is added here, directly under DcCompensation, for execution. It is added
        // again further down under Results:Offset for reading levels and values, and the two are
        // separate paths.
        var calibrateSourDcCompensationFine = AddSubSystem(calibrateSourDcCompensation, Commands.FineAdjust);

        AddCommand(calibrateSourDcCompensationFine, Commands.Execute, true,
            CommandMethods.CalibrateSourceDcCompensationFineAdjustExecute);


        var calibrateSourDcCompensationAdc =
            AddSubSystem(calibrateSourDcCompensation, Commands.AdcOffset);

        AddCommand(calibrateSourDcCompensationAdc, Commands.Set, true,
            CommandMethods.CalibrateSourceDcCompensationOffsetSet);
        AddCommand(calibrateSourDcCompensationAdc, Commands.Nout, true,
            queryMethod: QueryMethods.CalibrateSourceDcCompensationOffsetNout);


        // The DC compensation results are split into an AdcOffset query leaf and an Offset
        // subsystem, and fine adjustment results nest further inside Offset.
        var calibrateSourDcCompensationResults =
            AddSubSystem(calibrateSourDcCompensation, Commands.Results);

        AddCommand(calibrateSourDcCompensationResults, Commands.AdcOffset, true,
            queryMethod: QueryMethods.CalibrateSourceDcCompensationResultsAdcOffset);

        var calibrateSourDcCompensationResultsDc =
            AddSubSystem(calibrateSourDcCompensationResults, Commands.Offset);

        AddCommand(calibrateSourDcCompensationResultsDc, Commands.Values, true,
            queryMethod: QueryMethods.CalibrateSourceDcCompensationResultsDcCalibrationOffset);

        // This node is nested under the Offset node rather than directly under Results. Its Levels
        // and Values leaves therefore sit one level deeper than the AdcOffset result above.
        var calibrateSourDcCompensationResultsFine =
            AddSubSystem(calibrateSourDcCompensationResultsDc, Commands.FineAdjust);
        AddCommand(calibrateSourDcCompensationResultsFine, Commands.Levels, true,
            queryMethod: QueryMethods.CalibrateSourceDcCompensationResultsDcCalibrationOffset3FineAdjustmentLevels);
        AddCommand(calibrateSourDcCompensationResultsFine, Commands.Values, true,
            queryMethod: QueryMethods.CalibrateSourceDcCompensationResultsDcCalibrationOffset3FineAdjustmentValues);
    }
}
