/*
 * Extension helpers for the SCPI command tree: turning CamelCase identifiers into short and long
 * SCPI mnemonics, looking up the device capabilities a measurement parameter needs, parsing device
 * error strings, and small conversion and retry utilities. The capability lookups read two
 * dictionaries that the static constructor fills once from attributes on the MeasurementParameters
 * and ZMethods enum values. The mnemonic builders split names through SplitCamelCase and shorten
 * words through ConvertShortWord.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.Communication.Measurement;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.CommandTreeStructure;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer.Attributes;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;

internal static class ScpiExtensions
{
    private const int StandardScpiWordLength = 4;
    private const int MinimalScpiWordLength = 2;
    private static readonly string Vowels = "aeiouAEIOU";

    /// <summary>
    /// Holds, per parameter, either the capabilities from its own attribute or a flag saying its
    /// capabilities depend on the chosen ZMethods value instead.
    /// </summary>
    private static readonly Dictionary<MeasurementParameters, (DeviceCapabilities Capabilities, bool RequiresZMethod)>
        ParameterCapabilities = new();

    private static readonly Dictionary<ZMethods, DeviceCapabilities> ZMethodCapabilities = new();

    /// <summary>
    /// Every defined value of both enums gets an entry, so the later lookups find any defined
    /// value. A parameter with neither attribute maps to None without the flag.
    /// </summary>
    static ScpiExtensions()
    {
        foreach (var name in Enum.GetValues(typeof(MeasurementParameters)))
        {
            if (name is not MeasurementParameters parameter)
                continue;

            var attribute = parameter.GetAttribute<ParameterCapabilitiesAttribute>();
            if (attribute is not null)
                ParameterCapabilities.Add(parameter, (attribute.Capabilities, false));
            else
            {
                var zMethodRequired = parameter.GetAttribute<ZMethodCapabilitiesAttribute>();
                ParameterCapabilities.Add(parameter,
                    zMethodRequired is not null ? (DeviceCapabilities.None, true) : (DeviceCapabilities.None, false));
            }
        }

        foreach (var name in Enum.GetValues(typeof(ZMethods)))
        {
            if (name is not ZMethods method)
                continue;

            var attribute = method.GetAttribute<ParameterCapabilitiesAttribute>();
            ZMethodCapabilities.Add(method, attribute?.Capabilities ?? DeviceCapabilities.None);
        }
    }

    /// <summary>
    /// Builds SCPI short mnemonics. A single word is cut to at most four letters, dropping a
    /// trailing vowel: "Frequency" gives "FREQ" and "Power" gives "POW". With nameOnly false, each
    /// word is shortened separately.
    /// </summary>
    public static IEnumerable<string> ToShortName(this string phrase, bool nameOnly = true)
    {
        var words = phrase.SplitCamelCase().ToArray();

        if (words.Length == 1)
        {
            var word = words.First();

            return new List<string> { word.ConvertShortWord() };
        }

        // Every word but the last adds its initial, or its whole digit group if it is a number.
        // Only the initials count against the four-letter budget left for the last word:
        // "Port2Power" gives "P" + "2" + "POW" = "P2POW", and "StartFrequency" gives "S" + "FR" =
        // "SFR".
        if (nameOnly)
        {
            var sb = new StringBuilder();
            var ignoreWithDigitsCount = 0;
            int remainingScpiCharacter;
            for (var i = 0; i < words.Length - 1; i++)
            {
                if (int.TryParse(words[i], out var _))
                    sb.Append(words[i]);
                else
                {
                    sb.Append(words[i].ToUpper()[0]);
                    ignoreWithDigitsCount++;
                }
            }

            // maximum length of scpi name must not be longer than 4 characters
            remainingScpiCharacter = StandardScpiWordLength - ignoreWithDigitsCount;

            // When the initials use up the budget, the last word still gets a base length of two
            // letters, or one when its second letter is a vowel; a word under four letters is kept
            // whole.
            sb.Append(words.Last()
                .ConvertShortWord(remainingScpiCharacter > 0 ? remainingScpiCharacter : MinimalScpiWordLength));

            return new List<string> { sb.ToString() };
        }


        return words.Select(subsystem => subsystem.ConvertShortWord()).ToList();
    }

    /// <summary>
    /// Long-form counterpart of ToShortName: it uses the same initials and digit groups, but keeps
    /// the last word (or each word when nameOnly is false) whole in upper case, so "StartFrequency"
    /// gives "SFREQUENCY".
    /// </summary>
    public static IEnumerable<string> ToLongName(this string phrase, bool nameOnly = true)
    {
        var words = phrase.SplitCamelCase().ToArray();

        if (words.Length == 1)
        {
            var word = words.First();
            return new List<string> { word.ConvertLongWord() };
        }

        if (nameOnly)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < words.Length - 1; i++)
            {
                if (int.TryParse(words[i], out var _))
                    sb.Append(words[i]);
                else
                {
                    sb.Append(words[i].ToUpper()[0]);
                }
            }

            sb.Append(words.Last().ConvertLongWord());
            return new List<string> { sb.ToString() };
        }

        return words.Select(subsystem => subsystem.ConvertLongWord()).ToList();
    }

    /// <summary>
    /// Parameters flagged as depending on a Z method take their capabilities from zMethod; other
    /// parameters ignore zMethod. A value missing from the table yields None.
    /// </summary>
    public static DeviceCapabilities ReadCapabilities(this MeasurementParameters measurementParameter,
        ZMethods zMethod)
    {
        if (!ParameterCapabilities.ContainsKey(measurementParameter))
            return DeviceCapabilities.None;

        var (capabilities, requiresZMethod) = ParameterCapabilities[measurementParameter];

        return !requiresZMethod
            ? capabilities
            : ZMethodCapabilities[zMethod];
    }

    /// <summary>
    /// Only Open, Short, Load and Thru are mapped; any other option throws NotSupportedException.
    /// </summary>
    public static CalibrationType Convert(this CalibrationOptions calibrationMode)
    {
        return calibrationMode switch
        {
            CalibrationOptions.Open => CalibrationType.Open,
            CalibrationOptions.Short => CalibrationType.Short,
            CalibrationOptions.Load => CalibrationType.Load,
            CalibrationOptions.Thru => CalibrationType.Thru,
            _ => throw new NotSupportedException(calibrationMode.ToString())
        };
    }

    /// <summary>
    /// Engine and Calibrate count as calibration. IsOfTypeMeasurement is the plain negation, so
    /// every other parameter counts as a measurement.
    /// </summary>
    public static bool IsOfTypeCalibration(this MeasurementParameters measurementParameter)
    {
        if (measurementParameter == MeasurementParameters.Engine ||
            measurementParameter == MeasurementParameters.Calibrate)
            return true;
        return false;
    }

    public static bool IsOfTypeMeasurement(this MeasurementParameters measurementParameter)
    {
        return !IsOfTypeCalibration(measurementParameter);
    }

    /// <summary>
    /// Only an ArgumentOutOfRangeException from Remove is turned into false; other exceptions still
    /// propagate, and a missing item gives whatever Remove returns.
    /// </summary>
    public static bool TryRemove<T>(this ICollection<T> source, T item)
    {
        try
        {
            return source.Remove(item);
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs the action under a fixed-interval retry policy: up to maxRetries retries spaced
    /// retryInterval milliseconds apart, using the detection strategy built for exception type T.
    /// Each retry is logged as a warning together with its exception, and a null action runs
    /// nothing.
    /// </summary>
    public static void Invoke<T>(this Action action, int maxRetries = 10, int retryInterval = 100)
        where T : Exception
    {
        var retryPolicy = new RetryPolicy(ErrorDetectionStrategy.On<T>(), maxRetries,
            TimeSpan.FromMilliseconds(retryInterval));
        retryPolicy.Retrying += (_, args) =>
        {
            Log.Write(() => $"{nameof(Invoke)}: {nameof(args.CurrentRetryCount)} = {args.CurrentRetryCount}",
                "Generic", LogLevel.Warning, exception: args.LastException);
        };
        retryPolicy.ExecuteAction(() => action?.Invoke());
    }

    /// <summary>
    /// The node is built from shortName alone, with an empty string as its second argument and true
    /// as its last.
    /// </summary>
    public static CommandNodeBase ToCommandNode(this string shortName, string longName = "", bool isChannelSelectable = false, bool isTraceSelectable = false)
    {
        return new CommandNodeBase(shortName, string.Empty, isChannelSelectable, isTraceSelectable, true);
    }

    public static LockingCommandNode ToLockingCommandNode(this CommandNode node)
    {
        return new LockingCommandNode(node);
    }

    public static string WithBrackets(this string text)
    {
        return "(" + text + ")";
    }

    /// <summary>
    /// Dispatches on the concrete handler type; any other implementation, or null, yields null.
    /// </summary>
    public static FrequencyConfiguration CreateFrequencyConfiguration(
        this IMeasurementTaskHandler measurementTaskHandler, IReadOnlyDeviceConfiguration deviceConfiguration)
    {
        return measurementTaskHandler switch
        {
            MeasurementTaskHandler localHandler => localHandler.CreateFrequencyConfiguration(deviceConfiguration),
            RemoteMeasurementTaskHandler remoteHandler => remoteHandler.CreateFrequencyConfiguration(
                deviceConfiguration),
            _ => null
        };
    }

    /// <summary>
    /// Splits a comma-separated error list into (code, message) pairs. Every field that parses as
    /// an int starts a new error, and its message runs up to the next such field, code included.
    /// For example, "-113,Undefined header,0,No error" gives (-113, "-113,Undefined header") and
    /// (0, "0,No error"). Fields before the first number are dropped.
    /// </summary>
    public static (int ErrorCode, string ErrorMessage)[] ConvertErrors(this string scpiErrors)
    {
        var errors = scpiErrors.Split(',');

        var numbers = Enumerable.Range(0, errors.Length).Where(i => IsNumber(errors[i])).ToArray();

        var result = new List<(int ErrorCode, string ErrorMessage)>();
        for (var i = 0; i < numbers.Length; i++)
        {
            var from = numbers[i];
            var to = errors.Length;
            if (numbers.Length > i + 1)
                to = numbers[i + 1];

            var msg = string.Join(",", errors, from, to - from);

            result.Add((System.Convert.ToInt32(errors[from]), msg));
        }

        return result.ToArray();
    }

    /// <summary>
    /// Returns null or empty input unchanged; otherwise, for example, "fREQ" becomes "Freq", using
    /// invariant-culture casing.
    /// </summary>
    public static string FirstToUpperOthersToLower(this string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        if (value.Length == 1)
        {
            return value.ToUpperInvariant();
        }

        return value.Remove(1).ToUpperInvariant() + value.Substring(1).ToLowerInvariant();
    }

    /// <summary>
    /// Words shorter than four letters are kept whole whatever defaultCommandLength is. Longer
    /// words are cut to defaultCommandLength letters, or one fewer when the letter at the cut
    /// position is a vowel.
    /// </summary>
    private static string ConvertShortWord(this string word,
        int defaultCommandLength = StandardScpiWordLength)
    {
        if (word.Length < StandardScpiWordLength)
            return word.ToUpper();

        return word.IsVowel(defaultCommandLength - 1)
            ? word.Substring(0, defaultCommandLength - 1).ToUpper() ?? ""
            : word.Substring(0, defaultCommandLength).ToUpper() ?? "";
    }

    private static string ConvertLongWord(this string word)
    {
        return word.ToUpper();
    }

    /// <summary>
    /// Yields capitalised runs, lowercase runs and digit groups in order. Any other character is
    /// dropped, and consecutive capitals split into single letters.
    /// </summary>
    private static IEnumerable<string> SplitCamelCase(this string phrase)
    {
        var words = Regex.Matches(phrase, @"[A-Z][a-z]*|[a-z]+|\d+");


        foreach (Match match in words)
        {
            yield return match.Value;
        }
    }

    /// <summary>
    /// Out-of-range indexes and null or empty strings return false instead of throwing.
    /// </summary>
    private static bool IsVowel(this string source, int index)
    {
        if (string.IsNullOrEmpty(source))
            return false;

        if (index >= source.Length || index < 0)
            return false;

        var c = source[index];

        return Vowels.Contains(c);
    }

    internal static bool IsNumber(string value) => int.TryParse(value, out _);
}
