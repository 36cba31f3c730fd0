using System.Globalization;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Mono.Unix;
using SolbeLor.BaseCommon;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Interfaces;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using static System.Runtime.InteropServices.RuntimeInformation;
using DeviceErrorOrEvent = SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors.DeviceErrorOrEvent;
// ReSharper disable PossibleInvalidOperationException
#pragma warning disable CA2200
#pragma warning disable CAC001

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;

/// <summary>
/// A helper class for safely parsing parameters.
/// </summary>
public static class ParameterChecker
{
    private const double Infinity = 9.9E37;
    private const double NegativeInfinity = -9.9E37;

    /// <summary>
    /// See <see cref="TryCheckForNonDecimalNumber(SolbeLor.VectorNetworkAnalysis.ScpiServer.Interfaces.IErrorHandler,string,out int)"/>, with a given limit. 
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <param name="result"></param>
    /// <param name="upperLimit"></param>
    /// <param name="lowerLimit"></param>
    /// <returns></returns>
    public static bool TryCheckForNonDecimalNumber(IErrorHandler scpiDevice, string argument, out int result, int upperLimit, int lowerLimit)
    {
        if (argument.IsMax())
        {
            result = upperLimit;
            return true;
        }

        if (argument.IsMin())
        {
            result = lowerLimit;
            return true;
        }

        if (!TryCheckForNonDecimalNumber(scpiDevice, argument, out result))
        {
            return false;
        }

        if (result > upperLimit)
        {
            result = upperLimit;
            return true;
        }

        if (result < lowerLimit)
        {
            result = lowerLimit;
            return true;
        }

        return true;
    }

    /// <summary>
    /// Sets result to an unsigned 16-bit parsed result of the argument and emits errors. Also handles non-decimal input.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public static bool TryCheckForUnsignedShortNumber(IErrorHandler scpiDevice, string argument, out ushort result)
    {
        (string argumentCorrectedBase, int fromBase) = ConvertToValueBase(argument);

        try
        {
            result = Convert.ToUInt16(argumentCorrectedBase, fromBase);
            return true;
        }
        catch (FormatException)
        {
            scpiDevice.AddError(new NumericDataError(string.Format(ErrorMessages.NumericInterpretationError, argument)));
            result = 0;
            return false;
        }
        catch (OverflowException)
        {
            scpiDevice.AddError(new NumericDataError(string.Format(ErrorMessages.NotAUnsignedNumber, argument)));
            result = 0;
            return false;
        }
    }

    /// <summary>
    /// Sets result to an unsigned 64-bit parsed result of the argument and emits errors. Also handles non-decimal input.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public static bool TryCheckForUnsignedLongNumber(IErrorHandler scpiDevice, string argument, out ulong result)
    {
        (string argumentCorrectedBase, int fromBase) = ConvertToValueBase(argument);

        try
        {
            result = Convert.ToUInt64(argumentCorrectedBase, fromBase);
            return true;
        }
        catch (FormatException)
        {
            scpiDevice.AddError(new NumericDataError(string.Format(ErrorMessages.NumericInterpretationError, argument)));
            result = 0;
            return false;
        }
        catch (OverflowException)
        {
            scpiDevice.AddError(new NumericDataError(string.Format(ErrorMessages.NotAUnsignedNumber, argument)));
            result = 0;
            return false;
        }
    }

    /// <summary>
    /// Sets result to an unsigned 32-bit parsed result of the argument and emits errors. Also handles non-decimal input.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public static bool TryCheckForUnsignedInteger(IErrorHandler scpiDevice, string argument, out uint result)
    {
        (string argumentCorrectedBase, int fromBase) = ConvertToValueBase(argument);

        try
        {
            result = Convert.ToUInt32(argumentCorrectedBase, fromBase);
            return true;
        }
        catch (FormatException)
        {
            scpiDevice.AddError(new NumericDataError(string.Format(ErrorMessages.NumericInterpretationError, argument)));
            result = 0;
            return false;
        }
        catch (OverflowException)
        {
            scpiDevice.AddError(new NumericDataError(string.Format(ErrorMessages.NotAUnsignedNumber, argument)));
            result = 0;
            return false;
        }
    }

