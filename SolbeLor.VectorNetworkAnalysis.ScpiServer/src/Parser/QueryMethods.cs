/*
 * Turns SCPI query handlers into ASCII byte replies, one static method per query. Every handler
 * shares the parameter list (arguments, channel, trace, device). Each first passes the arguments
 * to ParameterChecker.CheckAmountOfArguments with a minimum and maximum of zero, so the queries
 * take no parameters. It then reads one value from the device and encodes it with Encoding.ASCII
 * or the FormatAscii helper. Standard-command handlers and some system handlers also pass an
 * AccessChecker gate; when a gate fails, or a nullable date is missing, they return an empty byte
 * array instead of a value. The class keeps no state of its own beyond two number format
 * constants.
 */
using MathNet.Numerics;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Interfaces;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using System;
using System.Text;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser
{
    public static partial class QueryMethods
    {
        /// <summary>
        /// Custom .NET numeric format: one digit before the point, at least one and at most ten
        /// after it, and an exponent of at least two digits that always shows its sign. For
        /// example, 1234.5 becomes "1.2345e+03" and 0.001 becomes "1.0e-03".
        /// </summary>
        private const string DefaultFormatString = "0.0#########e+00";
        /// <summary>
        /// Same layout as DefaultFormatString but allows one more optional fractional digit, eleven
        /// in all, so values keep one extra significant digit before rounding.
        /// </summary>
        private const string IncreasedAccuracyFormatString = "0.0##########e+00";

        #region Systems Commands
        /// <summary>
        /// Replies with the device's current date as year, month and day. The argument check and
        /// the device-type check are joined with &amp;&amp;, so the device-type check runs only
        /// when the argument count is accepted.
        /// </summary>
        internal static byte[] GetSystemDate(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0)
                && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(GetSystemDate))
                    ? scpiDevice.GetSystemDate() is DateTime dateTime
                        ? FormatAscii(dateTime.Year, dateTime.Month, dateTime.Day)
                        : Array.Empty<byte>()
                : Array.Empty<byte>();
        }

        /// <summary>
        /// Reads the same GetSystemDate value as GetSystemDate, but formats only hour, minute and
        /// second. Because all three fields come from one read, they belong to the same instant.
        /// </summary>
        internal static byte[] GetSystemTime(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0)
                && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(GetSystemTime))
                    ? scpiDevice.GetSystemDate() is DateTime dateTime
                        ? FormatAscii(dateTime.Hour, dateTime.Minute, dateTime.Second)
                        : Array.Empty<byte>()
                : Array.Empty<byte>();
        }
        /// <summary>
        /// Returns date and time together by passing the whole DateTime to the FormatAscii overload
        /// that takes a DateTime. It is gated by the same two checks as the separate date and time
        /// queries.
        /// </summary>
        internal static byte[] GetSystemDateTime(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0)
                && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(GetSystemDateTime))
                    ? scpiDevice.GetSystemDate() is DateTime dateTime
                        ? FormatAscii(dateTime)
                        : Array.Empty<byte>()
                : Array.Empty<byte>();
        }

        internal static byte[] GetDataTransmissionFormat(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // Looks up the current transmission format setting in the reverse data-format table
            // and sends its text token as the reply.
            return Encoding.ASCII.GetBytes(DictionaryEntries.DataFormatDictionaryReverse[scpiDevice.DeviceSettings.DataTransmissionFormat]);
        }

        internal static byte[] GetEventStatusEnable(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // The event status enable value comes from a device method call at query time, not
            // from a cached copy in this class.
            return FormatAscii(scpiDevice.EventStatusEnable());
        }

        internal static byte[] GetEventStatusRegister(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            return FormatAscii(scpiDevice.EventStatusRegister());
        }

        internal static byte[] GetMeasurementParameter(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // Uses the inverse measurement table to turn the stored measurement parameter back
            // into its command keyword.
            return Encoding.ASCII.GetBytes(DictionaryEntries.MeasurementsDictionaryInverse[scpiDevice.DeviceSettings.MeasurementParameter]);
        }

        /// <summary>
        /// Takes only an IErrorHandler because the argument check is the only device interaction;
        /// the reply does not depend on device state.
        /// </summary>
        internal static byte[] GetParameterCount(string[] arguments, uint? channel, uint? trace, IErrorHandler scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // Always reports a count of 1.
            return FormatAscii(1);
        }

        internal static byte[] GetNextError(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // Sends the single message returned by NextErrorMessage as plain ASCII.
            return Encoding.ASCII.GetBytes(scpiDevice.NextErrorMessage());
        }

        internal static byte[] GetAllErrors(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // All error messages are fetched in one call and then joined into one reply.
            string[] errors = scpiDevice.AllErrorMessages();
            // Messages are separated by Commands.ReturnValueDelimiter. An empty error list joins
            // to an empty string, so the reply has zero bytes.
            return Encoding.ASCII.GetBytes(String.Join(Commands.ReturnValueDelimiter, errors));
        }

        internal static byte[] GetErrorCount(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // ErrorCount is a property read, unlike NextErrorMessage and AllErrorMessages, which
            // are method calls.
            return FormatAscii(scpiDevice.ErrorCount);
        }

        internal static byte[] GetOperationComplete(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // The completion query is asynchronous on the device side. The handler blocks the
            // current thread on Wait until the task finishes, then encodes its string result.
            var task = scpiDevice.GetOperationCompleteAsync();
            // If the task faults, Wait throws an AggregateException wrapping the task's error, so
            // no reply bytes are produced.
            task.Wait();
            return Encoding.ASCII.GetBytes(task.Result);
        }

        internal static byte[] GetOperationConditionRegister(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            return FormatAscii(scpiDevice.OperationConditionRegister());
        }

        internal static byte[] GetOperationEnableRegister(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            return FormatAscii(scpiDevice.OperationEnableRegister());
        }

        internal static byte[] GetOperationEventRegister(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            return FormatAscii(scpiDevice.OperationEventRegister());
        }

        internal static byte[] GetOperationNegativeTransitionFilter(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // The negative transition filter is converted to int before formatting, so the reply
            // goes through the integer FormatAscii overload.
            return FormatAscii((int)scpiDevice.OperationNegativeTransitionFilter);
        }

        internal static byte[] GetOperationPositiveTransitionFilter(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // The positive transition filter follows the same int conversion as the negative one.
            return FormatAscii((int)scpiDevice.OperationPositiveTransitionFilter);
        }

        internal static byte[] GetQuestionableConditionRegister(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // The questionable-status register group mirrors the operation group above: condition,
            // enable and event values come from device method calls, and the two transition
            // filters are cast to int.
            return FormatAscii(scpiDevice.QuestionableConditionRegister());
        }

        internal static byte[] GetQuestionableEnableRegister(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            return FormatAscii(scpiDevice.QuestionableEnableRegister());
        }

        internal static byte[] GetQuestionableEventRegister(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            return FormatAscii(scpiDevice.QuestionableEventRegister());
        }

        internal static byte[] GetQuestionableNegativeTransitionFilter(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            return FormatAscii((int)scpiDevice.QuestionableNegativeTransitionFilter);
        }

        internal static byte[] GetQuestionablePositiveTransitionFilter(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            return FormatAscii((int)scpiDevice.QuestionablePositiveTransitionFilter);
        }

        /// <summary>
        /// Takes an IErrorHandler only for argument checking. The result comes from the static
        /// ScpiDevice.SelfTest, not from the instance passed in.
        /// </summary>
        internal static byte[] GetSelfTestResult(string[] arguments, uint? channel, uint? trace, IErrorHandler scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            return FormatAscii(ScpiDevice.SelfTest());
        }

        internal static byte[] GetServiceRequestEnable(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // The service request enable value comes from a device method call.
            return FormatAscii(scpiDevice.ServiceRequestEnable());
        }

        internal static byte[] GetStatusByte(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // The status byte comes from a device method call and is sent through FormatAscii.
            return FormatAscii(scpiDevice.StatusByteRegister());
        }

        internal static byte[] GetVersion(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // ScpiVersion is a string property and is encoded as-is.
            return Encoding.ASCII.GetBytes(scpiDevice.ScpiVersion);
        }

        internal static byte[] IdentifyDevice(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // The identification string from Id() is sent unchanged as ASCII.
            return Encoding.ASCII.GetBytes(scpiDevice.Id());
        }

        internal static byte[] RequestLock(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // The lock request passes -1 to TryRequestLock and reports its boolean outcome through
            // ToReturnValue.
            bool success = scpiDevice.TryRequestLock(-1);
            return ToReturnValue(success);
        }

        internal static byte[] ReleaseLock(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // The null-conditional call skips the release when the device reference is null; in
            // every case the reply is ToReturnValue(true).
            scpiDevice?.ReleaseLock(true);
            return ToReturnValue(true);
        }

        internal static byte[] RequestActivationForCalibration(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // Reports whether TryRequestCalibrateStatus succeeded, using the same ToReturnValue
            // encoding as the lock queries.
            bool success = scpiDevice.TryRequestCalibrateStatus();
            return ToReturnValue(success);
        }

        internal static byte[] RequestLockOwner(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // Whatever owner string the device returns is encoded directly.
            var lockOwner = scpiDevice.RequestLockOwner();
            return Encoding.ASCII.GetBytes(lockOwner);
        }

        #endregion

        #region Standard Commands

        /// <summary>
        /// The attenuation query hard-codes device channel 1 and ignores the channel parameter.
        /// GetAttenuationChannel2 below differs only by passing 2.
        /// </summary>
        internal static byte[] GetAttenuationChannel1(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // Every standard-command handler from here on returns an empty byte array when
            // CanAccessStandardCommands is false, so no device value is read.
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? FormatAscii(scpiDevice.GetAttenuation(1))
                : Array.Empty<byte>();
        }

        internal static byte[] GetAttenuationChannel2(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? FormatAscii(scpiDevice.GetAttenuation(2))
                : Array.Empty<byte>();
        }

        internal static byte[] GetAveragingCount(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // AveragingCount is read as a property and formatted through FormatAscii.
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? FormatAscii(scpiDevice.AveragingCount)
                : Array.Empty<byte>();
        }

        internal static byte[] GetAveragingState(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? FormatAscii(scpiDevice.IsAveragingEnabled ? 1 : 0)
                : Array.Empty<byte>();
        }

        internal static byte[] GetCalibrationActiveFullRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // The calibration queries pair one device getter with CalibrationMode.FullRange or
            // UserRange. The active, available and enable flags are each reported as 1 or 0.
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? FormatAscii(scpiDevice.GetCalibrationActiveState(BaseMidLayer.Enumerations.CalibrationMode.FullRange) ? 1 : 0)
                : Array.Empty<byte>();
        }

        internal static byte[] GetCalibrationActiveUserRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? FormatAscii(scpiDevice.GetCalibrationActiveState(BaseMidLayer.Enumerations.CalibrationMode.UserRange) ? 1 : 0)
                : Array.Empty<byte>();
        }

        internal static byte[] GetCalibrationAvailableFullRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? FormatAscii(scpiDevice.GetCalibrationAvailableState(BaseMidLayer.Enumerations.CalibrationMode.FullRange) ? 1 : 0)
                : Array.Empty<byte>();
        }

        internal static byte[] GetCalibrationAvailableUserRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? FormatAscii(scpiDevice.GetCalibrationAvailableState(BaseMidLayer.Enumerations.CalibrationMode.UserRange) ? 1 : 0)
                : Array.Empty<byte>();
        }

        internal static byte[] GetCalibrationEnableFullRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? FormatAscii(scpiDevice.GetCalibrationEnableState(BaseMidLayer.Enumerations.CalibrationMode.FullRange) ? 1 : 0)
                : Array.Empty<byte>();
        }

        internal static byte[] GetCalibrationEnableUserRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? FormatAscii(scpiDevice.GetCalibrationEnableState(BaseMidLayer.Enumerations.CalibrationMode.UserRange) ? 1 : 0)
                : Array.Empty<byte>();
        }

        internal static byte[] GetCalibrationMultiModeValueFullRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // The multimode value for the given range is mapped through the reverse toggle table
            // to its text token.
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? Encoding.ASCII.GetBytes(DictionaryEntries.MultimodeToggleDictionaryReverse[scpiDevice.GetCalibrationMultiModeValue(BaseMidLayer.Enumerations.CalibrationMode.FullRange)])
                : Array.Empty<byte>();
        }

        internal static byte[] GetCalibrationMultiModeValueUserRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // Same lookup as the full-range variant, using CalibrationMode.UserRange.
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? Encoding.ASCII.GetBytes(DictionaryEntries.MultimodeToggleDictionaryReverse[scpiDevice.GetCalibrationMultiModeValue(BaseMidLayer.Enumerations.CalibrationMode.UserRange)])
                : Array.Empty<byte>();
        }

        internal static byte[] GetCalibrationLoad(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // CalibrationLoad is formatted directly, with no scaling.
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? FormatAscii(scpiDevice.CalibrationLoad)
                : Array.Empty<byte>();
        }

        internal static byte[] GetCalibrationShortDelayTime(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // The stored short delay time is multiplied by 1e-12 before formatting. For example, a
            // stored 35 is sent as 3.5e-11.
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? FormatAscii(1e-12 * scpiDevice.CalibrationShortDelayTime)
                : Array.Empty<byte>();
        }

        internal static byte[] GetInternalCalibrationDate(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // Two gates run in order with early returns: standard-command access first, then the
            // device-type check. A failure at either one yields an empty reply.
            if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
            {
                return Array.Empty<byte>();
            }

            if (!AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(GetInternalCalibrationDate)))
            {
                return Array.Empty<byte>();
            }

            // The internal calibration date is nullable. A missing date gives an empty reply;
            // otherwise the full DateTime overload of FormatAscii is used.
            return scpiDevice.GetInternalDeviceCalibrationDate() is DateTime dateTime
                ? FormatAscii(dateTime)
                : Array.Empty<byte>();
        }

        internal static byte[] GetDeviceAdjustmentDate(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // The adjustment date has only the standard-command gate, with no device-type check. A
            // null date still yields an empty reply.
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? scpiDevice.GetDeviceAdjustmentDate() is DateTime dateTime
                    ? FormatAscii(dateTime)
                    : Array.Empty<byte>()
                : Array.Empty<byte>();
        }

        internal static byte[] GetCenterFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // CenterFrequency is a method on DeviceSettings and is evaluated on each query.
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? FormatAscii(scpiDevice.DeviceSettings.CenterFrequency())
                : Array.Empty<byte>();
        }

        internal static byte[] GetDwell(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // The dwell query reports the device's SettlingTime value.
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? FormatAscii(scpiDevice.SettlingTime)
                : Array.Empty<byte>();
        }

        internal static byte[] GetFrequencySpan(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // FrequencySpan is obtained from DeviceSettings through a method call, like
            // CenterFrequency.
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? FormatAscii(scpiDevice.DeviceSettings.FrequencySpan())
                : Array.Empty<byte>();
        }

        internal static byte[] GetGainChannel1(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // The gain query hard-codes device channel 1, the same way GetAttenuationChannel1
            // does.
            return AccessChecker.CanAccessStandardCommands(scpiDevice)
                ? FormatAscii(scpiDevice.GetGain(1))
                : Array.Empty<byte>();
        }
        #endregion
    }
}
