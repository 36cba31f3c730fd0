/*
 * Feeds measurement tasks to the hardware engine in two stages. Add puts New tasks on
 * PreBufferQueue and subscribes to their state changes. ProcessQueueAsync then moves one task at a
 * time into ActiveTasks, under transferTaskLock, while the hardware has room.
 * TransferTaskUnsafeAsync splits each task into commands of at most MaxCommandTime samples and
 * adds one ActiveTasks entry per command. Task_StateChanged removes those entries as the engine
 * reports progress. State is recomputed from the PreBufferQueue count after each transfer attempt.
 */
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using BaseEngine = SolbeLor.BaseEngine;

namespace SolbeLor.BaseMidLayer.Measurement;

/// <summary>
/// Holds tasks from Add until Clear or until their state handler removes them, and drives their
/// transfer to the engine.
/// </summary>
internal class MeasurementQueue
{
   /// <summary>
   /// Only the task handler is required. Without a margin check every transfer passes that test,
   /// and without a buffer size 8 is used before the clamp in HardwareBufferSize.
   /// </summary>
   public MeasurementQueue(
      MeasurementTaskHandler taskHandler,
      Func<bool>? checkRealityLossMargin = null,
      int? hardwareBufferSize = null
   )
   {
      logSource = "Task Handler [" + taskHandler.SerialNumber + "]";
      TaskHandler = taskHandler;
      // Rounds up to whole samples, so an fSAdc of 44100 gives ceil(44.1) = 45 samples per
      // millisecond.
      samplesPer1ms = Convert.ToInt32(Math.Ceiling(0.001 * taskHandler.fSAdc));
      HardwareBufferSize = hardwareBufferSize ?? 8;
      this.checkRealityLossMargin = checkRealityLossMargin ?? (() => true);
   }

   public MeasurementTaskHandler TaskHandler { get; }

   public int HardwareBufferSize
   {
      get => hardwareBufferSize;
      // Also sets QueueSize, so it must run before QueueSize is read; the constructor does this.
      // For example, a value of 8 with a FIFO size of at least 8 gives a buffer of 8 and a
      // QueueSize of 16.
      internal set
      {
         hardwareBufferSize = Math.Min(CommonDefinitions.CommandFiFoSize, value);
         QueueSize = hardwareBufferSize * 2;
      }
   }

   internal int QueueSize { get; private set; }

   /// <summary>
   /// Holds one entry per command sent, so a task split into three commands takes three consecutive
   /// entries. Count and the HardwareBufferSize checks therefore count commands, not tasks.
   /// </summary>
   internal ConcurrentQueue<(MeasurementTask Task, BaseEngine.Engine.Interfaces.ICommandDefinition Configuration)> ActiveTasks { get; } = [];
   internal ConcurrentQueue<MeasurementTask> PreBufferQueue { get; } = [];

   internal MeasurementQueueState State
   {
      get => state;
      // Raises StateChanged only on a real change, passing the new value first and the old value
      // second.
      private set
      {
         if (state == value) { return; }
         var oldState = state;
         state = value;
         StateChanged?.Invoke(this, new ValueChangedEventArgs<MeasurementQueueState>(state, oldState));
      }
   }

   internal event EventHandler<ValueChangedEventArgs<MeasurementQueueState>>? StateChanged;

   /// <summary>
   /// Counts pending tasks plus in-flight command entries.
   /// </summary>
   public int Count => ActiveTasks.Count + PreBufferQueue.Count;


   private readonly string logSource;
   /// <summary>
   /// Lets only one transfer run at a time. The methods named Unsafe expect the caller to hold it.
   /// </summary>
   private readonly SemaphoreSlim transferTaskLock = new(1, 1);
   private readonly object stateLock = new();
   private readonly Func<bool> checkRealityLossMargin;
   private readonly double samplesPer1ms;
   private bool isFirstCommand = true;
   /// <summary>
   /// True while a multi-command task waits for ActiveTasks space for its later commands. It keeps
   /// ProcessQueueAsync from starting another transfer in between.
   /// </summary>
   private bool isWaitingForHardware;
   private MeasurementQueueState state;
   private int hardwareBufferSize;

