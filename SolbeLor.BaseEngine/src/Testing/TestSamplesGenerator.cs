/*
 * Produces synthetic two-channel sine waveforms from a command definition's signal level,
 * attenuator flags, duration and frequency settings. One full sine period per rate is computed
 * once and kept in a static dictionary. GenerateSamples scales this table separately for each
 * channel, shifts Channel2 by a phase offset, and steps through the table at the configured
 * frequency. When MeasureRFSignals is set, the last result and its inputs are kept in static
 * fields shared by all instances and are returned again for matching input.
 */
using System;
using System.Collections.Generic;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Enumerations;

namespace SolbeLor.BaseEngine.Testing;

internal class TestSamplesGenerator
{
    private const double SourceLevelFactor = 524416.0312576313;
    private static readonly double Db5Mag = 5d.ToMagnitude();
    private static readonly double Db10Mag = 10d.ToMagnitude();
    private static readonly double Db20Mag = 20d.ToMagnitude();

    /// <summary>
    /// Inputs and output of the last RF generation; they are written only when MeasureRFSignals is
    /// true and are read by the cache check at the start of GenerateSamples.
    /// </summary>
    private static double lastGainDeviation, lastPhaseDeviation;

    private static ICommandDefinition lastCommand;
    private static object lastCacheKey;
    private static Sample[] lastSamples;

    /// <summary>
    /// Sine tables keyed by samples per second, shared by all instances; entries are never removed.
    /// </summary>
    private static readonly Dictionary<int, double[]> SinusCache = new();

    public static double[] GetSinusValues(int samplesPerSecond)
    {
        if (SinusCache.TryGetValue(samplesPerSecond, out var sinus))
        {
            return sinus;
        }

        // The table holds one full period, with entry i equal to sin(2πi/n); for n = 4 the values
        // are approximately 0, 1, 0 and -1.
        sinus = new double[samplesPerSecond];
        for (var i = 0; i < sinus.Length; i++)
        {
            sinus[i] = Math.Sin(2 * Math.PI * i / samplesPerSecond);
        }

        SinusCache[samplesPerSecond] = sinus;
        return sinus;
    }

