/*
 * Answers zero-argument calibration queries by reading one set of stored impedance calibration
 * results (RF, GainOpen, GainShort or GainLoad), keeping the entries on one side of the
 * calibrator's switchover frequency, sorting them by ascending frequency key and handing the
 * values or keys to FormatAscii. Each method runs the same steps: argument count check, calibrator
 * access check, then a check that the calibrator is a Bode500Calibrator. It needs the switchover
 * frequency, so a failed check returns an empty byte array. The "Af" methods keep keys up to and
 * including the switchover and the "Rf" methods keep keys above it.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;

// System
using global::System;
using global::System.Linq;
using global::System.Collections.Generic;

// Vendor
using SolbeLor.Bode500.Calibrator;
using SolbeLor.VectorNetworkAnalysis.MidLayer;

// Project
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Interfaces;

// code related to possible query commands while impedance calibration

public static partial class QueryMethods
{
    /// <summary>
    /// Returns the RF result values at or below the switchover frequency, sorted by frequency.
    /// </summary>
    internal static byte[] CalibrateImpedanceResultsAfRf(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // Both bounds are zero, so these queries expect no arguments; the result of the check is
        // not used here.
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        // A denied access check yields an empty response rather than partial data.
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return Array.Empty<byte>();

        // Only a Bode500Calibrator exposes SwitchoverFrequency, so any other calibrator, or none,
        // also gives an empty response.
        if (!(scpiDevice.Calibrator is Bode500Calibrator calibrator)) return Array.Empty<byte>();
        var switchoverFrequency = calibrator.SwitchoverFrequency;

        // The bound is inclusive: with a switchover of 100 and keys 50, 100 and 150, this keeps 50
        // and 100 and the "Rf" query keeps 150, so every key lands in exactly one of the two sets.
        var kvp = scpiDevice.ImpedanceCalibration.Results.RF
            .Where(kv => kv.Key <= switchoverFrequency)
            .OrderBy(r => r.Key)
            .Select(kv => kv.Value);

        // The query is deferred and runs only at ToArray, so it reads the results as they are at
        // this moment; if no key is in range, an empty array goes to FormatAscii.
        return FormatAscii(kvp.ToArray());
    }

    /// <summary>
    /// Returns the RF result values strictly above the switchover frequency, sorted by frequency.
    /// </summary>
    internal static byte[] CalibrateImpedanceResultsRfRf(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return Array.Empty<byte>();

        if (!(scpiDevice.Calibrator is Bode500Calibrator calibrator)) return Array.Empty<byte>();
        var switchoverFrequency = calibrator.SwitchoverFrequency;

        // Strictly greater, so the switchover frequency itself belongs only to the "Af" set.
        var kvp = scpiDevice.ImpedanceCalibration.Results.RF
            .Where(kv => kv.Key > switchoverFrequency)
            .OrderBy(r => r.Key)
            .Select(kv => kv.Value);

        return FormatAscii(kvp.ToArray());
    }

    /// <summary>
    /// Returns the GainOpen values at or below the switchover frequency, ordered by ascending key.
    /// </summary>
    internal static byte[] CalibrateImpedanceResultsAfGainOpen(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return Array.Empty<byte>();

        if (!(scpiDevice.Calibrator is Bode500Calibrator calibrator)) return Array.Empty<byte>();
        var switchoverFrequency = calibrator.SwitchoverFrequency;

        var kvp = scpiDevice.ImpedanceCalibration.Results.GainOpen
            .Where(kv => kv.Key <= switchoverFrequency)
            .OrderBy(r => r.Key)
            .Select(kv => kv.Value);

        return FormatAscii(kvp.ToArray());
    }

    /// <summary>
    /// Returns the GainOpen values above the switchover frequency, ordered by ascending key.
    /// </summary>
    internal static byte[] CalibrateImpedanceResultsRfGainOpen(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return Array.Empty<byte>();

        if (!(scpiDevice.Calibrator is Bode500Calibrator calibrator)) return Array.Empty<byte>();
        var switchoverFrequency = calibrator.SwitchoverFrequency;

        var kvp = scpiDevice.ImpedanceCalibration.Results.GainOpen
            .Where(kv => kv.Key > switchoverFrequency)
            .OrderBy(r => r.Key)
            .Select(kv => kv.Value);

        return FormatAscii(kvp.ToArray());
    }

    /// <summary>
    /// Returns the GainShort values at or below the switchover frequency, ordered by ascending key.
    /// </summary>
    internal static byte[] CalibrateImpedanceResultsAfGainShort(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return Array.Empty<byte>();

        if (!(scpiDevice.Calibrator is Bode500Calibrator calibrator)) return Array.Empty<byte>();
        var switchoverFrequency = calibrator.SwitchoverFrequency;

        var kvp = scpiDevice.ImpedanceCalibration.Results.GainShort
            .Where(kv => kv.Key <= switchoverFrequency)
            .OrderBy(r => r.Key)
            .Select(kv => kv.Value);

        return FormatAscii(kvp.ToArray());
    }

    /// <summary>
    /// Returns the GainShort values above the switchover frequency, ordered by ascending key.
    /// </summary>
    internal static byte[] CalibrateImpedanceResultsRfGainShort(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return Array.Empty<byte>();

        if (!(scpiDevice.Calibrator is Bode500Calibrator calibrator)) return Array.Empty<byte>();
        var switchoverFrequency = calibrator.SwitchoverFrequency;

        var kvp = scpiDevice.ImpedanceCalibration.Results.GainShort
            .Where(kv => kv.Key > switchoverFrequency)
            .OrderBy(r => r.Key)
            .Select(kv => kv.Value);

        return FormatAscii(kvp.ToArray());
    }

    /// <summary>
    /// Returns the GainLoad values at or below the switchover frequency, ordered by ascending key.
    /// </summary>
    internal static byte[] CalibrateImpedanceResultsAfGainLoad(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return Array.Empty<byte>();

        if (!(scpiDevice.Calibrator is Bode500Calibrator calibrator)) return Array.Empty<byte>();
        var switchoverFrequency = calibrator.SwitchoverFrequency;

        var kvp = scpiDevice.ImpedanceCalibration.Results.GainLoad
            .Where(kv => kv.Key <= switchoverFrequency)
            .OrderBy(r => r.Key)
            .Select(kv => kv.Value);

        return FormatAscii(kvp.ToArray());
    }

    /// <summary>
    /// Returns the GainLoad values above the switchover frequency, ordered by ascending key.
    /// </summary>
    internal static byte[] CalibrateImpedanceResultsRfGainLoad(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return Array.Empty<byte>();

        if (!(scpiDevice.Calibrator is Bode500Calibrator calibrator)) return Array.Empty<byte>();
        var switchoverFrequency = calibrator.SwitchoverFrequency;

        var kvp = scpiDevice.ImpedanceCalibration.Results.GainLoad
            .Where(kv => kv.Key > switchoverFrequency)
            .OrderBy(r => r.Key)
            .Select(kv => kv.Value);

        return FormatAscii(kvp.ToArray());
    }

    /// <summary>
    /// Returns the frequency keys at or below the switchover, taken from the RF results.
    /// </summary>
    internal static byte[] CalibrateImpedanceResultsAfFrequencies(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return Array.Empty<byte>();

        if (!(scpiDevice.Calibrator is Bode500Calibrator calibrator)) return Array.Empty<byte>();
        var switchoverFrequency = calibrator.SwitchoverFrequency;

        // Uses the same filter and ordering as the RF value query, so entry i here is the
        // frequency of entry i there; the gain sets match index for index only where they hold the
        // same keys.
        var kvp = scpiDevice.ImpedanceCalibration.Results.RF
            .Where(kv => kv.Key <= switchoverFrequency)
            .OrderBy(r => r.Key)
            .Select(kv => kv.Key);

        // Only the two frequency queries pass true as the second FormatAscii argument.
        return FormatAscii(kvp.ToArray(), true);
    }

    /// <summary>
    /// Returns the RF frequency keys above the switchover, matching the "Rf" RF value query index
    /// for index.
    /// </summary>
    internal static byte[] CalibrateImpedanceResultsRfFrequencies(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return Array.Empty<byte>();

        if (!(scpiDevice.Calibrator is Bode500Calibrator calibrator)) return Array.Empty<byte>();
        var switchoverFrequency = calibrator.SwitchoverFrequency;

        var kvp = scpiDevice.ImpedanceCalibration.Results.RF
            .Where(kv => kv.Key > switchoverFrequency)
            .OrderBy(r => r.Key)
            .Select(kv => kv.Key);

        return FormatAscii(kvp.ToArray(), true);
    }
}
