/*
 * Runs a measured task through three chained stages: pre-processing, correction and
 * post-processing. Each stage checks for cancellation first and returns false if the task was
 * canceled; otherwise it hands on to the next stage. The task's State advances through Calibrated,
 * PreProcessed, Corrected, PostProcessed and Done, and Result is rebuilt from MeasuredResult and
 * later from IntermediateResult.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.BaseMidLayer.Measurement;

public class MeasurementTaskPipeline : ITaskPipeline
{
    public bool ProcessTaskPreProcessing(IMeasurementTask task, Func<IMeasurementTask, bool> checkTaskCanceled)
    {
        if (checkTaskCanceled(task))
            return false;

        task.State = MeasurementTaskState.Calibrated;

        task.Result = task.MeasuredResult;

        foreach (ITaskProcessor processor in task.MeasurementSuite.PreProcessors)
            if (processor.IsEnabled)
            {
                // Enabled processors run in suite order; the first one that returns false stops
                // the run with TaskProcessorException, and the processors before it stay recorded
                // as applied.
                if (processor.Execute(task))
                    task.AppliedPreProcessors.Add(processor);
                else
                    throw new TaskProcessorException(processor);
            }

        task.State = MeasurementTaskState.PreProcessed;

        return ProcessTaskCorrecting(task, checkTaskCanceled);
    }

    [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
    public bool ProcessTaskCorrecting(IMeasurementTask task, Func<IMeasurementTask, bool> checkTaskCanceled)
    {
        if (checkTaskCanceled(task))
            return false;

        // Every calibration is applied with no enabled check, and each works directly on the task.
        foreach (ICalibration calibration in task.MeasurementSuite.Calibrations)
            calibration.ApplyCalibration(task);

        // Snapshot of the corrected value, which post-processing starts from.
        task.IntermediateResult = task.Result;

        task.State = MeasurementTaskState.Corrected;

        return ProcessTaskPostProcessing(task, checkTaskCanceled);
    }

    public bool ProcessTaskPostProcessing(IMeasurementTask task, Func<IMeasurementTask, bool> checkTaskCanceled)
    {
        if (checkTaskCanceled(task))
            return false;

        // Restarting from the corrected snapshot means post-processors always see the corrected
        // value.
        task.Result = task.IntermediateResult;

        foreach (ITaskProcessor processor in task.MeasurementSuite.PostProcessors)
            if (processor.IsEnabled)
            {
                if (processor.Execute(task))
                    task.AppliedPostProcessors.Add(processor);
                else
                    throw new TaskProcessorException(processor);
            }

        task.State = MeasurementTaskState.PostProcessed;

        task.ApplyRelation();

        task.State = MeasurementTaskState.Done;

        return true;
    }
}