    /// <summary>
    /// See <see cref="TryCheckForUnsignedInteger(SolbeLor.VectorNetworkAnalysis.ScpiServer.Interfaces.IErrorHandler,string,out uint)"/>, with a given limit. 
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <param name="result"></param>
    /// <param name="upperLimit"></param>
    /// <param name="lowerLimit"></param>
    /// <returns></returns>
    public static bool TryCheckForUnsignedInteger(IErrorHandler scpiDevice, string argument, out uint result, uint upperLimit, uint lowerLimit)
    {
        if (TryCheckForUnsignedInteger(scpiDevice, argument, out result))
        {
            if (result > upperLimit)
            {
                scpiDevice.AddError(new DataOutOfRangeError(result.ToString(CultureInfo.InvariantCulture)));
                result = upperLimit;
                return false;
            }

            if (result < lowerLimit)
            {
                scpiDevice.AddError(new DataOutOfRangeError(result.ToString(CultureInfo.InvariantCulture)));
                result = lowerLimit;
                return false;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Converts and checks arguments to unsigned shorts and checks their range.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="arguments"></param>
    /// <param name="results"></param>
    /// <param name="upperLimit"></param>
    /// <param name="lowerLimit"></param>
    /// <returns></returns>
    public static bool TryCheckForUnsignedShorts(IErrorHandler scpiDevice, string[] arguments, out ushort[] results, ushort upperLimit, ushort lowerLimit)
    {
        List<uint> checkedValues = new();

        foreach (string argument in arguments)
        {
            if (TryCheckForUnsignedInteger(scpiDevice, argument, out uint check, upperLimit, lowerLimit))
            {
                checkedValues.Add(check);
            }
            else
            {
                results = [];
                return false;
            }
        }

        results = Array.ConvertAll(checkedValues.ToArray(), val => checked((ushort)val));
        return true;
    }

    /// <summary>
    /// Converts and checks the argument to an int for use as a status register. 
    /// </summary>
    /// <param name="scpiDevice"></param> 
    /// <param name="argument"></param>  
    /// <param name="result"></param>   
    /// <param name="maxValue"></param>
    /// <returns></returns>
    public static bool TryCheckForStatusRegisters(IErrorHandler scpiDevice, string argument, out int result, int maxValue)
    {
        argument = argument.ConvertConstants(maxValue, 0);

        if (TryCheckForNonDecimalNumber(scpiDevice, argument, out result))
        {
            if (result > maxValue)
            {
                result &= maxValue;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Converts and checks the argument to a bool (<see cref="Parameter.True" />, <see cref="Parameter.False"/>).
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public static bool TryCheckForBoolean(IErrorHandler scpiDevice, string argument, out bool result)
    {
        if (argument == Parameter.False || argument == Parameter.Off)
        {
            result = false;
            return true;
        }

        if (argument == Parameter.True || argument == Parameter.On)
        {
            result = true;
            return true;
        }

        scpiDevice.AddError(new ParameterIllegalError(string.Format(ErrorMessages.NotABoolean, argument)));
        result = false;
        return false;
    }

    /// <summary>
    /// Converts and checks the argument to a true / false / null state (<see cref="Parameter.MinShort" />, <see cref="Parameter.MaxShort"/>, <see cref="Parameter.Off"/>).
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public static bool TryCheckForMinMaxOffAsBoolean(IErrorHandler scpiDevice, string argument, out bool? result)
    {
        if (argument == Parameter.MinShort || argument == Parameter.MinLong)
        {
            result = true;
            return true;
        }

        if (argument == Parameter.MaxShort || argument == Parameter.MaxLong)
        {
            result = false;
            return true;
        }

        if (argument == Parameter.Off)
        {
            result = null;
            return true;
        }

        scpiDevice.AddError(new ParameterIllegalError(string.Format(ErrorMessages.NotMinMaxOff, argument)));
        result = false;
        return false;
    }

    /// <summary>
    /// Converts and checks the argument to a true / false state (<see cref="Parameter.NominalShort" />, <see cref="Parameter.Off"/>).
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public static bool TryCheckForNominalOffAsBoolean(IErrorHandler scpiDevice, string argument, out bool result)
    {
        if (argument == Parameter.NominalShort || argument == Parameter.NominalLong)
        {
            result = true;
            return true;
        }

        if (argument == Parameter.Off)
        {
            result = false;
            return true;
        }

        scpiDevice.AddError(new ParameterIllegalError(string.Format(ErrorMessages.NotNomOff, argument)));
        result = false;
        return false;
    }

    /// <summary>
    /// Converts and checks the argument to a true / false state (<see cref="Parameter.IntShort" />, <see cref="Parameter.ExtShort"/>).
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public static bool TryCheckForExternalInternalAsBoolean(IErrorHandler scpiDevice, string argument, out bool result)
    {
        if (argument == Parameter.ExtShort || argument == Parameter.ExtLong)
        {
            result = false;
            return true;
        }

        if (argument == Parameter.IntShort || argument == Parameter.IntLong)
        {
            result = true;
            return true;
        }

        scpiDevice.AddError(new ParameterIllegalError(string.Format(ErrorMessages.NotExtInt, argument)));
        result = false;
        return false;
    }

    /// <summary>
    /// Checks that the argument is enclosed in single or double quotes.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <returns></returns>
    public static bool TryCheckForStringQuotes(IErrorHandler scpiDevice, string argument)
    {
        string checkString = argument.Trim();

        if (checkString.StartsWith('\'') && checkString.EndsWith('\''))
        {
            return true;
        }

        if (checkString.StartsWith('"') && checkString.EndsWith('"'))
        {
            return true;
        }

        scpiDevice.AddError(new ParameterIllegalError(string.Format(ErrorMessages.WrongStringQuotes, argument)));
        return false;
    }

    /// <summary>
    /// Checks for legal or overwritable file name and access.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <param name="checkForReadAccess"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public static bool TryCheckForValidCalibrationFileName
    (
        ScpiDevice scpiDevice, string argument,
        bool checkForReadAccess,
        out string result
    )
    {
        result = string.Empty;
        string calFileBaseName = argument.Trim().TrimQuotes();
        string calFile = calFileBaseName;

        if (scpiDevice.IsBode500Embedded)
        {
            if (calFileBaseName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
            {
                calFile += CommonBodeDefinitions.CalibrationFileExtension;
                result = Path.Combine(CommonBodeDefinitions.PathToUserDefinedScpiCalibrationFiles(scpiDevice.IsBode500Embedded),
                    calFile);
            }

            if (checkForReadAccess)
            {
                if (CanAccessFile(scpiDevice, result, calFileBaseName, true))
                {
                    return true;
                }

                result = string.Empty;
                return false;
            }

            if (CheckForWrite(scpiDevice, result, calFileBaseName))
            {
                return true;
            }

            result = string.Empty;
            return false;
        }

        string scpiCalibrationDirectory =
            CommonBodeDefinitions.PathToUserDefinedScpiCalibrationFiles(scpiDevice.IsBode500Embedded) ?? string.Empty;

        if (!Directory.Exists(scpiCalibrationDirectory))
        {
            Directory.CreateDirectory(CommonBodeDefinitions.PathToUserDefinedScpiCalibrationFiles(scpiDevice.IsBode500Embedded));
        }

        if (calFile.EndsWith(CommonBodeDefinitions.CalibrationFileExtension))
        {
            string? directory = Path.GetDirectoryName(calFile);
            string file = Path.GetFileName(calFile);

            if (string.IsNullOrEmpty(directory))
            {
                directory = scpiCalibrationDirectory;
            }
            else if (!Path.IsPathFullyQualified(directory))
            {
                directory = Path.Combine(scpiCalibrationDirectory, directory);
            }

            result = Path.Combine(directory, file);
        }
        else
        {
            scpiDevice.AddError(new FileNameError(string.Format(ErrorMessages.WrongFileName, argument)));
            return false;
        }


        return true;
    }

    /// <summary>
    /// Checks for a valid serial number of a device under test.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <returns></returns>
    public static bool TryCheckForSerialNumber(ScpiDevice scpiDevice, string argument)
    {
        string serialNumberCandidate = argument.Trim();

        Regex serialNumberRegex = new("^[A-Z]{2}[0-9]{3}[A-Z]{1}$");

        if (serialNumberCandidate.Length == 6)
        {
            if (serialNumberRegex.IsMatch(serialNumberCandidate))
            {
                return true;
            }
        }

        if (serialNumberCandidate.Length == 9)
        {
            if (serialNumberCandidate.All(char.IsDigit))
            {
                return true;
            }
        }

        scpiDevice.AddError(new ParameterIllegalError(string.Format(ErrorMessages.WrongSerialNumber, argument)));
        return false;
    }

    /// <summary>
    /// Checks for valid serial numbers of a device under test.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="arguments"></param>
    /// <returns></returns>
    public static bool TryCheckForSerialNumbers(ScpiDevice scpiDevice, string[] arguments)
    {
        if (scpiDevice.IsBode500)
        {
            if (arguments.First() != scpiDevice.Calibrator.SerialNumber)
            {
                scpiDevice.AddError(new ParameterIllegalError(string.Format(ErrorMessages.WrongSerialNumberWithHint, arguments.First(), scpiDevice.Calibrator.SerialNumber)));
                return false;
            }
        }

        return arguments.ToList().TrueForAll(s => TryCheckForSerialNumber(scpiDevice, s));
    }

    /// <summary>
    /// Checks the argument for "Default"
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <returns></returns>
    public static bool TryCheckForDefaultConstant(IErrorHandler scpiDevice, string argument)
    {
        bool isDefault = argument == Parameter.DefaultLong || argument == Parameter.DefaultShort;
        if (!isDefault)
        {
            scpiDevice.AddError(new ParameterIllegalError(string.Format(ErrorMessages.WrongDefaultValue, argument)));
        }

        return isDefault;
    }

    public static bool CheckAmountOfArguments(IErrorHandler scpiDevice, string[]? arguments,
        int amount = 0, int amountOptional = 0)
    {
        if (scpiDevice == null || arguments == null)
        {
            throw new InvalidOperationException(ErrorMessages.DeviceOrInputNull);
        }

        if (arguments.Length == amount)
        {
            return true;
        }

        if (arguments.Length == amount + amountOptional)
        {
            return true;
        }

        if (arguments.Length > amount + amountOptional)
        {
            scpiDevice.AddError(new ParameterNotAllowedError(
                string.Format(ErrorMessages.ParameterAmountError, amount, arguments.Length)));
        }
        else if (arguments.Length < amount + amountOptional)
        {
            scpiDevice.AddError(new ParameterMissingError(ErrorMessages.ParametersRequired));
        }

        return false;
    }

    public static bool CheckAmountOfArguments(IErrorHandler scpiDevice, string[]? arguments,
        Func<string[], (bool success, DeviceErrorOrEvent error)> checkArguments)
    {
        if (scpiDevice == null || arguments == null)
        {
            throw new InvalidOperationException(ErrorMessages.DeviceOrInputNull);
        }

        (bool success, DeviceErrorOrEvent errorOrEvent) = checkArguments(arguments);
        if (success)
        {
            return true;
        }

        scpiDevice.AddError(errorOrEvent);
        return false;
    }

    /// <summary>
    /// Converts the argument to a generic double. Also interprets the infinity constants if allowed.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <param name="result"></param>
    /// <param name="infinityAllowed"></param>
    /// <returns></returns>
    public static bool TryCheckForNumericValue(IErrorHandler scpiDevice, string argument, out double result,
        bool infinityAllowed = false)
    {
        if (infinityAllowed)
        {
            if (argument == Parameter.InfinityShort || argument == Parameter.InfinityLong)
            {
                result = Infinity;
                return true;
            }

            if (argument == Parameter.NegativeInfinityShort || argument == Parameter.NegativeInfinityLong)
            {
                result = NegativeInfinity;
                return true;
            }
        }

        if (double.TryParse(argument, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
        {
            return true;
        }

        scpiDevice.AddError(
            new NumericDataError(string.Format(ErrorMessages.NumericInterpretationError, argument)));

        result = 0d;
        return false;
    }

    /// <summary>
    /// Converts the first half of the arguments to real parts and the second half to imaginary parts of complex values.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="arguments"></param>
    /// <param name="results"></param>
    /// <returns></returns>
    public static bool TryCheckForComplexValues(IErrorHandler scpiDevice, string[] arguments, out Complex[] results)
    {
        string[] real = arguments.Take(arguments.Length / 2).ToArray();
        string[] imag = arguments.Skip(arguments.Length / 2).ToArray();

        List<Complex> checkedValues = new();

        for (int i = 0; i < Math.Min(real.Length, imag.Length); i++)
        {
            if (TryCheckForNumericValue(scpiDevice, real[i], out double realValue, false) &&
                TryCheckForNumericValue(scpiDevice, imag[i], out double imagValue, false))
            {
                checkedValues.Add(new Complex(realValue, imagValue));
            }
            else
            {
                results = [];
                return false;
            }
        }

        results = checkedValues.ToArray();
        return true;
    }

    /// <summary>
    /// Converts multiple arguments to doubles.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="arguments"></param>
    /// <param name="results"></param>
    /// <param name="infinityAllowed"></param>
    /// <returns></returns>
    public static bool TryCheckForNumericValues(IErrorHandler scpiDevice, string[] arguments, out double[] results,
        bool infinityAllowed = false)
    {
        List<double> checkedValues = new();

        foreach (string argument in arguments)
        {
            if (TryCheckForNumericValue(scpiDevice, argument, out double check, infinityAllowed))
            {
                checkedValues.Add(check);
            }
            else
            {
                results = [];
                return false;
            }
        }

        results = checkedValues.ToArray();
        return true;
    }

    /// <summary>
    /// Converts the argument into a double and checks it with the given limits.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <param name="result"></param>
    /// <param name="upperBound"></param>
    /// <param name="lowerBound"></param>
    /// <param name="infinityAllowed"></param>
    /// <returns></returns>
    public static bool TryCheckForNumericValue(IErrorHandler scpiDevice, string argument, out double result,
        double upperBound, double lowerBound, bool infinityAllowed = false)
    {
        if (argument == Parameter.MaxShort || argument == Parameter.MaxLong)
        {
            result = upperBound;
        }
        else if (argument == Parameter.MinShort || argument == Parameter.MinLong)
        {
            result = lowerBound;
        }
        else if (infinityAllowed && (argument == Parameter.InfinityShort || argument == Parameter.InfinityLong))
        {
            result = Infinity;
        }
        else if (infinityAllowed && (argument == Parameter.NegativeInfinityShort || argument == Parameter.NegativeInfinityLong))
        {
            result = NegativeInfinity;
        }
        else if (!double.TryParse(argument, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
        {
            scpiDevice.AddError(new NumericDataError(
                string.Format(ErrorMessages.NumericInterpretationError, argument)));
            result = 0d;
            return false;
        }

        if (result > upperBound)
        {
            result = upperBound;
            return true;
        }

        if (result < lowerBound)
        {
            result = lowerBound;
        }

        return true;
    }

    /// <summary>
    /// Converts the argument into a numeric double and checks it with the given limits. Also handles the "Default" constant.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <param name="result"></param>
    /// <param name="upperBound"></param>
    /// <param name="lowerBound"></param>
    /// <param name="defaultValue"></param>
    /// <param name="infinityAllowed"></param>
    /// <returns></returns>
    public static bool TryCheckForNumericValue(IErrorHandler scpiDevice, string argument, out double result,
        double upperBound, double lowerBound, double defaultValue, bool infinityAllowed = false)
    {
        if (argument == Parameter.DefaultShort || argument == Parameter.DefaultLong)
        {
            result = defaultValue;
            return true;
        }

        return TryCheckForNumericValue(scpiDevice, argument, out result, upperBound, lowerBound, infinityAllowed);
    }

    /// <summary>
    /// Converts the argument into a double and scales it by its SI prefix.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <param name="result"></param>
    /// <param name="infinityAllowed"></param>
    /// <param name="measurementUnits">Support the removal of a given unit on the output.</param>
    /// <returns></returns>
    public static bool TryCheckForValueWithUnits(IErrorHandler scpiDevice, string argument, out double result,
        bool infinityAllowed = false, MeasurementUnits measurementUnits = MeasurementUnits.None)
    {
        argument = argument.ToUpperInvariant();

        RemoveMeasurementUnits(ref argument, measurementUnits);

        //calculate the scale
        double prefixFactor = 1d;
        foreach (KeyValuePair<string, double> prefix in SiPrefixes)
        {
            if (argument?.EndsWith(prefix.Key) == true)
            {
                argument = argument.Remove(argument.Length - prefix.Key.Length).Trim();
                prefixFactor = prefix.Value;
                break;
            }
        }

        if (!TryCheckForNumericValue(scpiDevice, argument, out result, infinityAllowed))
        {
            return false;
        }

        result *= prefixFactor;

        return true;
    }

    /// <summary>
    /// Converts multiple arguments into a double and scales it. Also converts "Max" and "Min" into argument doubles.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="arguments"></param>
    /// <param name="results"></param>
    /// <param name="infinityAllowed"></param>
    /// <param name="measurementUnits"></param>
    /// <param name="upperLimit"></param>
    /// <param name="lowerLimit"></param>
    /// <returns></returns>
    public static bool TryCheckForValuesWithUnits(IErrorHandler scpiDevice, string[] arguments, out double[] results,
        bool infinityAllowed = false, MeasurementUnits measurementUnits = MeasurementUnits.None,
        double? upperLimit = null, double? lowerLimit = null)
    {
        List<double> checkedValues = [];

        foreach (string commandArgument in arguments)
        {
            string stringArgument = commandArgument.ToUpperInvariant();
            double result;

            if (upperLimit.HasValue && (stringArgument == Parameter.MaxShort || stringArgument == Parameter.MaxLong))
            {
                result = upperLimit.Value;
            }
            else if (lowerLimit.HasValue && (stringArgument == Parameter.MinShort || stringArgument == Parameter.MinLong))
            {
                result = lowerLimit.Value;
            }
            else
            {
                RemoveMeasurementUnits(ref stringArgument, measurementUnits);

                //calculate the scale
                double prefixFactor = 1d;
                foreach (KeyValuePair<string, double> prefix in SiPrefixes)
                {
                    if (!stringArgument.EndsWith(prefix.Key))
                    {
                        continue;
                    }

                    stringArgument = stringArgument.Remove(stringArgument.Length - prefix.Key.Length).Trim();
                    prefixFactor = prefix.Value;
                    break;
                }

                if (!TryCheckForNumericValue(scpiDevice, stringArgument, out result, infinityAllowed))
                {
                    results = [];
                    return false;
                }

                result *= prefixFactor;
            }

            if (lowerLimit.HasValue && result < lowerLimit)
            {
                scpiDevice.AddError(new NumericDataError(
                    string.Format(ErrorMessages.NumberExceedsRange, stringArgument)));
                results = [];
                return false;
            }

            if (upperLimit.HasValue && result > upperLimit)
            {
                scpiDevice.AddError(new NumericDataError(
                    string.Format(ErrorMessages.NumberExceedsRange, stringArgument)));
                results = [];
                return false;
            }

            checkedValues.Add(result);
        }

        results = checkedValues.ToArray();
        return true;
    }

    /// <summary>
    /// Converts the argument into a double and scales it. Also converts "Max" and "Min" into argument doubles.
    /// Also corrects the double according to the given limits.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <param name="result"></param>
    /// <param name="upperLimit"></param>
    /// <param name="lowerLimit"></param>
    /// <param name="infinityAllowed"></param>
    /// <param name="measurementUnits"></param>
    /// <returns></returns>
    public static bool TryCheckForValueWithUnits(IErrorHandler scpiDevice, string argument, out double result,
        double upperLimit, double lowerLimit, bool infinityAllowed = false,
        MeasurementUnits measurementUnits = MeasurementUnits.None)
    {
        if (argument.IsMax())
        {
            result = upperLimit;
            return true;
        }

        if (argument.IsMin())
        {
            result = lowerLimit;
            return true;
        }

        if (!TryCheckForValueWithUnits(scpiDevice, argument, out result, infinityAllowed, measurementUnits))
        {
            return false;
        }

        if (result > upperLimit)
        {
            result = upperLimit;
            return true;
        }

        if (result < lowerLimit)
        {
            result = lowerLimit;
            return true;
        }

        return true;
    }

    /// <summary>
    /// Sets result to a signed 32-bit parsed result of the argument and emits errors. Also handles non-decimal input.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="argument"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public static bool TryCheckForNonDecimalNumber(IErrorHandler scpiDevice, string argument, out int result)
    {
        (string argumentCorrectedBase, int fromBase) = ConvertToValueBase(argument);

        try
        {
            result = Convert.ToInt32(argumentCorrectedBase, fromBase);
            return true;
        }
        catch (FormatException)
        {
            if (fromBase == 10 && double.TryParse(argument, NumberStyles.Any, CultureInfo.InvariantCulture,
                    out double parsedDouble))
            {
                double corrected = Math.Round(parsedDouble, MidpointRounding.AwayFromZero);

                result = (int)Math.Max(Math.Min(int.MaxValue, corrected), int.MinValue);
                return true;
            }

            scpiDevice.AddError(new NumericDataError(string.Format(ErrorMessages.NumericInterpretationError, argument)));
            result = 0;
            return false;
        }
        catch (OverflowException)
        {
            scpiDevice.AddError(new NumericDataError(string.Format(ErrorMessages.NumericInterpretationError, argument)));
            result = 0;
            return false;
        }
    }

    /// <summary>
    /// Checks that the fractional part of the attenuation is either 0 or 0.5.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="attenuation"></param>
    /// <param name="attenuationCorrected"></param>
    /// <returns></returns>
    public static bool TryCheckForValidBode500SourceAttenuation(IErrorHandler scpiDevice, double attenuation,
        out double attenuationCorrected)
    {
        attenuationCorrected = attenuation;

        double integralPart = Math.Truncate(attenuation);
        double decimalPart = attenuation - integralPart;
        decimalPart = Math.Round(decimalPart, 1);

        if (decimalPart != 0.0 && decimalPart != 0.5)
        {
            scpiDevice.AddError(new DataOutOfRangeError(attenuationCorrected.ToString(CultureInfo.InvariantCulture)));
            return false;
        }

        attenuationCorrected = Math.Round(attenuation, 1);
        return true;
    }

    /// <summary>
    /// See <see cref="TryCheckForValidBode500SourceAttenuation(SolbeLor.VectorNetworkAnalysis.ScpiServer.Interfaces.IErrorHandler,double,out double)"/>
    /// but on multiple values.
    /// </summary>
    /// <param name="scpiDevice"></param>
    /// <param name="attenuations"></param>
    /// <param name="attenuationsCorrected"></param>
    /// <returns></returns>
    public static bool TryCheckForValidBode500SourceAttenuation(IErrorHandler scpiDevice, double[] attenuations,
        out double[] attenuationsCorrected)
    {
        attenuationsCorrected = attenuations.ToArray();

        for (int i = 0; i < attenuations.Length; i++)
        {
            if (TryCheckForValidBode500SourceAttenuation(scpiDevice, attenuations[i], out double val))
            {
                attenuationsCorrected[i] = val;
            }
            else
            {
                return false;
            }
        }

        return true;
    }

    public static bool TryFindDictionaryEntry<TKey, TValue>(IErrorHandler scpiDevice, TKey wantedKey,
        out TValue resultValue, IEnumerable<KeyValuePair<TKey, TValue>> dictionary,
        Func<KeyValuePair<TKey, TValue>, bool> predicate = null)
    {
        Dictionary<TKey, TValue> resultsDictionary = dictionary.Where(predicate ?? (_ => true)).ToDictionary(
            kv => kv.Key,
            kv => kv.Value);
        if (resultsDictionary.TryGetValue(wantedKey, out resultValue))
        {
            return true;
        }

        try
        {
            dynamic wanted = wantedKey;
            TKey nearestMatchingKey = resultsDictionary.Keys.ToList().Aggregate((x, y) =>
                Math.Abs(x - wanted) < Math.Abs(y - wanted) ? x : y
            );

            if (resultsDictionary.TryGetValue(nearestMatchingKey, out resultValue))
            {
                return true;
            }
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            scpiDevice.AddError(new ParameterIllegalError(
                string.Format(ErrorMessages.ParameterNotValid, wantedKey)));
            return false;
        }

        scpiDevice.AddError(new ParameterIllegalError(
            string.Format(ErrorMessages.ParameterNotValid, wantedKey)));
        return false;
    }

    public static ushort ConvertToDeviceSourceAttenuation(double sourceAttenuation)
    {
        if (sourceAttenuation < 0.0)
        {
            throw new NotSupportedException(string.Format(ErrorMessages.SourceAttenuationNotSupported, sourceAttenuation));
        }

        double remainingAttenuation = sourceAttenuation;

        remainingAttenuation -= 20.0;
        int result = 0;
        if (remainingAttenuation >= 0.0)
        {
            result = 4;
        }
        else
        {
            remainingAttenuation += 20.0;
        }

        remainingAttenuation -= 10.0;
        if (remainingAttenuation >= 0.0)
        {
            result += 2;
        }
        else
        {
            remainingAttenuation += 10.0;
        }

        remainingAttenuation -= 5.0;
        if (remainingAttenuation >= 0.0)
        {
            result++;
        }
        else
        {
            remainingAttenuation += 5.0;
        }

        if (remainingAttenuation != 0.0)
        {
            throw new NotSupportedException(string.Format(ErrorMessages.SourceAttenuationNotSupported, sourceAttenuation));
        }

        return (ushort)result;
    }

    public static ushort ConvertToDeviceSourceAttenuation(double sourceAttenuation1, double sourceAttenuation2)
    {
        if ((sourceAttenuation1 > 31.5) || (sourceAttenuation2 > 31.5))
        {
            throw new NotSupportedException(string.Format(ErrorMessages.SourceAttenuationsNotSupported, sourceAttenuation1, sourceAttenuation2));
        }

        if (sourceAttenuation1 < 0.0 || sourceAttenuation2 < 0.0)
        {
            throw new NotSupportedException(string.Format(ErrorMessages.SourceAttenuationsNotSupported, sourceAttenuation1, sourceAttenuation2));
        }

        double soldBlock = sourceAttenuation1;
        double soldSr = sourceAttenuation2;

        //actual values; only integral numbers and n + 0.5 allowed
        if (double.IsInteger(soldBlock * 2.0) && double.IsInteger(soldSr * 2.0))
        {
            int temp1 = (Convert.ToInt32(soldBlock * 2.0));
            int temp2 = (Convert.ToInt32(soldSr * 2.0)) << 6;
            int result = temp1 + temp2;
            return (ushort)result;
        }

        throw new NotSupportedException(string.Format(ErrorMessages.SourceAttenuationsNotSupported, sourceAttenuation1, sourceAttenuation2));
    }

    public static T ConvertFromDeviceSourceAttenuation<T>(ushort sourceAttenuation)
    {
        //convert result into source attenuation in dB
        static bool IsBitSet(int n, int k) => (n & (1 << k)) > 0;

        if (typeof(T).IsArray && typeof(T).GetElementType() == typeof(double))
        {
            const int bitMask = 0b_0011_1111;
            // Read back as ConvertToDeviceSourceAttenuation writes it: the block in the low bits.
            int blockAttenuation = sourceAttenuation & bitMask;
            int srAttenuation = (sourceAttenuation >> 6) & bitMask;
            double blockAttenuationDouble = blockAttenuation / 2.0;
            double srAttenuationDouble = srAttenuation / 2.0;
            double[] result = [blockAttenuationDouble, srAttenuationDouble];

            return (T)(object)result;
        }

        if (typeof(T).IsPrimitive && typeof(T) == typeof(double))
        {
            double result = 0.0;
            if (IsBitSet(sourceAttenuation, 0))
            {
                result += 5.0;
            }

            if (IsBitSet(sourceAttenuation, 1))
            {
                result += 10.0;
            }

            if (IsBitSet(sourceAttenuation, 2))
            {
                result += 20.0;
            }

            return (T)(object)result;
        }

        throw new NotSupportedException(string.Format(ErrorMessages.GenericTypeNotSupported, typeof(T)));
    }

    private static readonly Dictionary<string, double> SiPrefixes = new()
    {
        [Units.Exa] = 1E18,
        [Units.Peta] = 1E15,
        [Units.Tera] = 1E12,
        [Units.Giga] = 1E9,
        [Units.Mega] = 1E6,
        [Units.Kilo] = 1E3,
        [Units.Milli] = 1E-3,
        [Units.Micro] = 1E-6,
        [Units.Nano] = 1E-9,
        [Units.Pico] = 1E-12,
        [Units.Femto] = 1E-15,
        [Units.Atto] = 1E-18
    };

    /// <summary>
    /// Remove optional given units during the conversion procedures.
    /// </summary>
    /// <param name="argument">The argument with the unit</param>
    /// <param name="measurementUnits">The unit to remove</param>    
    private static void RemoveMeasurementUnits(ref string argument, MeasurementUnits measurementUnits)
    {
        argument = RemoveHertz(argument, measurementUnits);

        argument = RemoveVolt(argument, measurementUnits);

        argument = RemoveWatt(argument, measurementUnits);

        argument = RemoveSeconds(argument, measurementUnits);

        argument = RemoveOhm(argument, measurementUnits);

        argument = RemoveDecibelMilliWatts(argument, measurementUnits);

        argument = RemoveDecibel(argument, measurementUnits);

        argument = argument?.Trim();
    }

    /// <summary>
    /// Remove optional given hertz during the conversion procedures.
    /// </summary>
    /// <param name="argument">The argument with the unit</param>
    /// <param name="measurementUnits">The unit to remove</param>    
    private static string? RemoveHertz(string? argument, MeasurementUnits measurementUnits)
    {
        if ((measurementUnits & MeasurementUnits.Hertz) > 0
            && argument?.EndsWith(Units.Hertz) == true)
        {
            argument = argument.Remove(argument.Length - Units.Hertz.Length);
        }

        return argument;
    }

    /// <summary>
    /// Remove optional given volt during the conversion procedures.
    /// </summary>
    /// <param name="argument">The argument with the unit</param>
    /// <param name="measurementUnits">The unit to remove</param>    
    private static string? RemoveVolt(string? argument, MeasurementUnits measurementUnits)
    {
        if ((measurementUnits & MeasurementUnits.Volt) > 0
            && argument?.EndsWith(Units.Volt) == true)
        {
            argument = argument.Remove(argument.Length - Units.Volt.Length);
        }

        return argument;
    }

    /// <summary>
    /// Remove optional given watt during the conversion procedures.
    /// </summary>
    /// <param name="argument">The argument with the unit</param>
    /// <param name="measurementUnits">The unit to remove</param>    
    private static string? RemoveWatt(string? argument, MeasurementUnits measurementUnits)
    {
        if ((measurementUnits & MeasurementUnits.Watt) > 0
            && argument?.EndsWith(Units.Watt) == true)
        {
            argument = argument.Remove(argument.Length - Units.Watt.Length);
        }

        return argument;
    }

    /// <summary>
    /// Remove optional given seconds during the conversion procedures.
    /// </summary>
    /// <param name="argument">The argument with the unit</param>
    /// <param name="measurementUnits">The unit to remove</param>    
    private static string? RemoveSeconds(string? argument, MeasurementUnits measurementUnits)
    {
        if ((measurementUnits & MeasurementUnits.Seconds) > 0
            && argument?.EndsWith(Units.Seconds) == true)
        {
            argument = argument.Remove(argument.Length - Units.Seconds.Length);
        }

        return argument;
    }

    /// <summary>
    /// Remove optional given decibel milli watts during the conversion procedures.
    /// </summary>
    /// <param name="argument">The argument with the unit</param>
    /// <param name="measurementUnits">The unit to remove</param>    
    private static string? RemoveDecibelMilliWatts(string? argument, MeasurementUnits measurementUnits)
    {
        if ((measurementUnits & MeasurementUnits.dBm) > 0
            && argument?.EndsWith(Units.dBm) == true)
        {
            argument = argument.Remove(argument.Length - Units.dBm.Length);
        }

        return argument;
    }

    /// <summary>
    /// Remove optional given decibel during the conversion procedures.
    /// </summary>
    /// <param name="argument">The argument with the unit</param>
    /// <param name="measurementUnits">The unit to remove</param>    
    private static string? RemoveDecibel(string? argument, MeasurementUnits measurementUnits)
    {
        if ((measurementUnits & MeasurementUnits.dB) > 0
            && argument?.EndsWith(Units.dB) == true)
        {
            argument = argument.Remove(argument.Length - Units.dB.Length);
        }

        return argument;
    }

    /// <summary>
    /// Remove optional given ohm during the conversion procedures.
    /// </summary>
    /// <param name="argument">The argument with the unit</param>
    /// <param name="measurementUnits">The unit to remove</param>    
    private static string? RemoveOhm(string? argument, MeasurementUnits measurementUnits)
    {
        if ((measurementUnits & MeasurementUnits.Ohm) > 0
            && argument?.EndsWith(Units.Ohm) == true)
        {
            argument = argument.Remove(argument.Length - Units.Ohm.Length);
        }

        return argument;
    }

    /// <summary>
    /// Convert argument to different number bases.
    /// </summary>
    /// <param name="argument">The argument to convert</param>
    /// <returns>Returns the corrected argument and the number base</returns>
    private static (string correctedArgument, int toBase) ConvertToValueBase(string argument)
    {
        int fromBase = 10;

        //check for different number bases
        if (argument?.StartsWith(Units.BinaryPrefix) == true)
        {
            argument = argument.Remove(0, Units.BinaryPrefix.Length);
            fromBase = 2;
        }
        else if (argument?.StartsWith(Units.OctalPrefix) == true)
        {
            argument = argument.Remove(0, Units.OctalPrefix.Length);
            fromBase = 8;
        }
        else if (argument?.StartsWith(Units.HexadecimalPrefix) == true)
        {
            argument = argument.Remove(0, Units.HexadecimalPrefix.Length);
            fromBase = 16;
        }

        return (argument, fromBase);
    }

    private static bool CanAccessFile(IErrorHandler scpiDevice, string file, string fileShortName, bool checkForExistence,
        FileAccessPermissions accessRights = FileAccessPermissions.UserRead)
    {
        UnixFileSystemInfo calFileInfo = UnixFileSystemInfo.GetFileSystemEntry(file);
        if (!calFileInfo.Exists)
        {
            //if file is not existing and the user wants to read the file, produce an error
            if (checkForExistence)
            {
                scpiDevice.AddError(new FileNotFoundError(string.Format(ErrorMessages.CouldNotAccessFile, fileShortName)));
                return false;
            }

            //if file is not existing, check if enclosing directory is writable     
            string? directory = Path.GetDirectoryName(file);
            if (directory == null)
            {
                scpiDevice.AddError(new FileNotFoundError(string.Format(ErrorMessages.CouldNotAccessFile, fileShortName)));
                return false;
            }
            calFileInfo = UnixFileSystemInfo.GetFileSystemEntry(directory);
        }

        FileAccessPermissions permissions = calFileInfo.FileAccessPermissions;
        bool result = permissions.HasFlag(accessRights);
        if (!result)
        {
            scpiDevice.AddError(new FailedReadingFile(string.Format(ErrorMessages.CouldNotAccessFile, fileShortName)));
        }

        return result;
    }

    private static bool CheckForWrite(IErrorHandler scpiDevice, string file, string fileShortName)
    {
        if (IsOSPlatform(OSPlatform.Linux))
        {
            if (CanAccessFile(scpiDevice, file, fileShortName, false, FileAccessPermissions.UserWrite))
            {
                string? directory = Path.GetDirectoryName(file);
                if (directory == null)
                {
                    return false;
                }

                DriveInfo bodeDrive = new(directory);
                long freeSpace = bodeDrive.AvailableFreeSpace;
                if (freeSpace <= CommonBode500Definitions.FreeSpaceLimit)
                {
                    scpiDevice.AddError(new OutOfMemoryError(string.Format(ErrorMessages.InsufficentMemoryToSaveCalibration, fileShortName)));
                    return false;
                }

                return true;
            }

            return false;
        }

        throw new NotSupportedException();
    }
}
