using SolbeLor.BaseMidLayer.Calibration.Serialization;
using SolbeLor.BaseMidLayer.Configuration;
using System.Numerics;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.BaseMidLayer.Measurement;
using System.Collections.Immutable;
using System;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine;

namespace SolbeLor.BaseMidLayer.Interfaces;
/// <summary>
/// Defines all logical parts for handling a measurement.
/// </summary>
public interface IMeasurementTaskHandler : IDisposable, IAsyncDisposable
{
    #region Device stuff

    /// <summary>
    /// Device state: whether the handler is active and has finished its start-up.
    /// </summary>
    bool IsActive { get; }
    bool IsInitialized { get; }
    DeviceInformation Device { get; }
    string SerialNumber { get; }
    DeviceType DeviceType { get; }
    /// <summary>
    /// shows if the source output is switched on or off
    /// </summary>
    bool IsSourceOn { get; }
    /// <summary>
    /// Raised with the new value whenever the source output is switched on or off.
    /// </summary>
    event EventHandler<EventArgs<bool>> IsSourceOnChanged;
    /// <summary>
    /// Changes raise IsHardwareReadyChanged.
    /// </summary>
    HardwareReady IsHardwareReady { get; }
    /// <summary>
    /// Timeout used when talking to the hardware.
    /// </summary>
    int HardwareTimeout { get; }
    int HardwareRevision { get; }
    DateTime InternalCalibrationDate { get; }
    DateTime FactoryCalibrationDate { get; }
    ReceiverBandwidth MaxBandwidth { get; }
    ReceiverBandwidth MinBandwidth { get; }
    /// <summary>
    /// ADC sampling frequency of the device in Hz.
    /// </summary>
    double fSAdc { get; }
    /// <summary>
    /// Device limits keyed by which limit is meant.
    /// </summary>
    Dictionary<MinMaxValue, double> MinMaxValues { get; }
    /// <summary>
    /// Power limits of the device per frequency.
    /// </summary>
    Dictionary<double, PowerLimitsPoint> PowerLimits { get; }

    /// <summary>
    /// get the euipments temperatures in DegC
    /// </summary>
    /// <returns>A collection with <see cref="SensorType"/> and the temperature in DegC</returns>
    Task<Dictionary<SensorType, double>> GetSensorTemperaturesAsync();

    #endregion Device stuff

    #region Queue stuff

    /// <summary>
    /// Changed only through UpdateRxBufferFactorAsync, which updates device and handler together.
    /// </summary>
    int RxBufferFactor { get; }

    /// <summary>
    /// True: a freature enablde/disable all detector measurements.
    /// </summary>
    bool ForceDetectorMeasurement { get; }

    /// <summary>
    /// Suites now using this handler; a heat-run reset finds one through its suite id.
    /// </summary>
    List<IMeasurementSuite> ActiveSuites { get; }

    /// <summary>
    /// State of the measurement queue that EnqueueNewTaskAsync and ProcessQueueAsync work on.
    /// </summary>
    MeasurementQueueState QueueState { get; }

    /// <summary>
    /// Attention, if that pipeline were null, that taskhandler would be just do basic things like init and reset.
    /// (Normally used during internal calibration)
    /// </summary>
    ITaskPipeline? Pipeline { get; }

    /// <summary>
    /// Processors which are executed during receiving data from device before UI is informed.
    /// Can be used to manipulate the protocol plate sample values.
    /// </summary>
    List<ISamplesProcessor>? SamplesProcessors { get; set; }

    /// <summary>
    /// Informs about the end of a calibration.
    /// </summary>
    event EventHandler? CalibrationFinished;

    /// <summary>
    /// Informs about the state of <see cref="IsHardwareReady"/> changed.
    /// </summary>
    event EventHandler? IsHardwareReadyChanged;

    /// <summary>
    /// Raised when a received block of samples is not usable.
    /// </summary>
    event EventHandler<CorruptSampleBlockEventArgs>? CorruptSampleBlock;

    /// <summary>
    /// is always called at the end of a task
    /// </summary>
    event EventHandler<EventArgs<MeasurementTask>>? TaskDone;

    /// <summary>
    /// Raised with the task in which a phase shift error was found.
    /// </summary>
    event EventHandler<EventArgs<MeasurementTask>>? PhaseShiftErrorDetected;

    /// <summary>
    /// Raised once ShutDownAsync has stopped the device and its thread.
    /// </summary>
    event EventHandler? ShutDownCompleted;

    /// <summary>
    /// Brings the results of the ground loop and cable checks.
    /// </summary>
    event EventHandler<AuxiliaryMeasurementReadyEventArgs>? AuxiliaryMeasurementReady;

    /// <summary>
    /// Perform ground loop and cable checks.
    /// </summary>
    /// <returns>True if successful. False for hints the test cannot be done due to a running measurement.</returns>
    Task<bool> PerformAuxiliaryMeasurementAsync(bool performGroundLoopCheck);

    /// <summary>
    /// The status callback gets the progress values during the calibration.
    /// </summary>
    Task PerformInternalCalibrationAsync(Action<double> status);

    /// <summary>
    /// If a old calibration is used then call is required after die initialization.
    /// </summary>
    /// <returns>The date and time of the calibration</returns>
    /// <exception cref="UnableToLoadCalibrationException"></exception>
    Task<DateTime> LoadInternalCalibrationAsync();