   [ExcludeFromCodeCoverage]
   public virtual void Task_StateChanged(object? sender, ValueChangedEventArgs<MeasurementTaskState> e)
   {
      lock (stateLock)
      {
         var task = (MeasurementTask)sender!;

         switch (e.NewValue)
         {
            case MeasurementTaskState.HardwareSampling:
               if (task.AllSamplesReady)
               {
                  // A task reporting all samples ready must still own at least one entry.
                  if (ActiveTasks.All(t => t.Task != task)) { throw new InvalidMeasurementTaskStateException(MeasurementTaskState.HardwareSampling.ToString()); }
               }
               else
               {
                  // Drops the task's head entries whose TotalCommandTime is below the samples
                  // received so far. With entries at 1000, 2000 and 2500 and 1200 received, only
                  // the first is removed.
                  while (ActiveTasks.TryPeek(out var t) && t.Task == task && t.Configuration.TotalCommandTime < task.ReceivedTotalSamplesCount)
                  {
                     ActiveTasks.TryDequeue(out _);
                  }
               }

               break;
            case MeasurementTaskState.SamplingComplete:
            case MeasurementTaskState. SamplesProcessed:
            case MeasurementTaskState.PreProcessed:
            case MeasurementTaskState.Corrected:
            case MeasurementTaskState.PostProcessed:
            case MeasurementTaskState.RemoteProcessing:
            case MeasurementTaskState.Done:
               var tasksRemoved = 0;
               // A task split into several chunks occupies several consecutive entries at the head
               // of ActiveTasks; all of them are removed together once the task leaves hardware
               // sampling, and with them the entries of tasks cancelled behind it, which no longer
               // report their states.
               while (ActiveTasks.TryPeek(out var t) && (t.Task == task || t.Task.State == MeasurementTaskState.Canceled))
               {
                  // Unsubscribes inside the loop, so the handler is removed once per entry
                  // dequeued.
                  task.StateChanged -= Task_StateChanged;
                  if (ActiveTasks.TryDequeue(out _)) { tasksRemoved ++; }
               }

               // Nothing at the head matched, so the task's entries are either gone already or sit
               // behind another task's entries.
               if (tasksRemoved <= 0)
               {
                  Log.Write(() => $"[{nameof(ActiveTasks)}]: {nameof(tasksRemoved)} = 0 @ {task.Definition.CommandIndex} [{e.NewValue}]", logSource, sender: this);
               }
               break;
            case MeasurementTaskState.New:
               throw new InvalidMeasurementTaskStateException(MeasurementTaskState.New.ToString());
            case MeasurementTaskState.InMeasurementQueue:
               // Add changes the state before enqueueing and subscribing, so this only catches
               // later reports of this state for tasks not waiting.
               if (!PreBufferQueue.Contains(task))
               {
                  throw new InvalidMeasurementTaskStateException(MeasurementTaskState.InMeasurementQueue.ToString());
               }
               break;
            case MeasurementTaskState.Canceled:
               task.StateChanged -= Task_StateChanged;
               // Only entries at the head of each queue are removed; entries for the task further
               // back are reported by the log lines below and removed once they reach the head of
               // ActiveTasks behind a task that is done.
               while (ActiveTasks.TryPeek(out var t) && t.Task == task)
               {
                  ActiveTasks.TryDequeue(out t);
               }

               if (PreBufferQueue.TryPeek(out var peekTask) && peekTask == task) { PreBufferQueue.TryDequeue(out peekTask); }
               if (ActiveTasks.Any(t => t.Task == task)) { Log.Write(() => LogMessages.CanceledTaskStillActive, logSource, sender: this); }
               if (PreBufferQueue.Contains(task)) { Log.Write(() => LogMessages.CanceledTaskStillWaiting, logSource, sender: this); }

               break;
         }
      }
   }

   /// <summary>
   /// Transfers at most one task per call. If the lock is not acquired within a fifth of the
   /// hardware timeout, it returns without updating State.
   /// </summary>
   public async Task ProcessQueueAsync()
   {
      // Checked without the lock as a cheap early exit; TransferNextTaskUnsafeAsync checks
      // capacity again once the lock is held.
      if (!PreBufferQueue.IsEmpty && HardwareBufferSize > ActiveTasks.Count && checkRealityLossMargin() && !isWaitingForHardware)
      {
         var gotLock = false;
         try
         {
            gotLock = await transferTaskLock.WaitAsync(CommonDefinitions.HardwareTimeout / 5).ConfigureAwait(false);
            if (!gotLock)
            {
               Log.Write(() => $"{nameof(ProcessQueueAsync)} @ {nameof(transferTaskLock)} == {gotLock}", "Engine", sender: this);
               return;
            }
            await TransferNextTaskUnsafeAsync().ConfigureAwait(false);
         }
         finally
         {
            if (gotLock) { transferTaskLock.Release(); }
         }
      }
      UpdateQueueState(PreBufferQueue.Count);
   }

