/*
 * Runs the shared mixer with a zero phase step, so the oscillator stays at 1 and samples enter
 * complex form with zero imaginary parts.
 */
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.BaseMidLayer.Filter;

internal class DCMixerFilter : ISamplesFilter
{
    public bool Execute(MeasurementTask task)
    {
        return MixerFilter.ExecuteMixer(task, 0);
    }

    public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
    {
        return 0;
    }
}
