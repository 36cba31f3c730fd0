using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.BaseMidLayer.SamplesProcessors;

/// <summary>
/// Mixes both channels with a complex oscillator into the complex samples of the task. The
/// oscillator is advanced by a recursive rotation instead of calling Sin/Cos for every sample.
/// Below the filter method switch frequency the integration mixer takes its place.
/// </summary>
public sealed class MixerFilter : ISamplesProcessor
{
    private readonly double preCalculatedExponentFactor;

    public MixerFilter(double adcSamplingFrequency)
    {
        // Radians per sample per hertz. For example, fs = 1000 and 50 Hz give about 0.314 rad per
        // step.
        preCalculatedExponentFactor = 2 * Math.PI / adcSamplingFrequency;
    }

    /// <inheritdoc />
    public (bool?, IProcessingState?) Execute(MeasurementTask task, IProcessingState? previousState)
    {
        if (task.Frequency < CommonDefinitions.FilterMethodSwitchFrequency)
            return (true, previousState);

        if (task.ProcessingStates.TryGetValue(typeof(MixerFilter), out ProcessingState? processingState)
            && processingState is ProcessingState<MixerState> typedProcessingState)
            return ExecuteMixer(task, typedProcessingState, previousState);

        var fConfig = task.FrequencyConfiguration;

        const double signalFactor = -1;

        // Direct mode rotates by the negated source frequency, which moves that tone to DC. RF
        // mode uses the intermediate frequency unnegated.
        double frequency = fConfig.Algorithm == MeasurementAlgorithm.DirectMode
            ? signalFactor * task.Definition.SourceDeviceFrequency
            : fConfig.IntermediateFrequency;

        ProcessingState<MixerState> newProcessingState = new(new MixerState(preCalculatedExponentFactor * frequency, 1, 0));
        task.ProcessingStates[typeof(MixerFilter)] = newProcessingState;

        return ExecuteMixer(task, newProcessingState, previousState);
    }

    public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
    {
        return 0;
    }

    /// <summary>
    /// Mixes the samples that the previous processor has released (all received samples without
    /// one) and appends them to the complex samples. The oscillator goes on from the state, so a
    /// task can be mixed block by block.
    /// </summary>
    internal static (bool?, IProcessingState?) ExecuteMixer(MeasurementTask task, ProcessingState<MixerState> processingState, IProcessingState? previousState)
    {
        var samples = task.Samples;
        var complexSamples = task.ComplexSamples;
        if (samples is null || complexSamples is null || task.State == MeasurementTaskState.Canceled)
            return (null, processingState);

        int limit = Math.Min(previousState?.ProcessedSamples ?? samples.Count, samples.Count);

        ref MixerState mixer = ref processingState.Processor;
        double cosinus = Math.Cos(mixer.PreCalculatedExponent);
        double sinus = Math.Sin(mixer.PreCalculatedExponent);
        double lastSignalReal = mixer.SignalReal;
        double lastSignalImag = mixer.SignalImaginary;

        for (int n = processingState.ProcessedSamples; n < limit; ++n)
        {
            Sample sample = samples[n];

            // (a+ib)*(c+id) = (ac-bd)+i(bc+ad)
            complexSamples.Append(new ComplexSample
            {
                Channel1Real = sample.Channel1 * lastSignalReal,
                Channel1Imag = sample.Channel1 * lastSignalImag,
                Channel2Real = sample.Channel2 * lastSignalReal,
                Channel2Imag = sample.Channel2 * lastSignalImag
            });

            // lo-fi rounding error compensation using first-order Taylor decomposition: a squared
            // magnitude of 1.002 gives f = 0.999, which brings the magnitude back to about 1, so
            // drift does not build up over the record.
            double f = 1.5 - 0.5 * (lastSignalReal * lastSignalReal + lastSignalImag * lastSignalImag);
            // The new real part goes into a temporary, so the imaginary update still uses the old
            // real part.
            double currentSignalReal = f * (lastSignalReal * cosinus - lastSignalImag * sinus);
            lastSignalImag = f * (lastSignalReal * sinus + lastSignalImag * cosinus);
            lastSignalReal = currentSignalReal;
        }

        mixer.SignalReal = lastSignalReal;
        mixer.SignalImaginary = lastSignalImag;
        if (limit > processingState.ProcessedSamples)
        {
            processingState.ProcessedComplexSamples += limit - processingState.ProcessedSamples;
            processingState.ProcessedSamples = limit;
        }

        return (true, processingState);
    }

    /// <summary>
    /// Oscillator of one task: the rotation per sample and the current complex value, which starts
    /// at 1 + 0j on sample 0.
    /// </summary>
    internal struct MixerState(double preCalculatedExponent, double signalReal, double signalImaginary) : IDisposable
    {
        public double PreCalculatedExponent = preCalculatedExponent;
        public double SignalReal = signalReal;
        public double SignalImaginary = signalImaginary;

        public readonly void Dispose()
        {
        }
    }
}
