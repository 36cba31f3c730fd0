using System.Numerics;
using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.BaseMidLayer.SamplesProcessors;

/// <summary>
/// Below the filter method switch frequency the signal is too slow for the mixer and low-pass
/// filter. Once all samples are in, both channels are mixed with the source frequency and
/// integrated over the whole periods at the end of the record, which gives the channel values
/// directly.
/// </summary>
public sealed class IntegrationMixerFilter : ISamplesProcessor
{
    private readonly double fSAdc;

    public IntegrationMixerFilter(double fSAdc)
    {
        this.fSAdc = fSAdc;
    }

    /// <inheritdoc />
    public (bool?, IProcessingState?) Execute(MeasurementTask task, IProcessingState? previousState)
    {
        if (task.Frequency >= CommonDefinitions.FilterMethodSwitchFrequency)
            return (true, previousState);

        var samples = task.Samples;
        if (samples is null || !task.AllSamplesReady || (previousState?.ProcessedSamples ?? samples.Count) < samples.Count)
            return (null, previousState);

        double frequency = task.Definition.SourceDeviceFrequency;
        int n = samples.Count;

        // A is the number of whole periods that fit into N - 1 sample intervals, and the window is
        // that span in samples. For fSAdc = 1000, f = 0.5 and N = 4001: A = 2, window = 4000.
        int periods = (int)Math.Truncate(frequency / fSAdc * (n - 1));
        int window = periods < 1 ? n : Math.Min(n, (int)Math.Round(fSAdc / frequency * periods));

        // Mixing with e^(-jωn) and averaging gives half the amplitude at the phase of the signal,
        // as the mixer and low-pass filter do above the switch frequency.
        double step = -2 * Math.PI * frequency / fSAdc;
        Complex channel1 = Complex.Zero;
        Complex channel2 = Complex.Zero;
        for (int i = n - window; i < n; i++)
        {
            var oscillator = Complex.FromPolarCoordinates(1, step * i);
            channel1 += samples[i].Channel1 * oscillator;
            channel2 += samples[i].Channel2 * oscillator;
        }

        task.ValueChannel1 = channel1 / window;
        task.ValueChannel2 = channel2 / window;

        return (true, previousState);
    }

    public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
    {
        return 0;
    }
}
