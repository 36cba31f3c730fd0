/*
 * Undoes the effect of AC input coupling on each channel's complex result. It multiplies the
 * result by 1 - j/(ωτ), which is the inverse of the first-order high-pass response jωτ/(1+jωτ).
 * Here τ is the channel's calibrated AC input time and ω is the source frequency in radians per
 * second. A channel is skipped when its definition marks it as impedance bridge, DC or linear.
 */
using System.Numerics;
using SolbeLor.BaseEngine.Interfaces;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode.Engine.Interfaces;

namespace SolbeLor.BaseMidLayer.Filter;

internal sealed class AcCouplingCorrection : ISamplesFilter
{
    public double AcInputTimeCh1 { get; }
    public double AcInputTimeCh2 { get; }

    public AcCouplingCorrection(DeviceCalibrationBase deviceCalibration)
    {
        AcInputTimeCh1 = deviceCalibration.ACInputTimeChannel1;
        AcInputTimeCh2 = deviceCalibration.ACInputTimeChannel2;
    }

    public bool Execute(MeasurementTask task)
    {
        // The bridge flag must be present and false, so a definition without
        // IImpedanceBridgeDefinition disables compensation; a missing DC or linear interface
        // leaves it enabled.
        var compensateChannel1 = (task.Definition as IImpedanceBridgeDefinition)?.Channel1ImpedanceBridge == false &&
                                 (task.Definition as IBodeCommandDefinition)?.Channel1DC != true &&
                                 (task.Definition as ILinearPathDefinition)?.Channel1Linear != true;
        var compensateChannel2 = (task.Definition as IImpedanceBridgeDefinition)?.Channel2ImpedanceBridge == false &&
                                 (task.Definition as IBodeCommandDefinition)?.Channel2DC != true &&
                                 (task.Definition as ILinearPathDefinition)?.Channel2Linear != true;

        if (!compensateChannel1 && !compensateChannel2)
            return true;

        double omega = 2 * Math.PI * task.Definition.SourceDeviceFrequency;

        // Example: 10 Hz and τ = 0.1 s give ω ≈ 62.83 and a factor of 1 - 0.159j.
        if (compensateChannel1) task.ValueChannel1 *= new Complex(1, -1 / (omega * AcInputTimeCh1));
        if (compensateChannel2) task.ValueChannel2 *= new Complex(1, -1 / (omega * AcInputTimeCh2));

        return true;
    }

    public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
    {
        return 0;
    }
}
