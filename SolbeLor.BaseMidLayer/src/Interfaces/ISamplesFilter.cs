/*
 * One processing step on a measurement task: Execute changes the task's data in place, and
 * GetRequiredSamplesCount states how many samples the step needs.
 */
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.BaseMidLayer.Interfaces;

public interface ISamplesFilter
{
    bool Execute(MeasurementTask task);
    int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration);
}
