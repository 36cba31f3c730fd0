/*
 * Mixes a measurement task's samples down with an internal frequency that a supplied function
 * computes per task. The work is handed to the shared MixerFilter.ExecuteMixer, with a freshly
 * built mixer state on each call.
 */
using System;
using SolbeLor.BaseMidLayer;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.BaseMidLayer.Helper;
using ProcessingState = SolbeLor.BaseMidLayer.Helper.ProcessingState<SolbeLor.BaseMidLayer.SamplesProcessors.MixerFilter.MixerState>;

namespace SolbeLor.Bode100.Calibrator;

internal class CalibratorMixerFilter : ISamplesProcessor
{
    private readonly double preCalculatedExponentFactor;
    private readonly Func<MeasurementTask, double> calculateInternalFrequency;

    public CalibratorMixerFilter(double adcSamplingFrequency, Func<MeasurementTask, double> calculateInternalFrequency)
    {
        this.calculateInternalFrequency = calculateInternalFrequency;
        // 2π / fs is computed once. Multiplied by the internal frequency, it gives the angle step
        // per ADC sample; for example, π/2 for 25 kHz at 100 kHz sampling.
        preCalculatedExponentFactor = 2 * Math.PI / adcSamplingFrequency;
    }

    public (bool? processorFinished, IProcessingState processingState) Execute(MeasurementTask task, IProcessingState previousState)
    {
        var internalFrequency = calculateInternalFrequency(task);

        var exponentFactor = preCalculatedExponentFactor * internalFrequency;
        var mixerState = new ProcessingState(new BaseMidLayer.SamplesProcessors.MixerFilter.MixerState(exponentFactor, 1.0,0));

        return BaseMidLayer.SamplesProcessors.MixerFilter.ExecuteMixer(task, mixerState, previousState);
    }

    public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
    {
        // Asks for no samples of its own.
        return 0;
    }
}
