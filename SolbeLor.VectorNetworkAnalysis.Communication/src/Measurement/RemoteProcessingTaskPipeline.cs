using System;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Measurement;

/// <summary>
/// Task pipeline for remote processing scenarios, which can handle 
/// the processing steps of VNA that involve remote processing.
/// </summary>
public class RemoteProcessingTaskPipeline : ITaskPipeline
{
    public bool ProcessTaskPreProcessing(IMeasurementTask task, Func<IMeasurementTask, bool> checkTaskCanceled)
    {
        // Pre-processing shares the post-processing behaviour, so the task is marked for remote
        // processing at either stage.
        return ProcessTaskPostProcessing(task, checkTaskCanceled);
    }

    public bool ProcessTaskPostProcessing(IMeasurementTask task, Func<IMeasurementTask, bool> checkTaskCanceled)
    {
        ((IMeasurementResult)task).State = MeasurementTaskState.RemoteProcessing;
        // Always reports success, so the cancellation callback is never consulted and the chain
        // continues after the state change.
        return true;
    }
}
