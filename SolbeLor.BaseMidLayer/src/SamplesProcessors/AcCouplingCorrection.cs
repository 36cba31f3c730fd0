/*
 * Corrects the complex channel values of a measurement task for the roll-off of AC-coupled inputs.
 * It uses a per-channel input time constant τ, taken from device calibration or passed in
 * directly. Execute decides per channel whether the correction applies, then multiplies that
 * channel's value by 1 − j/(ωτ) at the source frequency. The previous processing state is passed
 * through unchanged, and no extra samples are requested.
 */
using System;
using System.Numerics;
using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseEngine.Interfaces;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode.Engine.Interfaces;

namespace SolbeLor.BaseMidLayer.SamplesProcessors;

/// <summary>
/// This class compensates the effect of insufficient lower limit frequency in AC coupling.
/// For impedance bridge the correction is done in impedance bridge arm configuration.
/// </summary>
/// <see href="https://content.tek.com/media/3m_sampling_the_truth_131636428572201.pdf"/>
internal sealed class AcCouplingCorrection : ISamplesProcessor
{
    #region Properties & Fields

    public double AcInputTimeCh1 { get; }
    public double AcInputTimeCh2 { get; }

    #endregion

    #region Constructor

    public AcCouplingCorrection(DeviceCalibrationBase deviceCalibration)
    {
        AcInputTimeCh1 = deviceCalibration.ACInputTimeChannel1;
        AcInputTimeCh2 = deviceCalibration.ACInputTimeChannel2;
    }

    public AcCouplingCorrection(double acInputTimeCh1, double acInputTimeCh2)
    {
        AcInputTimeCh1 = acInputTimeCh1;
        AcInputTimeCh2 = acInputTimeCh2;
    }

    #endregion

    #region Implementation of ITaskProcessor

    /// <inheritdoc />
    public (bool?, IProcessingState?) Execute(MeasurementTask task, IProcessingState? previousState)
    {
        // A channel is corrected only when the definition is an impedance bridge definition with
        // that channel's bridge flag off, and, where the definition carries these flags, the
        // channel is neither DC nor linear. A definition that isn't an impedance bridge definition
        // leaves both channels alone and returns at once.
        bool ch1 = task.Definition is IImpedanceBridgeDefinition { Channel1ImpedanceBridge: false } &&
                   task.Definition is not IBodeCommandDefinition { Channel1DC: true } &&
                   task.Definition is not ILinearPathDefinition { Channel1Linear: true };

        bool ch2 = task.Definition is IImpedanceBridgeDefinition { Channel2ImpedanceBridge: false } &&
                   task.Definition is not IBodeCommandDefinition { Channel2DC: true } &&
                   task.Definition is not ILinearPathDefinition { Channel2Linear: true };

        if (!ch1 && !ch2)
            return (true, previousState);

        double w = 2 * Math.PI * task.Definition.SourceDeviceFrequency;

        // Example: source frequency 10 with τ = 1 gives ω ≈ 62.83 and a factor of 1 − 0.0159j. The
        // imaginary part shrinks as frequency or τ grows.
        if (ch1)
            task.ValueChannel1 *= new Complex(1, -1 / (w * AcInputTimeCh1));
        if (ch2)
            task.ValueChannel2 *= new Complex(1, -1 / (w * AcInputTimeCh2));

        return (true, previousState);
    }

    /// <inheritdoc />
    public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
    {
        return 0;
    }

    #endregion
}
