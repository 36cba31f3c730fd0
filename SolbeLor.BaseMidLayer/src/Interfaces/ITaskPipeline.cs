using System;

namespace SolbeLor.BaseMidLayer.Interfaces;

/// <summary>
/// Serves as destination for most calls through <see cref="MeasurementTaskHandler"/>.
/// </summary>
public interface ITaskPipeline
{
    /// <summary>
    /// Preparation steps of <see cref="IMeasurementTask"/> BEFORE the hardware prepared to send samples back...
    /// </summary>
    /// <returns>"true" if the measurement could be processed, "false" if the task were canceled</returns>
    bool ProcessTaskPreProcessing(IMeasurementTask task, Func<IMeasurementTask, bool> checkTaskCanceled);
    /// <summary>
    /// Finalizing steps of <see cref="IMeasurementTask"/> AFTER the samples are received by Engine.
    /// </summary>
    /// <returns>"true" if the measurement could be processed, "false" if the task were canceled</returns>
    bool ProcessTaskPostProcessing(IMeasurementTask task, Func<IMeasurementTask, bool> checkTaskCanceled);
}
