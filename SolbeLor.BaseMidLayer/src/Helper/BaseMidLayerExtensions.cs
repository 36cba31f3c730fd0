/*
 * Maps measurement data onto other forms and checks attenuator choices against a device's
 * capability flags. ToSmith turns a complex value into an impedance scaled by z0, for example 0.5
 * with z0 = 50 gives 1.5 / 0.5 × 50 = 150, and 0 gives z0 itself. GetTypeResult picks one of a
 * result's four sub-results by measurement type. IsValid decides whether an attenuation setting
 * can be used for a given internal/external and linear choice. The methods are stateless and
 * independent.
 */
using System.Numerics;

namespace SolbeLor.BaseMidLayer.Helper;

public static class BaseMidLayerExtensions
{
    #region Methods

    /// <summary>
    /// Converts value to an impedance at Z0
    /// </summary>
    public static Complex ToSmith(
        this Complex value,
        double z0
    ) =>
        (1f + value) / (1f - value) * z0;

    /// <summary>
    /// Returns the matching property of the result as it stands, with no copy or null check, so a
    /// missing sub-result comes back as null. Any enum value outside the four listed, including
    /// undefined casts, throws ArgumentOutOfRangeException.
    /// </summary>
    public static Interfaces.IResult GetTypeResult( 
        this Interfaces.IMeasurementResult result,
        Enumerations.MeasurementType measurementType) => 
        measurementType switch
        {
            Enumerations.MeasurementType.GainPhase => result.GainPhase,
            Enumerations.MeasurementType.Impedance => result.Impedance,
            Enumerations.MeasurementType.Reflection => result.Reflection,
            Enumerations.MeasurementType.Admittance => result.Admittance,
            _ => throw new ArgumentOutOfRangeException(nameof(measurementType)),
        };
    #endregion

    #region Attenuation

    /// <summary>
    /// For the fixed steps, isInternal true needs the internal flag of that step, while false or
    /// null falls back to the external flag. For example, dB20 with isInternal null and only
    /// InternalAttenuation20dB set returns false. isLinear is read only for AutoAttenuation, where
    /// a linear sweep with the linear auto-switch flag passes on its own. Otherwise the internal or
    /// external auto-switch flag decides, chosen by isInternal in the same way. Unlisted
    /// attenuation values throw ArgumentOutOfRangeException.
    /// </summary>
    public static bool IsValid(
        this Enumerations.Attenuation attenuation,
        BaseCommon.Enumerations.DeviceCapabilities deviceCapabilities,
        bool? isLinear,
        bool? isInternal) =>
        attenuation switch
        {
            Enumerations.Attenuation.dB10 =>
                (
                    isInternal is true &&
                    deviceCapabilities.HasFlag(BaseCommon.Enumerations.DeviceCapabilities.InternalAttenuation10dB)
                ) ||
                (
                    (isInternal is not true) &&
                    deviceCapabilities.HasFlag(BaseCommon.Enumerations.DeviceCapabilities.ExternalAttenuation10dB)
                ),
            Enumerations.Attenuation.dB20 =>
                (
                    isInternal is true &&
                    deviceCapabilities.HasFlag(BaseCommon.Enumerations.DeviceCapabilities.InternalAttenuation20dB)
                ) ||
                (
                    (isInternal is not true) &&
                    deviceCapabilities.HasFlag(BaseCommon.Enumerations.DeviceCapabilities.ExternalAttenuation20dB)
                ),
            Enumerations.Attenuation.dB30 =>
                (
                    isInternal is true &&
                    deviceCapabilities.HasFlag(BaseCommon.Enumerations.DeviceCapabilities.InternalAttenuation30dB)
                ) ||
                (
                    (isInternal is not true) &&
                    deviceCapabilities.HasFlag(BaseCommon.Enumerations.DeviceCapabilities.ExternalAttenuation30dB)
                ),
            Enumerations.Attenuation.dB40 =>
                (
                    isInternal is true &&
                    deviceCapabilities.HasFlag(BaseCommon.Enumerations.DeviceCapabilities.InternalAttenuation40dB)
                ) ||
                (
                    (isInternal is not true) &&
                    deviceCapabilities.HasFlag(BaseCommon.Enumerations.DeviceCapabilities.ExternalAttenuation40dB)
                ),
            Enumerations.Attenuation.AutoAttenuation =>
                (
                    isLinear is true &&
                    deviceCapabilities.HasFlag(BaseCommon.Enumerations.DeviceCapabilities.LinearSweepInternalAttenuatorAutoSwitch)
                ) ||
                (
                    (isInternal is true && deviceCapabilities.HasFlag(BaseCommon.Enumerations.DeviceCapabilities.InternalAttenuatorAutoSwitch)) ||
                    (isInternal is not true && deviceCapabilities.HasFlag(BaseCommon.Enumerations.DeviceCapabilities.ExternalAttenuatorAutoSwitch))
                ),
            _ => throw new ArgumentOutOfRangeException(nameof(attenuation)),
        };
    #endregion
}
