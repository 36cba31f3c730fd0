using SolbeLor.BaseMidLayer.Enumerations;

namespace SolbeLor.BaseMidLayer.Interfaces;
/// <summary>
/// User-facing sweep and channel settings, split into gain and impedance variants per channel.
/// </summary>
public interface IDeviceSettings
{
    double DutDelay { get; set; }
    /// <summary>
    /// Start and stop bound the sweep, which is split into NumberOfPoints points laid out by
    /// SweepMode.
    /// </summary>
    double StartFrequency { get; set; }
    double StopFrequency { get; set; }
    int NumberOfPoints { get; set; }
    SweepMode SweepMode { get; set; }
    /// <summary>
    /// Level in dBm, unlike the SI values of the device configuration.
    /// </summary>
    double SourceLevelDBm { get; set; }
    double NominalImpedanceZ0 { get; set; }
    // do not expose the 'Closed' (1 MOhm) on the sample end!
    Termination GainTerminationChannel1 { get; set; }
    Termination GainTerminationChannel2 { get; set; }
    // do not expose the 'Closed' (1 MOhm) on the receiver/sample end!
    Termination ImpedanceTerminationChannel1 { get; set; }
    Termination ImpedanceTerminationChannel2 { get; set; }
    Attenuation GainAttenuatorChannel1 { get; set; }
    Attenuation GainAttenuatorChannel2 { get; set; }
    Attenuation ImpedanceAttenuatorChannel1 { get; set; }
    Attenuation ImpedanceAttenuatorChannel2 { get; set; }
    /// <summary>
    /// Probe factors are kept per channel and per measurement kind, like terminations and
    /// attenuators.
    /// </summary>
    double GainProbeFactorChannel1 { get; set; }
    double GainProbeFactorChannel2 { get; set; }
    double ImpedanceProbeFactorChannel1 { get; set; }
    double ImpedanceProbeFactorChannel2 { get; set; }
    ReceiverBandwidth ReceiverBandwidth { get; set; }
    // optimized Reflection (Short or Open) measurement: value == 0 -> optimized measurement is disabled
    double ShortDelayTime { get; set; }
    /// <summary>
    /// Load resistor value, handed on as rLoad when correction values are precalculated.
    /// </summary>
    double LoadResistor { get; set; }

}