    /// <summary>
    /// Get the Switchover calculation definitions for the current device.
    /// </summary>
    /// <returns>The current Switchover calculation definitions</returns>
    Task<(double MaxAfFrequency, double MinRfFrequency, ReceiverBandwidth MaxSwitchoverRangeBandwidth, double SwitchoverFrequency, double IntermediateFrequency)> GetSwitchoverValuesAsync(IReadOnlyDeviceConfiguration? configuration = default);

    /// <summary>
    /// Get a list of all frequencies, for which a device calibration is available.
    /// </summary>
    /// <returns>A <see cref="List{T}"/> containing all available frequencies, sorted in ascending order</returns>
    Task<List<double>> GetCalibrationFrequenciesAsync();

    /// <summary>
    /// Sets the new value for rxBufferFactor for the current device and the handler.
    /// Does not interrupt running measurements.
    /// </summary>
    Task UpdateRxBufferFactorAsync(int rxBufferFactor);

    /// <summary>
    /// Sets the new value for forceDetectorMeasurement for the current device and the handler.
    /// </summary>
    Task UpdateForceDetectorMeasurementAsync(bool forceDetectorMeasurement);

    /// <summary>
    /// Gets the corresponding intermediate frequency for the given measurement frequency and bandwidth from the connected device (depends on the selected measurement mode).
    /// </summary>
    /// <param name="deviceConfiguration">The <see cref="IReadOnlyDeviceConfiguration"/> for measurement frequency and bandwidth.</param>
    Task<double> GetIntermediateFrequencyAsync(IReadOnlyDeviceConfiguration deviceConfiguration);

    /// <summary>
    /// Gets the corresponding switchoverFrequency frequency for the given measurement frequency and bandwidth from the connected device (depends on the selected measurement mode).
    /// </summary>
    /// <param name="deviceConfiguration">The <see cref="IReadOnlyDeviceConfiguration"/> for measurement frequency and bandwidth.</param>
    Task<double> GetSwitchoverFrequencyAsync(IReadOnlyDeviceConfiguration deviceConfiguration);

    /// <summary>
    /// To precalculate the correction values for advanced calibration methods.
    /// </summary>
    Task PrecalculateCorrectionValuesAsync(Guid suiteId, int sequenceNumber, ImmutableList<double> measurementPoints, double switchoverFrequency, double shortDelayTime, double rLoad);

    /// <summary>
    /// Reset interpolation for heat run to default.
    /// </summary>
    Task ResetInterpolationAsync(Guid suiteId);

    /// <summary>
    /// Calculates the number of seconds necessary for a full measurement iteration.
    /// </summary>
    /// <param name="suite">The <see cref="IMeasurementSuite"/> to prepare the measurement for</param>
    Task<double> GetMeasurementTimeAsync(IMeasurementSuite suite, ICollection<IReadOnlyDeviceConfiguration> measurementPointConfigurations);

    /// <summary>
    /// Prepare the device for a measurement.
    /// </summary>
    Task InitializeMeasurementAsync(MeasurementMode mode);

    /// <summary>
    /// Enqueues a new measurement task via the background queue.
    /// </summary>
    Task<bool> EnqueueNewTaskAsync(IReadOnlyDeviceConfiguration configuration, IMeasurementSuite suite);

    /// <summary>
    /// Works through the queued tasks, each one passing the pipeline and samples processors.
    /// </summary>
    Task ProcessQueueAsync();

    /// <summary>
    /// Finish the queue and the current job.
    /// </summary>
    Task FlushAsync();

    /// <summary>
    /// Should be called after the last measurement batch is done and afterwards before running a new batch.
    /// </summary>
    Task MeasurementCompletedAsync(bool powerDown);

    /// <summary>
    /// Check if the device is in lock state by a measurement interruption.
    /// </summary>
    /// <exception cref="CommunicationTimeoutException"></exception>
    Task<bool> CheckWatchdogAsync(bool throwOnTimeout = true);

    /// <summary>
    /// Reset measurement task to ready to start new measurements.
    /// </summary>
    Task ResetAsync(MeasurementTask? lastCompletedTask = null);

    /// <summary>
    /// recoverBrokenConnection also tries to set up the connection again.
    /// </summary>
    Task ForceDeviceResetAsync(bool recoverBrokenConnection = false);

    /// <summary>
    /// CancelEngineAsync asks for a stop; OnEngineCancelAsync runs the callback once the engine has
    /// stopped.
    /// </summary>
    Task<bool> CancelEngineAsync();

    Task OnEngineCancelAsync(Action engineCancelled);

    /// <summary>
    /// Clears the engine cancel status.
    /// </summary>
    void ClearEngineCancel();

    #endregion

    /// <summary>
    /// Resets the lightweight parts, but stops the measurement device etc.
    /// </summary>
    Task ClearAsync();

    /// <summary>
    /// Stops the measurement device and its hosting thread.
    /// </summary>
    Task ShutDownAsync();
}

/// <summary>
/// Sets the handler up either for measurements or for a calibration run; the two flags tell which
/// was done last.
/// </summary>
internal interface IMeasurementTaskHandlerInternal
{
    void ConfigureForMeasurement();
    /// <summary>
    /// The factory gets this handler, so the calibrator settings keep it as their owner.
    /// </summary>
    void ConfigureForCalibration(Func<MeasurementTaskHandler, IDeviceCalibratorSettings> calibratorSettingsFactory);
    bool IsConfiguredForMeasurement { get; }
    bool IsConfiguredForCalibration { get; }
}
