/*
 * Runs the shared mixer in MixerFilter on a task and keeps the mixer state in the task's
 * ProcessingStates under this type, so later calls on the same task continue from it. A missing
 * entry, or one of another state type, is replaced by a fresh MixerState(0, 1, 0).
 */
using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.BaseMidLayer.SamplesProcessors;

internal class DCMixerFilter : ISamplesProcessor
{
    #region Implementation of ISamplesProcessor

    /// <inheritdoc />
    public (bool?, IProcessingState?) Execute(MeasurementTask task, IProcessingState? previousState)
    {
        if (task.ProcessingStates.TryGetValue(typeof(DCMixerFilter), out ProcessingState? processingState))
        {
            if (processingState is ProcessingState<MixerFilter.MixerState> typedProcessingState)
                return MixerFilter.ExecuteMixer(task, typedProcessingState, previousState);
        }

        ProcessingState<MixerFilter.MixerState> newProcessingState = new(new MixerFilter.MixerState(0, 1, 0));

        task.ProcessingStates[typeof(DCMixerFilter)] = newProcessingState;
        
        return MixerFilter.ExecuteMixer(task, newProcessingState, previousState);

    }

    public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
    {
        return 0;
    }

    #endregion
}
