using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Interfaces;
using System;

namespace SolbeLor.BaseMidLayer.Interfaces;

/// <summary>
/// Defines all properties and methods for a measurement suite.
/// </summary>
public interface IMeasurementSuite : IMeasurementSuiteBase, IGlobalNotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Lock object shared by callers that run this suite, so executions do not overlap.
    /// </summary>
    object ExecutionLock { get; }
    string SerialNumber { get; }

    /// <summary>
    /// Indicates whether the underlying device has been configured and is ready to perform measurements.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// The current progress during the measurement.
    /// </summary>
    double CurrentProgress { get; }

    /// <summary>
    /// Determines whether all errors should be handled by the suite or by the calling code.
    /// </summary>
    bool AutoHandleErrors { get; set; }

    /// <summary>
    /// gets or sets a value indicating whether the reflection measurements of the device should be performed by the higher engine or by the current application.
    /// </summary>
    bool CanMeasureReflection { get; set; }

    /// <summary>
    /// Bandwidth limits that come from the connected device.
    /// </summary>
    ReceiverBandwidth MaxBandwidth { get; }
    ReceiverBandwidth MinBandwidth { get; }

    SourceMode SourceMode { get; set; }

    /// <summary>
    /// Changed only through UpdateRxBufferFactorAsync, which also pushes the value to the handler.
    /// </summary>
    int RxBufferFactor { get; }

    bool EnableWatchDog { get; set; }

    /// <summary>
    /// Input level per measured frequency, keyed by frequency in Hz.
    /// </summary>
    IReadOnlyDictionary<double, MeasurementInputLevel> InputLevel { get; }

    CalibrationConfiguration CalibrationConfiguration { get; }

    ResultsConfiguration ResultsConfiguration { get; }

    /// <summary>
    /// Indicates that a new measurement result is available.
    /// </summary>
    event EventHandler<EventArgs<MeasurementTask>>? NewResultAvailable;

    /// <summary>
    /// Sets the new value for rxBufferFactor.
    /// </summary>
    Task UpdateRxBufferFactorAsync(int rxBufferFactor);

    /// <summary>
    /// Initializes the measurement.
    /// It must be executed before the first measurement.
    /// This initialization must be completed before changing the device configuration programmatically.
    /// </summary>
    void InitializeMeasurement();

    /// <summary>
    /// resetResults null leaves the choice of clearing old results to the suite.
    /// </summary>
    bool Execute(ExecutionMode mode = ExecutionMode.Once, bool? resetResults = default);

    /// <summary>
    /// Null clears level and attenuator shaping.
    /// </summary>
    void UpdateShapedSettings(ShapedSettings? shapedSettings = null);

    /// <summary>
    /// Each of these returns false when the command could not be carried out in the current state.
    /// </summary>
    bool Pause();

    bool Resume();

    bool Stop();

    /// <summary>
    /// Returns false when a running measurement keeps the check from being done.
    /// </summary>
    bool PerformAuxiliaryMeasurement(bool performGroundLoopCheck);

    void ResetResults();

    /// <summary>
    /// sometimes it is necessary to know the calculated time, before we start a measurement (eg for timeout configuration)
    /// </summary>
    Task<double> CalculateMeasurementTimeAsync();
}
