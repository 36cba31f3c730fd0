/*
 * Runs one kind of measurement sweep and keeps its settings and state. A list of measurement
 * frequencies becomes read-only device configurations, which may carry per-point level, bandwidth
 * and attenuation shaping. These are enqueued into a shared measurement task handler, and results
 * are stored by frequency as the handler raises TaskDone. Execute makes the suite Active and runs
 * RunTestAsync once or in a continuous loop. Stop, Pause, Resume, the watchdog and the error
 * handlers move it through Stopping, Pausing, Paused and Recovering. SequenceNumber is raised on
 * every sweep preparation and tags each task, so results from an older configuration are dropped.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Nito.AsyncEx;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Calibration.Serialization;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.BaseMidLayer.Measurement;

/// <summary>
/// Base class for all types of measurement classes, where each measurement class represents a measurement type (e.g. Bode, Spectrum, Return Loss, ...).
/// </summary>
/// <typeparam name="TDeviceConfiguration">Device configuration type</typeparam>
/// <typeparam name="TResult">Measurement result type</typeparam>
public abstract partial class MeasurementSuiteBase<TDeviceConfiguration, TResult> : IMeasurementSuite<TDeviceConfiguration, TResult>
   where TDeviceConfiguration : class, IDeviceConfiguration
{
   //Exclusive access for Execute and other public methods of suite
   public object ExecutionLock { get; } = new();
   /// <summary>
   /// Taken by StopMeasuringAsync so that concurrent Stop, Pause and recovery requests run their
   /// cancel, clear and end-command sequence one after another instead of interleaving.
   /// </summary>
   public AsyncLock StopLock { get; } = new();
   /// <summary>
   /// Created in the constructor only when running on Windows, so every use below is guarded by the
   /// same OSPlatform check.
   /// </summary>
   private readonly SystemTimerManager systemTimerManager;
   /// <summary>
   /// Resolution read once from SystemTimerManager.QueryCurrentResolution and requested again
   /// whenever the suite becomes Active or a new pass of RunTestAsync begins.
   /// </summary>
   private readonly double            maxSystemTimerResolution;
   private readonly string logSource;
   private readonly IMeasurementTaskHandler measurementTaskHandler;

   /// <summary>
   /// Set back to zero when a task completes, when Execute starts and when a reconfiguration
   /// triggers ResetAndContinue. In this class it is only read, as errorCount + 1, to number
   /// recovery attempts in log messages.
   /// </summary>
   private int            errorCount     = 0;
   /// <summary>
   /// Read by the run loops, WaitForQueueSlotAsync and the error handlers. While it is true, no new
   /// task is enqueued, the continuous loop keeps running, and global errors do not lead to a Stop.
   /// </summary>
   private bool           isInResetAndContinue;
   /// <summary>
   /// Token source re-armed by CreateWatchdog after every enqueued and every completed task. When
   /// its deadline passes without being pushed out again, OnWatchdogElapsedAsync checks the engine.
   /// </summary>
   private CancellationTokenSource? watchdog;
   /// <summary>
   /// Kept locally because the queue may drop the task before its subtasks are processed.
   /// ResumeTestAsync passes it to measurementTaskHandler.ResetAsync.
   /// </summary>
   private MeasurementTask? lastCompletedTask;
   /// <summary>
   /// Shaping that PrepareShapedSettings last applied. ConfigureSweep and ConfigureCustomSweep
   /// reuse it when keepShaping is true.
   /// </summary>
   private ShapedSettings?  lastShapedSettings;
   /// <summary>
   /// Shaping exactly as a caller passed it, unless keepShaping was set. It is used to rebuild the
   /// sweep after a calibration finishes, in Clone, and again when SourceLevel changes.
   /// </summary>
   private ShapedSettings?  rawShapedSettings;
   /// <summary>
   /// Sample count reported by the handler for the whole sweep. Together with
   /// openMeasurementSamples it yields CurrentProgress: with 10000 total and 2500 open, progress is
   /// 100 * 7500 / 10000 = 75 %.
   /// </summary>
   private double totalMeasurementSamples;
   /// <summary>
   /// Samples still outstanding in the current pass. TaskDone subtracts each finished task's
   /// received and settling samples, and it is reset to the total when index 0 completes.
   /// </summary>
   private double openMeasurementSamples;

   #region PropertyChanged
   /// <summary>
   /// Built first in the constructor, because every property setter raises its notification through
   /// OnPropertyChanged, which uses this object.
   /// </summary>
   public   GlobalPropertyChangedEvent PropertyChangedWithPriority { get; }
   private  PropertyChangedEventHandler?    propertyChanged;
   public event PropertyChangedEventHandler? PropertyChanged
   {
      // Adds a handler only if that delegate is not already in the invocation list. A handler that
      // subscribes repeatedly therefore still receives one notification per change.
      add
      {
         if (propertyChanged is null || !propertyChanged.GetInvocationList().Contains(value))
            propertyChanged += value;
      }
      remove => propertyChanged -= value;
   }
   #endregion

   /// <summary>
   /// Fresh per instance. The handler and each CalibrationBase use it to key precalculated
   /// correction values and interpolation state, and Dispose uses it to remove the suite from both.
   /// </summary>
   public Guid Id
   {
      get;
      set
      {
         if (field == value)
            return;
         field = value;
         OnPropertyChanged(nameof(Id));
      }
   } = Guid.NewGuid();

   public MeasurementMode MeasurementMode
   {
      // Changing the mode does not by itself refresh the two attribute properties below;
      // UpdateMeasurementModeAttributes reads them from the current mode.
      get;
      protected set
      {
         if (field == value)
            return;
         field = value;
         OnPropertyChanged(nameof(MeasurementMode));
      }
   }

   public virtual ChannelConfigurationAttribute? MeasurementModeChannelConfiguration
   {
      get;
      protected set
      {
         if (Equals(field, value))
            return;
         field = value;
         OnPropertyChanged(nameof(MeasurementModeChannelConfiguration));
      }
   }

   public virtual CalibrationConfigurationAttribute? MeasurementModeCalibrationConfiguration
   {
      get;
      protected set
      {
         if (Equals(field, value))
            return;
         field = value;
         OnPropertyChanged(nameof(MeasurementModeCalibrationConfiguration));
      }
   }

   public event EventHandler<AuxiliaryMeasurementReadyEventArgs>? AuxiliaryMeasurementReady;

   /// <summary>
   /// Incremented by PrepareSweepAsync on every sweep configuration. TaskDone and the taskDone
   /// block ignore any task whose number differs, so late results from a previous sweep never reach
   /// Results.
   /// </summary>
   public int SequenceNumber
   {
      get;
      set
      {
         if (field == value)
            return;
         field = value;
         OnPropertyChanged(nameof(SequenceNumber));
      }
   } = 0;

   private  MeasurementSuiteState state = MeasurementSuiteState.Stopped;
   public virtual MeasurementSuiteState State
   {
      get => state;
      // The setter does more than store the value. Entering Active registers the suite in the
      // handler's ActiveSuites and, on Windows, raises the system timer resolution. Any other
      // state removes the suite and releases the timer.
      protected set
      {
         if (state == value)
            return;

         if (state == value) // Avoid events on rapid state switching, which should never happen...
            return;

         MeasurementSuiteState oldState = state;
         state = value;
         OnPropertyChanged(nameof(State));

         // When CommonExtensions.IsDebug is set, the current stack trace is attached as an
         // exception so that the caller that switched the state can be seen in the log.
         Log.Write(() =>  $"{nameof(MeasurementSuiteState)} @ {MeasurementMode}/{Id}: {state}", logSource, sender: this, exception: CommonExtensions.IsDebug ? new Exception(Environment.StackTrace) : null);
         if (state == MeasurementSuiteState.Active)
         {
            // Execute and PerformAuxiliaryMeasurement check ActiveSuites to refuse a start while
            // another suite is running, so this registration is what makes the engine exclusive.
            if (!measurementTaskHandler.ActiveSuites.Contains(this)) 
               measurementTaskHandler.ActiveSuites.Add(this);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
               systemTimerManager.SetSystemTimer(maxSystemTimerResolution); // enables precise sleep and co. on windows

         }
         else
         {
            if (measurementTaskHandler.ActiveSuites.Contains(this)) 
               measurementTaskHandler.ActiveSuites.Remove(this);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
               systemTimerManager.ReleaseSystemTimer();
         }
         // Raised last, after ActiveSuites and the timer are updated, so subscribers see the
         // suite's registration already matching the new state.
         StateChanged?.Invoke(this, new ValueChangedEventArgs<MeasurementSuiteState>(state, oldState));
      }
   }

   public TimeSpan WatchdogInterval
   {
      get;
      // Watchdog timeout; CreateWatchdog adds DeviceConfiguration.DutDelay to it as milliseconds.
      // With 5 s and a DutDelay of 200 the deadline is 5200 ms after the last enqueue or
      // completion.
      set
      {
         if (TimeSpan.Equals(field, value))
            return;
         field = value;
         OnPropertyChanged(nameof(WatchdogInterval));
      }
   } = CommonDefinitions.MainWatchdogInterval;

   public event EventHandler<ValueChangedEventArgs<MeasurementSuiteState>>? StateChanged;
   public event EventHandler<NotifyCollectionChangedEventArgs>? PreProcessorsChanged;
   public event EventHandler<NotifyCollectionChangedEventArgs>? PostProcessorsChanged;
   public event EventHandler<EventArgs<MeasurementTask>>? NewResultAvailable;
   public event EventHandler<EventArgs<MeasurementTask>>? PhaseShiftErrorDetected;

   /// <summary>
   /// True if already configured, otherwise false
   /// </summary>
   public virtual bool IsConfigured => MeasurementPoints.Count > 0;

   /// <summary>
   /// Current progress in percent
   /// </summary>
   public double CurrentProgress
   {
      // Written by the taskDone block after each accepted result, and set to 0 by Execute.
      get;
      set
      {
         if (field == value)
            return;
         field = value;
         OnPropertyChanged(nameof(CurrentProgress));
      }
   }

   /// <summary>
   /// True once there are at least as many results as points and at least one point. Results are
   /// keyed by frequency, so a repeated frequency overwrites its earlier entry instead of adding a
   /// new one.
   /// </summary>
   public virtual bool IsComplete => Results is not null && MeasurementPoints is not null && Results.Count >= MeasurementPoints.Count && MeasurementPoints.Count > 0;
   public SourceMode SourceMode
   {
      get;
      [ExcludeFromCodeCoverage]
      set
      {
         if (field == value)
            return;
         field = value;
         OnPropertyChanged(nameof(SourceMode));
      }
   }

   /// <summary>
   /// When true, corrupt sample blocks and missing-sample errors while Active trigger
   /// ResetAndContinue. When false, a corrupt block stops the suite, and global errors from the
   /// suite's engine are only marked handled.
   /// </summary>
   public bool AutoHandleErrors
   {
      get;
      [ExcludeFromCodeCoverage]
      set
      {
         if (field == value)
            return;
         field = value;
         OnPropertyChanged(nameof(AutoHandleErrors));
      }
   }

   public bool CanMeasureReflection
   {
      get;
      set
      {
         if (field == value)
            return;
         field = value;
         OnPropertyChanged(nameof(CanMeasureReflection));
      }
   }

   public ReceiverBandwidth MaxBandwidth => measurementTaskHandler.MaxBandwidth;
   public ReceiverBandwidth MinBandwidth => measurementTaskHandler.MinBandwidth;
   /// <summary>
   /// Frequency and output-level limits come from the handler. CheckSweepLimits and
   /// PrepareShapedSettings read them by key, which throws if a key is absent.
   /// </summary>
   public ReadOnlyDictionary<MinMaxValue, double> MinMaxValues => measurementTaskHandler.MinMaxValues.AsReadOnly();

   /// <summary>
   /// If true, the watchdog is enabled for this suite.
   /// </summary>
   public bool EnableWatchDog
   {
      // Both this flag and the static MeasurementTaskHandler.EnableWatchDog must be true for
      // CreateWatchdog to arm a timer and for an elapsed timer to act.
      get;
      set
      {
         if (field == value)
            return;
         field = value;
         OnPropertyChanged(nameof(EnableWatchDog));
      }
   } = true;

   /// <summary>
   /// Measurement task handler for queue and engine access.
   /// </summary>
   public virtual IMeasurementTaskHandler MeasurementTaskHandler => measurementTaskHandler;

   /// <summary>
   /// Rx buffer factor for the device configuration. Used to speed up the measurement by reducing the size of the engines rx buffers.
   /// </summary>
   public int RxBufferFactor => measurementTaskHandler.RxBufferFactor;

   /// <summary>
   /// Serial number of the device configuration.
   /// </summary>
   public string SerialNumber => measurementTaskHandler.SerialNumber;

   /*
    * These observable collections may not be implemented by derived classes or should at least be manipulated from the base class only,
    * to prevent synchronization errors. Derived classes should take care when (actively!!)manipulating the collections.
    */

   public ObservableCollection<ICalibration> Calibrations
   {
      // Built by PrepareCalibrations in the constructor. Additions are watched by
      // Calibrations_CollectionChanged so that new calibrations get correction values for the
      // current points.
      get;
      [ExcludeFromCodeCoverage]
      protected set
      {
         if (Equals(field, value))
            return;
         field = value;
         OnPropertyChanged(nameof(Calibrations));
      }
   }

   public IReadOnlyCollection<ITaskProcessor> PreProcessors
   {
      // Replaced as a whole new list by AddPreProcessor and RemovePreProcessor, so a reader
      // holding the old reference keeps an unchanged snapshot.
      get;
      [ExcludeFromCodeCoverage]
      protected set
      {
         if (Equals(field, value))
            return;
         field = value;
         OnPropertyChanged(nameof(PreProcessors));
      }
   }

   public IReadOnlyCollection<ITaskProcessor> PostProcessors
   {
      get;
      [ExcludeFromCodeCoverage]
      protected set
      {
         if (Equals(field, value))
            return;
         field = value;
         OnPropertyChanged(nameof(PostProcessors));
      }
   }

   internal bool CheckIsInitialized
   {
      // When true, Execute first waits for the handler to report IsInitialized and throws if it
      // does not within ten hardware timeouts.
      get;
      set
      {
         if (field == value)
            return;
         field = value;
         OnPropertyChanged(nameof(CheckIsInitialized));
      }
   } = true; //only set to false for special cases, should otherwise always be true

   /// <summary>
   /// Maximum measurement frequency for the current sweep configuration.
   /// </summary>
   public double MaxFrequency
   {
      // Set by PrepareSweepAsync to the largest measurement point, whatever the sweep direction.
      get;
      protected set
      {
         if (field == value)
            return;
         field = value;
         OnPropertyChanged(nameof(MaxFrequency));
      }
   }

   /// <summary>
   /// Minimum measurement frequency for the current sweep configuration.
   /// </summary>
   public double MinFrequency
   {
      // Set by PrepareSweepAsync to the smallest measurement point.
      get;
      protected set
      {
         if (field == value)
            return;
         field = value;
         OnPropertyChanged(nameof(MinFrequency));
      }
   }

   public virtual ImmutableList<double> MeasurementPoints
   {
      // IsConfigured and IsComplete are derived from this list, so the setter raises notifications
      // for them as well.
      get;
      [ExcludeFromCodeCoverage]
      protected set
      {
         if (Equals(field, value))
            return;
         field = value;
         OnPropertyChanged(nameof(IsConfigured));
         OnPropertyChanged(nameof(IsComplete));
         OnPropertyChanged(nameof(MeasurementPoints));
      }
   } = ImmutableList<double>.Empty;
   public virtual SweepMode SweepMode
   {
      // Linear after Reset. ConfigureSweep copies it from the sweep settings, and
      // ConfigureCustomSweep always sets Custom.
      get;
      [ExcludeFromCodeCoverage]
      protected set
      {
         if (field == value)
            return;
         field = value;
         OnPropertyChanged(nameof(SweepMode));
      }
   }

   public virtual SweepDirection SweepDirection
   {
      // Fixed for a single point, Ascending or Descending for a linear or log sweep, and Mixed for
      // custom points unless CheckCustomMeasurementPoints finds them monotonic.
      get;
      protected set
      {
         if (field == value)
            return;
         field = value;
         OnPropertyChanged(nameof(SweepDirection));
      }
   }

   public virtual TDeviceConfiguration DeviceConfiguration
   {
      // Replaced by Reset. Its PropertyChanged is hooked to DeviceConfiguration_PropertyChanged,
      // so edits to it can recompute times, shaping or corrections and trigger ResetAndContinue.
      get;
      [ExcludeFromCodeCoverage]
      protected set
      {
         if (Equals(field, value))
            return;
         field = value;
         OnPropertyChanged(nameof(DeviceConfiguration));
      }
   }

   public virtual CalibrationConfiguration CalibrationConfiguration
   {
      get;
      [ExcludeFromCodeCoverage]
      protected set
      {
         if (Equals(field, value))
            return;
         field = value;
         OnPropertyChanged(nameof(CalibrationConfiguration));
      }
   }

   public virtual ResultsConfiguration ResultsConfiguration
   {
      get;
      [ExcludeFromCodeCoverage]
      protected set
      {
         if (Equals(field, value))
            return;
         field = value;
         OnPropertyChanged(nameof(ResultsConfiguration));
      }
   }

   /// <summary>
   /// Level in V (Vpp) for the current sweep configuration.
   /// </summary>
   public virtual ImmutableDictionary<double, double>? ShapedLevel
   {
      // Keyed by exact measurement frequency. GetLevelShaping indexes it directly, so whenever it
      // is non-empty each point in MeasurementPoints must be a key or a KeyNotFoundException
      // follows.
      get;
      [ExcludeFromCodeCoverage]
      protected internal set
      {
         if (Equals(field, value))
            return;
         field = value;
         OnPropertyChanged(nameof(ShapedLevel));
      }
   }

   /// <summary>
   /// Array of attenuations for the current sweep configuration.
   /// </summary>
   public virtual ImmutableDictionary<Channel, ImmutableDictionary<double, Attenuation>>? ShapedAttenuator
   {
      // Outer key is the channel, inner key the exact measurement frequency. GetAttenuatorShaping
      // looks up each point for every channel present.
      get;
      [ExcludeFromCodeCoverage]
      protected internal set
      {
         if (Equals(field, value))
            return;
         field = value;
         OnPropertyChanged(nameof(ShapedAttenuator));
      }
   }

   /// <summary>
   /// Array of bandwidths for the current sweep configuration.
   /// </summary>
   public virtual ImmutableDictionary<double, ReceiverBandwidth>? ShapedBandwidth
   {
      // Keyed by exact measurement frequency and read by GetBandwidthShaping for each generated
      // device configuration.
      get;
      [ExcludeFromCodeCoverage]
      protected internal set
      {
         if (Equals(field, value))
            return;
         field = value;
         OnPropertyChanged(nameof(ShapedBandwidth));
      }
   }

   private readonly SemaphoreSlim         recoveryLock        = new (1, 1);
   /// <summary>
   /// Index of the last point enqueued in the current pass; -1 before the first. RunTestAsync
   /// pre-increments it, so the first enqueued index is 0.
   /// </summary>
   private          int                   currentIndex        = -1;
   /// <summary>
   /// Index of the last point whose task completed. RunTestAsync loops until it reaches the last
   /// index, and UpdateOpenMeasurementTimeAsync counts the remaining points from the next one.
   /// </summary>
   private          int                   lastCompletedIndex  = -1;
   /// <summary>
   /// ReconfigureMeasurementSettings reads it to exempt low frequencies from the wide-bandwidth
   /// skip rule; RunTestAsync resets it to -1.
   /// </summary>
   private          double                lastCompletedFrequency    = -1.0;
   //used for dynamically adjusting the watchdog timeout
   private          ReceiverBandwidth     oldBandwidth        = ReceiverBandwidth.kHz5;

   /// <summary>
   /// Replaced, not cleared, by ResetResults. Entries are keyed by frequency and filled by TaskDone
   /// from GetResult.
   /// </summary>
   private ResultsCollectionBase<TResult> results;
   private ConcurrentDictionary<double, MeasurementInputLevel> inputLevel;

   /// <summary>
   /// Dictionary containing the measurement results.
   /// </summary>
   public virtual IReadOnlyDictionary<double, TResult> Results => results.AsReadOnly();

   /// <summary>
   /// Number of measured values.
   /// </summary>
   public virtual int ResultsCount => results.Count;

   /// <summary>
   /// Input level reported by each completed task, stored under the same frequency key as its
   /// result.
   /// </summary>
   public virtual IReadOnlyDictionary<double, MeasurementInputLevel> InputLevel => inputLevel.AsReadOnly();

   /// <summary>
   /// Delegate property that converts API level values to V (Vpp).
   /// </summary>
   protected Func<double, double>? ShapedLevelToVppConverter
   {
      // Stored from the shaped settings by PrepareShapedSettings; null when the settings carry no
      // converter.
      get;
      [ExcludeFromCodeCoverage]
      set
      {
         if (Equals(field, value))
            return;
         field = value;
         OnPropertyChanged(nameof(ShapedLevelToVppConverter));
      }
   }

   #region Constructor, destructor and dispose
   /// <summary>
   /// Base constructor of measurement suite. Prepares device configuration, processing queues, calibrations, and initializes.  
   /// </summary>
   /// <param name="measurementTaskHandler">A measurement task handler that serves io.</param>
   protected MeasurementSuiteBase(IMeasurementTaskHandler measurementTaskHandler)
   {
      // Must come first: the property assignments that follow raise notifications through it.
      PropertyChangedWithPriority = new GlobalPropertyChangedEvent(this);
      SourceMode = SourceMode.AutoOff;
      AutoHandleErrors = true;
      CanMeasureReflection = false;

      // The action block must exist before TaskDone is subscribed, because TaskHandler_TaskDone
      // posts into it.
      PrepareTaskHandlingActionBlocks();

      // Assigned before SerialNumber is read for logSource and before Reset, PrepareQueues and
      // ResetInterpolation, which all go through the handler.
      this.measurementTaskHandler = measurementTaskHandler;
      this.measurementTaskHandler.PhaseShiftErrorDetected += TaskHandler_PhaseShiftErrorDetected;
      this.measurementTaskHandler.TaskDone += TaskHandler_TaskDone;
      this.measurementTaskHandler.CorruptSampleBlock += TaskHandler_CorruptSampleBlock;
      this.measurementTaskHandler.IsHardwareReadyChanged += TaskHandler_IsHardwareReadyChanged;
      this.measurementTaskHandler.AuxiliaryMeasurementReady += TaskHandler_AuxiliaryMeasurementReady;
      this.measurementTaskHandler.CalibrationFinished += TaskHandler_CalibrationFinished;

      logSource = "Measurement Suite [" + SerialNumber + "]";

      // Calibrations must exist before ResetInterpolation and UpdateMeasurementModeAttributes
      // iterate or change them.
      PrepareQueues();  // sets calibrations etc, initialize the dictionaries etc.
      Reset();          // sweep properties
      ResetInterpolation();
      ResetResults();

      UpdateMeasurementModeAttributes();

      // Subscribed to the global engine and mid-layer error events; GlobalErrorHandler_Exception
      // filters for this suite's own handler, queue and engine.
      VnaErrorHandler.EngineException   += GlobalErrorHandler_Exception;
      VnaErrorHandler.MidLayerException += GlobalErrorHandler_Exception;

      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
         systemTimerManager = new SystemTimerManager("SolbeLorSystemTimerManager");

         (_, maxSystemTimerResolution, _) = SystemTimerManager.QueryCurrentResolution();
      }
   }

   /// <summary>
   /// A finalized suite still unhooks itself from the global error events and the handler through
   /// Dispose(false).
   /// </summary>
   ~MeasurementSuiteBase() => Dispose(false);

   /// <summary>
   /// Reads the channel and calibration attributes of the current MeasurementMode. When the
   /// calibration attribute marks impedance, a ClearResultsCalibration is added if none is present.
   /// Otherwise every ClearResultsCalibration is removed one by one. If Calibrations is null, both
   /// comparisons are false and nothing changes.
   /// </summary>
   protected void UpdateMeasurementModeAttributes()
   {
      MeasurementModeChannelConfiguration = MeasurementMode.GetAttribute<ChannelConfigurationAttribute>();
      MeasurementModeCalibrationConfiguration = MeasurementMode.GetAttribute<CalibrationConfigurationAttribute>();

      if (MeasurementModeCalibrationConfiguration.Impedance == true)
      {
         if (Calibrations?.OfType<ClearResultsCalibration>().Any() == false)
            Calibrations.Add(new ClearResultsCalibration());
      }
      else
         while (Calibrations?.OfType<ClearResultsCalibration>().Any() == true)
            Calibrations.Remove(Calibrations.OfType<ClearResultsCalibration>().First());
   }
   #endregion

   #region Task done event handling and watchdogs
   private void TaskHandler_TaskDone(object? sender, EventArgs<MeasurementTask> e)
   {
      // Runs for every task the handler finishes, including tasks of other suites. The error count
      // and the watchdog deadline are therefore reset before the ownership filter below.
      errorCount = 0;
      CreateWatchdog();
      MeasurementTask task = e.Value;

      // Drops tasks of another suite and tasks tagged with an older SequenceNumber.
      if (task.MeasurementSuite != this || task.SequenceNumber != SequenceNumber)
         return;

      double frequency = task.DeviceConfiguration.Frequency;
      Log.Write(() => string.Format(LogMessages.TaskDone, frequency, task.Definition?.CommandIndex ?? -1), logSource, sender: this);
      results[frequency] = GetResult(task);
      inputLevel[frequency] = task.InputLevel;

      lastCompletedFrequency = frequency; //used when resuming
      lastCompletedTask = task; //task can be deleted in the queue before all subtasks are processed so we store it locally
      // Searches from just past the previous completion, so a list with a repeated frequency maps
      // each completion to its next occurrence. With points [1000, 2000, 3000] and
      // lastCompletedIndex 0, frequency 2000 is found at 1.
      lastCompletedIndex = MeasurementPoints.IndexOf(frequency, lastCompletedIndex + 1);

      // A fresh pass starting at 1000 after lastCompletedIndex 2 searches from index 3 and misses.
      // The full search then finds index 0.
      if (lastCompletedIndex < 0) //frequency index miss-match, try to find the right index by removing boundaries 
         lastCompletedIndex = MeasurementPoints.IndexOf(frequency);

      task.TaskIndex = lastCompletedIndex;

      // Completion of the first point starts a new pass, so the outstanding sample count is
      // refilled from the total and progress restarts from zero.
      if (lastCompletedIndex is 0)
         openMeasurementSamples = totalMeasurementSamples;

      // Both measured and settling samples count toward progress. A linked task's samples are
      // subtracted too, because the handler reports them as one completion.
      openMeasurementSamples -= task.ReceivedSamplesCount + task.ReceivedSettlingSamplesCount;
      if (task.LinkedTask != null)
         openMeasurementSamples -=  task.LinkedTask.ReceivedSamplesCount + task.LinkedTask.ReceivedSettlingSamplesCount;

      // The block raises NewResultAvailable on its own single-threaded worker, so subscribers do
      // not run on the handler's completion thread.
      taskDone.Post(e.Value);
   }

   /// <summary>
   /// Forwarded with this suite as sender; RaiseAsync is used, so the handler's thread does not
   /// wait for subscribers.
   /// </summary>
   private void TaskHandler_PhaseShiftErrorDetected(object? sender, EventArgs<MeasurementTask> e) => PhaseShiftErrorDetected?.RaiseAsync(this, e.Value);

   private void TaskHandler_IsHardwareReadyChanged(object? sender, EventArgs eventArgs)
   {
      // A null handler compares as not equal to NotReady and is treated as ready.
      bool isHardwareReady = measurementTaskHandler?.IsHardwareReady != HardwareReady.NotReady;

      if (!isHardwareReady)
         State = MeasurementSuiteState.Stopped;
   }

   private void TaskHandler_CalibrationFinished(object? sender, EventArgs e)
   {
      // Without points there is no sweep to rebuild.
      if (isDisposed || MeasurementPoints is null || MeasurementPoints.IsEmpty)
         return;

      // Rebuilds shaping from the settings the caller originally gave. When rawShapedSettings is
      // null, every argument is null.
      ShapedSettings? rawSettings = new (shapedLevel: rawShapedSettings?.ShapedLevel,
                                         shapedLevelToVppConverter: rawShapedSettings?.ShapedLevelToVppConverter,
                                         shapedAttenuator: rawShapedSettings?.ShapedAttenuator,
                                         shapedBandwidth: rawShapedSettings?.ShapedBandwidth);
      if (SweepMode is SweepMode.Custom)
      {
         // Custom points are reapplied as they are. ConfigureCustomSweep throws unless the suite
         // is already stopped.
         ConfigureCustomSweep(MeasurementPoints, rawSettings, keepShaping: false);
         return;
      }

      // Linear and log sweeps are rebuilt from first point, last point and count. A descending 10
      // kHz to 1 kHz sweep of 10 points therefore comes back in the same direction. ConfigureSweep
      // stops a running suite first.
      ConfigureSweep(new FrequencySweepSettings(MeasurementPoints.First(), MeasurementPoints.Last(), MeasurementPoints.Count, SweepMode), rawSettings, keepShaping: false);
   }

   private void TaskHandler_AuxiliaryMeasurementReady(object? s, SolbeLor.BaseEngine.Engine.AuxiliaryMeasurementReadyEventArgs e) => AuxiliaryMeasurementReady?.Invoke(this, e);

   private void PrepareTaskHandlingActionBlocks()
   {
      // Re-checks ownership and sequence because the sweep may be reconfigured between posting and
      // processing.
      taskDone = new ActionBlock<MeasurementTask>(task =>
      {
         try
         {
            if (task.MeasurementSuite != this || task.SequenceNumber != SequenceNumber)
               return;
            // Uses the counters TaskDone updated just before posting.
            CurrentProgress = 100.0 * (totalMeasurementSamples - openMeasurementSamples) / totalMeasurementSamples;

            NewResultAvailable?.Invoke(this, new EventArgs<MeasurementTask>(task));
         }
         catch (Exception exception)
         {
            // Any exception from a subscriber is logged as a warning instead of escaping, because
            // an ActionBlock stops accepting items once its delegate throws.
            Log.Write(() => Exceptions.UnhandledException, logSource, LogLevel.Warning, sender: this, exception: exception);
         }
      }, new ()
      {
         MaxDegreeOfParallelism = 1
      });
   }

   /// <summary>
   /// Recomputes corrections when a ground loop is reported. If a sweep is running, it either
   /// recovers with ResetAndContinue or stops, depending on AutoHandleErrors. A failure while
   /// stopping goes to VnaErrorHandler.OnMidLayerException instead of propagating into the
   /// handler's event.
   /// </summary>
   [ExcludeFromCodeCoverage]
   private void TaskHandler_CorruptSampleBlock(object? sender, CorruptSampleBlockEventArgs e)
   {
      //Calibration is not valid anymore. Can be caused either by ground loop detection further reducing bandwidth
      if (e.Reason is CorruptSampleBlockReason.GroundLoopDetected)
         PrecalculateMeasurementPointsCorrectionValues();

      if (State != MeasurementSuiteState.Stopped)
      {
         if (AutoHandleErrors)
         {
            Log.Write(() => string.Format(LogMessages.FiFoOverflowTryingToRecover, $"{errorCount + 1} @ {e.Reason} [{MeasurementMode}/{Id}]"), logSource, LogLevel.Warning, sender: this);
            ResetAndContinue();
         }
         else
         {
            Log.Write(() => $"{LogMessages.FiFoOverflow} @ {e.Reason} [{MeasurementMode}/{Id}]", logSource, LogLevel.Warning, sender: this);
            try
            {
               Stop();
            }
            catch (Exception exp)
            {
               VnaErrorHandler.OnMidLayerException(this, ExceptionDispatchInfo.Capture(exp));
            }
         }
         return;
      }

      //Measurement sweep not interrupted but FiFo overflow occur anyway. Recalibration required
      Log.Write(() => $"{LogMessages.FifoOverflowOccurred} @ {e.Reason} [{MeasurementMode}/{Id}]", logSource, MeasurementTaskHandler.ActiveSuites.Count > 0 ? LogLevel.Debug : LogLevel.Error, sender: this);// Error if this is the last cal suite
   }
   #endregion
   #region Measurement suite configuration
   /// <summary>
   /// Resets the measurement suite to a valid un-calibrated state.
   /// </summary>
   public virtual void Reset()
   {
      // Leaves the suite unconfigured: no points, linear mode and default device, calibration and
      // results configurations.
      CheckDisposed();
      SweepMode = SweepMode.Linear;
      MeasurementPoints = ImmutableList<double>.Empty;

      // The old configuration is unhooked before it is replaced, so later edits to it can no
      // longer reconfigure this suite.
      if (DeviceConfiguration is not null)// unhook from existing device configuration if any
         ((INotifyPropertyChanged)DeviceConfiguration).PropertyChanged -= DeviceConfiguration_PropertyChanged;

      DeviceConfiguration = CreateDefaultDeviceConfiguration();
      ((INotifyPropertyChanged)DeviceConfiguration).PropertyChanged += DeviceConfiguration_PropertyChanged; //monitor property changes for bandwidth -> settlingTime

      CalibrationConfiguration = CreateDefaultCalibrationConfiguration();
      ResultsConfiguration = CreateDefaultResultsConfiguration();
   }

   public void AddPreProcessor(ITaskProcessor processor)
   {
      // Works on a copy and assigns a new sorted list. OrderBy is stable, so processors with equal
      // Position keep the order they were added in. Adding the same processor twice keeps both
      // entries.
      List<ITaskProcessor> pre = PreProcessors.ToList();
      pre.Add(processor);
      PreProcessors = pre.OrderBy(p => p.Position).ToList();
      PreProcessorsChanged?.Invoke(PreProcessors, new (NotifyCollectionChangedAction.Add, processor));
   }

   public void RemovePreProcessor(ITaskProcessor processor)
   {
      List<ITaskProcessor> pre = PreProcessors.ToList();
      // Removes only the first matching entry. No event is raised when the processor is absent,
      // and no re-sort is needed because removal keeps the order.
      if (!pre.Remove(processor))
         return;

      PreProcessors = pre;
      PreProcessorsChanged?.Invoke(PreProcessors, new (NotifyCollectionChangedAction.Remove, processor));
   }

   public void AddPostProcessor(ITaskProcessor processor)
   {
      // Same copy, add and stable sort by Position as AddPreProcessor, applied to the
      // post-processors.
      List<ITaskProcessor> post = PostProcessors.ToList();
      post.Add(processor);
      PostProcessors = post.OrderBy(p => p.Position).ToList();
      PostProcessorsChanged?.Invoke(PostProcessors, new (NotifyCollectionChangedAction.Add, processor));
   }

   public void RemovePostProcessor(ITaskProcessor processor)
   {
      // Same as RemovePreProcessor: only the first match is removed, and no event is raised when
      // nothing was removed.
      List<ITaskProcessor> post = PostProcessors.ToList();
      if (!post.Remove(processor))
         return;

      PostProcessors = post;
      PostProcessorsChanged?.Invoke(PostProcessors, new (NotifyCollectionChangedAction.Remove, processor));
   }

   public virtual IMeasurementSuite<TDeviceConfiguration> Clone()
   {
      // CreateClonedSuite builds the derived instance. This method then copies the processor lists
      // as new lists that still hold the same processor instances.
      MeasurementSuiteBase<TDeviceConfiguration, TResult> suite = CreateClonedSuite();

      suite.PreProcessors = PreProcessors.ToList().AsReadOnly();
      suite.PostProcessors = PostProcessors.ToList().AsReadOnly();

      // An unconfigured suite is returned without a sweep. This method copies no results.
      if (!IsConfigured)
         return suite;

      // The clone gets the shaping as originally supplied, so it reshapes from its own device
      // configuration instead of copying already generated dictionaries.
      ShapedSettings? settings = new (shapedLevel: rawShapedSettings?.ShapedLevel,
                                      shapedLevelToVppConverter: rawShapedSettings?.ShapedLevelToVppConverter,
                                      shapedAttenuator: rawShapedSettings?.ShapedAttenuator,
                                      shapedBandwidth: rawShapedSettings?.ShapedBandwidth);

      if (SweepMode is SweepMode.Custom)
         suite.ConfigureCustomSweep(MeasurementPoints, settings, keepShaping: false);
      else
         suite.ConfigureSweep(new FrequencySweepSettings(MeasurementPoints.First(),
                                                         MeasurementPoints.Last(),
                                                         MeasurementPoints.Count,
                                                         SweepMode),
                              settings, keepShaping: false);

      return suite;
    }

   /// <summary>
   /// Resumes the measurement based on the last completed measurement point and the current device configuration and measurement settings.
   /// </summary>
   protected void ReconfigureMeasurementSettings(string? propertyName = null)
   {
      // Recovers only while Active and not already resetting. One case is exempt: the previous
      // bandwidth is at least 100 kHz, DutDelay is below 100, and the last completed frequency is
      // not in (0, 100]. Example: kHz100, DutDelay 10 and last frequency 50000 are skipped, but
      // last frequency 50 triggers ResetAndContinue.
      if (State is MeasurementSuiteState.Active && !isInResetAndContinue
          && !(oldBandwidth >= ReceiverBandwidth.kHz100 && DeviceConfiguration.DutDelay < 100 && !(lastCompletedFrequency <= 100 && lastCompletedFrequency > 0)))
      {
         Log.Write(() => LogMessages.ReconfigureMeasurement + " [" + propertyName + "]", logSource, LogLevel.Info, sender: this);
         errorCount = 0;
         ResetAndContinue();
      }

      Log.Write(() => LogMessages.ReconfigureMeasurementSkipped, logSource, sender: this);
   }

   private void DeviceConfiguration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
   {
      // Limits are read once before the clamping below changes the bandwidth.
      ReceiverBandwidth maxBandwidth = MaxBandwidth;
      ReceiverBandwidth minBandwidth = MinBandwidth;

      if (e.PropertyName == nameof(IDeviceConfiguration.Bandwidth))
      {
         // Bandwidth changes sample and settling counts, so the totals behind CurrentProgress are
         // recomputed.
         UpdateOpenMeasurementTimeAsync();
         // An out-of-range bandwidth is written back to the nearest limit. Correction values are
         // recomputed only for an in-range value on a configured suite.
         if (DeviceConfiguration.Bandwidth > maxBandwidth)
            DeviceConfiguration.Bandwidth = maxBandwidth;
         else if (DeviceConfiguration.Bandwidth < minBandwidth)
            DeviceConfiguration.Bandwidth = minBandwidth;
         else if (IsConfigured)
         {
            // Only a concrete MeasurementTaskHandler exposes DeviceCalibration. For any other
            // handler, ch is null and the lifted comparison is false, so nothing is precalculated.
            var ch = measurementTaskHandler as MeasurementTaskHandler;
            if (ch?.DeviceCalibration.MinRFFrequency < ch?.DeviceCalibration.MaxAFFrequency)
            {
               PrecalculateMeasurementPointsCorrectionValues();
            }
         }
      }
      else if (e.PropertyName is (nameof(IDeviceConfiguration.DutDelay))
                              or (nameof(IDeviceConfiguration.HardwareSettlingTimeFactor))
                              or (nameof(IDeviceConfiguration.FilterPeriods))
                              or (nameof(IDeviceConfiguration.TransientFactor))
                              or (nameof(IDeviceConfiguration.DetectorTimeFactor))
                              or (nameof(IPathSwitchSettlingTimeConfiguration.PathSwitchSettlingTime)))
      {
         // Delay, settling, filter, transient, detector and path-switch timing change how many
         // samples each point takes.
         UpdateOpenMeasurementTimeAsync();
      }
      else if (e.PropertyName == nameof(IDeviceConfiguration.SourceLevel))
         PrepareShapedSettings(rawShapedSettings);

      // Every property change reaches this point. ReconfigureMeasurementSettings decides whether a
      // running sweep must restart.
      ReconfigureMeasurementSettings(e.PropertyName);
      // Stored after the reconfiguration check, so that check always sees the bandwidth in force
      // before this change.
      oldBandwidth = DeviceConfiguration.Bandwidth;
   }

   private async Task UpdateOpenMeasurementTimeAsync()
   {
      // Snapshot taken so that both calls work on the same list even if the sweep is reconfigured
      // while awaiting.
      ImmutableList<double> measurementPoints = MeasurementPoints;
      totalMeasurementSamples = await measurementTaskHandler.GetMeasurementTimeAsync(this, 
                                                                                     measurementPoints.Select(GenerateDeviceConfiguration).ToList()).ConfigureAwait(false);

      // With no sweep running, everything is outstanding.
      if (State is MeasurementSuiteState.Stopping or MeasurementSuiteState.Stopped)
         openMeasurementSamples = totalMeasurementSamples;
      else
      {
         // Counts only points after the last completed one. With 100 points and lastCompletedIndex
         // 39, GetRange(40, 60) covers indices 40 to 99.
         List<IReadOnlyDeviceConfiguration>? remainingDeviceConfigurations = measurementPoints
            .GetRange(lastCompletedIndex + 1, measurementPoints.Count - (lastCompletedIndex + 1))
            .Select(GenerateDeviceConfiguration)
            .ToList();

         openMeasurementSamples = await measurementTaskHandler.GetMeasurementTimeAsync(this, remainingDeviceConfigurations).ConfigureAwait(false);
      }
   }

   [ExcludeFromCodeCoverage]
   private void GlobalErrorHandler_Exception(object? sender, HandleableEventArgs<Exception> e)
   {
      // Errors raised by this suite's own handler, queue or engine are marked handled, even when
      // AutoHandleErrors is off and nothing else is done.
      if (sender == measurementTaskHandler || 
          sender == (measurementTaskHandler as MeasurementTaskHandler)?.Queue || 
          sender == (measurementTaskHandler as MeasurementTaskHandler)?.Engine)
      {
         e.IsHandled = true;
         if (!AutoHandleErrors)
            return;

         // Missing samples during an active sweep are recovered with ResetAndContinue. The log
         // numbers the attempt with errorCount + 1.
         if (State == MeasurementSuiteState.Active && e.Value is MissingSamplesException)
         {
            Log.Write(() => string.Format(LogMessages.MissingSamplesTryingToRecover, errorCount + 1), logSource, LogLevel.Warning, sender: this);
            ResetAndContinue(); //stacks with other requests
         }
         else if (!isInResetAndContinue && State != MeasurementSuiteState.Stopped)
         {
            // All other exceptions will lead to stop of the measurement, if occurred in the measurement thread
            Log.Write(() => Exceptions.UnhandledExceptionSuite, logSource, LogLevel.Error, sender: this, exception: e.Value);
            // Any other error stops a running suite. The exception is missing samples while
            // Paused, which is only logged.
            if (!(State == MeasurementSuiteState.Paused && e.Value is MissingSamplesException))
               Stop();
         }
      }
      else if (!isInResetAndContinue && e.Value is BackgroundOperationNotCompleteException)
      {
         Log.Write(()=> $"{nameof(BackgroundOperationNotCompleteException)}", logSource, LogLevel.Info, sender: this, exception: e.Value);
         e.IsHandled = true;
      }
      else if (State != MeasurementSuiteState.Stopped && e.Value is TaskCanceledException)
      {
         Log.Write(()=> $"{nameof(TaskCanceledException)}", logSource, sender: this, exception: e.Value);
         e.IsHandled = true;
      }
   }

   private void PrepareQueues()
   {
      // The abstract factories run here, inside the base constructor, so a derived class's
      // constructor body has not yet run when they are called.
      Calibrations = PrepareCalibrations();
      PreProcessors = PreparePreProcessors();
      PostProcessors = PreparePostProcessors();

      // Only additions are watched; removals and resets raise no correction work.
      Calibrations.CollectionChanged += Calibrations_CollectionChanged;
   }

   /// <summary>
   /// Converts a finished task into the value stored under the task's frequency in Results.
   /// </summary>
   protected abstract TResult GetResult(MeasurementTask task);
   public abstract  Dictionary<double, Complex> GetComplexResults();

   /// <summary>
   /// Used by Clone, which afterwards copies processors and reapplies the sweep to the new
   /// instance.
   /// </summary>
   protected abstract MeasurementSuiteBase<TDeviceConfiguration, TResult> CreateClonedSuite();

   protected abstract ObservableCollection<ICalibration> PrepareCalibrations();
   protected abstract List<ITaskProcessor> PreparePreProcessors();
   protected abstract List<ITaskProcessor> PreparePostProcessors();

   //Due to the lack of covariance of attribute properties and indexers, these are typed methods so each individual suite can have its own default configurations. 
   protected abstract TDeviceConfiguration CreateDefaultDeviceConfiguration();
   /// <summary>
   /// Default factories, called by Reset and overridable per suite.
   /// </summary>
   protected virtual CalibrationConfiguration CreateDefaultCalibrationConfiguration()       => new ();
   protected virtual ResultsConfiguration     CreateDefaultResultsConfiguration()           => new ();

   /// <summary>
   /// Passed straight to the handler; RxBufferFactor reads the handler's value back.
   /// </summary>
   public Task UpdateRxBufferFactorAsync(int rxBufferFactor) => measurementTaskHandler.UpdateRxBufferFactorAsync(rxBufferFactor);

   public virtual void ConfigureSweep(FrequencySweepSettings frequencySettings, 
      ShapedSettings?         shapedSettings  = null,
      bool                    keepShaping     = false)
   {
      // Runs in this order: validate shaping intent, stop a running suite, check the limits, then
      // apply the sweep under ExecutionLock. A failure in PrepareSweepAsync reaches the caller
      // wrapped in an AggregateException, because it is waited on synchronously.
      CheckDisposed();
      if (!keepShaping)
         rawShapedSettings = shapedSettings;

      //some processes (e.g. BodeC.PrecalculateMeasurementPointsCorrectionValues) get stuck during sweep configuration
      //we prevent that by stop the suite before configuring the sweep 
      if (State != MeasurementSuiteState.Stopped)
      {
         Stop();
         // Polls with ThreadTools.WaitOne until the state reads Stopped before the configuration
         // is touched.
         while (State != MeasurementSuiteState.Stopped)
            ThreadTools.WaitOne();
      }

      CheckSweepLimits(frequencySettings.StartFrequency, frequencySettings.NumberOfPoints, frequencySettings.StopFrequency,
                       frequencySettings.SweepMode);

      // TryEnter does not wait. If another thread holds ExecutionLock, the call fails at once with
      // SuiteMustBeStopped.
      if (Monitor.TryEnter(ExecutionLock))
      {
         try
         {
            SweepMode = frequencySettings.SweepMode;
            MeasurementPoints = frequencySettings.MeasurementPoints;
            // A single point gives Fixed. Otherwise start below stop is Ascending: 1 kHz to 10 kHz
            // is Ascending, and 10 kHz to 1 kHz is Descending.
            SweepDirection = frequencySettings.NumberOfPoints > 1
                            ? (frequencySettings.StartFrequency < frequencySettings.StopFrequency
                                  ? SweepDirection.Ascending
                                  : SweepDirection.Descending)
                            : SweepDirection.Fixed;

            Task.Run(async () => await PrepareSweepAsync(shapedSettings, keepShaping, default).ConfigureAwait(false)).Wait();
         }
         finally
         {
            Monitor.Exit(ExecutionLock);
         }
      }
      else
      {
         throw new InvalidMeasurementSuiteStateException(Exceptions.SuiteMustBeStopped);
      }
   }

   /// <summary>
   /// A start frequency below the minimum is caught with IsLowerThan, one above the maximum with a
   /// plain comparison.
   /// </summary>
   private static void CheckStartFrequency(double startFrequency, double minFrequency, double maxFrequency)
   {
      if(startFrequency.IsLowerThan(minFrequency))
         throw new ArgumentOutOfRangeException(nameof(startFrequency), string.Format(Exceptions.StartFrequencyToLow, minFrequency));

      if(startFrequency > maxFrequency)
         throw new ArgumentOutOfRangeException(nameof(startFrequency), string.Format(Exceptions.StartFrequencyToHigh, maxFrequency));
   }

   [ExcludeFromCodeCoverage]
   private static void CheckStopFrequency(int points, double stopFrequency, double minFrequency, double maxFrequency)
   {
      // A sweep with a single point measures only the start frequency, so the stop frequency is
      // range-checked only when there are two or more points.
      if (points < 1)
         throw new ArgumentOutOfRangeException(nameof(points), Exceptions.OneMeasurementPointRequired);

      if (points > 1 && stopFrequency.IsLowerThan(minFrequency))
         throw new ArgumentOutOfRangeException(nameof(stopFrequency), string.Format(Exceptions.StopFrequencyToLow, minFrequency));

      if (points > 1 && stopFrequency.IsHigherThan(maxFrequency))
          throw new ArgumentOutOfRangeException(nameof(stopFrequency), string.Format(Exceptions.StopFrequencyToHigh, maxFrequency));
   }

   private void CheckSweepLimits(double startFrequency, int points, double stopFrequency, SweepMode sweepMode)
   {
      //we cannot know which frequency sweep limits are used by the derived mid layer interface classes
      //So we simple use min/max values of the measurement task handler
      Dictionary<MinMaxValue, double> minMaxValues = measurementTaskHandler.MinMaxValues;
      double minFrequency = minMaxValues[MinMaxValue.FrequencyMin];
      double maxFrequency = minMaxValues[MinMaxValue.FrequencyMax];

      CheckStartFrequency(startFrequency, minFrequency, maxFrequency);
      CheckStopFrequency(points, stopFrequency, minFrequency, maxFrequency);

      if (points > 1 && startFrequency.Equals(stopFrequency))
         throw new ArgumentOutOfRangeException(nameof(stopFrequency), Exceptions.StartFreqeuncyEqualsStopFrequency);

      // The minimum span is MinSpanLower1Hz when either end is below 1, and MinSpan otherwise.
      double spanLimit = startFrequency < 1 || stopFrequency < 1 ? CommonDefinitions.MinSpanLower1Hz : CommonDefinitions.MinSpan;
      if (points > 1 && Math.Abs(startFrequency - stopFrequency) < spanLimit)
         throw new ArgumentOutOfRangeException(nameof(stopFrequency), string.Format(Exceptions.StopFrequencyToClose, spanLimit));

      // Custom point lists must go through ConfigureCustomSweep instead.
      if (sweepMode == SweepMode.Custom)
         throw new ArgumentOutOfRangeException(nameof(sweepMode), Exceptions.CustomSweepModeNotPossible);

      if (points > CommonDefinitions.MaxNumberOfPoints)
         throw new ArgumentOutOfRangeException(nameof(points), string.Format(Exceptions.ToManyMeasurementPoints, CommonDefinitions.MaxNumberOfPoints));
   }

   public virtual void ConfigureCustomSweep(IList<double> measurementPoints, 
      ShapedSettings? shapedSettings = null, bool keepShaping = false, SweepMode? shapingMode = default)
   {
      CheckDisposed();
      if (!keepShaping)
         rawShapedSettings = shapedSettings;

      // Unlike ConfigureSweep, a running suite is not stopped here; the call fails instead.
      if (State != MeasurementSuiteState.Stopped)
         throw new InvalidMeasurementSuiteStateException(Exceptions.SuiteMustBeStopped);

      if (measurementPoints.Count < 1)
         throw new ArgumentOutOfRangeException(nameof(measurementPoints), Exceptions.OneMeasurementPointRequired);

      if (measurementPoints.Count > CommonDefinitions.MaxNumberOfPoints)
         throw new ArgumentOutOfRangeException(nameof(measurementPoints), string.Format(Exceptions.ToManyMeasurementPoints, CommonDefinitions.MaxNumberOfPoints));

      if (Monitor.TryEnter(ExecutionLock))
      {
         try
         {
            SweepMode = SweepMode.Custom;
            // Points are rounded to MaxFrequencyPrecision decimals. GroupBy keeps the first
            // occurrence of each value in input order.
            MeasurementPoints = ImmutableList<double>.Empty.AddRange(measurementPoints.Select(p => Math.Round(p, CommonDefinitions.MaxFrequencyPrecision)).GroupBy(p => p).Select(g => g.Key));
            // A shorter list means two inputs rounded to the same frequency. With two decimals,
            // 100.001 and 100.004 both become 100.0. The points are cleared, so the suite is left
            // unconfigured, and the call throws.
            if (MeasurementPoints.Count < measurementPoints.Count)
            {
               MeasurementPoints = ImmutableList<double>.Empty;
               Log.Write(() => string.Join(" - > ", MeasurementPoints) + " | " + string.Join(" - > ", measurementPoints), logSource, LogLevel.Info, sender: this);
               throw new ArgumentException(string.Format(Exceptions.DuplicatePointsNotAllowed, CommonDefinitions.MaxFrequencyPrecision), nameof(measurementPoints));
            }
            SweepDirection = SweepDirection.Mixed;

            // A single point keeps Mixed, since it has no neighbour to compare.
            if (MeasurementPoints.Count > 1)
               CheckCustomMeasurementPoints();

            Task.Run(async () => await PrepareSweepAsync(shapedSettings, keepShaping, shapingMode).ConfigureAwait(false)).Wait();
         }
         finally
         {
            Monitor.Exit(ExecutionLock);
         }
      }
      else
      {
         throw new InvalidMeasurementSuiteStateException(Exceptions.SuiteMustBeStopped);
      }
   }

   /// <summary>
   /// The first two points pick the candidate direction, which holds only if every following pair
   /// agrees. [1, 5, 3] stays Mixed, while [9, 4, 2] becomes Descending. Duplicates were already
   /// rejected, so neighbours never compare equal.
   /// </summary>
   private void CheckCustomMeasurementPoints()
   {
      if (MeasurementPoints[0] < MeasurementPoints[1])
      {
         bool continuousSweep = true;
         for (int i = 1; i < MeasurementPoints.Count; i++)
            if (MeasurementPoints[i - 1] > MeasurementPoints[i])
            {
               continuousSweep = false;
               break;
            }
         if (continuousSweep)
            SweepDirection = SweepDirection.Ascending;
      }
      else
      {
         bool continuousSweep = true;
         for (int i = 1; i < MeasurementPoints.Count; i++)
            if (MeasurementPoints[i - 1] < MeasurementPoints[i])
            {
               continuousSweep = false;
               break;
            }
         if (continuousSweep)
            SweepDirection = SweepDirection.Descending;
      }
   }

   private Task PrepareSweepAsync(ShapedSettings? shapedSettings = null,
                                  bool            keepShaping = false,
                                  SweepMode?      shapingMode = default)
   {
      //sequence number is increased for every start/stop/reconfigure and is passed by the tasks, measurement values are only accepted for a specific sequence number
      SequenceNumber++;

      // The point list is non-empty here, because both configure methods require at least one
      // point.
      MinFrequency = MeasurementPoints.Min();
      MaxFrequency = MeasurementPoints.Max();

      if (keepShaping)
         shapedSettings = lastShapedSettings;

      // Shaping must be in place before the sample count is computed, because
      // GenerateDeviceConfiguration reads the shaped level, bandwidth and attenuation per point.
      PrepareShapedSettings(shapedSettings, shapingMode);
      PrecalculateMeasurementPointsCorrectionValues();
      ResetResults();
      // Returned so that callers waiting on PrepareSweepAsync also wait for the sample totals.
      return UpdateOpenMeasurementTimeAsync();
   }

   private bool PrepareShapedSettings(ShapedSettings? shapedSettings = null, SweepMode? shapingMode = default)
   {
      // Returns false without touching anything when neither the previous nor the new settings
      // carry level, attenuator or bandwidth shaping and the handler has no power limits.
      if (lastShapedSettings?.ShapedLevel is null && shapedSettings?.ShapedLevel is null && !(measurementTaskHandler.PowerLimits?.Count > 0)
          && lastShapedSettings?.ShapedAttenuator is null && shapedSettings?.ShapedAttenuator is null
          && lastShapedSettings?.ShapedBandwidth is null && shapedSettings?.ShapedBandwidth is null)
         return false;

      // Overwritten even with null, so passing no settings later turns off the shaping applied
      // before.
      lastShapedSettings = shapedSettings;
      double minLevelLimit = MinMaxValues[MinMaxValue.OutputLevelMin].ToVpp();
      double maxLevelLimit = MinMaxValues[MinMaxValue.OutputLevelMax].ToVpp();

      ShapedLevelToVppConverter = shapedSettings?.ShapedLevelToVppConverter;

      double startLevel = DeviceConfiguration.SourceLevel;
      Dictionary<double, PowerLimitsPoint>? powerLimits = measurementTaskHandler.PowerLimits;

      // Uses the settings' own generator with shapingMode, falling back to the current SweepMode.
      // Without settings, a level is generated from the handler's power limits alone, starting
      // from the current source level. Levels are limited to the output range converted to Vpp.
      ShapedLevel = shapedSettings?.GenerateShapedLevelForPoints(MeasurementPoints, shapingMode ?? SweepMode, startLevel,
                                                                 minLevelLimit, maxLevelLimit, powerLimits)
                   ?? ShapedSettings.GenerateShapedLevelForPowerLimits(MeasurementPoints, startLevel, ImmutableDictionary<double, double>.Empty, powerLimits, minLevelLimit, maxLevelLimit);

      // Each shaped level is logged in frequency order, but only when debug logging is enabled.
      if ((int)Log.Level <= (int)LogLevel.Debug)
          ShapedLevel?.OrderBy(l => l.Key).ToList().ForEach(l => Log.Write(() => $"{l}", logSource, sender: this));

      // Without settings, both become null and the generated device configurations carry no
      // attenuator or bandwidth override.
      ShapedAttenuator = shapedSettings?.GetShapedAttenuator(MeasurementPoints);
      ShapedBandwidth = shapedSettings?.GetShapedBandwidth(MeasurementPoints);

      return true;
   }

   public void UpdateShapedSettings(ShapedSettings? shapedSettings = null)
   {
      rawShapedSettings = shapedSettings;
      // Only restarts a running sweep when shaping was actually applied. SequenceNumber and
      // correction values are not refreshed here.
      if (PrepareShapedSettings(shapedSettings))
         ReconfigureMeasurementSettings();
   }

   /// <summary>
   /// Resets measurement results
   /// </summary>
   public virtual void ResetResults()
   {
      // New instances replace the old ones, so entries from the previous sweep are dropped.
      results = new ();
      inputLevel = new ();
   }

   /// <summary>
   /// Precalculates measurement point correction values.
   /// </summary>
   public virtual void PrecalculateMeasurementPointsCorrectionValues()
   {
      try
      {
         // Values read once so that the handler and every calibration precalculate with the same
         // inputs.
         double shortDelayTime = CalibrationConfiguration.ShortDelayTime; //Opens and Shorts can offer a short delay time to compensate for switching times
         double rLoad = CalibrationConfiguration.RLoad;
         // The switchover frequency depends on the current device configuration and is passed to
         // every precalculation below.
         double fSO = Task.Run(async () => await measurementTaskHandler.GetSwitchoverFrequencyAsync(DeviceConfiguration.AsReadOnly()).ConfigureAwait(false)).Result;

         // The handler's precalculation runs on the thread pool while the calibrations compute
         // theirs, and both are complete when the method returns.
         Task task = Task.Run(async () => await measurementTaskHandler.PrecalculateCorrectionValuesAsync(Id, SequenceNumber, MeasurementPoints, fSO, shortDelayTime, rLoad).ConfigureAwait(false));

         foreach (CalibrationBase calibration in Calibrations.OfType<CalibrationBase>())
            calibration.PrecalculateCorrectionValues(Id, MeasurementPoints, fSO, shortDelayTime, rLoad);

         task.Wait();
      }
      catch (KeyNotFoundException ex)
      {
         // Only a missing key is logged, under the source "Engine"; any other failure propagates
         // to the caller.
         Log.Write(() => Exceptions.UnhandledException, "Engine", LogLevel.Error, exception: ex);
      }
   }

   public void ResetInterpolation()
   {
      // Same pattern: the handler resets its interpolation for this Id concurrently with each
      // calibration, and both finish before returning.
      Task task = Task.Run(async () => await measurementTaskHandler.ResetInterpolationAsync(Id).ConfigureAwait(false));
      foreach (CalibrationBase calibration in Calibrations.OfType<CalibrationBase>())
         calibration.ResetInterpolation();
      task.Wait();
   }

   public virtual async Task<double> CalculateMeasurementTimeAsync()
   {
      var deviceConfigurations = MeasurementPoints.Select(GenerateDeviceConfiguration).ToList();
      double measurementSamples = await measurementTaskHandler.GetMeasurementTimeAsync(this, deviceConfigurations).ConfigureAwait(false);
      // Converts the handler's sample count into time by dividing by fSAdc. For example, 2,000,000
      // samples with an fSAdc of 500,000 give 4.0.
      return measurementSamples / measurementTaskHandler.fSAdc;
   }
   #endregion

   private void Calibrations_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
   {
      // Only added calibrations on a configured suite get correction values, computed for the
      // current points with the current switchover frequency.
      if (IsConfigured && args.Action == NotifyCollectionChangedAction.Add)
      {
         double fSO = Task.Run(async () => await measurementTaskHandler.GetSwitchoverFrequencyAsync(DeviceConfiguration.AsReadOnly()).ConfigureAwait(false)).Result;
         foreach (var cal in args.NewItems.OrEmptyIfNull().OfType<CalibrationBase>())
            cal.PrecalculateCorrectionValues(Id, MeasurementPoints, fSO, CalibrationConfiguration.ShortDelayTime, CalibrationConfiguration.RLoad);
      }
   }

   #region Measurement handling

   /// <summary>
   /// Blocks the caller until the handler has initialized for the current MeasurementMode.
   /// </summary>
   public void InitializeMeasurement() => Task.Run(async () => await measurementTaskHandler.InitializeMeasurementAsync(MeasurementMode).ConfigureAwait(false)).Wait();

   /// <summary>
   /// Executes the current configuration.
   /// </summary>
   /// <param name="mode">Execution mode.</param>
   /// <param name="resetResults">If set to true, results are reset before measuring. If false, given results are continued independent of deviceconfiguration.</param>
   /// <returns>True on success</returns>
   public virtual bool Execute(ExecutionMode mode = ExecutionMode.Once, bool? resetResults = default)
   {
      CheckDisposed();
      // Waits up to ten hardware timeouts, polling every 10, for the handler to report
      // IsInitialized.
      if (CheckIsInitialized 
          && !CommonExtensions.WaitUntil(() => measurementTaskHandler.IsInitialized, measurementTaskHandler.HardwareTimeout * 10, 10))
         throw new InvalidMeasurementSuiteStateException(Exceptions.DeviceNotInitialized);

      if (!IsConfigured)
         throw new InvalidMeasurementSuiteStateException(Exceptions.SuiteMustBeConfigured);

      lock (ExecutionLock)
      {
         if (State != MeasurementSuiteState.Stopped)
            throw new InvalidMeasurementSuiteStateException(Exceptions.SuiteMustBeStoppedToRun);

         // Only one suite may drive the engine; any other registered suite blocks the start.
         if(measurementTaskHandler.ActiveSuites.Any(s => s!=this))
            throw new EngineException(Exceptions.EngineAlreadyActive);

         // We change state in lock for race protection, so when we leave lock, this suite is activated
         State = MeasurementSuiteState.Active;
      }

      errorCount = 0;
      CurrentProgress = 0;

      // resetResults defaults to true for a single run. Continuous mode does not take the flag.
      return mode is not ExecutionMode.Continuous
            ? RunTestOnce(resetResults ?? true)
            : RunTestContinuous();
   }

   protected bool RunTestContinuous()
   {
      // The loop runs on the thread pool, and the caller gets control back right away. Each
      // iteration is one full pass of RunTestAsync.
      Task.Run(async () =>
      {
         Thread.CurrentThread.Name = "RunTestContinuous";
         await InitializeRunTestAsync().ConfigureAwait(false);

         // Keeps looping while not stopped, while the handler is active, and unless the engine was
         // cancelled while plainly Active. A running reset-and-continue keeps the loop alive
         // regardless.
         while (State != MeasurementSuiteState.Stopped && measurementTaskHandler.IsActive 
                                                       && !(isEngineCancelled && State is not MeasurementSuiteState.Pausing and not MeasurementSuiteState.Paused and not MeasurementSuiteState.Stopping and not MeasurementSuiteState.Recovering)
                || isInResetAndContinue)
         {
            // Wait for other suites to finish data acquisition and data acquisition paused by the watchdog
            while (State is MeasurementSuiteState.Pausing or MeasurementSuiteState.Paused or MeasurementSuiteState.Recovering || isInResetAndContinue)
               await ThreadTools.WaitDefaultAsync().ConfigureAwait(false);

            // A pass that ended early with an inactive handler stops the suite, unless it is
            // already disposed.
            if (!await RunTestAsync().ConfigureAwait(false) && !measurementTaskHandler.IsActive)
            {
               if (!isDisposed)
                  Stop();
               return;
            }
         }
         
         // When Stop is in progress, StopMeasuringAsync sets the final state itself.
         if(State!=MeasurementSuiteState.Stopping)
            State = MeasurementSuiteState.Stopped;
      });

      // Execute already set Active, so this usually returns at once. It returns false only if the
      // state changed within the hardware timeout.
      CommonExtensions.WaitUntil(() => State == MeasurementSuiteState.Active, measurementTaskHandler.HardwareTimeout, 1);

      return State == MeasurementSuiteState.Active;
   }

   protected async Task<bool> RunTestAsync()
   {
      Thread.CurrentThread.Name = "RunTestAsync";
      await measurementTaskHandler.ResetAsync().ConfigureAwait(false);

      // Both are reset for a fresh pass. The double and the int both become -1, which also resets
      // UpdateOpenMeasurementTimeAsync's remaining-point count.
      lastCompletedFrequency = lastCompletedIndex = -1;

      // The state may already be Active, in which case the State setter would not request the
      // timer again.
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
         systemTimerManager!.SetSystemTimer(maxSystemTimerResolution); // must be done here for restarting

      currentIndex = -1;
      int maxIndex = MeasurementPoints.Count - 1;

      // Completion, not enqueueing, ends the loop. lastCompletedIndex advances only through
      // TaskDone.
      while (lastCompletedIndex < maxIndex)
      {
         await WaitForQueueSlotAsync().ConfigureAwait(false);

         while(State is MeasurementSuiteState.Pausing or MeasurementSuiteState.Paused or MeasurementSuiteState.Recovering || isInResetAndContinue)
            await ThreadTools.WaitDefaultAsync().ConfigureAwait(false);

         // Ends the pass with false on engine cancellation outside recovery, on a stop, or when
         // the handler goes inactive.
         if ((isEngineCancelled && State != MeasurementSuiteState.Recovering) // If EngineCancel is triggered we wait for the Exception. If RRC is currently running we stop RRC or the test will hang
             || State is MeasurementSuiteState.Stopping or MeasurementSuiteState.Stopped
             || !measurementTaskHandler.IsActive)
         {
            Log.Write(() => $"{nameof(RunTestAsync)}->{nameof(isEngineCancelled)}: {isEngineCancelled}/{State}/{measurementTaskHandler?.IsActive} @ {currentIndex}", logSource, LogLevel.Info, sender: this);
            return false;
         }

         // Pre-increment: after a resume, currentIndex equals lastCompletedIndex, so the point
         // after the last completed one is enqueued next. Example: after 41 completed, index 42 is
         // enqueued.
         IReadOnlyDeviceConfiguration deviceConfiguration = GenerateDeviceConfiguration(MeasurementPoints[++currentIndex]);

         if (!await measurementTaskHandler.EnqueueNewTaskAsync(deviceConfiguration, this).ConfigureAwait(false))
         {
            Log.Write(() => $"{nameof(RunTestAsync)}->{nameof(MeasurementTaskHandler.EnqueueNewTaskAsync)}: {false} @ {currentIndex}", logSource, LogLevel.Warning, sender: this);
            return false;
         }

         CreateWatchdog();

         // Sends control back to the top, where the inactive handler ends the pass.
         if (!measurementTaskHandler.IsActive)
            continue;

         // After the last point is enqueued, the handler is flushed so that buffered tasks are
         // sent.
         if (currentIndex == maxIndex)
         {
            Log.Write(() => $"{nameof(RunTestAsync)}->{nameof(MeasurementTaskHandler.FlushAsync)} @ {currentIndex}", logSource, sender: this);
            await measurementTaskHandler.FlushAsync().ConfigureAwait(false);
         }

         // With 3 points, the pass enqueues indices 0 to 2, then waits here until TaskDone raises
         // lastCompletedIndex to 2, unless a cancel, a stop or an inactive handler ends the wait.
         while (currentIndex == maxIndex && lastCompletedIndex < maxIndex && // reached last sample but waiting for remaining measurements
                !isEngineCancelled && // we continue on engine cancel, measurement will be restarted
                State is not MeasurementSuiteState.Stopping and not MeasurementSuiteState.Stopped && // Stop is called, but not finished yet
                measurementTaskHandler.IsActive)
            await ThreadTools.WaitOneAsync().ConfigureAwait(false);
      }

      return true;
   }

   private async Task ResumeTestAsync()
   {
      // The same exclusivity rule as Execute.
      if (measurementTaskHandler.ActiveSuites.Any(s => s!=this))
         throw new EngineException(Exceptions.EngineAlreadyActive);

      // The handler is reset with the last completed task so measurement can continue after it.
      // The queue is then cleared so the remaining points are enqueued again.
      await measurementTaskHandler.ResetAsync(lastCompletedTask).ConfigureAwait(false);

      //flush queue and start remaining tasks for re-configured measurement. All tasks might be required for correct calibration (spectrum alias filter correction)
      await measurementTaskHandler.ClearAsync().ConfigureAwait(false);
      try
      {
         await InitializeRunTestAsync().ConfigureAwait(false);
      }
      catch (EngineNotAvailableException exp)
      {
         Log.Write(() => Exceptions.UnhandledException, "Engine [" + SerialNumber + "]", LogLevel.Warning, sender: this, exception: exp);
         return;
      }

      // Makes the paused RunTestAsync loop continue with the point after the last completed one
      // once the state becomes Active.
      currentIndex = lastCompletedIndex;
      State = MeasurementSuiteState.Active;

      Log.Write(() => LogMessages.ResumingTasksDone, logSource, LogLevel.Info, sender: this);
   }

   //full initialize that may be executed without holding the execution lock! Resumes or Initializes suite execution state.
   private async Task InitializeRunTestAsync(bool resetResults = false)
   {
      // The default is false; both RunTestContinuous and ResumeTestAsync call this without
      // resetting results.
      if (resetResults)
         ResetResults();

      await measurementTaskHandler.UpdateForceDetectorMeasurementAsync(true).ConfigureAwait(false);
      await measurementTaskHandler.InitializeMeasurementAsync(MeasurementMode).ConfigureAwait(false);
      // Cleared on every initialization. The callback registered below sets it when the handler
      // cancels the engine.
      isEngineCancelled = false;

      // The cancel callback is registered only once per suite.
      if (isEngineCancelledRegistered)
         return;
      await measurementTaskHandler.OnEngineCancelAsync(() =>
                                                       {
                                                          isEngineCancelled = true;
                                                          Log.Write(() => $"{nameof(isEngineCancelled)} = {isEngineCancelled}", logSource, sender: this);
                                                       }).ConfigureAwait(false);
      isEngineCancelledRegistered = true;
   }

   private bool isDisposed;
   /// <summary>
   /// Set from the handler's engine-cancel callback and read by the run loops to end or restart a
   /// pass.
   /// </summary>
   private bool isEngineCancelled;
   private bool isEngineCancelledRegistered;

   /// <summary>
   /// Created by PrepareTaskHandlingActionBlocks in the constructor.
   /// </summary>
   private ActionBlock<MeasurementTask>? taskDone;

   /// <summary>
   /// Builds a read-only configuration for one point, overriding level, bandwidth and attenuation
   /// when shaping exists. With no shaping dictionary, null is passed for each override.
   /// </summary>
   private IReadOnlyDeviceConfiguration GenerateDeviceConfiguration(double point) => DeviceConfiguration.AsReadOnly(point, GetLevelShaping(point), GetBandwidthShaping(point), GetAttenuatorShaping(point));

   protected double? GetLevelShaping(double point)
   {
      // An empty or missing dictionary means no level override.
      if (ShapedLevel is null || ShapedLevel.Count < 1)
         return null;

      // The indexer throws KeyNotFoundException if the point is not a key.
      return ShapedLevel[point];
   }

   protected IReadOnlyDictionary<Channel, Attenuation>? GetAttenuatorShaping(double point)
   {
      if (ShapedAttenuator is null || ShapedAttenuator.Count < 1)
         return null;

      // Starts from the configured attenuation of every channel. Only channels present in both
      // maps get the shaped value for this point. Channels only in the shaped map are ignored.
      var att = new ObservableDictionary<Channel, Attenuation>(DeviceConfiguration.Attenuation);

      foreach (Channel k in DeviceConfiguration.Attenuation.Keys.ToArray())
         if (ShapedAttenuator.ContainsKey(k))
            att[k] = ShapedAttenuator[k][point];

      return att.AsReadOnly();
   }

   protected ReceiverBandwidth? GetBandwidthShaping(double point)
   {
      if (ShapedBandwidth is null || ShapedBandwidth.Count < 1)
         return null;

      // Same rule as level shaping: the exact point must be a key.
      return ShapedBandwidth[point];
   }

   /// <summary>
   /// Waits until there is space in the queue and transfers the first item in the bode suite's queue.
   /// </summary>
   protected async Task WaitForQueueSlotAsync()
   {
      // Loops while the pre-buffer is full or a reset is running, unless the engine was cancelled.
      // While Active, each round asks the handler to process its queue so that a slot frees up.
      while ((measurementTaskHandler?.QueueState is MeasurementQueueState.PreBufferFull || isInResetAndContinue) && !isEngineCancelled)
      {
         ThreadTools.WaitOne();
         if (State is MeasurementSuiteState.Active && measurementTaskHandler is not null)
            await measurementTaskHandler.ProcessQueueAsync().ConfigureAwait(false);
      }
   }

   private void CreateWatchdog()
   {
      // Both the instance flag and the static handler flag must be on.
      if (!EnableWatchDog || !global::SolbeLor.BaseMidLayer.Measurement.MeasurementTaskHandler.EnableWatchDog)
         return;

      CancellationToken ct;
      try
      {

         // An existing source is reused until it fires. CancelAfter pushes its deadline out on
         // each call, so the watchdog fires only after a full interval without an enqueue or
         // completion.
         if (watchdog is null || watchdog.IsCancellationRequested)
         {
            watchdog = new ();
            ct = watchdog?.Token ?? default;
            ct.Register(() => _ = OnWatchdogElapsedAsync());
         }
         // Deadline is WatchdogInterval in milliseconds plus DutDelay: 5000 ms and a DutDelay of
         // 200 give 5200 ms.
         watchdog?.CancelAfter((int)WatchdogInterval.TotalMilliseconds + Convert.ToInt32(DeviceConfiguration.DutDelay));
      }
      catch(AggregateException ae) when (ae.InnerExceptions.Any(i=>i is ObjectDisposedException))
      {
         watchdog = new ((int)WatchdogInterval.TotalMilliseconds + Convert.ToInt32(DeviceConfiguration.DutDelay));
         ct = watchdog.Token;
         ct.Register(() => _ = OnWatchdogElapsedAsync());
      }

      // Runs from the token callback as an unobserved task. The flags are checked again because
      // they may have changed since arming.
      async Task OnWatchdogElapsedAsync()
      {
         if (!EnableWatchDog || !global::SolbeLor.BaseMidLayer.Measurement.MeasurementTaskHandler.EnableWatchDog)
            return;

         // Acts only while the suite is running and the handler's own watchdog check fails; it
         // then recovers with ResetAndContinue.
         if (State is not (MeasurementSuiteState.Stopped or MeasurementSuiteState.Paused)
            && !await measurementTaskHandler.CheckWatchdogAsync(false).ConfigureAwait(false))
         {
            Log.Write(()=>string.Format(LogMessages.WatchdogTimeout, "-", State, "-"), logSource, LogLevel.Error, sender: this);
            ResetAndContinue();
         }
         else
            Log.Write(() => LogMessages.WatchdogNothingToDo, logSource, sender: this);
      }
   }

   private void DisableWatchdog()
   {
      // Disposing the source also stops a pending CancelAfter timer, so no callback fires. Nulling
      // it makes the next CreateWatchdog build a fresh one.
      watchdog?.Dispose();
      watchdog = null;
   }

   /// <summary>
   /// Blocks until StopMeasuringAsync has taken the suite through Pausing to Paused.
   /// </summary>
   public virtual bool Pause() => Task.Run(async () => await StopMeasuringAsync(MeasurementSuiteState.Paused).ConfigureAwait(false)).Result;

   public virtual bool Resume()
   {
      CheckDisposed();
      // Only a paused suite can resume; any other state returns false.
      if (State != MeasurementSuiteState.Paused)
         return false;

      // Started without awaiting, so true is returned before ResumeTestAsync sets Active.
      Task.Run(ResumeTestAsync);
      return true;
   }

   /// <summary>
   /// Blocks until the stop sequence completes and returns the handler's IsActive afterwards.
   /// </summary>
   public virtual bool Stop() => Task.Run(async () => await StopMeasuringAsync().ConfigureAwait(false)).Result;

   protected async Task<bool> StopMeasuringAsync(MeasurementSuiteState targetState = MeasurementSuiteState.Stopped)
   {
      try
      {
         using (await StopLock.LockAsync().ConfigureAwait(false))
         {
            // Recovery keeps the watchdog; Stop and Pause disable it.
            if (targetState != MeasurementSuiteState.Recovering) //Recovery may be called with disabled watchdog
               DisableWatchdog();

            // Repeated calls for a state already reached return true without touching the engine.
            if (State == targetState)
               return true; //Already stopped

            if (isDisposed)
               return false;

            // The intermediate state makes the run loops stop enqueuing before the engine is
            // cancelled.
            State = targetState switch
            {
               MeasurementSuiteState.Paused => MeasurementSuiteState.Pausing,// Pausing to avoid starting new requests in ContinuousExecution loop
               MeasurementSuiteState.Recovering => MeasurementSuiteState.Recovering,
               _ => MeasurementSuiteState.Stopping// Stopping to avoid starting new requests in ContinuousExecution loop
            };

            Log.Write(() => "CancelEngineAsync...", logSource, sender: this);
            bool cancelled = await measurementTaskHandler.CancelEngineAsync().ConfigureAwait(false);
            // When the engine cannot be cancelled, the suite stays in the intermediate state and
            // false is returned.
            if (cancelled == false)
               return false;

            Log.Write(() => "ClearAsync...", logSource, sender: this);
            await measurementTaskHandler.ClearAsync().ConfigureAwait(false);

            if (measurementTaskHandler.IsActive)
            {
               Log.Write(() => LogMessages.SendingEndCommand, logSource, sender: this);
               // Power-down is sent only with SourceMode AutoOff and not during recovery.
               bool powerDown = SourceMode == SourceMode.AutoOff && targetState != MeasurementSuiteState.Recovering;//Do not send power down if engine cancel is triggered. Power down will always be triggered by engine recovery, which is triggered by the RRC
               Task.Run(async () => await measurementTaskHandler.MeasurementCompletedAsync(powerDown).ConfigureAwait(false)).Wait();
            }
            else
               Log.Write(() => LogMessages.SendingEndCommandSkipped, logSource, sender: this);

            // Final state set only after cancel, clear and end command. The result is whether the
            // handler is still active.
            State = targetState;
            return measurementTaskHandler.IsActive;
         }
      }
      catch (TaskCanceledException tce)
      {
         Log.Write(()=>tce.Message, logSource, LogLevel.Error, sender: this, exception: tce);
         return false;
      }
   }

   [ExcludeFromCodeCoverage]
   public virtual bool PerformAuxiliaryMeasurement(bool performGroundLoopCheck)
   {
      // Requires a stopped or paused suite and no active suite. Both watchdog flags are switched
      // off for the measurement, and the saved values are restored in finally. The suite is Active
      // during the call and always Stopped afterwards, even if it started out Paused.
      if (State is not (MeasurementSuiteState.Stopped or MeasurementSuiteState.Paused))
         throw new InvalidMeasurementSuiteStateException(Exceptions.SuiteMustBePausedOrStopped);

      if (measurementTaskHandler.ActiveSuites.Count > 0)
         throw new EngineException(Exceptions.EngineAlreadyActive);

      bool isEnableWatchDog = EnableWatchDog;
      bool isEnableWatchDogStatic = global::SolbeLor.BaseMidLayer.Measurement.MeasurementTaskHandler.EnableWatchDog;
      (bool Local, bool Static) watchDogState = (isEnableWatchDog, isEnableWatchDogStatic);

      try
      {
         EnableWatchDog = global::SolbeLor.BaseMidLayer.Measurement.MeasurementTaskHandler.EnableWatchDog = false;

         State = MeasurementSuiteState.Active;

         return Task.Run(async () => await measurementTaskHandler.PerformAuxiliaryMeasurementAsync(performGroundLoopCheck)
                                                                 .ConfigureAwait(false)).Result;
      }
      finally
      {
         State = MeasurementSuiteState.Stopped;
         EnableWatchDog = watchDogState.Local;
         global::SolbeLor.BaseMidLayer.Measurement.MeasurementTaskHandler.EnableWatchDog = watchDogState.Static;
      }
   }
   #endregion

   #region PropertyChanged

   /// <summary>
   /// Routes every notification through PropertyChangedWithPriority, with the de-duplicated private
   /// delegate.
   /// </summary>
   public virtual void OnPropertyChanged(string name) => PropertyChangedWithPriority.Raise(this, name, propertyChanged);
   #endregion

   #region Dispose implementation

   /// <summary>
   /// Releases measurement suite.
   /// </summary>
   public void Dispose()
   {
      // The finalizer is suppressed, so the cleanup runs only once through this path.
      Dispose(true);
      GC.SuppressFinalize(this);
   }

   protected virtual void Dispose(bool disposing)
   {
      // We unregister all event handlers here during shutdown to make the object collectible for GC earlier
      AuxiliaryMeasurementReady = null;
      StateChanged = null;
      NewResultAvailable = null;
      PhaseShiftErrorDetected = null;

      foreach (CalibrationBase calibration in Calibrations.OfType<CalibrationBase>())
         calibration.RemoveSuite(Id);

      (MeasurementTaskHandler as MeasurementTaskHandler)?.RemoveSuite(Id);

      //If undisposed suite is again disposed, actions below that are inherently nop or may throw exceptions, are omitted
      if (isDisposed && disposing) 
         return;

      VnaErrorHandler.EngineException   -= GlobalErrorHandler_Exception;
      VnaErrorHandler.MidLayerException -= GlobalErrorHandler_Exception;

      if (DeviceConfiguration is not null) // unhook from existing device configuration if any
         ((INotifyPropertyChanged)DeviceConfiguration).PropertyChanged -= DeviceConfiguration_PropertyChanged;

      if (Calibrations is not null)
         Calibrations.CollectionChanged -= Calibrations_CollectionChanged;

      measurementTaskHandler.TaskDone -= TaskHandler_TaskDone;
      measurementTaskHandler.CorruptSampleBlock -= TaskHandler_CorruptSampleBlock;
      measurementTaskHandler.PhaseShiftErrorDetected -= TaskHandler_PhaseShiftErrorDetected;
      measurementTaskHandler.IsHardwareReadyChanged -= TaskHandler_IsHardwareReadyChanged;
      measurementTaskHandler.AuxiliaryMeasurementReady -= TaskHandler_AuxiliaryMeasurementReady;
      measurementTaskHandler.CalibrationFinished -= TaskHandler_CalibrationFinished;
      // Drops the handler's engine-cancel callback.
      measurementTaskHandler.ClearEngineCancel();

      isDisposed = true;
   }

   #endregion

   /// <summary>
   /// Used at the start of public operations; it throws ObjectDisposedException naming the runtime
   /// type once the suite is disposed.
   /// </summary>
   protected void CheckDisposed() => ObjectDisposedException.ThrowIf(isDisposed, GetType());
}
