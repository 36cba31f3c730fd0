/*
 * Holds the state of one measurement step: its frequency, device and suite configuration, raw and
 * complex sample buffers, the complex result, and lazily created gain/phase, impedance, admittance
 * and reflection views of that result. The engine drives the task through State. Entering
 * HardwareSampling stamps the transmission start. Reaching Done optionally frees the buffers and
 * makes the neighbouring results drop values computed from this one. PrepareSamplesArrays must run
 * before samples arrive, and a one-slot semaphore serializes processing between TryStartProcessing
 * and FinishProcessing or Dispose. PrepareRelation followed by ApplyRelation chains tasks as a
 * doubly linked list of results.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Numerics;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.BaseMidLayer.Measurement;

public abstract class MeasurementTask : IMeasurementTask, INotifyPropertyChanged, IEngineTask, IDisposable
{
    public abstract void UpdateCommandDefinition(int hardwareRevision);

    #region Fields

    /// <summary>
    /// One slot: a count of 1 means no caller is processing this task, and 0 means one caller holds
    /// it.
    /// </summary>
    private readonly SemaphoreSlim processingLock = new(1, 1);

    private MeasurementInputLevel inputLevel;
    private Complex result;
    private bool isImpedanceMeasurement;
    private GainPhaseResult? gainPhase;
    private ImpedanceResult? impedance;
    private AdmittanceResult? admittance;
    private ReflectionResult? reflection;
    private CalibrationConfigurationAttribute? measurementModeCalibrationConfiguration;

    private Guid measurementSuiteId;
    private IMeasurementSuite? measurementSuite;
    private FrequencyConfiguration? frequencyConfiguration;
    private IReadOnlyDeviceConfiguration? deviceConfiguration;
    private IMeasurementResult? previousResult;
    private IMeasurementResult? nextResult;

    private MeasurementTaskState state;

    private IMeasurementTask? lastTask;

    #endregion

    #region Public Properties

    public double Frequency => FrequencyConfiguration.Frequency;
    public double Z0 => MeasurementSuite.ResultsConfiguration.Z0;

    /// <summary>
    /// Setters in this class return early on an equal value, so PropertyChanged is raised only on a
    /// real change.
    /// </summary>
    public MeasurementInputLevel InputLevel
    {
        get => inputLevel;
        internal set
        {
            if (Equals(inputLevel, value)) return;

            inputLevel = value;
            OnPropertyChanged(nameof(InputLevel));
        }
    }

    /// <summary>
    /// Unlike Result, these two raise no notification and leave the derived views untouched.
    /// </summary>
    public Complex MeasuredResult { get; internal set; }
    public Complex IntermediateResult { get; set; }

    public Complex Result
    {
        get => result;
        // A new value resets only those views already created, so they recompute from it; views
        // never read have nothing cached.
        set
        {
            if (result == value) return;

            result = value;
            OnPropertyChanged(nameof(Result));
            gainPhase?.Reset();
            impedance?.Reset();
            admittance?.Reset();
            reflection?.Reset();
        }
    }

    public bool IsImpedanceMeasurement
    {
        get => isImpedanceMeasurement;
        internal set
        {
            if (isImpedanceMeasurement == value) return;

            isImpedanceMeasurement = value;
            OnPropertyChanged(nameof(IsImpedanceMeasurement));
        }
    }

    /// <summary>
    /// Each view is built on first read with this task as its source and kept for the task's
    /// lifetime.
    /// </summary>
    public GainPhaseResult GainPhase => gainPhase ??= new GainPhaseResult(this);
    public ImpedanceResult Impedance => impedance ??= new ImpedanceResult(this);
    public AdmittanceResult Admittance => admittance ??= new AdmittanceResult(this);
    public ReflectionResult Reflection => reflection ??= new ReflectionResult(this);

    public CalibrationConfigurationAttribute? MeasurementModeCalibrationConfiguration
    {
        get => measurementModeCalibrationConfiguration;
        internal set
        {
            if (Equals(measurementModeCalibrationConfiguration, value)) return;

            measurementModeCalibrationConfiguration = value;
            OnPropertyChanged(nameof(MeasurementModeCalibrationConfiguration));
        }
    }

    public Guid MeasurementSuiteId
    {
        get => measurementSuiteId;
        set
        {
            if (measurementSuiteId == value) return;

            measurementSuiteId = value;
            OnPropertyChanged(nameof(MeasurementSuiteId));
        }
    }

    public IMeasurementSuite MeasurementSuite
    {
        // Null-forgiving: this returns null until the setter has run, so reading Z0 before then
        // throws.
        get => measurementSuite!;
        internal set
        {
            if (Equals(measurementSuite, value)) return;

            measurementSuite = value;
            // Z0 is read through the suite, so its listeners are told as well.
            OnPropertyChanged(nameof(Z0));
            OnPropertyChanged(nameof(MeasurementSuite));
        }
    }

    public FrequencyConfiguration FrequencyConfiguration
    {
        get => frequencyConfiguration!;
        internal set
        {
            if (Equals(frequencyConfiguration, value)) return;

            frequencyConfiguration = value;
            // Frequency is read through this configuration, so its listeners are told too.
            OnPropertyChanged(nameof(Frequency));
            OnPropertyChanged(nameof(FrequencyConfiguration));
        }
    }

    public IReadOnlyDeviceConfiguration DeviceConfiguration
    {
        get => deviceConfiguration!;
        internal set
        {
            if (Equals(deviceConfiguration, value)) return;

            deviceConfiguration = value;
            OnPropertyChanged(nameof(DeviceConfiguration));
        }
    }

    public IMeasurementResult PreviousResult
    {
        // Assigned by ApplyRelation, on this task and as NextResult on the predecessor; null until
        // then.
        get => previousResult!;
        internal set
        {
            if (Equals(previousResult, value)) return;

            previousResult = value;
            OnPropertyChanged(nameof(PreviousResult));
        }
    }

    public IMeasurementResult NextResult
    {
        get => nextResult!;
        internal set
        {
            if (Equals(nextResult, value)) return;

            nextResult = value;
            OnPropertyChanged(nameof(NextResult));
        }
    }

    public int SequenceNumber { get; internal set; }

    public MeasurementTaskState State
    {
        get => state;
        set
        {
            if (state == value) return;

            var previousState = state;

            // The timestamp is stored before the state, so StateChanged and PropertyChanged
            // handlers already see it.
            if (value == MeasurementTaskState.HardwareSampling)
            {
                TransmissionStarted = DateTime.UtcNow;
            }

            state = value;
            OnPropertyChanged(nameof(State));
            // The event args carry the new state first, then the state being left.
            StateChanged?.Invoke(this, new(state, previousState));
            if (state is MeasurementTaskState.Done)
            {
                // Disposing also releases the processing lock, so a Done task cannot stay locked.
                if (ClearSamplesData)
                {
                    Dispose();
                }

                // Neighbours may be unset; their values such as L or C depend on this result, so
                // they are reset once it is final.
                PreviousResult?.ResetNeighborDependentValues();
                NextResult?.ResetNeighborDependentValues();
            }
        }
    }

    public event EventHandler<ValueChangedEventArgs<MeasurementTaskState>> StateChanged;

    /// <summary>
    /// Definition must be set before the engine reads this.
    /// </summary>
    int IEngineTask.CommandIndex => Definition.CommandIndex;

    public int RequestedSamplesCount { get; set; }

    public int ReceivedSamplesCount { get; set; }

    public PooledSegmentedBuffer<Sample> Samples { get; private set; }

    public bool HasFaultySample { get; set; }

    /// <summary>
    /// True when RequestedSamplesCount is 0, and also when more samples than requested have
    /// arrived.
    /// </summary>
    public bool AllSamplesReady => ReceivedSamplesCount >= RequestedSamplesCount;

    public int RequestedSettlingSamplesCount { get; set; }

    public int ReceivedSettlingSamplesCount { get; set; }

    public Sample[] SettlingSamples { get; private set; }

    public int ReceivedTotalSamplesCount => ReceivedSettlingSamplesCount + ReceivedSamplesCount;

    public int DetectorValueChannel1 { get; set; }
    public int DetectorValueChannel2 { get; set; }

    public PooledSegmentedBuffer<ComplexSample> ComplexSamples { get; private set; }

    public List<ITaskProcessor> AppliedPreProcessors { get; } = new();

    public List<ICalibration> AppliedCalibrations { get; } = new();

    public List<ITaskProcessor> AppliedPostProcessors { get; } = new();

    /// <summary>
    /// Shared by every task. When true, Done disposes buffers and PrepareSamplesArrays does not
    /// rent SettlingSamples.
    /// </summary>
    public static bool ClearSamplesData { get; set; } = true;

    #endregion

    #region Internal Properties

    internal Complex ValueChannel1 { get; set; }
    internal Complex ValueChannel2 { get; set; }
    internal DateTime TransmissionStarted { get; set; }
    internal MeasurementTask? LinkedTask { get; set; }
    internal int? TaskIndex { get; set; }

    internal ICommandDefinition Definition { get; set; }

    /// <summary>
    /// One state per processor type. Each is disposed and the map cleared in Dispose.
    /// </summary>
    internal ConcurrentDictionary<Type, ProcessingState> ProcessingStates { get; } = new();

    #endregion

    #region Private Properties

    /// <summary>
    /// Cache keyed by ADC sample rate and shared by all tasks, so the halving loop runs once per
    /// rate.
    /// </summary>
    private static readonly ConcurrentDictionary<double, int> SegmentSizes = new();

    private IMeasurementTask? LastTask
    {
        get => lastTask;
        set
        {
            if (Equals(lastTask, value)) return;

            lastTask = value;
            OnPropertyChanged(nameof(LastTask));
        }
    }

    #endregion

    #region Methods

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    #region IResult

    public ResultStates UsageState { get; set; }

    /// <summary>
    ///     Tries to acquire the processing lock. Returns true if the lock was successfully acquired.
    /// </summary>
    public bool TryStartProcessing()
    {
        // A zero timeout returns at once: false means another caller holds the lock.
        return processingLock.Wait(0);
    }

    /// <summary>
    ///     Tries to acquire the processing lock. Returns true if the lock was successfully acquired.
    /// </summary>
    public bool TryStartProcessing(TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            return processingLock.Wait(timeout, cancellationToken);
        }
        catch (OperationCanceledException exp)
        {
            // Cancellation is logged at debug level and reported as a failed acquire rather than
            // thrown.
            Log.Write(() => exp.Message, "Task Handler", LogLevel.Debug, this, exp);
            return false;
        }
    }

    /// <summary>
    ///     Releases the processing lock.
    /// </summary>
    public void FinishProcessing()
    {
        try
        {
            // Releasing only when the count is 0 makes an extra call a no-op, including the one in
            // Dispose. The catch covers another thread releasing between the check and the
            // Release.
            if (processingLock.CurrentCount <= 0)
            {
                processingLock.Release();
            }
        }
        catch (SemaphoreFullException sfe)
        {
            Log.Write(() => $"{nameof(SemaphoreFullException)} @ {nameof(FinishProcessing)}: {sfe.Message}", "Task Handler", LogLevel.Debug, this, sfe);
        }
    }

    /// <summary>
    ///     Resets the neighbor dependent values of the task. This is useful when the neighbor tasks
    ///     change and the dependent values need to be recalculated. Typical examples are L, C, ESR, and ESL.
    /// </summary>
    /// <param name="isForced">If true, the values will be reset regardless of their state.</param>
    public void ResetNeighborDependentValues(bool isForced = false)
    {
        var hasChanged = false;
        // Views not yet created add false, and the OR keeps any view's change.
        hasChanged |= gainPhase?.ResetNeighborDependentValues(isForced) ?? false;
        hasChanged |= impedance?.ResetNeighborDependentValues(isForced) ?? false;
        hasChanged |= admittance?.ResetNeighborDependentValues(isForced) ?? false;
        hasChanged |= reflection?.ResetNeighborDependentValues(isForced) ?? false;
        // Fire the event to update the listeners that the properties have been changed.
        if (State == MeasurementTaskState.Done && hasChanged)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Result)));
    }

    public IResult GetTypeResult(MeasurementType measurementType)
    {
        return BaseMidLayerExtensions.GetTypeResult(this, measurementType);
    }

    /// <summary>
    ///     Releases all samples.
    /// </summary>
    public void Dispose()
    {
        // The rented array goes back to the shared pool, and nulling it keeps a second Dispose
        // from returning it twice.
        if (SettlingSamples is not null)
            ArrayPool<Sample>.Shared.Return(SettlingSamples);
        SettlingSamples = null!;

        Samples?.Dispose();
        Samples = null!;
        ComplexSamples?.Dispose();
        ComplexSamples = null!;

        // Processor states are disposed before the map is cleared, so no state is dropped
        // undisposed.
        foreach (var (_, state) in ProcessingStates)
        {
            state?.Dispose();
        }
        ProcessingStates.Clear();

        FinishProcessing();
    }

    #endregion

    #endregion

    /// <summary>
    /// Both counts are numbers of samples, and the task is returned for chaining. ArrayPool may
    /// rent an array longer than settlingTime.
    /// </summary>
    public MeasurementTask PrepareSamplesArrays(int settlingTime, int measurementTime)
    {
        RequestedSettlingSamplesCount = settlingTime;
        if (!ClearSamplesData)
        {
            SettlingSamples = ArrayPool<Sample>.Shared.Rent(settlingTime);
        }

        var segmentSize = CommonDefinitions.MeasurementBufferSize;
        // Fewer samples than a quarter buffer get quarter-buffer segments: with a buffer size of
        // 65536, 10000 samples give 40000 < 65536, so segments of 16384.
        if (measurementTime << 2 < CommonDefinitions.MeasurementBufferSize)
        {
            segmentSize = CommonDefinitions.MeasurementBufferSize >> 2;
        }
        else
        {
            // Without a suite or task handler, 50 kHz is assumed.
            var fSAdc = MeasurementSuite?.MeasurementTaskHandler?.fSAdc ?? 50.kHz();
            segmentSize = SegmentSizes.GetOrAdd(fSAdc, _ =>
            {
                var maxSegmentSize = CommonDefinitions.MeasurementBufferSize;
                // Halves the segment until five segments fit within one second of ADC samples.
                // With a buffer size of 65536 and 50 kHz, 327680 is too large, so the result is
                // 8192.
                while (maxSegmentSize * 5 > fSAdc)
                {
                    maxSegmentSize = maxSegmentSize >> 1;
                }
                return maxSegmentSize;
            });
        }

        // The ring of segments gets room for all segments of the requested samples and one more
        // (the tail needs a free slot after it), so it never grows while the engine appends and
        // the processors read: growing swaps the ring under a reader. Example: 20000 samples in
        // segments of 16384 need 2 segments, a ring of 2^2 = 4 slots.
        var segments = Math.Max(1, (measurementTime + segmentSize - 1) / segmentSize);
        // One more than the floor of log2 of the segment count gives at least count + 1 slots. For
        // example, 1 segment gives 2^1 = 2 slots, 3 give 2^2 = 4, and 4 give 2^3 = 8.
        var ringPower = BitOperations.Log2((uint)segments) + 1;

        // Both buffers get the same segment size and ring, so they have equal capacity.
        Samples = new(segmentSize, ringPower, true);
        ComplexSamples = new(segmentSize, ringPower, true);
        RequestedSamplesCount = measurementTime;
        return this;
    }

    /// <summary>
    /// Only stores the predecessor. ApplyRelation must be called afterwards to link the two.
    /// </summary>
    public void PrepareRelation(IMeasurementTask lastTask)
    {
        LastTask = lastTask;
    }

    public void ApplyRelation()
    {
        // Linking happens only when the stored task is a MeasurementTask; otherwise neither side
        // is changed.
        if (LastTask is MeasurementTask lastTask)
        {
            PreviousResult = LastTask;
            lastTask.NextResult = this;
        }
    }
}
