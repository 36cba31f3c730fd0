/*
 * Drives a measurement device through its engine. Each device configuration becomes a
 * MeasurementTask with a rolling command index and goes into TasksWaitingForSamples and the
 * MeasurementQueue, and sample blocks reported through SamplesReady are matched to it by that
 * index. A task with all samples moves to TasksProcessing and is posted to a parallel dataflow
 * block for sample processing, then to a single-threaded completion block that completes tasks in
 * queue order and raises TaskDone. A watchdog reports missing samples when sample blocks stop
 * arriving, and a reality loss check holds the queue back while TasksProcessing is full. Errors
 * reported globally for this handler, its queue or its engine shut it down, except for three
 * ignored exception types.
 */
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks.Dataflow;
using Nito.AsyncEx;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Calibration.Serialization;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.SamplesProcessors;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace SolbeLor.BaseMidLayer.Measurement
{
    public abstract partial class MeasurementTaskHandler : IMeasurementTaskHandler, IMeasurementTaskHandlerInternal
    {
        /// <summary>
        /// Tasks in the order they were handed to the engine, each still awaiting sample blocks;
        /// the head is the task whose command index the next sample block must carry. A task leaves
        /// once AllSamplesReady is true, when it is canceled at the head, or when ClearProcessing
        /// drains it.
        /// </summary>
        internal ConcurrentQueue<MeasurementTask> TasksWaitingForSamples { get; } = new ConcurrentQueue<MeasurementTask>();

        /// <summary>
        /// Tasks that have received all samples, in sampling order; CompleteTask only completes the
        /// head, and the count compared with Queue.HardwareBufferSize drives the reality loss
        /// check.
        /// </summary>
        internal ConcurrentQueue<MeasurementTask> TasksProcessing { get; } = new ConcurrentQueue<MeasurementTask>();

        private List<ISamplesProcessor> samplesProcessors;

        private readonly string logSource;

        private readonly int samplesPerMillisecond;

        /// <summary>
        /// Command index for the next task created; it starts at 1, and IncrementCommandIndex wraps
        /// it back to 1 on reaching CommonDefinitions.MaxCommandIndex.
        /// </summary>
        private ushort nextCommandIndex = 1;

        /// <summary>
        /// Sum of CommandTime of detector-eligible tasks since the last detector measurement;
        /// EnqueueNewTask compares it with DetectorMeasurementInterval and resets it to 0 when a
        /// detector task is added.
        /// </summary>
        private long samplesSinceDetectorMeasurement;

        /// <summary>
        /// Most recently created regular task, passed to PrepareRelation of the next one; Clear
        /// sets it to null and ResetAsync replaces it.
        /// </summary>
        private MeasurementTask lastTask;

        /// <summary>
        /// Task that the current sample blocks belong to, cached so that repeated blocks for the
        /// same command index match without peeking the queue; it moves to the new head whenever
        /// the matched task is dequeued.
        /// </summary>
        private MeasurementTask taskWaitingForSamples;

        /// <summary>
        /// Handler currently attached to Engine.EngineCancelled, kept so that OnEngineCancelAsync
        /// can detach it before attaching a replacement.
        /// </summary>
        private EventHandler engineCancelledEventHandler;

        /// <summary>
        /// Stopwatch timestamp of the last sample block or of the latest watchdog creation, written
        /// and read through Volatile because SamplesReady and the watchdog callback can run on
        /// different threads.
        /// </summary>
        private long lastSamplesTimestamp;

        /// <summary>
        /// Sample watchdog whose cancellation callback runs CheckWatchdog; each CancelAfter
        /// postpones the check, so it fires only after a full timeout without a new task or sample
        /// block.
        /// </summary>
        private CancellationTokenSource watchdog;

        /// <summary>
        /// Timer for the reality loss log: it is created or re-armed each time
        /// CheckRealityLossMargin holds the queue back, and when it fires it only logs that
        /// prevention is inactive.
        /// </summary>
        private CancellationTokenSource realityLossWatchDog;

        /// <summary>
        /// Claims each engine for a single handler across the process; PrepareEngine adds the entry
        /// under the collection's SyncRoot lock and ShutDownTaskHandler removes it.
        /// </summary>
        private static readonly Dictionary<IEngine, MeasurementTaskHandler> EngineAssociation = new Dictionary<IEngine, MeasurementTaskHandler>();

        /// <summary>
        /// Starts true; ShutDown and an engine going inactive set it to false, after which
        /// EnqueueNewTask rejects tasks.
        /// </summary>
        private bool isActive = true;

        private bool isInitialized;

        /// <summary>
        /// Backing value of MaxProcessingQueueSize; the constructor seeds it from
        /// Queue.HardwareBufferSize without raising PropertyChanged.
        /// </summary>
        private int maxQueueSize;

        private bool forceDetectorMeasurement;
        
        private bool configuredForMeasurement;

        private DeviceCalibrationBase calibration;

        private InternalCalibrationBase internalCalibration;

        /// <summary>
        /// Static switch for every handler's watchdog: when false, CreateWatchdog does nothing and
        /// CheckWatchdog reports success.
        /// </summary>
        public static bool EnableWatchDog { get; set; } = true;

        /// <summary>
        /// Currently active samples processors in the order of their execution.
        /// </summary>
        public List<ISamplesProcessor> SamplesProcessors
        {
            get => this.samplesProcessors;
            [ExcludeFromCodeCoverage]
            set
            {
                // List<T> does not override Equals, so this compares by reference: assigning the
                // same list object, or null over null, raises no notification.
                if (Equals(this.samplesProcessors, value))
                {
                    return;
                }

                this.samplesProcessors = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Task that processes samples asynchronously when all samples for a task have been received.
        /// </summary>
        internal ActionBlock<MeasurementTask> TaskSamplesProcessingBlock { get; }

        /// <summary>
        /// Task that handles completion of tasks.
        /// </summary>
        private ActionBlock<MeasurementTask> TaskCompleteBlock { get; }

        public bool IsActive
        {
            get => this.isActive;
            private set
            {
                if (this.isActive == value)
                {
                    return;
                }

                this.isActive = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Indicates that the device is connected through the handler and ready to use open.
        /// </summary>
        public bool IsInitialized
        {
            get => this.isInitialized;
            internal set
            {
                if (this.isInitialized == value)
                {
                    return;
                }

                this.isInitialized = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Used by the watchdog as the re-arm delay in milliseconds and as the threshold for the
        /// time since the last sample block.
        /// </summary>
        public int HardwareTimeout => this.Engine.HardwareTimeout;

        public bool IsConfiguredForMeasurement
        {
            get => this.configuredForMeasurement;
            protected set
            {
                if (this.configuredForMeasurement == value)
                {
                    return;
                }
                this.configuredForMeasurement = value;
                // IsConfiguredForCalibration is the negation of this value, so a change raises
                // PropertyChanged under both names.
                this.OnPropertyChanged(nameof(this.IsConfiguredForCalibration));
                this.OnPropertyChanged();
            }
        }

        public bool IsConfiguredForCalibration => !this.IsConfiguredForMeasurement;

        public int MaxProcessingQueueSize
        {
            get => this.maxQueueSize;
            set
            {
                if (this.maxQueueSize == value)
                {
                    return;
                }
                this.maxQueueSize = value;
                this.OnPropertyChanged();
                // Writing the size through to the queue changes the limit that
                // CheckRealityLossMargin compares TasksProcessing against.
                this.Queue.HardwareBufferSize = this.maxQueueSize;
            }
        }

        /// <summary>
        /// Consumed by EnqueueNewTask, which clears it again after adding one detector measurement.
        /// </summary>
        public bool ForceDetectorMeasurement
        {
            get => this.forceDetectorMeasurement;
            set
            {
                if (this.forceDetectorMeasurement == value)
                {
                    return;
                }

                this.forceDetectorMeasurement = value;
                this.OnPropertyChanged();
            }
        }

        public DeviceInformation Device { get; }

        public string SerialNumber => this.Device.SerialNumber;

        public DeviceType DeviceType => this.Device.Type;

        /// <summary>
        /// Both dates fall back to default(DateTime) when the matching calibration is absent.
        /// </summary>
        public DateTime InternalCalibrationDate => this.InternalCalibration?.DatePerformed ?? default;

        public DateTime FactoryCalibrationDate => this.DeviceCalibration?.FactoryCalibrationDate ?? default;

        /// <summary>
        /// These values read DeviceCalibration without a null check, so they require a device
        /// calibration to be set.
        /// </summary>
        public ReceiverBandwidth MaxBandwidth => this.DeviceCalibration.MaxBandwidth;

        public ReceiverBandwidth MinBandwidth => this.DeviceCalibration.MinBandwidth;

        public double fSAdc => this.DeviceCalibration.fSAdc;

        public double fDds => this.DeviceCalibration.fDds;

        public Dictionary<MinMaxValue, double> MinMaxValues => this.DeviceCalibration.MinMaxValues;

        /// <summary>
        /// Null when there is no calibration or the calibration does not implement
        /// IPowerLimitsCalibration.
        /// </summary>
        public Dictionary<double, PowerLimitsPoint> PowerLimits => (this.DeviceCalibration as IPowerLimitsCalibration)?.PowerLimits;

        /// <summary>
        /// The base implementation reports no sensors; derived handlers can override it.
        /// </summary>
        public virtual Task<Dictionary<SensorType, double>> GetSensorTemperaturesAsync()
        {
            return Task.FromResult(new Dictionary<SensorType, double>());
        }

        public int RxBufferFactor
        {
            get => this.Engine.RxBufferFactor;
            set
            {
                // Compares with the engine's current factor, so writing the same value neither
                // touches the engine nor raises PropertyChanged.
                if (this.RxBufferFactor == value)
                {
                    return;
                }

                this.Engine.RxBufferFactor = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets a list of suites that are active in a queue.
        /// </summary>
        public List<IMeasurementSuite> ActiveSuites { get; }

        /// <summary>
        /// Occurs when a measurement task is done, i.e. all the samples have been processed.
        /// </summary>
        public event EventHandler<EventArgs<MeasurementTask>> TaskDone;

        /// <summary>
        /// Occurs when a phase shift error has been detected in the current task.
        /// </summary>
        public event EventHandler<EventArgs<MeasurementTask>> PhaseShiftErrorDetected;

        /// <summary>
        /// Gets the queue state.
        /// </summary>
        public MeasurementQueueState QueueState => this.Queue.State;

        public ITaskPipeline Pipeline { get; }

        internal IInternalEngine<ICommandDefinition> Engine { get; }

        internal MeasurementQueue Queue { get; }

        internal DeviceCalibrationBase DeviceCalibration
        {
            get => this.calibration;
            set
            {
                if (Equals(this.calibration, value))
                {
                    return;
                }

                this.calibration = value;
                // Every property derived from the calibration reads through to the new object, so
                // each one is announced along with DeviceCalibration itself.
                this.OnPropertyChanged(nameof(this.FactoryCalibrationDate));
                this.OnPropertyChanged(nameof(this.MaxBandwidth));
                this.OnPropertyChanged(nameof(this.MinBandwidth));
                this.OnPropertyChanged(nameof(this.fSAdc));
                this.OnPropertyChanged(nameof(this.fDds));
                this.OnPropertyChanged(nameof(this.MinMaxValues));
                this.OnPropertyChanged(nameof(this.PowerLimits));
                this.OnPropertyChanged();
            }
        }

        internal InternalCalibrationBase InternalCalibration
        {
            get => this.internalCalibration;
            set
            {
                if (Equals(this.internalCalibration, value))
                {
                    return;
                }

                this.internalCalibration = value;
                // InternalCalibrationDate reads through to this object and is therefore announced
                // with it.
                this.OnPropertyChanged(nameof(this.InternalCalibrationDate));
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Order matters in the constructor: PrepareEngine claims the engine and throws before any
        /// other state is built if another handler holds it, and PrepareCalibrationsAndFilters must
        /// run before samplesPerMillisecond is computed because fSAdc reads DeviceCalibration.
        /// </summary>
        internal MeasurementTaskHandler(DeviceInformation device, IInternalEngine<ICommandDefinition> engine, ITaskPipeline pipeline = null)
        {
            this.Device = device;
            // Set before any listener can attach, so the notification it raises reaches nobody;
            // the handler starts configured for measurement.
            this.IsConfiguredForMeasurement = true;
            
            this.logSource = "Task Handler";
            this.Engine = engine;
            this.PrepareEngine();

            // The log source gains the serial number only after the engine has been claimed.
            this.logSource = "Task Handler [" + this.SerialNumber + "]";
            this.ActiveSuites = new List<IMeasurementSuite>();

            // no more than 1 less than #cores to not hog the system - except for High Performance Cal Selector which needs all cores
            var processingCores = System.Environment.ProcessorCount;
            if (!Tools.Common.Helper.ThreadTools.HighPerformanceSettingsEnabled)
            {
                processingCores -= 1; // leave one core for the rest of the system  
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    processingCores -= 1; // leave one additional core for the os on windows
                }
            }
            // Worked example: 8 processors on Windows without high performance settings give 8 - 1
            // - 1 = 6 parallel workers; a single processor gives 0, which is clamped to 1.
            processingCores = Math.Max(1, processingCores);
            // Sample processing runs in parallel across posts; an exception from one task is
            // logged and reported through VnaErrorHandler without stopping the block, so later
            // posts are still processed.
            this.TaskSamplesProcessingBlock = new ActionBlock<MeasurementTask>(
                task =>
                {
                    try
                    {
                        this.ProcessTaskSamples(task);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(() => Exceptions.UnhandledException, this.logSource, Tools.Common.Logging.LogLevel.Error, this, ex);
                        VnaErrorHandler.OnMidLayerException(this, ExceptionDispatchInfo.Capture(ex));
                    }
                },
                new ExecutionDataflowBlockOptions
                {
                    MaxDegreeOfParallelism = processingCores
                });

            // Completion runs one task at a time, so calls to CompleteTask made through this block
            // never overlap while they peek and dequeue TasksProcessing; exceptions are caught as
            // in the processing block.
            this.TaskCompleteBlock = new ActionBlock<MeasurementTask>(
                task =>
                {
                    try
                    {
                        this.CompleteTask(task);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(() => Exceptions.UnhandledException, this.logSource, Tools.Common.Logging.LogLevel.Error, this, ex);
                        VnaErrorHandler.OnMidLayerException(this, ExceptionDispatchInfo.Capture(ex));
                    }
                },
                new ExecutionDataflowBlockOptions
                {
                    MaxDegreeOfParallelism = 1
                });
            // Both error events are static and shared by every handler;
            // GlobalErrorHandler_Exception picks out this handler's own errors by sender.
            VnaErrorHandler.EngineException += this.GlobalErrorHandler_Exception;
            VnaErrorHandler.MidLayerException += this.GlobalErrorHandler_Exception;
            this.PrepareCalibrationsAndFilters();

            // A pipeline passed in is used as given; otherwise a MeasurementTaskPipeline is
            // created, whose pre-processing ProcessTaskPipeline runs before completion.
            this.Pipeline = pipeline != null ? pipeline : new MeasurementTaskPipeline();
            // The queue receives CheckRealityLossMargin as its margin callback.
            this.Queue = new MeasurementQueue(this, this.CheckRealityLossMargin);
            this.maxQueueSize = this.Queue.HardwareBufferSize;
            // Rounds up: an fSAdc of 200000 gives 200 and one of 1500.5 gives ceil(1.5005) = 2;
            // GetMeasurementTimeAsync uses it to turn millisecond delays into sample counts.
            this.samplesPerMillisecond = Convert.ToInt32(Math.Ceiling(0.001 * this.fSAdc));
        }

        protected void PrepareCalibrationsAndFilters()
        {
            // Detaches from the previous internal calibration first, so a replaced object no
            // longer forwards Finished to CalibrationFinished.
            if (this.InternalCalibration != null)
                this.InternalCalibration.PropertyChanged -= this.InternalCalibration_PropertyChanged;

            this.DeviceCalibration = this.GetDeviceCalibration(this.Engine);
            this.InternalCalibration = this.GetInternalCalibration();
            if (this.InternalCalibration != null)
                this.InternalCalibration.PropertyChanged += this.InternalCalibration_PropertyChanged;

            // Processors are rebuilt last because they take DeviceCalibration and fSAdc from the
            // calibration just loaded.
            this.PrepareSamplesProcessors();
        }

        private void InternalCalibration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of Finished to true is forwarded; other property changes, and Finished
            // changing to anything but true, are ignored.
            if (e.PropertyName?.Equals(nameof(InternalCalibration.Finished)) == true)
            {
                if (sender is InternalCalibrationBase internalCalibration && internalCalibration.Finished == true)
                {
                    this.CalibrationFinished?.Invoke(sender, e);
                }
            }
        }

        ~MeasurementTaskHandler()
        {
            // On the finalizer path only the static error handlers are detached, because
            // Dispose(false) returns before touching the engine or other managed objects.
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose the MeasurementTaskHandler asynchronously.
        /// </summary>
        /// <returns></returns>
        public async ValueTask DisposeAsync()
        {
            // DisposeAsyncCore performs the managed cleanup, by default through Dispose(true); the
            // following Dispose(false) only repeats the detachment, and removing an unsubscribed
            // delegate does nothing.
            await this.DisposeAsyncCore().ConfigureAwait(false);
            this.Dispose(false);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The static events are detached on both paths, the finalizer included.
            VnaErrorHandler.EngineException -= this.GlobalErrorHandler_Exception;
            VnaErrorHandler.MidLayerException -= this.GlobalErrorHandler_Exception;

            if (!disposing)
            {
                return;
            }

            // ShutDown still needs a live engine and watchdog, since it resets, cancels and shuts
            // down the engine and disposes the watchdog itself, so it runs before they are
            // disposed; events are nulled last so no subscriber is called afterwards.
            this.ShutDown();
            this.watchdog?.Dispose();
            this.realityLossWatchDog?.Dispose();
            this.Engine?.Dispose();

            this.IsHardwareReadyChanged = null;
            this.AuxiliaryMeasurementReady = null;
            this.TaskDone = null;
            this.CorruptSampleBlock = null;
            this.PhaseShiftErrorDetected = null;
            this.CalibrationFinished = null;
            this.PropertyChanged = null;
            this.ShutDownCompleted = null;
        }

        [ExcludeFromCodeCoverage]
        private void GlobalErrorHandler_Exception(Object sender, HandleableEventArgs<Exception> e)
        {

            // Every handler receives the errors of every device through the static events, so only
            // errors raised by this handler, its queue or its engine are acted on, and the three
            // listed exception types never trigger a shutdown here, including the
            // MissingSamplesException this class reports itself.
            bool errorFromOtherDevice = sender != this
                && sender != this.Queue
                && sender != this.Engine;
            if (errorFromOtherDevice
                || e.Value is MissingSamplesException
                || e.Value is MissingCalibrationValueException
                || e.Value is EngineNotRegisteredForMeasurementException)
            {
                return;
            }

            Log.Write(() => Exceptions.UnhandledExceptionTaskHandler, this.logSource, Tools.Common.Logging.LogLevel.Error, this, e.Value);

            try
            {
                // ShutDownAsync is waited on synchronously from a thread-pool task; Wait wraps any
                // failure in an AggregateException, which the catch logs as fatal instead of
                // letting it leave the event handler.
                Task.Run(async () => await this.ShutDownAsync().ConfigureAwait(false)).Wait();
            }
            catch (Exception exception)
            {
                Log.Write(() => Common.NotHandledExceptionInTaskHandlerShutDown, this.logSource, Tools.Common.Logging.LogLevel.Fatal, this, exception);
            }
        }

        private void PrepareEngine()
        {
            // The check and the add happen under one lock, so two handlers created at the same
            // time cannot both claim the same engine.
            lock (((ICollection)EngineAssociation).SyncRoot)
            {
                if (EngineAssociation.ContainsKey(this.Engine))
                {
                    throw new EngineNotAvailableException(Exceptions.EngineAlreadyInUse);
                }

                EngineAssociation.Add(this.Engine, this);
            }

            // The engine events are subscribed only after the claim succeeds, so a handler
            // rejected with EngineNotAvailableException leaves them untouched.
            this.Engine.SamplesReady += this.Engine_SamplesReady;
            this.Engine.CorruptSampleBlock += this.Engine_CorruptSampleBlock;
            this.Engine.IsActiveChanged += this.Engine_IsActiveChanged;
            this.Engine.IsProgrammedChanged += this.Engine_IsProgrammedChanged;
            this.Engine.IsSourceOnChanged += this.Engine_IsSourceOnChanged;
            this.Engine.AuxiliaryMeasurementReady += this.Engine_AuxiliaryMeasurementReady;
        }

        private void Engine_IsActiveChanged(object sender, EventArgs e)
        {
            // Captured before ShutDown, because ShutDownTaskHandler sets IsHardwareReadyChanged to
            // null and the notification for an engine going inactive would otherwise be lost.
            var isHardwareReadyChanged = this.IsHardwareReadyChanged;
            if (!this.Engine.IsActive)
            {
                // Only the change to inactive is mirrored; an engine becoming active again does
                // not set IsActive back to true here.
                this.IsActive = this.Engine.IsActive;
                this.ShutDown();
            }
            isHardwareReadyChanged?.Invoke(sender, e);
        }

        private void Engine_IsProgrammedChanged(object sender, EventArgs e)
        {
            this.IsHardwareReadyChanged?.Invoke(sender, e);
        }

        private void Engine_IsSourceOnChanged(object sender, EventArgs<bool> e)
        {
            this.IsSourceOnChanged?.Invoke(sender, e);
        }

        private void Engine_AuxiliaryMeasurementReady(object sender, AuxiliaryMeasurementReadyEventArgs e)
        {
            this.AuxiliaryMeasurementReady?.Invoke(sender, e);
        }

        #region RealityLossPrevention

        /// <summary>
        /// Compares the maximum number of tasks that can be active before the hardware stops working with the number of currently processed tasks and pauses the Queue until enough tasks are processed.
        /// </summary>
        /// <returns>True - When no suite asks for reality loss margin and there is enough margin of tasks left</returns>
        private bool CheckRealityLossMargin()
        {
            // All returns true for an empty list, so with no active suites the check always
            // passes; otherwise it passes here only when every suite is a device configuration
            // suite whose CalibrationType is set.
            if (this.ActiveSuites.All(i => i is IMeasurementSuite<IDeviceConfiguration> deviceConfigurationSuite &&
                                           deviceConfigurationSuite.DeviceConfiguration.CalibrationType != null))
            {
                // reality loss is not required for 10x10 cal selector cal
                return true;
            }
            
            // Example: with a hardware buffer size of 8, up to 7 processing tasks let the queue
            // continue, and at 8 or more it is held back.
            var maxAllowedTasksProcessing = this.Queue.HardwareBufferSize;
            if (this.TasksProcessing.Count < maxAllowedTasksProcessing)
            {
                return true;
            }

            // Set the Reality loss prevention watchdog or, if it already exists, kick it
            if (this.realityLossWatchDog == null || this.realityLossWatchDog.IsCancellationRequested)
            {
                this.realityLossWatchDog = new CancellationTokenSource(global::SolbeLor.BaseCommon.CommonDefinitions.HardwareTimeout);
                this.realityLossWatchDog.Token.Register(() =>
                {
                    Log.Write(() => LogMessages.RealityLossPreventionInactive, this.logSource, Tools.Common.Logging.LogLevel.Information, this);
                });
                Log.Write(() =>
                {
                    var result = LogMessages.RealityLossPreventionActive;
                    // The log shows waiting/processing counts, processing count against the limit,
                    // and the queue state with its pre-buffer and active counts.
                    result += $" @ [{this.TasksWaitingForSamples.Count}/{this.TasksProcessing.Count} " +
                              $" | {this.TasksProcessing.Count}/{maxAllowedTasksProcessing}] | " +
                              $"[{this.Queue.State} @ {this.Queue.PreBufferQueue.Count}/{this.Queue.ActiveTasks.Count}]";
                    return result;
                }, this.logSource, Tools.Common.Logging.LogLevel.Warning, this);
            }
            else
            {
                this.realityLossWatchDog.CancelAfter(CommonDefinitions.HardwareTimeout);
            }
            return false;
        }
        #endregion

        /// <summary>
        /// The base versions return no calibration; derived handlers override them to supply one.
        /// </summary>
        [ExcludeFromCodeCoverage]
        internal virtual DeviceCalibrationBase GetDeviceCalibration(IEngine engine)
            => null;

        internal virtual InternalCalibrationBase GetInternalCalibration()
            => null;

        internal virtual void PrepareSamplesProcessors()
        {
            // The previous list is cleared in place before being replaced, so any holder of the
            // old reference sees it empty.
            this.SamplesProcessors?.Clear();

            // Listed in execution order; overload detection gets the device calibration and three
            // of the filters get fSAdc.
            this.SamplesProcessors = new List<ISamplesProcessor>
                                        {
                                            new OverloadDetection(this.DeviceCalibration),
                                            new InputLowPassFilter(),
                                            new IntegrationMixerFilter(this.fSAdc),
                                            new DcCompensator(this.fSAdc),
                                            new MixerFilter(this.fSAdc),
                                            new LowPassFilter()
                                        };
        }

        /// <summary>
        /// Trigger calibration process.
        /// </summary>
        /// <param name="status">
        ///     Progress notification callback
        /// </param>
        public Task PerformInternalCalibrationAsync(Action<double> status)
        {
            // Only devices with an internal calibration (Bode 100) can run one. The calibration
            // runs synchronously, so the returned task is already complete.
            if (this.InternalCalibration == null)
            {
                return Task.FromException(new NotSupportedException(Exceptions.NotSupportedByDevice));
            }

            this.InternalCalibration.RunCalibration(this, status);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Check for existing calibration and apply it if possible. Return creation time.
        /// </summary>
        /// <returns>
        ///     Creation time.
        /// </returns>
        /// <exception cref="InternalCalibrationException">If no internal calibration is found.</exception>
        public Task<DateTime> LoadInternalCalibrationAsync()
        {
            if (this.InternalCalibration == null)
            {
                // The failure is returned as a faulted task rather than thrown, so callers see it
                // only when awaiting the result.
                return Task.FromException<DateTime>(new NotSupportedException(Exceptions.NotSupportedByDevice));
            }

            this.InternalCalibration.LoadInternalCalibration();
            // Read after loading, so the date reflects the calibration just loaded.
            return Task.FromResult(this.InternalCalibrationDate);
        }

        public Task<double> GetIntermediateFrequencyAsync(IReadOnlyDeviceConfiguration deviceConfiguration)
        {
            // A new FrequencyConfiguration is built from the device configuration on every call;
            // nothing is cached.
            var frequencyConfiguration = this.CreateFrequencyConfiguration(deviceConfiguration);
            return Task.FromResult(frequencyConfiguration.IntermediateFrequency);
        }

        public Task<double> GetSwitchoverFrequencyAsync(IReadOnlyDeviceConfiguration deviceConfiguration)
        {
            var frequencyConfiguration = this.CreateFrequencyConfiguration(deviceConfiguration);
            return Task.FromResult(frequencyConfiguration.SwitchoverFrequency);
        }

        public Task PrecalculateCorrectionValuesAsync(Guid suiteId, int sequenceNumber, ImmutableList<double> measurementPoints, double switchoverFrequency, double shortDelayTime, double rLoad)
        {
            // The device calibration always receives the points, the internal calibration only
            // when the device has one; both receive the suiteId that ResetInterpolationAsync and
            // RemoveSuite pass later.
            this.DeviceCalibration.PrecalculateCorrectionValues(suiteId, measurementPoints, switchoverFrequency, shortDelayTime, rLoad);
            this.InternalCalibration?.PrecalculateCorrectionValues(suiteId, measurementPoints, switchoverFrequency, shortDelayTime, rLoad);

            return Task.CompletedTask;
        }

        public Task ResetInterpolationAsync(Guid suiteId)
        {
            this.DeviceCalibration.ResetInterpolationValues(suiteId);
            this.InternalCalibration?.ResetInterpolationValues(suiteId);
            return Task.CompletedTask;
        }

        public void RemoveSuite(Guid suiteId)
        {
            // Both calibrations are accessed null-conditionally, so removing a suite works even
            // with no calibration loaded.
            this.DeviceCalibration?.RemoveSuite(suiteId);
            this.InternalCalibration?.RemoveSuite(suiteId);
        }

        public event EventHandler CalibrationFinished;

        #region Engine event handlers

        /// <summary>
        /// True when the task's suite is stopping or already stopped; callers must ensure
        /// MeasurementSuite is not null.
        /// </summary>
        private static bool CheckMeasurementSuiteState(IMeasurementResult task)
        {
            var state = task.MeasurementSuite.State;
            return state == MeasurementSuiteState.Stopping || state == MeasurementSuiteState.Stopped;
        }

        /// <summary>
        /// Incorporates new samples into the MeasurementTask and starts processing a task if all samples have been received.
        /// </summary>
        /// <exception cref="MissingSamplesException">
        /// When samples of a previous task haven't been received yet or no task to assign the samples to can be found.
        /// </exception>
        private void Engine_SamplesReady(object sender, IEngineTask task)
        {
            // The timestamp and the watchdog are refreshed before any matching, so even a sample
            // block that fails to match counts as activity; this kick uses HardwareTimeout without
            // the reconnect factor that CreateWatchdog applies.
            Volatile.Write(ref this.lastSamplesTimestamp, Stopwatch.GetTimestamp());
            this.watchdog?.CancelAfter(this.HardwareTimeout);

            try
            {
                // The inner catch handles only an unmatched sample block; any other exception,
                // including one from HandleMissingSamples, reaches the outer catch, which reports
                // it only while the engine is not cancelled.
                try
                {
                    Log.Write(() => string.Format(LogMessages.EngineTaskSamplesReady, task.CommandIndex), this.logSource, Tools.Common.Logging.LogLevel.Verbose, this);
                    this.ProcessTaskSamplesReady(task);
                }
                catch (MissingSamplesException ex)
                {
                    this.HandleMissingSamples(ex, task.CommandIndex);
                }
            }
            catch (Exception exception)
            {
                Log.Write(() => Exceptions.UnhandledException, this.logSource, Tools.Common.Logging.LogLevel.Error, this, exception);
                if (!this.Engine.CancellationToken.IsCancellationRequested)
                {
                    VnaErrorHandler.OnMidLayerException(this, ExceptionDispatchInfo.Capture(exception));
                }
            }
        }

        private void HandleMissingSamples(Exception samplesException, int sampleCommandIndex)
        {
            // With no waiting task there is nothing to attribute the stray block to, so it is only
            // logged at debug level.
            if (!this.TasksWaitingForSamples.TryPeek(out var task))
            {
                Log.Write(() => string.Format(Exceptions.NoTaskWhileProcessingSamples, sampleCommandIndex), this.logSource, Tools.Common.Logging.LogLevel.Debug, this);
                return;
            }

            // Samples arriving while the engine, the task or its suite is being cancelled are
            // expected: the engine's waiting list is cleared and no error is raised.
            if (this.Engine.CancellationToken.IsCancellationRequested ||
                task.State == MeasurementTaskState.Canceled ||
                (task.MeasurementSuite != null && CheckMeasurementSuiteState(task)))
            {
                Log.Write(() => string.Format(LogMessages.SampleSkippedCanceled, sampleCommandIndex), this.logSource, Tools.Common.Logging.LogLevel.Debug, this);
                this.Engine.TasksWaitingForSamples.Clear();
                return;
            }

            var frequencyConfiguration = task.FrequencyConfiguration;
            var settlingTime = frequencyConfiguration.HardwareSettlingTime;
            // A detector task is measured for DetectorTime rather than MeasurementTime, so the
            // warning compares the received counts with the time that applies to that task.
            var measurementTime = task.Definition is IUsbChipCommandDefinition { MeasureDetectorSignals: true } ? frequencyConfiguration.DetectorTime : frequencyConfiguration.MeasurementTime;
            Log.Write(() => string.Format(Exceptions.MissingSamples, task.Definition.CommandIndex, sampleCommandIndex, task.ReceivedSamplesCount, measurementTime, task.ReceivedSettlingSamplesCount, settlingTime), this.logSource, Tools.Common.Logging.LogLevel.Warning, this);
            // The engine's waiting list is cleared before the error is raised through
            // VnaErrorHandler.
            this.Engine.TasksWaitingForSamples.Clear();
            VnaErrorHandler.OnMidLayerException(this, ExceptionDispatchInfo.Capture(samplesException));
        }

        private void ProcessTaskSamplesReady(IEngineTask engineTask)
        {
            int sampleCommandIndex = engineTask.CommandIndex;
            // The cached task wins if it carries the block's command index, otherwise the head of
            // TasksWaitingForSamples must carry it. Example: with #5 and #6 waiting and nothing
            // cached, a block for #6 while #5 is still the head fails both checks and throws
            // MissingSamplesException.
            var task = this.taskWaitingForSamples?.Definition.CommandIndex == sampleCommandIndex ? this.taskWaitingForSamples : null;
            if (task == null && (!this.TasksWaitingForSamples.TryPeek(out task) ||
                                 task.Definition.CommandIndex != sampleCommandIndex))
            {
                throw new MissingSamplesException("ProcessTaskSamplesReady");
            }

            // Caching the match lets later blocks with the same index skip the peek.
            this.taskWaitingForSamples = task;
            Log.Write(() => string.Format(LogMessages.TaskSamplesReady, sampleCommandIndex), this.logSource, Tools.Common.Logging.LogLevel.Verbose, this);

            // A task cancelled in the meantime is removed by CheckTaskCanceled, and its samples
            // are not processed.
            if (this.CheckTaskCanceled(task))
            {
                return;
            }

            // Queue the task for processing when it has received all samples.
            if (task.AllSamplesReady)
            {
                Log.Write(() => string.Format(LogMessages.RemovingTaskForCommand, sampleCommandIndex), this.logSource, Tools.Common.Logging.LogLevel.Debug, this);
                // After dequeuing, the cache moves to the new head, or to null when the queue is
                // empty, because TryPeek writes default when it fails.
                if (this.TasksWaitingForSamples.TryDequeue(out task))
                {
                    this.TasksWaitingForSamples.TryPeek(out this.taskWaitingForSamples);
                }
                // Only a task still in HardwareSampling is moved to SamplingComplete; a task
                // already in a later state keeps that state.
                if(task.State == MeasurementTaskState.HardwareSampling)
                    task.State = MeasurementTaskState.SamplingComplete;
                this.TasksProcessing.Enqueue(task);
            }
            else
            {
                //The State might change from Sampling -> SettlingTimeDone on the first call, but for any following calls the state will remain the same leading the Queue to do nothing.
                this.Queue.Task_StateChanged(task, new ValueChangedEventArgs<MeasurementTaskState>(task.State, task.State));
            }

            // Phase shift errors are raised only when the engine asks for the check and the task
            // has flagged a faulty sample.
            if (this.Engine.CheckForPhaseShiftError && task.HasFaultySample)
            {
                this.PhaseShiftErrorDetected?.RaiseAsync(this, task);
            }

            // The task is posted for every accepted sample block, not only the final one, so
            // ProcessTaskSamples also runs on partial data; with several workers, posts for the
            // same task can run at the same time.
            this.TaskSamplesProcessingBlock.Post(task);
        }
        #endregion

        #region Task processing

        private void ProcessTaskPipeline(MeasurementTask task)
        {
            // The pipeline receives CheckTaskCanceled as its cancel check; when pre-processing
            // returns false, the task is not posted for completion.
            if (!this.Pipeline.ProcessTaskPreProcessing(task, this.CheckTaskCanceled))
            {
                return;
            }

            this.TaskCompleteBlock.Post(task);
        }

        private void CompleteTask(MeasurementTask task)
        {
            // A task that is not the head is left in place and can complete only later, through
            // the recursive drain at the end of this method.
            if (!this.TasksProcessing.TryPeek(out var queueTask) || queueTask != task)
            {
                Log.Write(() => $"{nameof(this.CompleteTask)} @ {task.Frequency} hz [#{task.Definition.CommandIndex} != #{queueTask?.Definition.CommandIndex}]", this.logSource, Tools.Common.Logging.LogLevel.Debug);
                return;
            }
 
            // Check if measurement is done
            Log.Write(() => $"{nameof(this.CompleteTask)} @ {task.Frequency} hz [#{task.Definition.CommandIndex}]", this.logSource, Tools.Common.Logging.LogLevel.Debug);
            // A task of a stopped suite is still dequeued, but TaskDone is not raised for it.
            if (task.MeasurementSuite.State != MeasurementSuiteState.Stopped)
            {
                this.TaskDone?.Invoke(this, new EventArgs<MeasurementTask>(task));
            }

            // The head is dequeued even if it is not this task; the mismatch is only logged.
            this.TasksProcessing.TryDequeue(out var processingTask);
            if (processingTask != task)
            {
                Log.Write(() => $"{nameof(this.CompleteTask)} @ {task.Frequency} hz: #{task.Definition.CommandIndex} != #{processingTask?.Definition.CommandIndex}", this.logSource, Tools.Common.Logging.LogLevel.Error);
            }

            // If it's a detector measurement dequeue the linked task too
            if (task.LinkedTask != null)
            {
                // The partner of a linked pair was enqueued directly behind it, so it is expected
                // next and is removed together with it.
                this.TasksProcessing.TryDequeue(out var linkedProcessingTask);
                if (task.LinkedTask != linkedProcessingTask)
                {
                    Log.Write(() => $"{nameof(this.CompleteTask)} @ {task.Frequency} hz: #{task.LinkedTask.Definition.CommandIndex} != #{linkedProcessingTask?.Definition.CommandIndex}!", this.logSource, Tools.Common.Logging.LogLevel.Error);
                }
            }

            // Drains every consecutive task at the head that was already Done (on a device with the
            // remote processing pipeline: RemoteProcessing) when its own completion was skipped for
            // being out of order.
            if (this.TasksProcessing.TryPeek(out queueTask) && queueTask.State is MeasurementTaskState.Done or MeasurementTaskState.RemoteProcessing)
            {
                // Example: with #3, #4 and #5 in TasksProcessing and #4 and #5 finished first and
                // skipped, completing #3 recurses into #4 and then #5.
                this.CompleteTask(queueTask);
            }
        }

        [ExcludeFromCodeCoverage]
        protected bool CheckTaskCanceled(IMeasurementResult task)
        {
            // Anything that is not a MeasurementTask is treated as cancelled.
            if (!(task is MeasurementTask taskObject))
            {
                return true;
            }

            // A task counts as live only while it is not Canceled and its suite is Active; in
            // every other case it is cancelled here.
            if (task.State != MeasurementTaskState.Canceled && task.MeasurementSuite.State == MeasurementSuiteState.Active)
            {
                return false;
            }

            Log.Write(() => string.Format(LogMessages.RemovingTaskForCommand, taskObject.Definition.CommandIndex), this.logSource, Tools.Common.Logging.LogLevel.Debug, this);
            taskObject.State = MeasurementTaskState.Canceled;
            taskObject.FinishProcessing();
            // Removal happens only when the task is at the head of one of the two queues, so a
            // cancelled task deeper in a queue stays there; its linked partner is also removed
            // when it sits directly behind it.
            if (this.TasksWaitingForSamples.TryPeek(out var measurementTask) && measurementTask == task)
            {
                this.TasksWaitingForSamples.TryDequeue(out measurementTask);
                if (taskObject.LinkedTask == null || !this.TasksWaitingForSamples.TryPeek(out measurementTask) || measurementTask != taskObject.LinkedTask)
                {
                    return true;
                }

                this.TasksWaitingForSamples.TryDequeue(out measurementTask);
            }
            else if (this.TasksProcessing.TryPeek(out measurementTask) && measurementTask == task)
            {
                this.TasksProcessing.TryDequeue(out measurementTask);
                if (taskObject.LinkedTask == null || !this.TasksProcessing.TryPeek(out measurementTask) || measurementTask != taskObject.LinkedTask)
                {
                    return true;
                }

                this.TasksProcessing.TryDequeue(out measurementTask);
            }

            return true;
        }
        #endregion

        #region Watchdog

        private void CreateWatchdog()
        {
            if (!EnableWatchDog)
            {
                return;
            }

            // A source that has fired cannot be re-armed, so a fresh one is created, and the
            // sample timestamp is reset so the new period starts from now.
            if (this.watchdog == null || this.watchdog.IsCancellationRequested)
            {
                Volatile.Write(ref this.lastSamplesTimestamp, Stopwatch.GetTimestamp());
                this.watchdog = new CancellationTokenSource();
                this.watchdog.Token.Register(() => this.CheckWatchdog());
            }

            // Every call pushes the deadline out; while the engine is reconnecting the delay is
            // ten times HardwareTimeout, for example 5000 ms instead of 500 ms.
            this.watchdog.CancelAfter(this.Engine.IsReconnecting ? this.Engine.HardwareTimeout * 10 : this.Engine.HardwareTimeout);
        }

        private void DisableWatchdog()
        {
            // Disposing the source also stops its pending timer, so CheckWatchdog is not called
            // for it.
            this.watchdog?.Dispose();
            this.watchdog = null;
        }

        /// <summary>
        /// Returns true whenever the situation is not a timeout, re-arming the watchdog where
        /// waiting should continue, and false on a timeout.
        /// </summary>
        private bool CheckWatchdog(bool throwOnTimeout = true)
        {
            if (!EnableWatchDog)
            {
                return true;
            }
      
            if (this.TasksWaitingForSamples.IsEmpty || !this.TasksWaitingForSamples.TryPeek(out var task))
            {
                Log.Write(() => LogMessages.WatchdogNothingToDo, this.logSource, Tools.Common.Logging.LogLevel.Debug, this);
                return true;
            }

            // An inactive suite or a cancelled engine ends the watch without re-arming it.
            if (task.MeasurementSuite != null)
            {
                if (task.MeasurementSuite.State != MeasurementSuiteState.Active || this.Engine.CancellationToken.IsCancellationRequested)
                {
                    Log.Write(() => LogMessages.WatchdogStopped, this.logSource, Tools.Common.Logging.LogLevel.Debug, this);
                    return true;
                }
            }

            // As long as a task is still sampling let the watchdog restart and wait
            if (task.State != MeasurementTaskState.HardwareSampling)
            {
                Log.Write(() =>
                {
                    var result = LogMessages.WatchdogKicking;
                    result += $"({task.State})";
                    result += $"[{this.TasksWaitingForSamples.Count}/{this.TasksProcessing.Count}] | ";
                    result += $"[{this.Queue.State} @ {this.Queue.PreBufferQueue.Count}/{this.Queue.ActiveTasks.Count}]";
                    return result;
                }, this.logSource, Tools.Common.Logging.LogLevel.Debug, this);
                this.CreateWatchdog();
                return true;
            }

            // Only a head task in HardwareSampling gets this far; the elapsed time is checked
            // against the last sample block, while any other state has already re-armed the
            // watchdog.
            var currentTimestamp = Stopwatch.GetTimestamp();
            var lastTimestamp = Volatile.Read(ref this.lastSamplesTimestamp);
            var diff = currentTimestamp - lastTimestamp;
            // Ticks are converted to milliseconds: with a Stopwatch.Frequency of 10,000,000 and
            // 25,000,000 ticks elapsed, (25,000,000 * 1000) / 10,000,000 = 2500 ms, which exceeds
            // a HardwareTimeout of 2000 and counts as a timeout.
            var timePassed = (diff * 1000) / (double)Stopwatch.Frequency;
            // A reconnecting engine does not time out here; the watchdog is re-armed instead.
            if (timePassed < this.Engine.HardwareTimeout || this.Engine.IsReconnecting)
            {
                Log.Write(() => string.Format(LogMessages.WatchdogKickingTimePassed, timePassed, task.Frequency, task.Definition.CommandIndex), this.logSource, Tools.Common.Logging.LogLevel.Debug, this);
                this.CreateWatchdog();
                return true;
            }

            Log.Write(() => string.Format(LogMessages.WatchdogTimeoutTimePassed + $" [{throwOnTimeout}]", timePassed), this.logSource, Tools.Common.Logging.LogLevel.Warning, this);

            Log.Write(() => string.Format(LogMessages.WatchdogTimeout, task.State, task.MeasurementSuite?.State, this.TasksWaitingForSamples.Count), this.logSource, Tools.Common.Logging.LogLevel.Error, this);
            // On a timeout the engine's waiting list is cleared whether or not the error is
            // raised.
            this.Engine.TasksWaitingForSamples.Clear();


            // With throwOnTimeout false, or once this handler or its engine is inactive, the
            // timeout is reported only through the false result.
            if (!throwOnTimeout || !this.IsActive || !this.Engine.IsActive)
            {
                return false;
            }

            var innerExceptionMessage = $"{nameof(this.CheckWatchdog)}: {task.ReceivedSettlingSamplesCount} | {task.ReceivedSamplesCount} @ {task.Frequency} hz [#{task.Definition.CommandIndex}]";
            // The error travels through VnaErrorHandler like other mid-layer errors; this
            // handler's own global handler ignores MissingSamplesException.
            VnaErrorHandler.OnMidLayerException(this, ExceptionDispatchInfo.Capture(new MissingSamplesException(innerExceptionMessage)));
            return false;
        }

        public Task<bool> CheckWatchdogAsync(bool throwOnTimeout = true)
        {
            // The check runs immediately on the caller's thread, and the returned task is already
            // complete.
            return Task.FromResult(this.CheckWatchdog(throwOnTimeout));
        }
        #endregion

        #region Sweep processing

        public Task<double> GetMeasurementTimeAsync(IMeasurementSuite suite, ICollection<IReadOnlyDeviceConfiguration> measurementPointConfigurations = null)
        {
            // Returns 0 whenever no configurations are passed or the list is empty; the suite's
            // own MeasurementPoints are never iterated.
            if ((measurementPointConfigurations == null && suite.MeasurementPoints.Count == 0) || (measurementPointConfigurations == null || measurementPointConfigurations.Count <= 0))
            {
                return Task.FromResult(0.0);
            }

            var result = 0.0;
            var totalProcessingTime = 0.0;
            ICommandDefinition previousDefinition = null;
            FrequencyConfiguration previousFrequencyConfiguration = null;
            foreach (var deviceConfiguration in measurementPointConfigurations)
            {
                // Tasks built here only serve to derive definitions and frequency configurations;
                // they are neither enqueued nor given a command index.
                var task = this.CreateNewTask();
                task.MeasurementSuite = suite;
                task.DeviceConfiguration = deviceConfiguration;
                previousFrequencyConfiguration = task.FrequencyConfiguration = this.CreateFrequencyConfiguration(deviceConfiguration);
                task.UpdateCommandDefinition(this.HardwareRevision);

                // The required delay depends on the previous definition, so configurations are
                // evaluated in order. Example: CommandTime 1000, a 2 ms required delay plus 1 ms
                // device-specific delay, and 200 samples per millisecond give 1000 + 3 * 200 =
                // 1600.
                var sampleDelayTimeInMilliseconds = task.Definition.CalculateRequiredDelay(previousDefinition, task.DeviceConfiguration.DutDelay) + task.Definition.DeviceSpecificHardwareDelay;
                var sampleAmountPerTask = task.FrequencyConfiguration.CommandTime + (sampleDelayTimeInMilliseconds * this.samplesPerMillisecond);

                previousDefinition = task.Definition;

                result += sampleAmountPerTask;

                // Only radio frequency mode points with overflow detection enabled count towards
                // the detector measurements added below.
                if (task.FrequencyConfiguration.Algorithm == MeasurementAlgorithm.RadioFrequencyMode && !deviceConfiguration.DisableOverflowDetection)
                {
                    totalProcessingTime += sampleAmountPerTask;
                }
            }

            if (totalProcessingTime > 0 && previousFrequencyConfiguration != null &&
                previousFrequencyConfiguration.RequiresDetectorMeasurementTask)
            {
                // The interval and time of the last configuration apply to all points. Example:
                // 2800 counted, interval 1000 and DetectorMeasurementTime 500 add ceil(2.8) * 500
                // = 1500.
                result += Math.Ceiling(totalProcessingTime / previousFrequencyConfiguration.DetectorMeasurementInterval) * previousFrequencyConfiguration.DetectorMeasurementTime;
            }

            return Task.FromResult(result);
        }

        public Task InitializeMeasurementAsync(MeasurementMode mode)
        {
            this.Engine.InitializeMeasurement();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Enqueues a new task with target frequency, output level, receiver bandwidth and measurement algorithm to engine queue.
        /// Includes detector measurement when necessary for RF-Mode or GroundLoop-Check.
        /// </summary>
        /// <param name="configuration">Device configuration</param>
        public Task<bool> EnqueueNewTaskAsync(IReadOnlyDeviceConfiguration configuration, IMeasurementSuite suite)
        {
            // No per-task action is passed on this path.
            return Task.FromResult(this.EnqueueNewTask(configuration, suite, null));
        }

        /// <summary>
        /// Enqueues a new task with target frequency, output level, receiver bandwidth and measurement algorithm to engine queue.
        /// Includes detector measurement when necessary for RF-Mode or GroundLoop-Check.
        /// </summary>
        /// <param name="configuration">Device configuration</param>
        public bool EnqueueNewTask(IReadOnlyDeviceConfiguration configuration, IMeasurementSuite suite, Action<MeasurementTask> taskAction)
        {
            // Rejections are reported through the false result and a log entry, not through an
            // exception.
            if (!this.IsActive)
            {
                Log.Write(() => $"[{this.Engine.SerialNumber}] {LogMessages.TaskHandlerNotActive}", this.logSource, Tools.Common.Logging.LogLevel.Error, this);
                return false;
            }

            if (suite.State != MeasurementSuiteState.Active)
            {
                Log.Write(() => $"[{this.Engine.SerialNumber}] {LogMessages.SuiteNotActive}", this.logSource, Tools.Common.Logging.LogLevel.Warning, this);
                return false;
            }

            var addDetectorMeasurement = false;
            // CreateTask can throw ArgumentOutOfRangeException from CheckLimits before anything is
            // enqueued.
            var measurementTask = this.CreateTask(configuration, suite);
            // The caller's action runs before the detector decision and before the task is linked
            // to its predecessor, so changes it makes are seen by both.
            taskAction?.Invoke(measurementTask);

            // add detector measurement for large sweeps in RF-Mode
            if (!measurementTask.DeviceConfiguration.DisableOverflowDetection && measurementTask.FrequencyConfiguration.RequiresDetectorMeasurementTask)
            {
                // Example: with CommandTime 400 and interval 1000, the third task brings the count
                // to 1200 > 1000, gets a detector measurement, and resets the count to 0, dropping
                // the 200 excess; ForceDetectorMeasurement adds one at once and clears itself.
                this.samplesSinceDetectorMeasurement += measurementTask.FrequencyConfiguration.CommandTime;
                if (this.ForceDetectorMeasurement || this.samplesSinceDetectorMeasurement > measurementTask.FrequencyConfiguration.DetectorMeasurementInterval)
                {
                    this.samplesSinceDetectorMeasurement = 0;
                    this.ForceDetectorMeasurement = false;
                    addDetectorMeasurement = true;
                }
            }

            // The detector task is never recorded as lastTask; only regular tasks chain through
            // PrepareRelation.
            measurementTask.PrepareRelation(this.lastTask);
            this.lastTask = measurementTask;
            if (addDetectorMeasurement)
            {
                this.EnqueueTaskWithDetectorMeasurement(configuration, suite, measurementTask);
            }
            else
            {
                this.EnqueueTask(measurementTask);
            }
            return true;
        }

        public Task ProcessQueueAsync()
        {
            return this.Queue.ProcessQueueAsync();
        }

        /// <summary>
        /// Enqueues a MeasurementTask and introduces a detector measurement.
        /// Used by regular sweeps in RF-Mode and GroundLoop-Check.
        /// </summary>
        /// <param name="measurementTask">Task that goes into active measurement (not detector measurement)</param>
        protected void EnqueueTaskWithDetectorMeasurement(IReadOnlyDeviceConfiguration configuration, IMeasurementSuite suite, MeasurementTask measurementTask)
        {
            // The measurement task already holds the current index N; incrementing first gives the
            // detector task N+1, and the detector's own EnqueueTask then moves the counter to N+2.
            this.IncrementCommandIndex();
            var detectorTask = this.CreateDetectorTask(configuration.Clone(), suite);
            detectorTask.MeasurementSuite = measurementTask.MeasurementSuite;

            // link the tasks
            detectorTask.LinkedTask = measurementTask;
            measurementTask.LinkedTask = detectorTask;

            // enqueue task
            this.EnqueueTask(measurementTask, false);
            // Enqueued after its partner, so the pair sits side by side in
            // measurement-then-detector order, which CompleteTask and CheckTaskCanceled rely on
            // when removing linked tasks.
            this.EnqueueTask(detectorTask);
        }

        /// <summary>
        /// Enqueues a measurement task to the engine and the queue and sets the watchdog. 
        /// </summary>
        /// <param name="task">The task to enqueue</param>
        private void EnqueueTask(MeasurementTask task, bool incrementIndex = true)
        {
            try
            {
                Log.Write(() => string.Format(LogMessages.AddingTaskForCommand, task.Definition.CommandIndex), this.logSource, Tools.Common.Logging.LogLevel.Verbose, this);
                this.TasksWaitingForSamples.Enqueue(task);

                // The watchdog is re-armed with every task, which pushes its deadline out.
                this.CreateWatchdog();
                this.Queue.Add(task);
            }
            finally
            {
                // The index advances in finally, so a failing Queue.Add still uses up the index
                // and the next task does not reuse it.
                if (incrementIndex)
                {
                    this.IncrementCommandIndex();
                }
            }
        }

        private void IncrementCommandIndex()
        {
            // Example with MaxCommandIndex 1000: 998 becomes 999, then 999 becomes 1000, which
            // wraps to 1, so indices stay between 1 and MaxCommandIndex - 1.
            if ((++this.nextCommandIndex) >= CommonDefinitions.MaxCommandIndex)
            {
                this.nextCommandIndex = 1;
            }
        }

        protected MeasurementTask CreateTask(IReadOnlyDeviceConfiguration configuration, IMeasurementSuite suite)
        {
            // Limits are checked before the task is built, so an out-of-range configuration
            // creates no task.
            this.CheckLimits(configuration);

            var task = this.CreateNewTask();
            task.DeviceConfiguration = configuration;
            task.FrequencyConfiguration = this.CreateFrequencyConfiguration(configuration);

            task.MeasurementSuite = suite;
            task.SequenceNumber = suite.SequenceNumber;
            task.MeasurementSuiteId = suite.Id;

            // The definition exists only after UpdateCommandDefinition, so the index is assigned
            // afterwards.
            task.UpdateCommandDefinition(this.HardwareRevision);

            // Overwrite the zero value(0) the command index had upon the creation of the task with the valid command index.
            task.Definition.CommandIndex = this.nextCommandIndex;

            return task;
        }

        protected MeasurementTask CreateDetectorTask(IReadOnlyDeviceConfiguration configuration, IMeasurementSuite suite)
        {
            // The definition must implement IUsbChipCommandDefinition; otherwise the cast below
            // throws InvalidCastException.
            var measurementTask = this.CreateTask(configuration, suite);
            ((IUsbChipCommandDefinition)measurementTask.Definition).MeasureDetectorSignals = true;
            return measurementTask;
        }
        #endregion

        protected void CheckLimits(IReadOnlyDeviceConfiguration configuration)
        {
            // Without a device calibration no limits are enforced.
            if (this.DeviceCalibration == null)
            {
                return;
            }

            // The bounds are inclusive, so a frequency equal to FrequencyMax passes; a key missing
            // from MinMaxValues makes the lookup throw KeyNotFoundException.
            if (configuration.Frequency > this.DeviceCalibration.MinMaxValues[MinMaxValue.FrequencyMax] ||
                configuration.Frequency < this.DeviceCalibration.MinMaxValues[MinMaxValue.FrequencyMin])
            {
                throw new ArgumentOutOfRangeException(nameof(configuration), nameof(configuration.Frequency));
            }

            if (configuration.SourceLevel > this.DeviceCalibration.MinMaxValues[MinMaxValue.OutputLevelMax] ||
                configuration.SourceLevel < this.DeviceCalibration.MinMaxValues[MinMaxValue.OutputLevelMin])
            {
                throw new ArgumentOutOfRangeException(nameof(configuration), $"{nameof(configuration.SourceLevel)} = {configuration.SourceLevel} " +
                                                                             $"[{this.DeviceCalibration.MinMaxValues[MinMaxValue.OutputLevelMin]} - {this.DeviceCalibration.MinMaxValues[MinMaxValue.OutputLevelMax]}]");
            }
        }

        #region Task handler maintenance

        public Task FlushAsync()
        {
            return this.Queue.FlushAsync();
        }

        public Task MeasurementCompletedAsync(bool powerDown)
        {
            this.Engine.MeasurementCompleted(powerDown);
            return Task.CompletedTask;
        }

        public Task ResetAsync(MeasurementTask lastCompletedTask = null)
        {
            // Sets the predecessor that the next task's PrepareRelation receives; null starts a
            // fresh chain.
            this.lastTask = lastCompletedTask;
            return Task.CompletedTask;
        }

        public Task ForceDeviceResetAsync(bool recoverBrokenConnection = false)
        {
            // ForceDeviceReset is raised only for this Reset call and restored afterwards, so
            // later resets, such as the one in Clear, use the previous setting.
            var oldValue = this.Engine.ForceDeviceReset;
            this.Engine.ForceDeviceReset = true;
            this.Engine.Reset();
            this.Engine.ForceDeviceReset = oldValue;

            return Task.CompletedTask;
        }

        public Task<bool> CancelEngineAsync()
        {
            // The engine is cancelled at most once, and the result is true either way.
            if (!this.Engine.CancellationToken.IsCancellationRequested)
            {
                this.Engine.CancellationTokenSource.Cancel();
            }

            return Task.FromResult(true);
        }

        public Task OnEngineCancelAsync(Action engineCancelled)
        {
            // Only one callback is kept: the previous wrapper is detached before the new one is
            // attached.
            if (this.engineCancelledEventHandler != null)
            {
                this.Engine.EngineCancelled -= this.engineCancelledEventHandler;
            }

            this.engineCancelledEventHandler = (_, _) => { engineCancelled(); };
            this.Engine.EngineCancelled += this.engineCancelledEventHandler;
            return Task.CompletedTask;
        }

        public void ClearEngineCancel()
        {
            this.Engine.EngineCancelled -= this.engineCancelledEventHandler;
        }
        
        public Task ClearAsync()
        {
            this.Clear();
            return Task.CompletedTask;
        }
        private void Clear()
        {
            // Cutting the relation chain means the next task is not related to a cleared one.
            this.lastTask = null;
            Log.Write(() => LogMessages.ClearingTaskHandler, this.logSource, Tools.Common.Logging.LogLevel.Debug, this);
            this.Queue?.Clear();
            this.ClearProcessing();

            // The engine is reset only while both sides are active; ShutDown sets IsActive to
            // false first, so its Clear leaves the engine alone.
            if (this.IsActive && this.Engine.IsActive)
                this.Engine.Reset();

            Log.Write(() => LogMessages.TaskHandlerCleared, this.logSource, Tools.Common.Logging.LogLevel.Debug, this);
        }

        private void ClearProcessing()
        {
            Log.Write(() => nameof(this.ClearProcessing), this.logSource, Tools.Common.Logging.LogLevel.Debug, this);
            // The watchdog is disabled first so it cannot fire on tasks that are being drained.
            this.DisableWatchdog();

            //As the MeasurementQueue Clearing requires the lock to be exited it might happen that the Callback for a task is executed before the Canceled State is set, which in turn might lead to further tasks being put into the Queue through a Callback
            while (this.TasksWaitingForSamples.TryDequeue(out var task))
            {
                task.State = MeasurementTaskState.Canceled;
            }

            // Each drained task is marked Canceled; a NullReferenceException raised while setting
            // the state is logged as a warning, and draining continues.
            while (this.TasksProcessing.TryDequeue(out var task))
            {
                try
                {
                    task.State = MeasurementTaskState.Canceled;
                }
                catch (NullReferenceException ex)
                {
                    Log.Write(() => Exceptions.UnhandledException, this.logSource, Tools.Common.Logging.LogLevel.Warning, this, ex);
                }
            }

            // One index is skipped, so the next task does not get the value that was pending
            // before the clear.
            this.IncrementCommandIndex();
        }
        #endregion

        #region ShutDown

        public Task ShutDownAsync()
        {
            this.ShutDown();
            return Task.CompletedTask;
        }

        private void ShutDown()
        {
            // IsActive turns false first: EnqueueNewTask then refuses new tasks and Clear skips
            // its engine reset.
            this.IsActive = false;

            // Clear queue and data containers
            this.Clear();
            this.ShutDownTaskHandler();

            // The engine is shut down only while it is still active, so not when this shutdown
            // came from Engine_IsActiveChanged.
            if (this.Engine.IsActive)
            {
                this.Engine.ShutDown();
            }

            // ShutDownCompleted is not among the events cleared by ShutDownTaskHandler, so its
            // subscribers are still notified here.
            this.ShutDownCompleted?.Invoke(this, EventArgs.Empty);
        }

        private void ShutDownTaskHandler()
        {
            if (this.InternalCalibration != null)
                this.InternalCalibration.PropertyChanged -= this.InternalCalibration_PropertyChanged;

            // Cancelling the engine token makes later sample blocks and missing-sample errors
            // count as cancellation in Engine_SamplesReady and HandleMissingSamples.
            if (!this.Engine.CancellationToken.IsCancellationRequested)
            {
                this.Engine.CancellationTokenSource.Cancel();
            }

            this.Engine.SamplesReady -= this.Engine_SamplesReady;
            this.Engine.CorruptSampleBlock -= this.Engine_CorruptSampleBlock;
            this.Engine.IsActiveChanged -= this.Engine_IsActiveChanged;
            this.Engine.IsProgrammedChanged -= this.Engine_IsProgrammedChanged;
            this.Engine.IsSourceOnChanged -= this.Engine_IsSourceOnChanged;
            this.Engine.AuxiliaryMeasurementReady -= this.Engine_AuxiliaryMeasurementReady;

            // Releasing the claim lets another handler take this engine.
            lock (((ICollection)EngineAssociation).SyncRoot)
            {
                EngineAssociation.Remove(this.Engine);
            }

            // Subscribers are dropped so nothing reaches them after shutdown; PropertyChanged,
            // CalibrationFinished and ShutDownCompleted are kept until Dispose.
            this.TaskDone = null;
            this.PhaseShiftErrorDetected = null;
            this.CorruptSampleBlock = null;
            this.AuxiliaryMeasurementReady = null;
            this.IsHardwareReadyChanged = null;
            VnaErrorHandler.EngineException -= this.GlobalErrorHandler_Exception;
            VnaErrorHandler.MidLayerException -= this.GlobalErrorHandler_Exception;
        }
        #endregion

        #region Trivial task handler settings

        public Task<(double MaxAfFrequency,
            double MinRfFrequency,
            ReceiverBandwidth MaxSwitchoverRangeBandwidth,
            double SwitchoverFrequency,
            double IntermediateFrequency)> GetSwitchoverValuesAsync(IReadOnlyDeviceConfiguration configuration = null)
        {
            // Without a configuration only the calibration limits are known, so switchover and
            // intermediate frequencies are returned as 0.0.
            var calibration = this.DeviceCalibration;
            if (configuration == null)
            {
                return Task.FromResult((calibration.MaxAFFrequency,
                    calibration.MinRFFrequency,
                    calibration.MaxSwitchoverRangeBandwidth,
                    0.0,
                    0.0));
            }

            var frequencyConfiguration = this.CreateFrequencyConfiguration(configuration);
            var switchoverFrequency = frequencyConfiguration.SwitchoverFrequency;
            var intermediateFrequency = frequencyConfiguration.IntermediateFrequency;

            return Task.FromResult((calibration.MaxAFFrequency,
                calibration.MinRFFrequency,
                calibration.MaxSwitchoverRangeBandwidth,
                switchoverFrequency,
                intermediateFrequency));
        }

        public Task<List<double>> GetCalibrationFrequenciesAsync()
        {
            return Task.FromResult(this.DeviceCalibration.CalibrationFrequencies);
        }

        public Task UpdateRxBufferFactorAsync(int rxBufferFactor)
        {
            // The value goes through the property, which writes to the engine only on a change.
            this.RxBufferFactor = rxBufferFactor;

            return Task.CompletedTask;
        }

        public Task UpdateForceDetectorMeasurementAsync(bool forceDetectorMeasurement)
        {
            this.ForceDetectorMeasurement = forceDetectorMeasurement;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns true if source is on - so even when a measurement is running in background
        /// </summary>
        public bool IsSourceOn => this.Engine.IsPowerOn;
        public event EventHandler<EventArgs<bool>> IsSourceOnChanged;

        /// <summary>
        /// Returns false when an internal cal or measurement is in progress
        /// </summary>
        public HardwareReady IsHardwareReady =>
            this.Engine.IsActive && this.Engine.IsProgrammed
                ? HardwareReady.Ready
                : HardwareReady.NotReady;
        /// <summary>
        /// Raised when the engine's active or programmed state changes, the two inputs of
        /// IsHardwareReady.
        /// </summary>
        public event EventHandler IsHardwareReadyChanged;
        public event EventHandler<CorruptSampleBlockEventArgs> CorruptSampleBlock;
        public event EventHandler<AuxiliaryMeasurementReadyEventArgs> AuxiliaryMeasurementReady;
        public Task<bool> PerformAuxiliaryMeasurementAsync(bool performGroundLoopCheck)
        {
            // Runs synchronously on the engine and wraps its result in a completed task.
            return Task.FromResult(this.Engine.PerformAuxiliaryMeasurement(performGroundLoopCheck));
        }

        public void RaiseErrorDuringInternalCalibration()
        {
            ErrorDuringInternalCalibration?.RaiseAsync(this, EventArgs.Empty);
        }

        /// <summary>
        /// Explicit interface members, reachable only through IMeasurementTaskHandlerInternal,
        /// which forward to the derived handler's implementations.
        /// </summary>
        void IMeasurementTaskHandlerInternal.ConfigureForMeasurement()
        {
            this.PerformConfigureForMeasurement();
        }
        
        void IMeasurementTaskHandlerInternal.ConfigureForCalibration(Func<MeasurementTaskHandler, IDeviceCalibratorSettings> calibratorSettingsFactory)
        {
            this.PerformConfigureForCalibration(calibratorSettingsFactory);
        }

        /// <summary>
        /// Derived handlers supply the hardware revision used to build command definitions, the
        /// task instances, and the frequency configuration that every task and time estimate
        /// depends on.
        /// </summary>
        public abstract int HardwareRevision { get; }

        public abstract int DeviceOption { get; }

        protected abstract MeasurementTask CreateNewTask();

        internal abstract FrequencyConfiguration CreateFrequencyConfiguration(IReadOnlyDeviceConfiguration configuration);

        internal abstract void PerformConfigureForCalibration(Func<MeasurementTaskHandler, IDeviceCalibratorSettings> calibratorSettingsFactory);

        protected abstract void PerformConfigureForMeasurement();

        public event EventHandler ShutDownCompleted;
        public event EventHandler ErrorDuringInternalCalibration;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The default asynchronous cleanup simply runs the synchronous Dispose(true); overrides
        /// can add asynchronous work.
        /// </summary>
        protected virtual ValueTask DisposeAsyncCore()
        {
            this.Dispose(true);
            return ValueTask.CompletedTask;
        }
        #endregion
    }
}
