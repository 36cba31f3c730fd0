/*
 * Read-only view of a device configuration carrying the same values as the settable interface but
 * no setters, with its dictionaries exposed as IReadOnlyDictionary so consumers see channel
 * entries without changing them.
 */
using System.Collections.Generic;
using SolbeLor.Tools.Common.Collections;
using System.Collections.Immutable;
using SolbeLor.BaseMidLayer.Enumerations;

namespace SolbeLor.BaseMidLayer.Interfaces;

/// <summary>
/// Read only interface for the configuration of a device. All values are in SI units.
/// </summary>
public interface IReadOnlyDeviceConfiguration
{
    double SourceLevel { get; }
    double Frequency { get; }
    ReceiverBandwidth Bandwidth { get; }

    /// <summary>
    /// Keyed by channel; the settable configuration warns never to hold both Channel1 and External.
    /// </summary>
    IReadOnlyDictionary<Channel, Termination> Termination { get; }
    IReadOnlyDictionary<Channel, Attenuation> Attenuation { get; }
    double DutDelay { get; }
    bool DisableOverflowDetection { get; }
    CalibrationMeasurement CalibrationMeasurement { get; }
    CalibrationType? CalibrationType { get; }
    double HardwareSettlingTimeFactor { get; }
    double FilterPeriods { get; }
    double TransientFactor { get; }
    double DetectorTimeFactor { get; }

    IReadOnlyDeviceConfiguration Clone();
}