   /// <summary>
   /// Returns without dequeuing when the engine is cancelled or inactive, or when ActiveTasks is
   /// full, so the task stays pending for a later call. TaskCanceledException from the transfer is
   /// logged as a warning and does not propagate.
   /// </summary>
   private async Task TransferNextTaskUnsafeAsync()
   {
      if (TaskHandler.Engine.CancellationToken.IsCancellationRequested || !TaskHandler.Engine.IsActive) { return; }
      try
      {
         if (ActiveTasks.Count >= HardwareBufferSize) { return; }
         if (!PreBufferQueue.TryDequeue(out var task)) { return; }
         await TransferTaskUnsafeAsync(task).ConfigureAwait(false);
         // Pushes the commands queued by the transfer to the hardware.
         TaskHandler.Engine.FlushMeasureCommands();
      }
      catch (TaskCanceledException exp)
      {
         Log.Write(() => exp.Message, logSource, LogLevel.Warning, this, exp);
      }
   }

   /// <summary>
   /// Sends the task as a series of commands, each covering at most MaxCommandTime samples. For
   /// example, 2500 samples with a MaxCommandTime of 1000 give commands of 1000, 1000 and 500,
   /// cloned with totals of 1000, 2000 and 2500. A task that fits in one command uses its own
   /// definition.
   /// </summary>
   protected virtual async Task TransferTaskUnsafeAsync(MeasurementTask task)
   {
      var configuration = task.Definition;

      var config = task.FrequencyConfiguration;

      bool isDetectorSignal = (configuration as BaseEngine.Engine.Interfaces.IUsbChipCommandDefinition)?.MeasureDetectorSignals ?? false;
      // Detector measurements skip the device delay entirely.
      var dutDelay = isDetectorSignal ? 0 : task.Definition.CalculateRequiredDelay(TaskHandler.Engine.LastCommandQueued, task.DeviceConfiguration.DutDelay);
      // Converts the delay to samples. For example, 2.5 with 48 samples per millisecond adds 120
      // samples of settling time.
      if (!isDetectorSignal && dutDelay > 0) { config.HardwareSettlingTime += Convert.ToInt32(Math.Ceiling(dutDelay * samplesPer1ms)); }

      uint samplesDone = 0;
      int targetSampleCount = isDetectorSignal ? config.DetectorMeasurementTime : config.CommandTime;
      int targetReceiveSampleCount = isDetectorSignal ? config.DetectorTime : config.MeasurementTime; // We need samples during measurement duration only.
      // Sizes the sample arrays for the settling time and the receive count, not the full command
      // time.
      task.PrepareSamplesArrays(config.HardwareSettlingTime, targetReceiveSampleCount);

      if (isFirstCommand)
      {
         isFirstCommand = false;
         targetSampleCount += 10; // We need some space for the source command to propagate to source as it has a delay between device time and source time.
      }

      // The task may have been cancelled, or the engine stopped, while it waited in
      // PreBufferQueue; then nothing is enqueued or sent.
      if (task.State != MeasurementTaskState.Canceled && task.MeasurementSuite.State == MeasurementSuiteState.Active && !TaskHandler.Engine.CancellationToken.IsCancellationRequested && TaskHandler.Engine.IsActive)
      {
         configuration.CommandTime = (uint)Math.Min(configuration.MaxCommandTime, targetSampleCount - samplesDone);
         // The first entry is queued before the state change. That way a HardwareSampling report
         // already finds it, and the AllSamplesReady check does not throw.
         ActiveTasks.Enqueue((task, targetSampleCount == configuration.CommandTime ? configuration : configuration.Clone(null, samplesDone + configuration.CommandTime)));
         // Unsubscribing around the assignment keeps this transition out of Task_StateChanged.
         task.StateChanged -= Task_StateChanged;
         task.State = MeasurementTaskState.HardwareSampling;
         task.StateChanged += Task_StateChanged;
         // Another subscriber may have moved the task on during the assignment. The handler is
         // then called by hand, so the entry added above is removed according to the new state.
         if (task.State != MeasurementTaskState.HardwareSampling)
         {
            if (ActiveTasks.Any(t => t.Task == task))
            {
               Task_StateChanged(task, new ValueChangedEventArgs<MeasurementTaskState>(task.State, MeasurementTaskState.HardwareSampling));
            }
            return;
         }
         while (samplesDone < targetSampleCount)
         {
            configuration.CommandTime = (uint)Math.Min(configuration.MaxCommandTime, targetSampleCount - samplesDone);
            Log.Write(() => string.Format(LogMessages.PreparingTask, configuration.CommandIndex), logSource, LogLevel.Trace, this);
            // Only commands after the first wait here; the first was already counted in
            // ActiveTasks above.
            isWaitingForHardware = samplesDone != 0;
            // Flushes while waiting, so the engine can process commands and state reports can free
            // entries. The wait ends early if the task leaves HardwareSampling.
            while (samplesDone > 0 && ActiveTasks.Count >= HardwareBufferSize && task.State == MeasurementTaskState.HardwareSampling)
            {
               TaskHandler.Engine.FlushMeasureCommands();
               await ThreadTools.WaitDefaultAsync().ConfigureAwait(false);
            }
            isWaitingForHardware = false;
            if (task.State == MeasurementTaskState.Canceled || task.MeasurementSuite.State != MeasurementSuiteState.Active || TaskHandler.Engine.CancellationToken.IsCancellationRequested || !TaskHandler.Engine.IsActive) { break; }
            var commandDefinition = targetSampleCount == configuration.CommandTime ? configuration : configuration.Clone(null, samplesDone + configuration.CommandTime);
            // The first command already has its entry. In its place a settling command may be sent
            // ahead of it.
            if (samplesDone > 0) { ActiveTasks.Enqueue((task, commandDefinition)); }
            else { SendDelayIfRequired(task, commandDefinition); }
            Log.Write(() => string.Format(LogMessages.SendingTask, commandDefinition.CommandIndex, commandDefinition.CommandTime, task.Frequency), logSource, LogLevel.Debug, this);
            TaskHandler.Engine.SendMeasureCommand(commandDefinition, task);
            samplesDone += commandDefinition.CommandTime;
         }
      }
   }

