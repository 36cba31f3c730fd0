using System.Collections.Immutable;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.BaseMidLayer.Configuration;

/// <summary>
/// Stores the current device setup
/// </summary>
public abstract class ReadOnlyDeviceConfiguration : IReadOnlyDeviceConfiguration
{
    #region Props

    protected internal abstract string Type { get; }

    /// <summary>
    /// Source level
    /// </summary>
    public double SourceLevel { get; }

    /// <summary>
    /// Frequency at which measurements will be carried out
    /// </summary>
    public double Frequency { get; }

    /// <summary>
    /// Receiver bandwidth setting (in terms of ENBW)
    /// </summary>
    public ReceiverBandwidth Bandwidth { get; }

    /// <summary>
    /// Impedance termination state for each channel
    /// </summary>
    public IReadOnlyDictionary<Channel, Termination> Termination { get; }

    /// <summary>
    /// Attenuation state for each channel
    /// </summary>
    public IReadOnlyDictionary<Channel, Attenuation> Attenuation { get; }

    /// <summary>
    /// Signal path delay duration (seconds)
    /// </summary>
    public double DutDelay { get; }

    /// <summary>
    /// Whether overflow detection should be disabled
    /// </summary>
    public bool DisableOverflowDetection { get; }

    /// <summary>
    /// Hardware settling time to account for mechanical switching
    /// </summary>
    public double HardwareSettlingTimeFactor { get; }

    /// <summary>
    /// Measurement periods to account for filter group delay
    /// </summary>
    public double FilterPeriods { get; }

    /// <summary>
    /// Time for filter state buildup
    /// </summary>
    public double TransientFactor { get; }

    /// <summary>
    /// Compensation time factor
    /// </summary>
    public double DetectorTimeFactor { get; }

    /// <summary>
    /// Calibration mode for sweep measurements
    /// </summary>
    public CalibrationMeasurement CalibrationMeasurement { get; }

    /// <summary>
    /// Fundamental or harmonics calibration
    /// </summary>
    public CalibrationType? CalibrationType { get; }

    #endregion

    #region Constructor

    /// <summary>
    /// This copies the Termination and Attenuation dictionary references, so the copy and the
    /// source share the same dictionary instances.
    /// </summary>
    protected ReadOnlyDeviceConfiguration(ReadOnlyDeviceConfiguration configuration) : this(
        configuration.SourceLevel,
        configuration.Frequency,
        configuration.Bandwidth,
        configuration.Termination,
        configuration.Attenuation,
        configuration.DutDelay,
        configuration.DisableOverflowDetection,
        configuration.CalibrationMeasurement,
        configuration.CalibrationType,
        configuration.HardwareSettlingTimeFactor,
        configuration.FilterPeriods,
        configuration.TransientFactor,
        configuration.DetectorTimeFactor)
    {
    }

    /// <summary>
    /// Snapshot of a device configuration for one measurement point. The frequency, level,
    /// bandwidth and attenuation given for the point replace the configured ones; the termination
    /// and attenuation are copied, so later changes of the configuration do not reach the snapshot.
    /// </summary>
    protected ReadOnlyDeviceConfiguration(DeviceConfigurationBase configuration, double? frequency = default, double? sourceLevel = default,
        ReceiverBandwidth? bandwidth = default, IReadOnlyDictionary<Channel, Attenuation>? attenuation = null) : this(
        sourceLevel ?? configuration.SourceLevel,
        frequency ?? configuration.Frequency,
        bandwidth ?? configuration.Bandwidth,
        new Dictionary<Channel, Termination>(configuration.Termination),
        attenuation ?? new Dictionary<Channel, Attenuation>(configuration.Attenuation),
        configuration.DutDelay,
        configuration.DisableOverflowDetection,
        configuration.CalibrationMeasurement,
        configuration.CalibrationType,
        configuration.HardwareSettlingTimeFactor,
        configuration.FilterPeriods,
        configuration.TransientFactor,
        configuration.DetectorTimeFactor)
    {
    }

    /// <summary>
    /// Values are stored exactly as given, with no range checks. HardwareSettlingTimeFactor and
    /// DetectorTimeFactor multiply the matching times in FrequencyConfiguration, so a factor of 1
    /// leaves them unchanged.
    /// </summary>
    protected ReadOnlyDeviceConfiguration(double sourceLevel, double frequency, ReceiverBandwidth bandwidth,
        IReadOnlyDictionary<Channel, Termination> termination, IReadOnlyDictionary<Channel, Attenuation> attenuation,
        double dutDelay, bool disableOverflowDetection, CalibrationMeasurement calibrationMeasurement,
        CalibrationType? calibrationType, double hardwareSettlingTimeFactor, double filterPeriods, double transientFactor,
        double detectorTimeFactor)
    {
        SourceLevel = sourceLevel;
        Frequency = frequency;
        Bandwidth = bandwidth;
        Termination = termination;
        Attenuation = attenuation;
        DutDelay = dutDelay;
        DisableOverflowDetection = disableOverflowDetection;
        CalibrationMeasurement = calibrationMeasurement;
        CalibrationType = calibrationType;

        // Example: a factor of 1.5 turns a detector time of 7 into Ceiling(10.5) = 11.
        HardwareSettlingTimeFactor = hardwareSettlingTimeFactor;
        FilterPeriods = filterPeriods;
        TransientFactor = transientFactor;
        DetectorTimeFactor = detectorTimeFactor;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Each derived type supplies its own copy, typically through the copy constructor above.
    /// </summary>
    public abstract IReadOnlyDeviceConfiguration Clone();

    #endregion
}
