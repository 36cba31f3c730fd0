using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.BaseMidLayer.Enumerations;

namespace SolbeLor.BaseMidLayer.Interfaces;

/// <summary>
/// Interface for the configuration of a device. All values are in SI units.
/// </summary>
public interface IDeviceConfiguration  : IGlobalNotifyPropertyChanged
{
    // waring: if you add a new setting, you have to update a lot of classes
    // also: in a Dictionary never add both, 'Channel1' and 'External'!
    double SourceLevel { get; set; }
    /// <summary>
    /// Frequency in Hz, since all values here are SI units.
    /// </summary>
    double Frequency { get; set; }
    ReceiverBandwidth Bandwidth { get; set; }
    /// <summary>
    /// Keyed by channel; a dictionary must never hold both Channel1 and External.
    /// </summary>
    ObservableDictionary<Channel, Termination> Termination { get; set; }
    ObservableDictionary<Channel, Attenuation> Attenuation { get; set; }
    double DutDelay { get; set; }
    bool DisableOverflowDetection { get; set; }
    CalibrationMeasurement CalibrationMeasurement { get; }
    CalibrationType? CalibrationType { get; }
    double HardwareSettlingTimeFactor { get; }
    double FilterPeriods { get; }
    double TransientFactor { get; }
    double DetectorTimeFactor { get; }
    /// <summary>
    /// A given frequency replaces the copied one; null keeps the current frequency.
    /// </summary>
    IDeviceConfiguration Clone(double? frequency = null);
    /// <summary>
    /// Each non-null argument overrides the matching value in the read-only view; nulls keep the
    /// current values.
    /// </summary>
    IReadOnlyDeviceConfiguration AsReadOnly(double? frequency = null, double? sourceLevel = null, ReceiverBandwidth? bandwidth = null, IReadOnlyDictionary<Channel, Attenuation>? attenuation = null);
    /// <summary>
    /// Overwrites the settings with the defaults for the given mode.
    /// </summary>
    void ApplyDefaults(MeasurementMode mode);
}