   /// <summary>
   /// Before the first command of a task, may send one settling command to the engine, with
   /// InvalidCommandIndex and the new settings. It compares against the engine's last queued
   /// command, and sends nothing when there is none.
   /// </summary>
   protected void SendDelayIfRequired(MeasurementTask task, BaseEngine.Engine.Interfaces.ICommandDefinition configuration)
   {
      var prev = TaskHandler.Engine.LastCommandQueued;
      if (TaskHandler.Engine.IsSourcePowerOnDelayRequired && prev != null)
      {
         if ((configuration as BaseEngine.Engine.Interfaces.IUsbChipCommandDefinition)?.DdsPowerOn == true)
         {
            // The source is being switched on. The settling command runs about 1 ms, ceil(fs/1000)
            // samples, with attenuator value 7, and the attenuator check below is skipped.
            if ((prev as BaseEngine.Engine.Interfaces.IUsbChipCommandDefinition)?.DdsPowerOn == false || prev.CommandIndex == CommonDefinitions.SourceOffCommandIndex)
            {
               var useCommand = configuration.Clone();
               useCommand.SourceAttenuator = 7;
               useCommand.CommandIndex = CommonDefinitions.InvalidCommandIndex;
               var sourcePowerOnTime = Convert.ToUInt16(Math.Ceiling(0.001 * task.FrequencyConfiguration.AdcSamplingFrequency) * 1.0);
               useCommand.CommandTime = sourcePowerOnTime;
               TaskHandler.Engine.SendMeasureCommand(useCommand, task);
               return;
            }
         }
      }

      if (TaskHandler.Engine.IsSourceAttenuatorChangeDelayRequired)
      {
         // Applies only when the DDS DAC level drops.
         if (prev != null && prev.SourceDdsDacSignalLevel > configuration.SourceDdsDacSignalLevel)
         {
            // Bits 1, 2 and 4 are tested in that order, and only the first bit found set before
            // and cleared now produces a command. For example, attenuator 3 followed by 2 clears
            // bit 1. The old attenuator is then held for half of ceil(fs/1000) samples.
            // Convert.ToUInt16 rounds halves to even, so 25 × 0.5 gives 12.
            if ((prev.SourceAttenuator & 1) != 0 && (configuration.SourceAttenuator & 1) == 0)
            {
               var useCommand = configuration.Clone();
               useCommand.SourceAttenuator = prev.SourceAttenuator;
               useCommand.CommandIndex = CommonDefinitions.InvalidCommandIndex;
               var sourcePowerOnTime = Convert.ToUInt16(Math.Ceiling(0.001 * task.FrequencyConfiguration.AdcSamplingFrequency) * 0.5);
               useCommand.CommandTime = sourcePowerOnTime;
               TaskHandler.Engine.SendMeasureCommand(useCommand, task);
            }
            else if ((prev.SourceAttenuator & 2) != 0 && (configuration.SourceAttenuator & 2) == 0)
            {
               var useCommand = configuration.Clone();
               useCommand.SourceAttenuator = prev.SourceAttenuator;
               useCommand.CommandIndex = CommonDefinitions.InvalidCommandIndex;
               var sourcePowerOnTime = Convert.ToUInt16(Math.Ceiling(0.001 * task.FrequencyConfiguration.AdcSamplingFrequency) * 0.5);
               useCommand.CommandTime = sourcePowerOnTime;
               TaskHandler.Engine.SendMeasureCommand(useCommand, task);
            }
            else if ((prev.SourceAttenuator & 4) != 0 && (configuration.SourceAttenuator & 4) == 0)
            {
               var useCommand = configuration.Clone();
               useCommand.SourceAttenuator = prev.SourceAttenuator;
               useCommand.CommandIndex = CommonDefinitions.InvalidCommandIndex;
               var sourcePowerOnTime = Convert.ToUInt16(Math.Ceiling(0.001 * task.FrequencyConfiguration.AdcSamplingFrequency) * 0.5);
               useCommand.CommandTime = sourcePowerOnTime;
               TaskHandler.Engine.SendMeasureCommand(useCommand, task);
            }
         }
      }
   }

