using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.BaseMidLayer.Configuration;

/// <summary>
/// Stores configuration data that depends solely on frequency
/// </summary>
public abstract class FrequencyConfiguration : IFrequencyConfiguration
{
    #region Fields & Properties

    public IReadOnlyDeviceConfiguration DeviceConfiguration { get; }

    /// <summary>
    /// Overriding Frequency or Bandwidth also changes the values used for the Algorithm choice and
    /// by the filters.
    /// </summary>
    public virtual double Frequency => DeviceConfiguration.Frequency;

    public virtual ReceiverBandwidth Bandwidth => DeviceConfiguration.Bandwidth;

    public MeasurementAlgorithm Algorithm { get; protected internal set; }

    /// <summary>
    /// Only radio frequency mode uses the built-in detector. Frequency equal to SwitchoverFrequency
    /// falls into intermediate frequency mode, because the comparison is strict.
    /// </summary>
    public virtual bool RequiresDetectorMeasurementTask => Algorithm == MeasurementAlgorithm.RadioFrequencyMode;

    /// <summary>
    /// Abstract field that represents the intermediate frequency (IF) at which the DUT samples the carrier signals at specific frequency
    /// </summary>
    public abstract double IntermediateFrequency { get; protected set; }

    /// <summary>
    /// Abstract field that represents the switchover frequency (SF) at which the measurement algorithm is switched
    /// </summary>
    public abstract double SwitchoverFrequency { get; protected set; }

    /// <summary>
    /// Field that represents the sampling frequency (FSADC) at which the DUT samples the signals
    /// </summary>
    public double AdcSamplingFrequency { get; protected set; }

    /// <summary>
    /// Abstract field that represents the time the hardware needs to settle
    /// </summary>
    internal abstract int HardwareSettlingTime { get; set; }

    /// <summary>
    /// Abstract field that represents the time indicating how long the built-in detector is working
    /// </summary>
    internal abstract int DetectorTime { get; set; }

    /// <summary>
    /// Returns the time used to measure data using the built-in detector
    /// </summary>
    internal virtual int DetectorMeasurementTime => DetectorTime + HardwareSettlingTime;

    /// <summary>
    /// Abstract field that represents the interval between successive detector measurements
    /// </summary>
    internal abstract int DetectorMeasurementInterval { get; set; }

    /// <summary>
    /// Field that represents the time used to measure data
    /// </summary>
    internal virtual int MeasurementTime { get; set; }

    /// <summary>
    /// Returns the time needed to execute a RadioFrequencyMeasurement command
    /// </summary>
    internal virtual int CommandTime => MeasurementTime + HardwareSettlingTime;

    /// <summary>
    /// These forward to the device configuration and are read on every access, so nothing is
    /// copied.
    /// </summary>
    internal CalibrationMeasurement CalibrationMeasurement => DeviceConfiguration.CalibrationMeasurement;

    internal CalibrationType? CalibrationType => DeviceConfiguration.CalibrationType;

    #endregion

    #region Constructors

    /// <summary>
    /// Derived overrides of the abstract members run here before any derived constructor body, so
    /// values they read must come from field initializers or from initialize. The order matters:
    /// initialize must run before SwitchoverFrequency is compared, CalculateValues runs after
    /// Algorithm is set, and the time factors are applied last.
    /// </summary>
    protected FrequencyConfiguration(IReadOnlyDeviceConfiguration setup, IEnumerable<ISamplesProcessor> filters,
        double fSAdc, Action<FrequencyConfiguration>? initialize = null)
    {
        DeviceConfiguration = setup ?? throw new ArgumentNullException(nameof(setup));
        AdcSamplingFrequency = fSAdc;

        // Optionally run custom initialization
        initialize?.Invoke(this);

        // We determine the measurement algorithm
        Algorithm = Frequency > SwitchoverFrequency
            ? MeasurementAlgorithm.RadioFrequencyMode
            : MeasurementAlgorithm.IntermediateFrequencyMode;

        // We determine each filter resulting bandwidth
        CalculateValues(filters);

        // We add padding times to account for e.g. data transfers between PC and signal generators/digitizers
        HardwareSettlingTime = Convert.ToInt32(Math.Ceiling(HardwareSettlingTime * setup.HardwareSettlingTimeFactor));
        // Padding is applied after CalculateValues, so the filters see unscaled times. Example: a
        // settling time of 10 with factor 1.25 gives Ceiling(12.5) = 13. Convert.ToInt32 throws
        // OverflowException if the scaled value exceeds the int range.
        DetectorTime = Convert.ToInt32(Math.Ceiling(DetectorTime * setup.DetectorTimeFactor));
    }

    #endregion

    #region Methods

    protected virtual void CalculateValues(IEnumerable<ISamplesProcessor> filters)
    {
        // DefaultIfEmpty(0) makes an empty filter set give 0 instead of Max throwing
        // InvalidOperationException. The result is the largest sample count any filter needs.
        MeasurementTime = filters.Select(f => f.GetRequiredSamplesCount(this)).DefaultIfEmpty(0).Max();
    }

    #endregion
}