    public virtual Sample[] GenerateSamples(ICommandDefinition config, double samplingRate,
        double gainDeviation = 0.0, double phaseDeviation = 0.0)
    {
        // The tuple key covers the attenuator settings, timing, frequency, rate and both
        // deviations. The field-by-field comparison with lastCommand below repeats most of these
        // checks.
        var cacheKey = (config.SourceDdsDacSignalLevel, config.SourceAttenuator, config.Channel1Attenuator10dB1,
            config.Channel1Attenuator10dB2, config.Channel1Attenuator20dB, config.Channel2Attenuator10dB1,
            config.Channel2Attenuator10dB2, config.Channel2Attenuator20dB, config.CommandTime,
            config.IntermediateFrequency, samplingRate, gainDeviation, phaseDeviation);
        if (lastCommand != null && config.MeasureRFSignals && cacheKey.Equals(lastCacheKey) &&
            lastGainDeviation.Equals(gainDeviation) && lastPhaseDeviation.Equals(phaseDeviation) &&
            config.SourceDdsDacSignalLevel == lastCommand.SourceDdsDacSignalLevel &&
            config.SourceAttenuator == lastCommand.SourceAttenuator &&
            config.Channel1Attenuator10dB1 == lastCommand.Channel1Attenuator10dB1 &&
            config.Channel1Attenuator10dB2 == lastCommand.Channel1Attenuator10dB2 &&
            config.Channel1Attenuator20dB == lastCommand.Channel1Attenuator20dB &&
            config.Channel2Attenuator10dB1 == lastCommand.Channel2Attenuator10dB1 &&
            config.Channel2Attenuator10dB2 == lastCommand.Channel2Attenuator10dB2 &&
            config.Channel2Attenuator20dB == lastCommand.Channel2Attenuator20dB &&
            config.CommandTime == lastCommand.CommandTime)
        {
            // A hit returns the same array instance as before, so every caller shares it and sees
            // any change made to it.
            return lastSamples;
        }

        // The sine table length is the sampling rate rounded up, so 999.5 gives 1000.
        var samplesPerSecond = (int) Math.Ceiling(samplingRate);
        var samples = new Sample[(int) config.CommandTime];
        var ch1Magnitude = config.SourceDdsDacSignalLevel * SourceLevelFactor;

        // Each set source attenuator bit divides the magnitude by the factor for its dB step, and
        // the bits stack: 5 and 10 together divide by both factors.
        if ((config.SourceAttenuator & (ushort)SourceAttenuator.dB5) != 0)
        {
            ch1Magnitude /= Db5Mag;
        }

        if ((config.SourceAttenuator & (ushort)SourceAttenuator.dB10) != 0)
        {
            ch1Magnitude /= Db10Mag;
        }

        if ((config.SourceAttenuator & (ushort)SourceAttenuator.dB20) != 0)
        {
            ch1Magnitude /= Db20Mag;
        }

        // mag11 applies Channel1's own attenuators, while Channel2 starts again from ch1Magnitude,
        // so Channel1's attenuators never affect Channel2.
        var mag11 = ch1Magnitude;
        if (config.Channel1Attenuator10dB1)
        {
            mag11 /= Db10Mag;
        }

        if (config.Channel1Attenuator10dB2)
        {
            mag11 /= Db10Mag;
        }

        if (config.Channel1Attenuator20dB)
        {
            mag11 /= Db20Mag;
        }

        // gainDeviation scales Channel2 relative to the source level shared with Channel1, before
        // Channel2's own attenuators are applied.
        var ch2Magnitude = gainDeviation.ToMagnitude() * ch1Magnitude;

        if (config.Channel2Attenuator10dB1)
        {
            ch2Magnitude /= Db10Mag;
        }

        if (config.Channel2Attenuator10dB2)
        {
            ch2Magnitude /= Db10Mag;
        }

        if (config.Channel2Attenuator20dB)
        {
            ch2Magnitude /= Db20Mag;
        }


        // Turns the phase in degrees into a table offset. For example, -90 with samplingRate 1000
        // gives (270 % 360) / 360 × 1000 = 750 entries. It uses samplingRate, not the rounded
        // table length.
        var extraOffset = Convert.ToInt32(((phaseDeviation + 360.0) % 360.0) / 360.0 * samplingRate);

        var sinus = GetSinusValues(samplesPerSecond);

        if (!config.MeasureRFSignals)
        {
            var exciteFrequency = config.SourceDeviceFrequency;
            // A zero frequency would give a zero step and the loop would never advance, so an
            // exception is thrown instead.
            if (exciteFrequency.Equals(0.0))
            {
                throw new ArgumentOutOfRangeException(nameof(config),
                    string.Format(BaseCommon.ResourceLibrary.Exceptions.FrequencyIs0, config.MeasureRFSignals,
                        config.IntermediateFrequency));
            }

            // Each sample advances stepSize table entries, which is stepSize / samplesPerSecond of
            // a period. At 50 Hz and 1000 samples per second that is 20 samples per cycle, and the
            // modulo wraps the index back into the one-period table.
            var stepSize = (int) Math.Ceiling(exciteFrequency);
            var totalSamples = config.CommandTime * stepSize;

            int sampleIndex = 0;
            for (long i = 0; i < totalSamples; i += stepSize)
            {
                samples[sampleIndex++] = new Sample
                {
                    Channel1 = sinus[i % samplesPerSecond] * mag11,
                    Channel2 = sinus[(i + extraOffset) % samplesPerSecond] * ch2Magnitude
                };
            }
        }
        else
        {
            // The intermediate frequency is negated, so a positive value gives a negative step and
            // i counts down. With IF 100 and CommandTime 5, i takes 500, 400, 300, 200 and 100,
            // giving five samples that walk the table backwards.
            var stepSize = -config.IntermediateFrequency;
            var iStepSize = (int) Math.Floor(stepSize);
            var totalSamples = (int) Math.Abs(config.CommandTime * iStepSize);

            int sampleIndex = 0;
            for (int i = totalSamples; i > 0; i += iStepSize)
            {
                samples[sampleIndex++] = new Sample()
                {
                    Channel1 = sinus[i % samplesPerSecond] * mag11,
                    Channel2 = sinus[(i + extraOffset) % samplesPerSecond] * ch2Magnitude
                };
            }
        }

        // Only RF results are stored, matching the MeasureRFSignals condition in the cache check.
        if (config.MeasureRFSignals)
        {
            lastSamples = samples;
            lastGainDeviation = gainDeviation;
            lastPhaseDeviation = phaseDeviation;
            lastCommand = config;
            lastCacheKey = cacheKey;
        }

        return samples;
    }
}
