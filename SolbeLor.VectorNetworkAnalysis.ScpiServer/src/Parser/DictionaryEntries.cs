/*
 * Translates between the text tokens of command parameters and the enumeration values used
 * elsewhere, using static immutable lookup tables built once during static initialization. Most
 * forward tables accept both a short and a long token for the same value. The matching reverse
 * table returns only the short token, so parsing a value and then formatting it yields its short
 * spelling. For every forward table here that has a reverse partner, each enum value the forward
 * table can produce has an entry in the reverse table. String keys use the default comparer, so
 * lookups are ordinal and case-sensitive, and any case folding must happen before the lookup. A
 * duplicate key in any initializer makes Dictionary.Add throw during static initialization, which
 * surfaces as a TypeInitializationException on first use of any member.
 */
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser
{
    /// <summary>
    /// Provides dictionaries to parse keys and values for parameters. 
    /// </summary>
    public static class DictionaryEntries
    {
        #region Measurements

        /// <summary>
        /// Dictionary to get measurement parameters.
        /// </summary>
        public static readonly ImmutableDictionary<string, MeasurementParameters> MeasurementsDictionary =
            new Dictionary<string, MeasurementParameters>
            {
                { Parameter.S11, MeasurementParameters.S11 },
                { Parameter.S21, MeasurementParameters.S21 },
                { Parameter.GainPhaseShort, MeasurementParameters.GainPhase },
                { Parameter.GainPhaseLong, MeasurementParameters.GainPhase},
                { Parameter.CH1, MeasurementParameters.Ch1 },
                { Parameter.CH2, MeasurementParameters.Ch2 },
                {Parameter.Z, MeasurementParameters.Z },
                {Parameter.R, MeasurementParameters.R },
                {Parameter.T, MeasurementParameters.T },
                {Parameter.CalibrateShort, MeasurementParameters.Calibrate },
                { Parameter.CalibrateLong, MeasurementParameters.Calibrate },
                {Parameter.EngineShort, MeasurementParameters.Engine },
                { Parameter.EngineLong, MeasurementParameters.Engine },
                {Parameter.AuxiliaryShort, MeasurementParameters.Auxiliary },
                { Parameter.AuxiliaryLong, MeasurementParameters.Auxiliary },
            }.ToImmutableDictionary();

        /// <summary>
        /// Dictionary to get string values of measurements.
        /// </summary>
        public static readonly ImmutableDictionary<MeasurementParameters, string> MeasurementsDictionaryInverse =
            new Dictionary<MeasurementParameters, string>
            {
                { MeasurementParameters.S11, Parameter.S11 },
                { MeasurementParameters.S21, Parameter.S21 },
                { MeasurementParameters.GainPhase, Parameter.GainPhaseShort },
                { MeasurementParameters.Ch1, Parameter.CH1 },
                { MeasurementParameters.Ch2, Parameter.CH2 },
                { MeasurementParameters.Z, Parameter.Z },
                { MeasurementParameters.R, Parameter.R },
                { MeasurementParameters.T, Parameter.T },
                { MeasurementParameters.Calibrate, Parameter.CalibrateShort },
                { MeasurementParameters.Engine, Parameter.EngineShort },
                { MeasurementParameters.Auxiliary, Parameter.AuxiliaryShort },
            }.ToImmutableDictionary();

        #endregion

        #region Results

        /// <summary>
        /// Dictionary to get result formats.
        /// </summary>
        public static readonly ImmutableDictionary<string, ResultsFormats> ResultsDictionary =
             new Dictionary<string, ResultsFormats>
             {
                {Parameter.LogarithmicMagnitudeShort, ResultsFormats.MagnitudeLogarithmic },
                { Parameter.LogarithmicMagnitudeLong, ResultsFormats.MagnitudeLogarithmic},
                { Parameter.LinearMagnitudeShort, ResultsFormats.MagnitudeLinear },
                { Parameter.LinearMagnitudeLong, ResultsFormats.MagnitudeLinear },
                { Parameter.PhaseShort, ResultsFormats.Phase },
                { Parameter.PhaseLong, ResultsFormats.Phase },
                { Parameter.UnwrappedPhaseShort, ResultsFormats.UnwrappedPhase },
                { Parameter.UnwrappedPhaseLong, ResultsFormats.UnwrappedPhase },
                { Parameter.GroupDelayShort, ResultsFormats.GroupDelayTime },
                { Parameter.GroupDelayLong, ResultsFormats.GroupDelayTime },
                { Parameter.RealShort, ResultsFormats.Real },
                { Parameter.RealLong, ResultsFormats.Real },
                { Parameter.ImaginaryShort, ResultsFormats.Imaginary },
                { Parameter.ImaginaryLong, ResultsFormats.Imaginary },
                { Parameter.StandingWaveRatioShort, ResultsFormats.StandingWaveRatio },
                {Parameter.SmithLinearShort, ResultsFormats.SmithLinear },
                {Parameter.SmithLinearLong, ResultsFormats.SmithLinear },
                {Parameter.SmithLogarithmicShort, ResultsFormats.SmithLogarithmic },
                { Parameter.SmithLogarithmicLong, ResultsFormats.SmithLogarithmic },
                {Parameter.SmithComplexShort, ResultsFormats.SmithComplex },
                { Parameter.SmithComplexLong, ResultsFormats.SmithComplex },
                {Parameter.SmithImpedanceShort, ResultsFormats.SmithImpedance },
                { Parameter.SmithImpedanceLong, ResultsFormats.SmithImpedance },
                {Parameter.SmithAdmittanceShort, ResultsFormats.SmithAdmittance },
                { Parameter.SmithAdmittanceLong, ResultsFormats.SmithAdmittance },
                {Parameter.GroundLoopShort, ResultsFormats.AuxiliaryGroundLoop },
                {Parameter.GroundLoopLong, ResultsFormats.AuxiliaryGroundLoop },
                {Parameter.SupplyVoltageShort, ResultsFormats.AuxiliarySupplyVoltage},
                { Parameter.SupplyVoltageLong, ResultsFormats.AuxiliarySupplyVoltage},
             }.ToImmutableDictionary();

        /// <summary>
        /// Dictionary to get string values of result formats.
        /// </summary>
        public static readonly ImmutableDictionary<ResultsFormats, string> ResultsDictionaryInverse =
             new Dictionary<ResultsFormats, string>
             {
                {ResultsFormats.MagnitudeLogarithmic , Parameter.LogarithmicMagnitudeShort},
                { ResultsFormats.MagnitudeLinear, Parameter.LinearMagnitudeShort },
                { ResultsFormats.Phase, Parameter.PhaseShort },
                { ResultsFormats.UnwrappedPhase, Parameter.UnwrappedPhaseShort },
                { ResultsFormats.GroupDelayTime , Parameter.GroupDelayShort},
                { ResultsFormats.Real, Parameter.RealShort },
                { ResultsFormats.Imaginary, Parameter.ImaginaryShort },
                { ResultsFormats.StandingWaveRatio, Parameter.StandingWaveRatioShort },
                {ResultsFormats.SmithAdmittance , Parameter.SmithAdmittanceShort},
                {ResultsFormats.SmithImpedance , Parameter.SmithImpedanceShort},
                {ResultsFormats.SmithComplex , Parameter.SmithComplexShort},
                { ResultsFormats.SmithLinear, Parameter.SmithLinearShort },
                { ResultsFormats.SmithLogarithmic, Parameter.SmithLogarithmicShort },
                {ResultsFormats.AuxiliaryGroundLoop , Parameter.GroundLoopShort},
                {ResultsFormats.AuxiliarySupplyVoltage , Parameter.SupplyVoltageShort}
             }.ToImmutableDictionary();

        #endregion

        #region TriggerSource

        /// <summary>
        /// Dictionary to get trigger source.
        /// </summary>
        public static readonly ImmutableDictionary<string, TriggerSourceOptions> TriggerSourceDictionary =
            new Dictionary<string, TriggerSourceOptions>
            {
                { Parameter.InternalShort, TriggerSourceOptions.Internal },
                { Parameter.InternalLong, TriggerSourceOptions.Internal },
                { Parameter.Bus, TriggerSourceOptions.Bus },
                {Parameter.ExternalShort, TriggerSourceOptions.External },
                {Parameter.ExternalLong, TriggerSourceOptions.External },
            }.ToImmutableDictionary();

        /// <summary>
        /// Dictionary to get string values of trigger source.
        /// </summary>
        public static readonly ImmutableDictionary<TriggerSourceOptions, string> TriggerSourceDictionaryReverse =
           new Dictionary<TriggerSourceOptions, string>
           {
                { TriggerSourceOptions.Internal, Parameter.InternalShort },
                { TriggerSourceOptions.Bus, Parameter.Bus },
                {TriggerSourceOptions.External, Parameter.ExternalShort },
           }.ToImmutableDictionary();
        #endregion

        #region Sweep mode options
        
        /// <summary>
        /// Accepts the short and long token for each of the two sweep spacings, giving four keys.
        /// Any other text is not found: the indexer throws KeyNotFoundException and TryGetValue
        /// returns false. Both keys for one spacing yield the same SweepMode, so the caller cannot
        /// tell which spelling was sent.
        /// </summary>
        public static readonly ImmutableDictionary<string, SweepMode> SweepModeDictionary =
            new Dictionary<string, SweepMode>
            {
                { Parameter.LinearShort, SweepMode.Linear },
                { Parameter.LinearLong, SweepMode.Linear },
                { Parameter.LogarithmicShort, SweepMode.Logarithmic },
                {Parameter.LogarithmicLong, SweepMode.Logarithmic }
            }.ToImmutableDictionary();

        /// <summary>
        /// Formats a sweep mode back to its short token only. A setting received in long form is
        /// therefore reported back in short form. Both SweepMode values produced by
        /// SweepModeDictionary are present, so formatting anything that table parsed cannot miss.
        /// </summary>
        public static readonly ImmutableDictionary<SweepMode, string> SweepModeDictionaryReverse =
           new Dictionary<SweepMode, string>
           {
                { SweepMode.Linear, Parameter.LinearShort },
                { SweepMode.Logarithmic, Parameter.LogarithmicShort },
           }.ToImmutableDictionary();
        #endregion

        /// <summary>
        /// Maps each impedance method token, short or long, to its ZMethods value. Seven methods
        /// give fourteen keys, and each of the seven has a short token in
        /// ZMethodsDictionaryReverse. A new ZMethods member needs an entry in both tables to parse
        /// and to format.
        /// </summary>
        public static readonly ImmutableDictionary<string, ZMethods> ZMethodsDictionary =
            new Dictionary<string, ZMethods>
            {
                {Parameter.P1ReflectionShort, ZMethods.P1Reflection },
                { Parameter.P1ReflectionLong, ZMethods.P1Reflection },
                {Parameter.SeriesThruShort, ZMethods.SeriesThru },
                { Parameter.SeriesThruLong, ZMethods.SeriesThru },
                {Parameter.ShuntThruShort, ZMethods.ShuntThru },
                { Parameter.ShuntThruLong, ZMethods.ShuntThru },
                {Parameter.S11ExternalCouplerShort, ZMethods.S11ExternalCoupler },
                { Parameter.S11ExternalCouplerLong, ZMethods.S11ExternalCoupler },
                {Parameter.ExternalBridgeShort, ZMethods.ExternalBridge },
                { Parameter.ExternalBridgeLong, ZMethods.ExternalBridge },
                {Parameter.ImpedanceAdapterShort, ZMethods.ImpedanceAdapter },
                { Parameter.ImpedanceAdapterLong, ZMethods.ImpedanceAdapter },
                {Parameter.VoltageCurrentGainShort, ZMethods.VoltageCurrentGain },
                { Parameter.VoltageCurrentGainLong, ZMethods.VoltageCurrentGain }
            }.ToImmutableDictionary();

        /// <summary>
        /// Reverse of ZMethodsDictionary, limited to short tokens. A ZMethods value not listed here
        /// is not found, so the indexer would throw KeyNotFoundException when formatting it.
        /// </summary>
        public static readonly ImmutableDictionary<ZMethods, string> ZMethodsDictionaryReverse =
           new Dictionary<ZMethods, string>
           {
                {ZMethods.P1Reflection, Parameter.P1ReflectionShort },
                { ZMethods.SeriesThru, Parameter.SeriesThruShort },
                { ZMethods.ShuntThru, Parameter.ShuntThruShort },
                { ZMethods.S11ExternalCoupler, Parameter.S11ExternalCouplerShort },
                { ZMethods.ExternalBridge, Parameter.ExternalBridgeShort },
                {ZMethods.ImpedanceAdapter, Parameter.ImpedanceAdapterShort },
                {ZMethods.VoltageCurrentGain, Parameter.VoltageCurrentGainShort }
           }.ToImmutableDictionary();
        #region Receiver bandwidth 

        /// <summary>
        /// Keys are the integer bandwidth values from DefaultValues, so only an exact integer match
        /// resolves. A requested bandwidth between two listed values is not rounded to the nearest
        /// one; it is simply not found. The order of entries in the initializer has no effect on
        /// lookups. This class offers no reverse table for ReceiverBandwidth.
        /// </summary>
        public static readonly ImmutableDictionary<int, ReceiverBandwidth> ReceiverBandwidthDictionary =
            new Dictionary<int, ReceiverBandwidth>
            {
                {DefaultValues.BW1000, ReceiverBandwidth.BW1000 },
                {DefaultValues.BW10000, ReceiverBandwidth.BW10000 },
                {DefaultValues.BW100000, ReceiverBandwidth.BW100000 },
                {DefaultValues.BW3000, ReceiverBandwidth.BW3000 },
                {DefaultValues.BW30000, ReceiverBandwidth.BW30000 },
                {DefaultValues.BW300000, ReceiverBandwidth.BW300000 },
                {DefaultValues.BW1000000, ReceiverBandwidth.BW1000000 },
                {DefaultValues.BW3000000, ReceiverBandwidth.BW3000000 },
                {DefaultValues.BW5000000, ReceiverBandwidth.BW5000000 }
            }.ToImmutableDictionary();

        #endregion

        #region Termination

        /// <summary>
        /// Keys are the termination values rendered with the invariant culture, so the key text
        /// does not depend on the current culture. The comparison is on strings rather than
        /// numbers. Incoming text must therefore match that rendering character for character; a
        /// numerically equal value written differently is not found.
        /// </summary>
        public static readonly ImmutableDictionary<string, Termination> TerminationDictionary =
            new Dictionary<string, Termination>
            {
                {DefaultValues.Terminiation50.ToString(CultureInfo.InvariantCulture), Termination.T50 },
                {DefaultValues.Terminiation1M.ToString(CultureInfo.InvariantCulture), Termination.T1M },
            }.ToImmutableDictionary();

        /// <summary>
        /// Built with the same invariant ToString calls as TerminationDictionary. Formatting a
        /// Termination and parsing the resulting text always returns the same Termination.
        /// </summary>
        public static readonly ImmutableDictionary<Termination, string> TerminationDictionaryInverse =
            new Dictionary<Termination, string>
            {
                {Termination.T50, DefaultValues.Terminiation50.ToString(CultureInfo.InvariantCulture) },
                {Termination.T1M, DefaultValues.Terminiation1M.ToString(CultureInfo.InvariantCulture) },
            }.ToImmutableDictionary();

        #endregion

        #region Impedance measurement options
        /// <summary>
        /// Parameter.Z also keys MeasurementsDictionary. The two tables are separate, so the same
        /// token resolves to a different enum depending on which table the caller consults.
        /// Reflection has both a short and a long key, while each of the other eleven quantities
        /// has a single token.
        /// </summary>
        public static readonly ImmutableDictionary<string, ImpedanceMeasurements> ImpedanceDictionary =
           new Dictionary<string, ImpedanceMeasurements>
           {
                {Parameter.ReflectionShort, ImpedanceMeasurements.Reflection },
                { Parameter.ReflectionLong, ImpedanceMeasurements.Reflection },
                { Parameter.Z, ImpedanceMeasurements.Z },
                {Parameter.Y, ImpedanceMeasurements.Y },
                {Parameter.Cp,  ImpedanceMeasurements.Cp },
                {Parameter.Cs,  ImpedanceMeasurements.Cs },
                {Parameter.Lp,  ImpedanceMeasurements.Lp },
                {Parameter.Ls,  ImpedanceMeasurements.Ls },
                {Parameter.Rp,  ImpedanceMeasurements.Rp },
                {Parameter.Rs,  ImpedanceMeasurements.Rs },
                {Parameter.Q,  ImpedanceMeasurements.Q },
                {Parameter.D,  ImpedanceMeasurements.D },
                {Parameter.QTG,  ImpedanceMeasurements.Qtg },
           }.ToImmutableDictionary();

        /// <summary>
        /// Reverse of ImpedanceDictionary. Reflection formats to its short token. Every other
        /// quantity formats to the one token it is parsed from, so those values round-trip as
        /// exactly the same text.
        /// </summary>
        public static readonly ImmutableDictionary<ImpedanceMeasurements, string> ImpedanceDictionaryReverse =
            new Dictionary<ImpedanceMeasurements, string>
           {
                {ImpedanceMeasurements.Reflection, Parameter.ReflectionShort },
                { ImpedanceMeasurements.Z, Parameter.Z },
                {ImpedanceMeasurements.Y, Parameter.Y },
                {ImpedanceMeasurements.Cp,  Parameter.Cp },
                {ImpedanceMeasurements.Cs,  Parameter.Cs },
                {ImpedanceMeasurements.Lp,  Parameter.Lp },
                {ImpedanceMeasurements.Ls,  Parameter.Ls },
                {ImpedanceMeasurements.Rp,  Parameter.Rp },
                {ImpedanceMeasurements.Rs,  Parameter.Rs },
                {ImpedanceMeasurements.Q,  Parameter.Q },
                {ImpedanceMeasurements.D,  Parameter.D },
                {ImpedanceMeasurements.Qtg,  Parameter.QTG },
           }.ToImmutableDictionary();
        #endregion

        #region Attenuation
        /// <summary>
        /// Only the five exact integers 0, 10, 20, 30 and 40 resolve. A value such as 15 is not
        /// found rather than being rounded to a neighbouring step, and a negative value is not
        /// found either. Unlike the other tables this one is internal, so only code in the same
        /// assembly can use it, and it has no reverse table.
        /// </summary>
        internal static readonly ImmutableDictionary<int, Attenuation> AttenuationDictionary =
            new Dictionary<int, Attenuation>
            {
                { 0, Attenuation.Attenuation0 },
                { 10, Attenuation.dB10 },
                { 20, Attenuation.dB20 },
                { 30, Attenuation.dB30 },
                {40, Attenuation.dB40 }
            }.ToImmutableDictionary();
        #endregion

        #region Data format
        /// <summary>
        /// Parameter.RealShort also keys ResultsDictionary, where it yields a result format; here
        /// it selects a data transmission format. Only Ascii has a long token. Real and Real32 each
        /// accept a single token.
        /// </summary>
        public static readonly ImmutableDictionary<string, DataTransmissionFormats> DataFormatDictionary =
           new Dictionary<string, DataTransmissionFormats>
           {
                {Parameter.AsciiShort, DataTransmissionFormats.Ascii },
                { Parameter.AsciiLong, DataTransmissionFormats.Ascii },
                { Parameter.RealShort, DataTransmissionFormats.Real },
                {Parameter.Real32, DataTransmissionFormats.Real32 }
           }.ToImmutableDictionary();

        /// <summary>
        /// Formats each transmission format to a token that DataFormatDictionary parses back to the
        /// same value. Ascii is reduced to its short token, and Real and Real32 keep their only
        /// token.
        /// </summary>
        public static readonly ImmutableDictionary<DataTransmissionFormats, string> DataFormatDictionaryReverse =
            new Dictionary<DataTransmissionFormats, string>
           {
                {DataTransmissionFormats.Ascii, Parameter.AsciiShort },
                { DataTransmissionFormats.Real, Parameter.RealShort },
                {DataTransmissionFormats.Real32, Parameter.Real32 }
           }.ToImmutableDictionary();
        #endregion

        #region Multimode dictionary
        /// <summary>
        /// Maps six tokens, a short and a long form for each, onto the three CalibrationMultiMode
        /// values. Parameter.GainPhaseShort and Parameter.GainPhaseLong also key
        /// MeasurementsDictionary, so what these tokens mean depends on which table the caller
        /// uses.
        /// </summary>
        public static readonly ImmutableDictionary<string, CalibrationMultiMode> MultimodeToggleDictionary =
            new Dictionary<string, CalibrationMultiMode>
            {
                {Parameter.ImpedanceShort, CalibrationMultiMode.Impedance},
                {Parameter.ImpedanceLong, CalibrationMultiMode.Impedance},
                {Parameter.GainPhaseShort, CalibrationMultiMode.GainPhase},
                {Parameter.GainPhaseLong, CalibrationMultiMode.GainPhase},
                {Parameter.NoCalibrationShort,CalibrationMultiMode.None },
                {Parameter.NoCalibrationLong, CalibrationMultiMode.None }
            }.ToImmutableDictionary();

        /// <summary>
        /// Returns the short token for each of the three CalibrationMultiMode values. All three are
        /// present, so every value MultimodeToggleDictionary can yield has a short form here.
        /// </summary>
        public static readonly ImmutableDictionary<CalibrationMultiMode, string> MultimodeToggleDictionaryReverse =
            new Dictionary<CalibrationMultiMode, string>
            {
                { CalibrationMultiMode.Impedance, Parameter.ImpedanceShort},
                { CalibrationMultiMode.GainPhase, Parameter.GainPhaseShort},
                { CalibrationMultiMode.None, Parameter.NoCalibrationShort }
            }.ToImmutableDictionary();
        #endregion

        #region Impedance calibration
        /// <summary>
        /// Accepts each of the three calibration standards in both short and long form. Listing all
        /// short keys before the long ones has no effect on lookups. No reverse table exists for
        /// CalibrationOptions in this class.
        /// </summary>
        public static readonly ImmutableDictionary<string, CalibrationOptions> ImpedanceCalibrationDictionary =
            new Dictionary<string, CalibrationOptions>
            {
                {Parameter.OpenShort, CalibrationOptions.Open },
                { Parameter.ShortShort, CalibrationOptions.Short},
                {Parameter.LoadShort, CalibrationOptions.Load },
                {Parameter.OpenLong, CalibrationOptions.Open },
                { Parameter.ShortLong, CalibrationOptions.Short},
                {Parameter.LoadLong, CalibrationOptions.Load }
            }.ToImmutableDictionary();
        #endregion

        #region Power Mode
        /// <summary>
        /// Maps the short and long token of each power mode to PowerModes.Fixed or PowerModes.List.
        /// Any other text, including a differently cased spelling, is not found.
        /// </summary>
        public static readonly ImmutableDictionary<string, PowerModes> PowerModeDictionary =
           new Dictionary<string, PowerModes>
           {
                {Parameter.FixedShort, PowerModes.Fixed},
                { Parameter.FixedLong, PowerModes.Fixed},
                {Parameter.ListShort, PowerModes.List },
                {Parameter.ListLong, PowerModes.List }
           }.ToImmutableDictionary();

        /// <summary>
        /// Formats both power modes to their short tokens. A mode received in long form is reported
        /// back in short form.
        /// </summary>
        public static readonly ImmutableDictionary<PowerModes, string> PowerModeDictionaryReverse =
            new Dictionary<PowerModes, string>
           {
                {PowerModes.Fixed, Parameter.FixedShort},
                { PowerModes.List, Parameter.ListShort}
           }.ToImmutableDictionary();
        #endregion
    }
}
