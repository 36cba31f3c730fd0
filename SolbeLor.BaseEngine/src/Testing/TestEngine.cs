/*
 * Simulates a measurement engine in memory. SendMeasureCommand checks a command, wraps it with the
 * caller's engine task and the current queue in a TestEngineTask, and posts it to a dataflow
 * block. SimulateMeasurement then generates samples, can wait for the real acquisition time, fills
 * settling samples before data samples and raises SamplesReady. Reset swaps in a new queue, so
 * tasks posted to the old one are skipped when they run. ShutDown marks the engine inactive and
 * completes the queue, and TestEngineBase holds the shared settings that tests toggle, along with
 * the cancellation source and events.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks.Dataflow;
using static SolbeLor.BaseCommon.ResourceLibrary.LogMessages;

namespace SolbeLor.BaseEngine.Testing
{
    internal class TestEngine : TestEngineBase, IEngineBase, IInternalEngine, IEngine<TestDevice, IUsbChipCommandDefinition>, IEngine<TestDevice>, IInternalEngine<IUsbChipCommandDefinition>
    {
        /// <summary>
        /// The defaults give a powered, active engine with no gain or phase deviation and every
        /// failure switch off. Assigning SamplingRate here also runs its setter's GetSinusValues
        /// call. The queue and the cancellation token are created last so that SimulateMeasurement
        /// finds both ready.
        /// </summary>
        public TestEngine(byte[] flash, string serialNumber, DeviceType deviceType = DeviceType.Unknown, TestSamplesGenerator? samplesGenerator = null, bool isPowerOn = true)
        {
            this.CommandPool = new CommandPool(null);
            this.Device = new TestDevice(deviceType);
            this.CheckForPhaseShiftError = false;
            this.IsActive = true;
            this.SerialNumber = serialNumber;
            this.Flash = flash;
            this.IsPowerOn = isPowerOn;
            this.SamplingRate = 25.MHz() / 256;
            this.DeviationGain = 0;
            this.DeviationPhase = 0;
            this.DoNotProcessTasks = false;
            this.FailOnSendMeasureCommand = false;
            this.FailOnHardwareReset = false;
            // A generator passed in lets a test decide which samples are produced; otherwise a
            // default generator is created.
            this.SamplesGenerator = samplesGenerator ?? new TestSamplesGenerator();
            PrepareMeasurementQueue();
            ResetCancellationToken();
        }

        private void PrepareMeasurementQueue()
        {
            // With MaxDegreeOfParallelism 1 the block runs SimulateMeasurement for one task at a
            // time, in post order, so this engine never updates a task's counters concurrently;
            // each call creates a new block.
            this.MeasurementQueue = new ActionBlock<TestEngineTask>((Action<TestEngineTask>)SimulateMeasurement, new ExecutionDataflowBlockOptions()
            {
                MaxDegreeOfParallelism = 1
            });
        }

        /// <summary>
        /// Static, so it switches real-time pacing on or off for every TestEngine instance at once.
        /// </summary>
        public static bool SimulateRealDeviceSpeed { get; set; }

        public bool ForceDeviceReset { get; set; }
        public bool IsSourcePowerOnDelayRequired => false;
        public bool IsSourceAttenuatorChangeDelayRequired => false;
        public bool IsPerformingAuxiliaryMeasurement { get; }
        /// <summary>
        /// Holds the last command given to SendMeasureCommand, including one rejected for a zero
        /// frequency, but it is not set when FailOnSendMeasureCommand returns early.
        /// </summary>
        public IUsbChipCommandDefinition? LastCommandQueued { get; private set; }
        public CommandPool CommandPool { get; }

        [ExcludeFromCodeCoverage]
        public void SimulateMeasurement(TestEngineTask task)
        {
            Log.Write(() => $"{nameof(SimulateMeasurement)} @ {task.CommandDefinition?.CommandIndex} [{MeasurementQueue.InputCount}]",
                LogTags.Engine, LogLevel.Debug, this);

            // Tasks posted before the latest Reset carry the old queue and are skipped here, and
            // so is every task while DoNotProcessTasks is set or the token is cancelled; skipped
            // tasks never raise SamplesReady.
            if (task.MeasurementQueue != this.MeasurementQueue || DoNotProcessTasks || CancellationToken.IsCancellationRequested)
            {
                Log.Write(() => $"{nameof(SimulateMeasurement)} @ {task.CommandDefinition?.CommandIndex}: {task.MeasurementQueue != this.MeasurementQueue} | {DoNotProcessTasks} | {CancellationToken.IsCancellationRequested} [{MeasurementQueue.InputCount}]",
                    LogTags.Engine, LogLevel.Debug, this);
                return;
            }

            // A null command or an index above MaxCommandIndex produces no samples and no event.
            if (task.CommandDefinition == null ||
                task.CommandDefinition.CommandIndex > CommonDefinitions.MaxCommandIndex)
            {
                Log.Write(() => $"{nameof(SimulateMeasurement)} @ {task.CommandDefinition?.CommandIndex}... [{this.MeasurementQueue.InputCount}]",
                    LogTags.Engine, LogLevel.Debug, this);
                return;
            }

            // When the command's DdsPowerOn differs from the current state, power is switched and
            // IsSourceOnChanged is raised. A command that is not IUsbChipCommandDefinition
            // compares as null, which is always unequal, so power is set to false and the event is
            // raised each time.
            if (IsPowerOn != (task.CommandDefinition as IUsbChipCommandDefinition)?.DdsPowerOn)
            {
                Log.Write(() => $"{LogMessages.TurningSourceOn}: {(task.CommandDefinition as IUsbChipCommandDefinition)?.DdsPowerOn == true}",
                    LogTags.Engine, LogLevel.Extended, this);
                IsPowerOn = (task.CommandDefinition as IUsbChipCommandDefinition)?.DdsPowerOn == true;
            }

            // The stopwatch starts before samples are generated, so generation time counts toward
            // the simulated duration.
            Stopwatch watch = Stopwatch.StartNew();
            Log.Write(() => $"{nameof(SimulateMeasurement)} @ {task.CommandDefinition.CommandIndex}: {task.CommandDefinition.CommandTime} [{MeasurementQueue.InputCount}]",
                LogTags.Engine, LogLevel.Debug, this);

            Sample[] generatedSamples = SamplesGenerator.GenerateSamples(task.CommandDefinition, SamplingRate, DeviationGain, DeviationPhase);

            if (SimulateRealDeviceSpeed)
            {
                // Converts CommandTime samples at SamplingRate to milliseconds: 1 000 samples at
                // 100 000 Hz gives 10 ms.
                double durationInMs = task.CommandDefinition.CommandTime / SamplingRate * 1000;

                // Sleep is used only when the duration is at least 1 ms and at least Item3 of
                // QueryCurrentResolution; shorter waits spin instead.
                if (durationInMs >= 1 && durationInMs >= SystemTimerManager.QueryCurrentResolution().Item3)
                {
                    // Regular sleep if longer than 1 ms - must be longer as clock granularity is 1 millisecond otherwise
                    int restingTime = Convert.ToInt32(durationInMs - watch.Elapsed.TotalMilliseconds);
                    // If generation already took longer than the target, no sleep happens.
                    // Convert.ToInt32 rounds, so a 10 ms target with 3.4 ms already elapsed sleeps
                    // 7 ms.
                    if (restingTime >= 0)
                    {
                        Thread.Sleep(restingTime);
                    }
                }
                else
                {
                    // high resolution timer loop
                    double end = Math.Round((durationInMs / 1000) * Stopwatch.Frequency);
                    // end converts the duration to Stopwatch ticks. For example, 0.5 ms at 10 000
                    // 000 ticks per second is 5 000 ticks, and the thread spins until that many
                    // ticks have passed since the start.
                    do
                    {
                        // just wait - break when busy loop ends
                    } while (watch.ElapsedTicks < end);
                }
            }

            IEngineTask engineTask = task.Task;
            int generatedCount = generatedSamples.Length;
            int i = 0;

            // First, try to append to settling as that has precedence over data
            int settlingIndex = engineTask.ReceivedSettlingSamplesCount;
            // Settling samples come first. With 10 requested, 4 already received and 20 generated,
            // samples 0 to 5 fill settling slots 4 to 9.
            int missingSettlingCount = engineTask.RequestedSettlingSamplesCount - settlingIndex;

            if (missingSettlingCount > 0)
            {
                // If SettlingSamples is null the loop body never runs, the count is written back
                // unchanged, and every generated sample goes on to the data buffer.
                for (; engineTask.SettlingSamples != null && i < Math.Min(generatedCount, missingSettlingCount); i++)
                {
                    engineTask.SettlingSamples[settlingIndex++] = generatedSamples[i];
                }

                engineTask.ReceivedSettlingSamplesCount = settlingIndex;
            }

            // If some samples remain, add to data buffer
            int receivedSamplesCount = engineTask.ReceivedSamplesCount;

            // The remaining samples fill data up to RequestedSamplesCount. Continuing the example
            // with 100 requested and 95 received, samples 6 to 10 are appended and 11 to 19 are
            // dropped; if the task is already full, none are appended.
            if (i < generatedCount)
            {
                PooledSegmentedBuffer<Sample> samples = engineTask.Samples;
                int missingSamplesCount = engineTask.RequestedSamplesCount - receivedSamplesCount;
                int lastIndex = Math.Min(generatedCount, i + missingSamplesCount);
                for (; i < lastIndex; i++)
                {
                    samples.Append(generatedSamples[i]);
                    receivedSamplesCount++;
                }
                engineTask.ReceivedSamplesCount = receivedSamplesCount;
            }

            watch.Stop();
            Log.Write(() => $"Simulated measurement @ {task.CommandDefinition.CommandIndex} ({task.CommandDefinition.CommandTime} samples): {watch.Elapsed.TotalMilliseconds} ms " +
                $"[{receivedSamplesCount} vs. {engineTask.RequestedSamplesCount}]  [{MeasurementQueue.InputCount}]",
                LogTags.Engine, LogLevel.Debug, this);

            // SamplesReady is raised after each processed task, even if it only added settling
            // samples or added nothing because the buffers were full.
            this.SamplesReady?.Invoke(this, engineTask);
            Log.Write(() => $"{nameof(SimulateMeasurement)} @ {task.CommandDefinition?.CommandIndex} DONE [{MeasurementQueue.InputCount}]",
                LogTags.Engine, LogLevel.Debug, this);
        }

        public event EventHandler IsProgrammedChanged;

        public bool WriteCalibrationData(ReadOnlySpan<byte> data)
        {
            this.Flash = new ReadOnlyMemory<byte>(data.ToArray());
            return true;
        }

        public ReadOnlySpan<byte> ReadCalibrationData()
        {
            return this.Flash.Span;
        }

        public void SendMeasureCommand(ICommandDefinition? commandDefinition, IEngineTask task)
        {
            // Returns before the IsActive check, so the command yields no samples, no event and no
            // exception.
            if (this.FailOnSendMeasureCommand)
            {
                return;
            }

            if (!this.IsActive)
            {
                throw new EngineNotAvailableException(Exceptions.TestEngineNotActive);
            }

            // For a non-null command that is not IUsbChipCommandDefinition, this cast throws
            // InvalidCastException before anything is queued.
            this.LastCommandQueued = (IUsbChipCommandDefinition?)commandDefinition;

            // A zero source frequency on an in-range index is reported through VnaErrorHandler
            // instead of being thrown, and nothing is queued. Indices above MaxCommandIndex skip
            // this check and are ignored later in SimulateMeasurement.
            if (commandDefinition != null &&
                commandDefinition.SourceDdsFrequency == 0 &&
                commandDefinition.CommandIndex <= CommonDefinitions.MaxCommandIndex)
            {
                VnaErrorHandler.OnEngineException(this, ExceptionDispatchInfo.Capture(new ArgumentOutOfRangeException(nameof(commandDefinition), nameof(commandDefinition.SourceDdsFrequency))));
                return;
            }

            // The task records the current queue so that SimulateMeasurement can recognise it as
            // stale after a later Reset. Post returns false once ShutDown has completed the block,
            // and that result is only logged.
            TestEngineTask testEngineTask = new(commandDefinition, task, this.MeasurementQueue);
            bool result = this.MeasurementQueue.Post(testEngineTask);
            Log.Write(() => $"{nameof(SendMeasureCommand)} @ {commandDefinition?.CommandIndex}: {result} [{MeasurementQueue.InputCount}]",
                LogTags.Engine, LogLevel.Debug, this);
        }

        public void FlushMeasureCommands() { }

        /// <summary>
        /// Throws before touching the queue when FailOnHardwareReset is set. Otherwise a new block
        /// replaces the old one without completing it, so tasks already queued still run but are
        /// skipped by the queue check in SimulateMeasurement.
        /// </summary>
        public void Reset()
        {
            if (this.FailOnHardwareReset)
            {
                throw new EngineException(nameof(this.FailOnHardwareReset));
            }

            Log.Write(() => TestEngineCommandReset,
                LogTags.MeasurementSuite, LogLevel.Extended, this);

            PrepareMeasurementQueue();

            Log.Write(() => TestEngineDataReset,
                LogTags.MeasurementSuite, LogLevel.Extended, this);
        }

        public void RaiseCorruptSamplesError(CorruptSampleBlockReason reason, Func<string> logMessage)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Raises AuxiliaryMeasurementReady on the calling thread with a fixed sample, then reports
        /// success.
        /// </summary>
        public bool PerformAuxiliaryMeasurement(bool performGroundLoopCheck = false)
        {
            base.PerformAuxiliaryMeasurement();
            return true;
        }

        /// <summary>
        /// Reading through the interface returns false, and assigning throws NotSupportedException.
        /// </summary>
        bool IEngine<TestDevice>.IsReconnecting { get => IsReconnecting; set => throw new NotSupportedException(); }

        public bool CheckForPhaseShiftError { get; }

        bool IEngine<TestDevice>.IsActive { get => IsActive; set => IsActive = value; }

        [ExcludeFromCodeCoverage]
        public bool IsReconnecting => false;

        public bool IsRegisteredForMeasurement { get; private set; } = false;
        public bool IsCalibrationAllowed { get; }
        public TestDevice Device { get; }
        public bool IsProgrammed => true;
        public BaseCommon.FlashDataCheckBase FlashDataChecker => new TestFlashDataCheck();

        /// <summary>
        /// Creates a new cancellation source, so an engine cancelled during an earlier run can
        /// process tasks again.
        /// </summary>
        public void InitializeMeasurement()
        {
            ResetCancellationToken();
            this.IsRegisteredForMeasurement = true;
        }

        /// <summary>
        /// Raises StatusUpdate with 100, then returns the static DownloadFirmwareResult, which
        /// tests can set for all instances.
        /// </summary>
        public FirmwareErrorCode DownloadFirmware(string? fileName = null, bool enforceProgramming = false)
        {
            base.DownloadFirmware();
            return DownloadFirmwareResult;
        }

        string IEngine<TestDevice>.SerialNumber { get => this.SerialNumber!; set => this.SerialNumber = value; }
        public ReadOnlyMemory<byte> Flash { get; set; }

        public IEngineCommands EngineCommands => default!;

        public void MeasurementCompleted(bool powerDown)
        {
            Log.Write(() => "powerDownDevice: " + powerDown, LogTags.MeasurementSuite, LogLevel.Extended, this);

            // powerDown true sets IsPowerOn to false and raises IsSourceOnChanged, and the next
            // command with DdsPowerOn set turns power back on in SimulateMeasurement.
            IsPowerOn = !powerDown;
        }

        /// <summary>
        /// The base call clears IsActive, so SendMeasureCommand throws EngineNotAvailableException
        /// afterwards. Completing the block makes later Post calls return false, while tasks
        /// already queued still run.
        /// </summary>
        public override void ShutDown()
        {
            base.ShutDown();
            this.MeasurementQueue.Complete();
        }

        public event EventHandler<IEngineTask>? SamplesReady;
        public void SourceOff()
        {
            // Nothing to do.
        }

        internal ActionBlock<TestEngineTask> MeasurementQueue { get; set; }
        public ConcurrentQueue<IEngineTask> TasksWaitingForSamples { get; } = new ConcurrentQueue<IEngineTask>();
    }

    /// <summary>
    /// Holds the settings and events that test engines share. Most properties are plain state that
    /// tests set, while the cancellation source, the power flag and the sampling rate have side
    /// effects when assigned.
    /// </summary>
    public abstract class TestEngineBase : IEngineBase
    {
        private double samplingRate;
        private bool isPowerOn;
        internal TestSamplesGenerator SamplesGenerator { get; set; }

        [ExcludeFromCodeCoverage]
        public string SerialNumber { get; internal set; }

        public event EventHandler<AuxiliaryMeasurementReadyEventArgs>? AuxiliaryMeasurementReady;
        public event EventHandler<CorruptSampleBlockEventArgs> CorruptSampleBlock;
        public event EventHandler<EventArgs<double>> StatusUpdate;
        public event EventHandler IsActiveChanged;

        public bool SupportGroundLoopMeasurement => true;

        public bool HasLedIndicators => true;

        public int RegisterBackgroundTask(object runner, [CallerMemberName] string? method = null)
        {
            return CancellationTokenSource.RegisterBackgroundTask(runner, method);
        }

        public bool CompleteBackgroundTask(int id)
        {
            return CancellationTokenSource.CompleteBackgroundTask(id);
        }

        public virtual int RxBufferFactor
        {
            get => this.rxBufferFactor;
            // Accepts 4 through 64 inclusive. A value of 3 or 65 throws and leaves the stored
            // value, which starts at 32, unchanged.
            set 
            {
                if (value < 4 || value > 64)
                {
                    throw new ArgumentOutOfRangeException(string.Format(Exceptions.ValueMustBeBetween, 4, 64));
                }

                this.rxBufferFactor = value; 
            }
        }
        public virtual int HardwareTimeout { get; internal set; } = 500;

        public bool IsActive { get; internal set; }
        public BackgroundTaskTokenSource CancellationTokenSource { get; protected set; }
        public CancellationToken CancellationToken { get; protected set; }
        public event EventHandler EngineCancelled;

        /// <summary>
        /// Replaces the source instead of resetting it, so cancelling an earlier source no longer
        /// affects CancellationToken. When the new token is cancelled, the registered callback logs
        /// an error and raises EngineCancelled.
        /// </summary>
        public void ResetCancellationToken()
        {
            this.CancellationTokenSource = new BackgroundTaskTokenSource();
            this.CancellationToken = this.CancellationTokenSource.Token;
            this.CancellationToken.Register(() =>
            {
                Log.Write(() => LogMessages.EngineTokenCanceled,
                    LogTags.Engine, LogLevel.Error, this);
                EngineCancelled?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Because DownloadFirmwareResult is static, a value set by one test stays in effect for
        /// later engines until it is set again.
        /// </summary>
        static TestEngineBase()
        {
            DownloadFirmwareResult = FirmwareErrorCode.Success;
        }

        public static FirmwareErrorCode DownloadFirmwareResult { get; set; }

        public double SamplingRate
        {
            get => this.samplingRate;
            set
            {
                samplingRate = value;
                // Each assignment calls GetSinusValues with the rate converted to int, so 97
                // 656.25 becomes 97 656; the return value is discarded.
                _ = TestSamplesGenerator.GetSinusValues(Convert.ToInt32(samplingRate));
            }
        }
        public double DeviationGain { get; set; }
        public double DeviationPhase { get; set; }
        public bool DoNotProcessTasks { get; set; }
        public bool FailOnSendMeasureCommand { get; set; }
        public bool FailOnHardwareReset { get; set; }

        public bool IsPowerOn
        {
            get => this.isPowerOn;
            // Every assignment raises IsSourceOnChanged, even when the value does not change.
            protected set
            {
                this.isPowerOn = value;
                this.IsSourceOnChanged?.Invoke(this, new EventArgs<bool>(this.IsPowerOn));
            }
        }

        /// <summary>
        /// IsActive is cleared before IsActiveChanged is raised, so handlers already see the
        /// inactive state.
        /// </summary>
        public virtual void ShutDown()
        {
            IsActive = false;
            IsActiveChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs<bool>> IsSourceOnChanged;

        public void TriggerCorruptSample()
        {
            CorruptSampleBlock?.Invoke(this, new CorruptSampleBlockEventArgs(CorruptSampleBlockReason.Unknown));
        }

        protected void PerformAuxiliaryMeasurement()
        {
            this.AuxiliaryMeasurementReady?.Invoke(this,
                new AuxiliaryMeasurementReadyEventArgs(new AuxiliaryMeasurementSample(1, 1, 12, ushort.MaxValue, ushort.MaxValue)));
        }

        protected void DownloadFirmware()
        {
            StatusUpdate?.Invoke(this, new EventArgs<double>(100));
        }

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path disposes the cancellation source and detaches the
        /// IsActiveChanged and EngineCancelled handlers; handlers on the other events stay
        /// attached.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            this.CancellationTokenSource?.Dispose();
            this.IsActiveChanged = null!;
            this.EngineCancelled = null!;
        }
        #endregion

        int rxBufferFactor = 32;

        #region Constructors
        protected TestEngineBase()
        {
        }
        #endregion
    }

    /// <summary>
    /// Pairs a command with the engine task it fills and the queue it was posted to;
    /// SimulateMeasurement compares that queue with the engine's current one to skip tasks posted
    /// before a Reset.
    /// </summary>
    internal class TestEngineTask
    {
        public ICommandDefinition CommandDefinition { get; protected set; }
        public IEngineTask Task { get; }
        public ActionBlock<TestEngineTask> MeasurementQueue { get; protected set; }

        public TestEngineTask(ICommandDefinition commandDefinition, IEngineTask task, ActionBlock<TestEngineTask> measurementQueue)
        {
            this.CommandDefinition = commandDefinition;
            this.Task = task;
            this.MeasurementQueue = measurementQueue;
        }
    }

    /// <summary>
    /// CheckFlashData accepts any flash content, and the control value is always 0.
    /// </summary>
    internal class TestFlashDataCheck : BaseCommon.FlashDataCheckBase
    {
        public override bool CheckFlashData(ReadOnlySpan<byte> flash)
        {
            return true;
        }

        protected override int CalculateControlValue(ReadOnlySpan<byte> buffer, int lengthToCheck)
        {
            return 0;
        }
    }
}
