/*
 * Processes a task's received samples incrementally, handing processing state from each call to
 * the next.
 */
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.BaseMidLayer.Interfaces;
public interface ISamplesProcessor
{
    (bool? processorFinished, IProcessingState processingState) Execute(MeasurementTask task, IProcessingState previousState);
    int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration);
}
