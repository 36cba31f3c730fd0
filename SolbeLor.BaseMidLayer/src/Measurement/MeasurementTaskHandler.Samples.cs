using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.BaseMidLayer.Measurement
{
    /// <summary>
    /// Turns the samples of a task into its measured result.
    /// </summary>
    public abstract partial class MeasurementTaskHandler
    {
        #region Task processing

        /// <summary>
        /// Runs the samples processors over the samples received so far. A task is posted once per
        /// sample block; each run goes on from where the previous one stopped, and the run that
        /// finds all processors finished sets the measured result and hands the task to the
        /// pipeline. A measurement task with a detector task waits until the detector task is done;
        /// the detector task posts it again then.
        /// </summary>
        private void ProcessTaskSamples(MeasurementTask task)
        {
            // One run at a time per task. A run that finds the task busy waits, so the run after
            // the last sample block is never lost.
            if (!task.TryStartProcessing(TimeSpan.FromMilliseconds(this.HardwareTimeout), this.Engine.CancellationToken))
            {
                return;
            }

            try
            {
                if (this.CheckTaskCanceled(task))
                {
                    return;
                }

                var isDetectorTask = task.Definition is IUsbChipCommandDefinition { MeasureDetectorSignals: true };

                if (task.State < MeasurementTaskState.SamplesProcessed)
                {
                    // The detector check reads the last detector sample, so a detector task is
                    // only processed once complete.
                    if (isDetectorTask && !task.AllSamplesReady)
                    {
                        return;
                    }

                    task.InputLevel ??= new MeasurementInputLevel();
                    if (!this.RunSamplesProcessors(task) || isDetectorTask)
                    {
                        return;
                    }

                    task.MeasuredResult = task.ValueChannel2 / task.ValueChannel1;
                    task.IsImpedanceMeasurement = task.MeasurementSuite.MeasurementMode.HasAttribute<ImpedanceMeasurementModeAttribute>();
                    task.State = MeasurementTaskState.SamplesProcessed;
                }

                if (task.State != MeasurementTaskState.SamplesProcessed
                    || (task.LinkedTask != null && task.LinkedTask.State != MeasurementTaskState.Done))
                {
                    return;
                }

                this.ProcessTaskPipeline(task);
            }
            finally
            {
                task.FinishProcessing();
            }
        }

        /// <summary>
        /// Runs the processors in order, each limited by the state of the one before it.
        /// </summary>
        /// <returns>True when every processor has finished with the task.</returns>
        private bool RunSamplesProcessors(MeasurementTask task)
        {
            IProcessingState processingState = null;
            foreach (var processor in this.SamplesProcessors.ToArray())
            {
                (bool? processorFinished, processingState) = processor.Execute(task, processingState);

                if (processorFinished == true)
                {
                    continue;
                }

                // A processor without data is only a failure once all samples have arrived.
                if (processorFinished == false && task.AllSamplesReady)
                {
                    throw new SamplesProcessorException(processor);
                }

                return false;
            }

            return true;
        }

        #endregion

        #region Engine event handlers

        /// <summary>
        /// Passes a corrupt sample block on to the suites, which recover or stop the measurement.
        /// </summary>
        private void Engine_CorruptSampleBlock(object sender, CorruptSampleBlockEventArgs e)
        {
            Log.Write(() => e.ToString(), this.logSource, LogLevel.Warning, this);
            this.CorruptSampleBlock?.Invoke(this, e);
        }

        #endregion
    }
}