   /// <summary>
   /// Full is reported one below QueueSize; a QueueSize of 16 reports full at 15 pending tasks.
   /// </summary>
   private void UpdateQueueState(int preBufferCount)
   {
      if (PreBufferQueue.IsEmpty)
      {
         State = MeasurementQueueState.PreBufferEmpty;
      }
      else
      {
         if (preBufferCount >= QueueSize - 1)
         {
            State = MeasurementQueueState.PreBufferFull;
         }
         else
         {
            State = MeasurementQueueState.PreBufferQueueing;
         }
      }
   }

   /// <summary>
   /// Only New tasks are queued. Canceled tasks are ignored, and any other state throws.
   /// </summary>
   public void Add(MeasurementTask task)
   {
      switch (task.State)
      {
         case MeasurementTaskState.New:
            // The state is set before the task is enqueued and subscribed, so Task_StateChanged
            // does not see this transition.
            task.State = MeasurementTaskState.InMeasurementQueue;
            TaskHandler.DeviceCalibration?.ApplySourceCalibration(task);
            PreBufferQueue.Enqueue(task);
            task.StateChanged += Task_StateChanged;
            // Starts a transfer without awaiting it. Concurrent calls are serialized by
            // transferTaskLock.
            _ = ProcessQueueAsync();
            break;
         case MeasurementTaskState.Canceled:
            break;
         default:
            throw new InvalidMeasurementTaskStateException();
      }
   }

   /// <summary>
   /// Loops until a transfer attempt leaves PreBufferQueue empty, because State changes only in
   /// ProcessQueueAsync and Clear. On cancellation it cancels everything still queued.
   /// </summary>
   public async Task FlushAsync()
   {
      while (State != MeasurementQueueState.PreBufferEmpty && !TaskHandler.Engine.CancellationTokenSource.IsCancellationRequested)
      {
         ThreadTools.WaitOne();
         await ProcessQueueAsync().ConfigureAwait(false);
      }
      if (TaskHandler.Engine.CancellationTokenSource.IsCancellationRequested) { Clear(); }
   }

   [ExcludeFromCodeCoverage]
   public void Clear()
   {
      while (PreBufferQueue.TryDequeue(out var task))
      {
         task.StateChanged -= Task_StateChanged;
         task.State = MeasurementTaskState.Canceled;
      }

      while (ActiveTasks.TryDequeue(out var t))
      {
         var (task, _) = t;
         task.StateChanged -= Task_StateChanged;
         task.State = MeasurementTaskState.Canceled;
      }

      // The next transfer again gets the 10 extra samples of a first command.
      isFirstCommand = true;
      TaskHandler.Engine.TasksWaitingForSamples.Clear();
      State = MeasurementQueueState.PreBufferEmpty;
   }
}
