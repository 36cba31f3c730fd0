using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Numerics;
using System.Collections.Immutable;
using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using System;

namespace SolbeLor.BaseMidLayer.Interfaces;

/// <summary>
/// Defines a non-generic measurement suite, which will be always required for polymorphism or using <see cref="Type"/> parameters
/// </summary>
public interface IMeasurementSuiteBase
{
    /// <summary>
    /// Results and the task handler find their suite by this id, for example when heat-run
    /// interpolation is reset.
    /// </summary>
    Guid Id { get; set; }
    public MeasurementSuiteState State { get; }
    /// <summary>
    /// Sequence number handed to the handler with the precalculated correction values.
    /// </summary>
    int SequenceNumber { get; set; }

    /// <summary>
    /// Gets the measurement mode of the current device configuration
    /// </summary>
    MeasurementMode MeasurementMode { get; }

    ChannelConfigurationAttribute? MeasurementModeChannelConfiguration { get; }

    CalibrationConfigurationAttribute? MeasurementModeCalibrationConfiguration { get; }

    event EventHandler<ValueChangedEventArgs<MeasurementSuiteState>> StateChanged;

    /// <summary>
    /// Calibrations run between the pre and post processors.
    /// </summary>
    ObservableCollection<ICalibration> Calibrations { get; }

    /// <summary>
    /// Run before the calibration; changes raise PreProcessorsChanged because the calibration may
    /// need a rebuild.
    /// </summary>
    IReadOnlyCollection<ITaskProcessor> PreProcessors { get; }

    /// <summary>
    /// The post processors are run after the calibration
    /// </summary>
    IReadOnlyCollection<ITaskProcessor> PostProcessors { get; }

    /// <summary>
    /// to get updated about changes on pre processors.
    /// This information is needed if you need to rebuild the Calibration.
    /// </summary>
    event EventHandler<NotifyCollectionChangedEventArgs>? PreProcessorsChanged;
    /// <summary>
    /// to get updated about changes on post processors.
    /// This information is needed if you need to rebuild the Calibration.
    /// </summary>
    event EventHandler<NotifyCollectionChangedEventArgs>? PostProcessorsChanged;

    /// <summary>
    /// Indicates whether the measurement results are complete.
    /// </summary>
    bool IsComplete { get; }

    /// <summary>
    /// Shared by every suite that runs on the same device.
    /// </summary>
    IMeasurementTaskHandler MeasurementTaskHandler { get; }

    /// <summary>
    /// The maximum frequency of the measurement.
    /// </summary>
    double MaxFrequency { get; }

    /// <summary>
    /// The minimum frequency of the measurement.
    /// </summary>
    double MinFrequency { get; }

    /// <summary>
    /// The measurement points of the measurement.
    /// </summary>
    ImmutableList<double> MeasurementPoints { get; }

    /// <summary>
    /// Sweep layout; ConfigureCustomSweep can set the shaping mode on its own.
    /// </summary>
    SweepMode SweepMode { get; }

    SweepDirection SweepDirection { get; }

    /// <summary>
    /// Source level per measurement frequency when shaping is on; empty without shaping.
    /// </summary>
    ImmutableDictionary<double, double> ShapedLevel { get; }

    /// <summary>
    /// Attenuator per channel and frequency, set through the shaped settings.
    /// </summary>
    ImmutableDictionary<Channel, ImmutableDictionary<double, Attenuation>> ShapedAttenuator { get; }

    int ResultsCount { get; }

    /// <summary>
    /// A new dictionary with one complex result per frequency.
    /// </summary>
    Dictionary<double, Complex> GetComplexResults();

    void AddPreProcessor(ITaskProcessor processor);
    void RemovePreProcessor(ITaskProcessor processor);
    void AddPostProcessor(ITaskProcessor processor);
    void RemovePostProcessor(ITaskProcessor processor);

    /// <summary>
    /// To precalculate the internal correction values, which are the same for all measurement points
    /// </summary>
    void PrecalculateMeasurementPointsCorrectionValues();

    /// <summary>
    /// Returns heat-run interpolation to its default state through the task handler.
    /// </summary>
    void ResetInterpolation();

    /// <summary>
    /// try to configure the <see cref="IMeasurementSuiteBase"/>
    /// </summary>
    void ConfigureSweep(FrequencySweepSettings frequencySettings, ShapedSettings? shapedSettings = null, bool keepShaping = false);

    /// <summary>
    /// Takes the points as given; keepShaping keeps the existing shaped level and attenuators.
    /// </summary>
    void ConfigureCustomSweep(IList<double> measurementPoints, ShapedSettings? shapedSettings = null, bool keepShaping = false, SweepMode? shapingMode = default);
    /// <summary>
    /// Clears the suite's state.
    /// </summary>
    void Reset();
}

/// <summary>
/// Defines a generic measurement suite which contains the same type of device configuration for each result.
/// </summary>
public interface IMeasurementSuite<out TDeviceConfiguration> : IMeasurementSuite
    where TDeviceConfiguration : IDeviceConfiguration
{
    /// <summary>
    /// Gets the current device configuration.
    /// </summary>
    TDeviceConfiguration DeviceConfiguration { get; }

    /// <summary>
    /// Copy with the same device configuration type.
    /// </summary>
    IMeasurementSuite<TDeviceConfiguration> Clone();
}

/// <summary>
/// Define a generic measurement suite which contains the same type of device configuration for each measurement point and is strongly typed as the desired result type.
/// </summary>
public interface IMeasurementSuite<out TDeviceConfiguration, TResult> : IMeasurementSuite<TDeviceConfiguration>
    where TDeviceConfiguration : IDeviceConfiguration
{
    /// <summary>
    /// Results keyed by measurement frequency in Hz.
    /// </summary>
    IReadOnlyDictionary<double, TResult> Results { get; }
}
