/*
 * Answers the calibration-related SCPI queries of the server. Each method takes the parsed query
 * arguments and a ScpiDevice, and returns the reply as a byte array. The eight calibration-data
 * readers and the per-channel offset and attenuator readers pass fixed mode, type, channel or
 * index values to shared helpers of QueryMethods. The other methods run guards from
 * ParameterChecker and AccessChecker, then read one value or list from the device's calibration
 * objects. When a guard whose result is tested fails, the method returns an empty array. Otherwise
 * numbers and string arrays become text through FormatAscii or ToReturnValue, and plain strings
 * are ASCII-encoded.
 */
using MathNet.Numerics;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.Tools.Common;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using System.Data;
using System.Runtime.CompilerServices;
using System.Text;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser {
    public static partial class QueryMethods {
        #region User range

        // Thru
        internal static byte[] GetThruCalibrationDataUserRange(string[] arguments,
                                                               uint? channel,
                                                               uint? trace,
                                                               ScpiDevice scpiDevice) {
            // Reads the Thru standard's data for the user range. The eight wrappers here and in
            // the full range region differ only in the CalibrationMode and CalibrationType pair
            // they hand to GetCalibrationData, which also receives the raw arguments and the
            // device.
            return GetCalibrationData(
                CalibrationMode.UserRange,
                CalibrationType.Thru,
                arguments,
                scpiDevice);
        }

        // Open
        internal static byte[] GetOpenCalibrationDataUserRange(string[] arguments,
                                                               uint? channel,
                                                               uint? trace,
                                                               ScpiDevice scpiDevice) {
            // Same path as the Thru reader but with CalibrationType.Open, so any argument checking
            // or formatting happens inside GetCalibrationData and is shared by all eight wrappers.
            return GetCalibrationData(
                CalibrationMode.UserRange,
                CalibrationType.Open,
                arguments,
                scpiDevice);
        }

        // Short
        internal static byte[] GetShortCalibrationDataUserRange(string[] arguments,
                                                                uint? channel,
                                                                uint? trace,
                                                                ScpiDevice scpiDevice) {
            // User range reader for the Short standard, differing from its neighbours only in
            // CalibrationType.Short.
            return GetCalibrationData(
                CalibrationMode.UserRange,
                CalibrationType.Short,
                arguments,
                scpiDevice);
        }

        // Load
        internal static byte[] GetLoadCalibrationDataUserRange(string[] arguments,
                                                               uint? channel,
                                                               uint? trace,
                                                               ScpiDevice scpiDevice) {
            // User range reader for the Load standard, differing from its neighbours only in
            // CalibrationType.Load.
            return GetCalibrationData(
                CalibrationMode.UserRange,
                CalibrationType.Load,
                arguments,
                scpiDevice);
        }

        #endregion

        #region Full range

        // Thru
        internal static byte[] GetThruCalibrationDataFullRange(string[] arguments,
                                                               uint? channel,
                                                               uint? trace,
                                                               ScpiDevice scpiDevice) {
            // Full-range counterpart of the user range Thru reader, where only
            // CalibrationMode.FullRange changes. A change in how the data is read or formatted
            // therefore belongs in GetCalibrationData rather than in any single wrapper.
            return GetCalibrationData(
                CalibrationMode.FullRange,
                CalibrationType.Thru,
                arguments,
                scpiDevice);
        }

        // Open
        internal static byte[] GetOpenCalibrationDataFullRange(string[] arguments,
                                                               uint? channel,
                                                               uint? trace,
                                                               ScpiDevice scpiDevice) {
            // Full-range reader for the Open standard.
            return GetCalibrationData(
                CalibrationMode.FullRange,
                CalibrationType.Open,
                arguments,
                scpiDevice);
        }

        // Short
        internal static byte[] GetShortCalibrationDataFullRange(string[] arguments,
                                                                uint? channel,
                                                                uint? trace,
                                                                ScpiDevice scpiDevice) {
            // Full-range reader for the Short standard.
            return GetCalibrationData(
                CalibrationMode.FullRange,
                CalibrationType.Short,
                arguments,
                scpiDevice);
        }

        // Load
        internal static byte[] GetLoadCalibrationDataFullRange(string[] arguments,
                                                               uint? channel,
                                                               uint? trace,
                                                               ScpiDevice scpiDevice) {
            // Full-range reader for the Load standard.
            return GetCalibrationData(
                CalibrationMode.FullRange,
                CalibrationType.Load,
                arguments,
                scpiDevice);
        }

        #endregion

        /// <summary>
        /// Lists the calibration catalog as ASCII text. It accepts no arguments and gives an empty
        /// reply when the argument count check or the device-kind check fails. The catalog is read
        /// from the device only after both checks pass.
        /// </summary>
        internal static byte[] GetCalibrationCatalog(string[] arguments,
                                                     uint? channel,
                                                     uint? trace,
                                                     ScpiDevice scpiDevice) {
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
                return Array.Empty<byte>();
            // Unlike the other callers of TryCheckIsBode500Device in this class, this one passes
            // false as the second argument, and this query makes no calibrator access check.
            if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, false, nameof(GetCalibrationCatalog)))
                return Array.Empty<byte>();
            string[] result = scpiDevice.ReadCalibrateCatalog();
            // FormatAscii turns the string array read from the device into the reply bytes.
            return FormatAscii(result);
        }

        /// <summary>
        /// Returns the frequencies for which an output power frequency response is stored, in
        /// ascending order. The checks run in the order argument count, calibrator access, device
        /// kind, and the first one that fails ends the query with an empty reply.
        /// </summary>
        internal static byte[] CalibrateOutputPowerFrequencyResponseFrequencies(string[] arguments,
                                                                                uint? channel,
                                                                                uint? trace,
                                                                                ScpiDevice scpiDevice) {
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
                return Array.Empty<byte>();
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateOutputPowerFrequencyResponseFrequencies)))
                return Array.Empty<byte>();
            // Only the keys of the frequency response pairs are kept, and they are sorted so the
            // reply does not depend on the order the collection enumerates in. For example, keys
            // 2000000 and 1000 come back as 1000 then 2000000.
            double[] result = scpiDevice.OutputPowerCalibration.Results.OutputPowerFrequencyResponse.Select(kv => kv.Key).OrderBy(f => f).ToArray();
            return FormatAscii(result, false);
        }

        /// <summary>
        /// Reports the calibration status as a boolean reply through ToReturnValue. The status is
        /// read from the device whatever the argument count check returns, and no calibrator access
        /// check is made.
        /// </summary>
        internal static byte[] GetCalibrateStatus(string[] arguments,
                                                  uint? channel,
                                                  uint? trace,
                                                  ScpiDevice scpiDevice) {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            bool status = scpiDevice.ReadCalibrateStatus();
            return ToReturnValue(status);
        }

        /// <summary>
        /// Answers whether the device calibration is write protected. The answer comes from the
        /// IsDeviceCalibrationAllowed flag of the ScpiDevice, not from a separate device read.
        /// </summary>
        internal static byte[] CalibrateCheckWriteProtection(string[] arguments,
                                                             uint? channel,
                                                             uint? trace,
                                                             ScpiDevice scpiDevice) {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // If we are allowed to change the device calibration
            // we query 0, namely WriteProtection is off. If we are
            // not allowed to change the device calibration, we query
            // 1, namely write protection is on.
            int writeProtectionStatus = (scpiDevice.IsDeviceCalibrationAllowed) ? 0 : 1;
            // The flag is sent as the integer text of 0 or 1 through FormatAscii, not through
            // ToReturnValue as the status query does.
            return FormatAscii(writeProtectionStatus);
        }

        /// <summary>
        /// Returns the stored operator name of the general calibration as raw ASCII bytes. The
        /// argument count check is run, but only the calibrator access and device kind checks can
        /// end this query early.
        /// </summary>
        internal static byte[] CalibrateResultsCalibrationOperatorName(string[] arguments,
                                                                       uint? channel,
                                                                       uint? trace,
                                                                       ScpiDevice scpiDevice) {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateResultsCalibrationOperatorName)))
                return Array.Empty<byte>();
            string operatorName = scpiDevice.GeneralCalibration.Results.CalibrationOperatorName;
            // Encoding.ASCII replaces characters outside the ASCII range with a question mark, and
            // a null name would make GetBytes throw ArgumentNullException.
            return Encoding.ASCII.GetBytes(operatorName);
        }

        /// <summary>
        /// Reads both serial numbers in one device call and returns them as a single ASCII string.
        /// A failing argument count or access check yields an empty reply, and no device kind is
        /// required.
        /// </summary>
        internal static byte[] CalibrateResultsSerials(string[] arguments,
                                                       uint? channel,
                                                       uint? trace,
                                                       ScpiDevice scpiDevice) {
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
                return Array.Empty<byte>();
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            var (moduleSerial, mainSerial) = scpiDevice.ReadCalibrateSerialNumbers();
            // The module serial comes first and the main serial second, joined by
            // Commands.ReturnValueDelimiter, so serials A and B give A, the delimiter, then B.
            return Encoding.ASCII.GetBytes(string.Join(Commands.ReturnValueDelimiter, moduleSerial, mainSerial));
        }

        /// <summary>
        /// Returns the device option number as text. It is the only query here guarded by
        /// TryCheckIsFraneoDevice, which runs after the argument count and calibrator access
        /// checks.
        /// </summary>
        internal static byte[] CalibrateResultsDeviceOption(string[] arguments,
                                                            uint? channel,
                                                            uint? trace,
                                                            ScpiDevice scpiDevice) {
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
                return Array.Empty<byte>();
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsFraneoDevice(scpiDevice, nameof(CalibrateResultsDeviceOption)))
                return Array.Empty<byte>();
            uint result = scpiDevice.ReadCalibrateDeviceOption();
            return FormatAscii(result);
        }

        /// <summary>
        /// Returns the calibration company name of the general calibration as ASCII bytes, with the
        /// same guards and order as the operator name query.
        /// </summary>
        internal static byte[] CalibrateResultsCalibrationCompanyName(string[] arguments,
                                                                     uint? channel,
                                                                     uint? trace,
                                                                     ScpiDevice scpiDevice) {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateResultsCalibrationCompanyName)))
                return Array.Empty<byte>();

            string companyName = scpiDevice.GeneralCalibration.Results.CalibrationCompany;
            return Encoding.ASCII.GetBytes(companyName);
        }

        /// <summary>
        /// Returns the stored calibration date and time exactly as the string held in the results,
        /// encoded as ASCII without parsing or reformatting.
        /// </summary>
        internal static byte[] CalibrateResultsCalibrationDateTime(string[] arguments,
                                                                   uint? channel,
                                                                   uint? trace,
                                                                   ScpiDevice scpiDevice) {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateResultsCalibrationDateTime)))
                return Array.Empty<byte>();

            string dateTime = scpiDevice.GeneralCalibration.Results.CalibrationDateTime;
            return Encoding.ASCII.GetBytes(dateTime);
        }

        /// <summary>
        /// Reads the device revision from the device and formats the unsigned number as text. It
        /// needs calibrator access but no particular device kind.
        /// </summary>
        internal static byte[] CalibrateResultsDeviceRevision(string[] arguments,
                                                              uint? channel,
                                                              uint? trace,
                                                              ScpiDevice scpiDevice) {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            uint result = scpiDevice.CalibrateReadDeviceRevision();
            return FormatAscii(result);
        }

        /// <summary>
        /// Returns the voltage held directly on ClockCalibration, a setting of that calibration
        /// rather than one of its Results.
        /// </summary>
        internal static byte[] CalibrateClockVoltage(string[] arguments,
                                                     uint? channel,
                                                     uint? trace,
                                                     ScpiDevice scpiDevice) {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            double result = scpiDevice.ClockCalibration.Voltage;
            return FormatAscii(result);
        }

        /// <summary>
        /// Returns the deviation stored in ClockCalibration.Results as text, after the calibrator
        /// access check.
        /// </summary>
        internal static byte[] CalibrateClockDeviation(string[] arguments,
                                                       uint? channel,
                                                       uint? trace,
                                                       ScpiDevice scpiDevice) {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            double result = scpiDevice.ClockCalibration.Results.Deviation;
            return FormatAscii(result);
        }

        /// <summary>
        /// Returns the ADC clock deviation from the clock calibration results. Besides calibrator
        /// access, this query requires TryCheckIsBode100R1Device to pass.
        /// </summary>
        internal static byte[] CalibrateAdcClockDeviation(string[] arguments,
                                                          uint? channel,
                                                          uint? trace,
                                                          ScpiDevice scpiDevice) {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsBode100R1Device(scpiDevice, nameof(CalibrateAdcClockDeviation)))
                    return Array.Empty<byte>();
            double result = scpiDevice.ClockCalibration.Results.AdcDeviation;
            return FormatAscii(result);
        }

        /// <summary>
        /// Returns the DDS frequency setting held on ClockCalibration as text, after the calibrator
        /// access check.
        /// </summary>
        internal static byte[] CalibrateClockDdsFrequency(string[] arguments,
                                                          uint? channel,
                                                          uint? trace,
                                                          ScpiDevice scpiDevice) {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            double result = scpiDevice.ClockCalibration.DdsFrequency;
            return FormatAscii(result);
        }

        /// <summary>
        /// Returns the source frequency of whichever calibration applies to the device kind, after
        /// the calibrator access check.
        /// </summary>
        internal static byte[] CalibrateSourceFrequency(string[] arguments,
                                                       uint? channel,
                                                       uint? trace,
                                                       ScpiDevice scpiDevice) {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            // When IsBode500 is true the frequency comes from the output power calibration. On any
            // other device it comes from the source calibration inside the source attenuator
            // calibration, so the same query reads different objects depending on the device kind.
            double result = (scpiDevice.IsBode500)
                ? scpiDevice.OutputPowerCalibration.Frequency
                : scpiDevice.SourceAttenuatorCalibration.SourceCalibration.SourceFrequency;
            return FormatAscii(result);
        }

        /// <summary>
        /// Returns the two attenuator settings of the output power calibration as one list of text
        /// values.
        /// </summary>
        internal static byte[] CalibrateSourceAttenuators(string[] arguments,
                                                          uint? channel,
                                                          uint? trace,
                                                          ScpiDevice scpiDevice) {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateSourceAttenuators)))
                return Array.Empty<byte>();
            // The order is fixed, Attenuator1 first and Attenuator2 second, so a reply of 10 then
            // 20 means Attenuator1 holds 10.
            double[] result = {
                scpiDevice.OutputPowerCalibration.Attenuator1,
                scpiDevice.OutputPowerCalibration.Attenuator2
            };
            return FormatAscii(result, false);
        }

        /// <summary>
        /// Returns the 5 dB deviation from the source attenuator calibration results.
        /// TryCheckIsNoBode500Device, passed CalibrateSource5DecibelDeviationNotSupported as its
        /// message, must succeed before the value is read.
        /// </summary>
        internal static byte[] CalibrateSource5DecibelDeviation(string[] arguments,
                                                                uint? channel,
                                                                uint? trace,
                                                                ScpiDevice scpiDevice) {
            // Because the access check comes first, a query without calibrator access ends here
            // and its arguments are never counted. The same order holds for the other source
            // deviation and DC compensation queries below.
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsNoBode500Device(scpiDevice, ErrorMessages.CalibrateSource5DecibelDeviationNotSupported))
                return Array.Empty<byte>();
            double result = scpiDevice.SourceAttenuatorCalibration.Results.Deviation5Decibel;
            return FormatAscii(result);
        }

        /// <summary>
        /// Same guards and order as the 5 dB query, reading Deviation10Decibel and passing its own
        /// not-supported message.
        /// </summary>
        internal static byte[] CalibrateSource10DecibelDeviation(string[] arguments,
                                                                 uint? channel,
                                                                 uint? trace,
                                                                 ScpiDevice scpiDevice) {
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsNoBode500Device(scpiDevice, ErrorMessages.CalibrateSource10DecibelDeviationNotSupported))
                return Array.Empty<byte>();
            double result = scpiDevice.SourceAttenuatorCalibration.Results.Deviation10Decibel;
            return FormatAscii(result);
        }

        /// <summary>
        /// Same guards and order as the 5 dB query, reading Deviation20Decibel and passing its own
        /// not-supported message.
        /// </summary>
        internal static byte[] CalibrateSource20DecibelDeviation(string[] arguments,
                                                                 uint? channel,
                                                                 uint? trace,
                                                                 ScpiDevice scpiDevice) {
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsNoBode500Device(scpiDevice, ErrorMessages.CalibrateSource20DecibelDeviationNotSupported))
                return Array.Empty<byte>();
            double result = scpiDevice.SourceAttenuatorCalibration.Results.Deviation20Decibel;
            return FormatAscii(result);
        }

        /// <summary>
        /// Reads the DDS reference deviation from the source power calibration results. This is a
        /// different object from the source attenuator calibration that the dB deviation queries
        /// use.
        /// </summary>
        internal static byte[] CalibrateSourceDdsDeviation(string[] arguments,
                                                           uint? channel,
                                                           uint? trace,
                                                           ScpiDevice scpiDevice) {
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsNoBode500Device(scpiDevice, ErrorMessages.CalibrateSourceDdsDeviationNotSupported))
                return Array.Empty<byte>();
            double result = scpiDevice.SourcePowerCalibration.Results.DdsReferenceDeviation;
            return FormatAscii(result);
        }

        /// <summary>
        /// Returns the source power deviation from the same source power calibration results as the
        /// DDS query, under the same TryCheckIsNoBode500Device guard with its own message.
        /// </summary>
        internal static byte[] CalibrateSourcePowerDeviation(string[] arguments,
                                                             uint? channel,
                                                             uint? trace,
                                                             ScpiDevice scpiDevice) {
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsNoBode500Device(scpiDevice, ErrorMessages.CalibrateSourcePowerDeviationNotSupported))
                return Array.Empty<byte>();
            double result = scpiDevice.SourcePowerCalibration.Results.SourcePowerDeviation;
            return FormatAscii(result);
        }

        /// <summary>
        /// Returns the Nout setting of the output DC calibration as unsigned integer text. The DC
        /// compensation queries from here on require TryCheckIsBode500Device to pass, the opposite
        /// device-kind condition from the source deviation queries above.
        /// </summary>
        internal static byte[] CalibrateSourceDcCompensationOffsetNout(string[] arguments,
                                                                       uint? channel,
                                                                       uint? trace,
                                                                       ScpiDevice scpiDevice) {
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateSourceDcCompensationOffsetNout)))
                return Array.Empty<byte>();
            uint result = scpiDevice.OutputDcCalibration.Nout;

            return FormatAscii(result);
        }

        /// <summary>
        /// Returns the frequency setting of the output DC calibration, with the same guard order as
        /// the Nout query.
        /// </summary>
        internal static byte[] CalibrateSourceDcCompensationFrequency(string[] arguments,
                                                                      uint? channel,
                                                                      uint? trace,
                                                                      ScpiDevice scpiDevice) {
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateSourceDcCompensationFrequency)))
                return Array.Empty<byte>();
            double result = scpiDevice.OutputDcCalibration.Frequency;
            return FormatAscii(result);
        }

        /// <summary>
        /// Returns the DcCalibrationOffset result of the output DC calibration as unsigned integer
        /// text.
        /// </summary>
        internal static byte[] CalibrateSourceDcCompensationResultsAdcOffset(string[] arguments,
                                                                             uint? channel,
                                                                             uint? trace,
                                                                             ScpiDevice scpiDevice) {
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateSourceDcCompensationResultsAdcOffset)))
                return Array.Empty<byte>();
            uint result = scpiDevice.OutputDcCalibration.Results.DcCalibrationOffset;
            return FormatAscii(result);
        }

        /// <summary>
        /// Returns the whole DcCalibrationOffsetList of the output DC calibration results as one
        /// text list.
        /// </summary>
        internal static byte[] CalibrateSourceDcCompensationResultsDcCalibrationOffset(string[] arguments,
                                                                                       uint? channel,
                                                                                       uint? trace,
                                                                                       ScpiDevice scpiDevice) {
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateSourceDcCompensationResultsDcCalibrationOffset)))
                return Array.Empty<byte>();
            List<double> result = scpiDevice.OutputDcCalibration.Results.DcCalibrationOffsetList;

            // ToArray copies the list into a new array for FormatAscii, so an empty list gives an
            // empty array.
            return FormatAscii(result.ToArray(), false);
        }

        /// <summary>
        /// Returns the fine adjustment level list of the output DC calibration results, converted
        /// and formatted the same way as the offset list.
        /// </summary>
        internal static byte[] CalibrateSourceDcCompensationResultsDcCalibrationOffset3FineAdjustmentLevels(string[] arguments,
                                                                                                            uint? channel,
                                                                                                            uint? trace,
                                                                                                            ScpiDevice scpiDevice) {
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateSourceDcCompensationResultsDcCalibrationOffset3FineAdjustmentLevels)))
                return Array.Empty<byte>();
            List<double> result = scpiDevice.OutputDcCalibration.Results.DcCalibrationOffset3FineAdjustmentLevelList;

            return FormatAscii(result.ToArray(), false);
        }

        /// <summary>
        /// Returns the fine adjustment value list of the output DC calibration results, copied to
        /// an array and formatted like the other DC lists.
        /// </summary>
        internal static byte[] CalibrateSourceDcCompensationResultsDcCalibrationOffset3FineAdjustmentValues(string[] arguments,
                                                                              uint? channel,
                                                                              uint? trace,
                                                                              ScpiDevice scpiDevice) {
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
                return Array.Empty<byte>();
            if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateSourceDcCompensationResultsDcCalibrationOffset3FineAdjustmentValues)))
                return Array.Empty<byte>();
            List<double> result = scpiDevice.OutputDcCalibration.Results.DcCalibrationOffset3FineAdjustmentValueList;

            return FormatAscii(result.ToArray(), false);
        }

        /// <summary>
        /// Offset query for channel 1. CalibrateOffsetChannel receives the channel as a fixed
        /// number, so the checks and formatting live in that helper.
        /// </summary>
        internal static byte[] CalibrateOffsetChannel1(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) {
            return CalibrateOffsetChannel(1, arguments, scpiDevice);
        }

        /// <summary>
        /// Channel 2 counterpart of the offset query, differing only in the number passed.
        /// </summary>
        internal static byte[] CalibrateOffsetChannel2(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) {
            return CalibrateOffsetChannel(2, arguments, scpiDevice);
        }

        /// <summary>
        /// ADC offset query for channel 1, handled entirely by CalibrateOffsetChannelAdc with the
        /// fixed channel number.
        /// </summary>
        internal static byte[] CalibrateOffsetChannel1Adc(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) {
            return CalibrateOffsetChannelAdc(1, arguments, scpiDevice);
        }

        /// <summary>
        /// Channel 2 counterpart of the ADC offset query.
        /// </summary>
        internal static byte[] CalibrateOffsetChannel2Adc(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) {
            return CalibrateOffsetChannelAdc(2, arguments, scpiDevice);
        }

        /// <summary>
        /// Offset multiplier query for channel 1, delegated to CalibrateOffsetChannelMultiplier
        /// with the fixed channel number.
        /// </summary>
        internal static byte[] CalibrateOffsetChannel1Multiplier(string[] arguments,
                                                                 uint? channel,
                                                                 uint? trace,
                                                                 ScpiDevice scpiDevice) {
            return CalibrateOffsetChannelMultiplier(1, arguments, scpiDevice);
        }

        /// <summary>
        /// Channel 2 counterpart of the offset multiplier query.
        /// </summary>
        internal static byte[] CalibrateOffsetChannel2Multiplier(string[] arguments,
                                                                 uint? channel,
                                                                 uint? trace,
                                                                 ScpiDevice scpiDevice) {
            return CalibrateOffsetChannelMultiplier(2, arguments, scpiDevice);
        }

        /// <summary>
        /// The audio-frequency attenuator queries are four fixed pairs passed to
        /// CalibrateAttenuatorChannelAudioFrequency, with channel 1 or 2 first and 1 or 2 second.
        /// This one passes channel 1 with second value 1.
        /// </summary>
        internal static byte[] CalibrateAttenuatorChannel1AudioFrequency1(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) {
            return CalibrateAttenuatorChannelAudioFrequency(1, 1, arguments, scpiDevice);
        }

        /// <summary>
        /// Passes channel 1 with second value 2.
        /// </summary>
        internal static byte[] CalibrateAttenuatorChannel1AudioFrequency2(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) {
            return CalibrateAttenuatorChannelAudioFrequency(1, 2, arguments, scpiDevice);
        }

        /// <summary>
        /// Passes channel 2 with second value 1.
        /// </summary>
        internal static byte[] CalibrateAttenuatorChannel2AudioFrequency1(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) {
            return CalibrateAttenuatorChannelAudioFrequency(2, 1, arguments, scpiDevice);
        }

        /// <summary>
        /// Passes channel 2 with second value 2.
        /// </summary>
        internal static byte[] CalibrateAttenuatorChannel2AudioFrequency2(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) {
            return CalibrateAttenuatorChannelAudioFrequency(2, 2, arguments, scpiDevice);
        }

        /// <summary>
        /// The radio-frequency attenuator queries use the same four channel and index pairs, passed
        /// to CalibrateAttenuatorChannelRadioFrequency. This one passes channel 1 with second value
        /// 1.
        /// </summary>
        internal static byte[] CalibrateAttenuatorChannel1RadioFrequency1(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) {
            return CalibrateAttenuatorChannelRadioFrequency(1, 1, arguments, scpiDevice);
        }

        /// <summary>
        /// Passes channel 1 with second value 2.
        /// </summary>
        internal static byte[] CalibrateAttenuatorChannel1RadioFrequency2(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) {
            return CalibrateAttenuatorChannelRadioFrequency(1, 2, arguments, scpiDevice);
        }

        /// <summary>
        /// Passes channel 2 with second value 1.
        /// </summary>
        internal static byte[] CalibrateAttenuatorChannel2RadioFrequency1(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) {
            return CalibrateAttenuatorChannelRadioFrequency(2, 1, arguments, scpiDevice);
        }

        /// <summary>
        /// Passes channel 2 with second value 2.
        /// </summary>
        internal static byte[] CalibrateAttenuatorChannel2RadioFrequency2(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) {
            return CalibrateAttenuatorChannelRadioFrequency(2, 2, arguments, scpiDevice);
        }

        /// <summary>
        /// Input attenuator query for channel 1, delegated to CalibrateAttenuatorChannelInput with
        /// only a channel number.
        /// </summary>
        internal static byte[] CalibrateAttenuatorChannel1Input(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) {
            return CalibrateAttenuatorChannelInput(1, arguments, scpiDevice);
        }

        /// <summary>
        /// Channel 2 counterpart of the input attenuator query.
        /// </summary>
        internal static byte[] CalibrateAttenuatorChannel2Input(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) {
            return CalibrateAttenuatorChannelInput(2, arguments, scpiDevice);
        }
    }
    
}
