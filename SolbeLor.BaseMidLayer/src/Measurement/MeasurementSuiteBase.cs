using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.TaskProcessors;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.BaseMidLayer.Measurement;

/// <summary>
/// Single runs, recovery and the members the layer itself uses to set state and mode.
/// </summary>
public abstract partial class MeasurementSuiteBase<TDeviceConfiguration, TResult>
{
   #region Measurement handling

   /// <summary>
   /// Measures every point once and blocks until the last one has completed. The suite is left
   /// Stopped, with the source powered down in AutoOff mode.
   /// </summary>
   /// <param name="resetResults">If true, the results of the previous run are cleared first.</param>
   /// <returns>True when every point was measured.</returns>
   protected bool RunTestOnce(bool resetResults)
   {
      bool success = Task.Run(async () =>
      {
         Thread.CurrentThread.Name = nameof(RunTestOnce);
         await InitializeRunTestAsync(resetResults).ConfigureAwait(false);
         return await RunTestAsync().ConfigureAwait(false);
      }).Result;

      // A recovery that is still restarting the engine finishes before the end command is sent.
      while (isInResetAndContinue)
         ThreadTools.WaitOne();

      if (success && State is MeasurementSuiteState.Active)
      {
         Log.Write(() => LogMessages.CompletingMeasurement, logSource, sender: this);
         if (measurementTaskHandler.IsActive)
            Task.Run(async () => await measurementTaskHandler.MeasurementCompletedAsync(SourceMode == SourceMode.AutoOff).ConfigureAwait(false)).Wait();

         State = MeasurementSuiteState.Stopped;
         return true;
      }

      // An interrupted run is brought to Stopped; a Stop already running finishes on its own.
      Stop();
      return false;
   }

   /// <summary>
   /// Recovers a running measurement: the engine is cancelled and cleared, and the sweep resumes
   /// with the point after the last completed one. Requests made while a recovery runs are
   /// dropped. After more than <see cref="CommonDefinitions.MaxErrorCount"/> recoveries without a
   /// completed point in between, the suite is stopped.
   /// </summary>
   protected void ResetAndContinue()
   {
      if (State is MeasurementSuiteState.Stopped or MeasurementSuiteState.Stopping || isDisposed)
         return;

      if (++errorCount > CommonDefinitions.MaxErrorCount)
      {
         Log.Write(() => LogMessages.ToManyErrorsMeasurementStopped, logSource, LogLevel.Error, sender: this);
         Task.Run(Stop);
         return;
      }

      if (!recoveryLock.Wait(0))
         return;

      isInResetAndContinue = true;
      Task.Run(async () =>
      {
         try
         {
            Log.Write(() => LogMessages.MeasurementStoppingForResetAndContinue, logSource, LogLevel.Info, sender: this);
            if (!await StopMeasuringAsync(MeasurementSuiteState.Recovering).ConfigureAwait(false))
            {
               // The handler went inactive; there is no engine to resume on.
               State = MeasurementSuiteState.Stopped;
               return;
            }

            Log.Write(() => LogMessages.MeasurementStoppedForResetAndContinue, logSource, LogLevel.Info, sender: this);
            await ResumeTestAsync().ConfigureAwait(false);
            Log.Write(() => LogMessages.ResetAndContinueComplete, logSource, LogLevel.Info, sender: this);
         }
         catch (Exception exception)
         {
            Log.Write(() => string.Format(LogMessages.ResumingTasksFailed, exception.Message), logSource, LogLevel.Error, sender: this, exception: exception);
            State = MeasurementSuiteState.Stopped;
         }
         finally
         {
            isInResetAndContinue = false;
            recoveryLock.Release();
         }
      });
   }

   #endregion

   #region Internal suite members

   /// <summary>
   /// Sets the state from within the layer, for example for hosts that keep suites alive.
   /// </summary>
   public void UpdateSuiteState(MeasurementSuiteState state) => State = state;

   /// <summary>
   /// Switches the mode and its channel and calibration attributes, leaving all settings as they
   /// are. Impedance modes get the post-processor that turns their results into impedances.
   /// </summary>
   public void UpdateMeasurementMode(MeasurementMode mode)
   {
      MeasurementMode = mode;
      UpdateMeasurementModeAttributes();

      bool isImpedanceMode = mode.HasAttribute<ImpedanceMeasurementModeAttribute>();
      var impedanceProcessors = PostProcessors.OfType<ImpedancePostProcessor>().ToList();
      if (isImpedanceMode && impedanceProcessors.Count == 0)
         AddPostProcessor(new ImpedancePostProcessor());
      else if (!isImpedanceMode)
         impedanceProcessors.ForEach(RemovePostProcessor);
   }

   #endregion
}
