/*
 * Keeps a copy of the complex samples a measurement task holds when it passes through the filter
 * chain, so they can be read later per channel.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Linq;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.BaseMidLayer;
using SolbeLor.BaseMidLayer.Helper;

namespace SolbeLor.Bode100.Calibrator;

internal class DataCollectorFilter : ISamplesProcessor
{
    private ComplexSample[] samples;

    public List<Complex> GetSamples(Channel channel)
    {
        // Channel.A yields channel 1 values and any other channel yields channel 2. Before Execute
        // has run, samples is null and Select throws.
        return channel == Channel.A ? samples.Select(i => new Complex(i.Channel1Real, i.Channel1Imag)).ToList() : samples.Select(i => new Complex(i.Channel2Real, i.Channel2Imag)).ToList();
    }

    public (bool? processorFinished, IProcessingState processingState) Execute(MeasurementTask task, IProcessingState previousState)
    {
        samples = task.ComplexSamples.ToArray();

        return (true, previousState);
    }

    public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
    {
        return 0;
    }
}
