using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.PostProcessors;

namespace SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Helper;

public static class PortExtensionCalculator
{
    /// <summary>
    /// Lower bound is just above zero because the delay calculation divides by the velocity factor.
    /// </summary>
    public static readonly double VelocityFactorMin = 1e-15;
    public static readonly double VelocityFactorMax = 1;
    /// <summary>
    /// Cable length is unbounded, so negative lengths are accepted.
    /// </summary>
    public static readonly double CableLengthMin = double.MinValue;
    public static readonly double CableLengthMax = double.MaxValue;
    public const double SpeedOfLight = 299792458d;

    /// <summary>
    /// Calculate the velocity factor
    /// </summary>
    /// <param name="physicalLength">Physical length [m]</param>
    /// <param name="timeDelay">Time delay [s]</param>
    /// <returns>Calculated velocity factor</returns>
    public static double? CalculateVelocityFactor(double? physicalLength, double? timeDelay) =>
        physicalLength / (timeDelay * SpeedOfLight);

    /// <summary>
    /// Calculate the time delay
    /// </summary>
    /// <param name="physicalLength">Physical lenght [m]</param>
    /// <param name="velocityFactor">Velocity factor</param>
    /// <returns>Calculated time delay</returns>
    public static double? CalculateTimeDelay(double? physicalLength, double? velocityFactor) =>
        physicalLength / (velocityFactor * SpeedOfLight);

    /// <summary>
    /// Calculate the physical cable length
    /// </summary>
    /// <param name="timeDelay">Time delay [s]</param>
    /// <param name="velocityFactor">Velocity factor</param>
    /// <returns>Calculated physical cable length [m]</returns>
    public static double? CalculatePhysicalCableLength(double? timeDelay, double? velocityFactor) =>
        timeDelay * (velocityFactor * SpeedOfLight);

    /// <summary>
    /// Shift the results (measurement result is shifted if reference plane is equal to system or local)
    /// </summary>
    /// <param name="portExtensionPostProcessor">PortExtensionPostProcessor</param>
    /// <param name="reflection">Complex reflection result [-]</param>
    /// <param name="frequency">Frequency of the evaluation point [Hz]</param>
    /// <param name="sweepMode">Sweep mode</param>
    /// <returns></returns>
    public static Complex CalculatePortShift(
        this PortExtensionPostProcessor portExtensionPostProcessor,
        Complex reflection,
        double frequency,
        SweepMode sweepMode)
    {
        // A null processor or a disabled one leaves the reflection unchanged.
        if (portExtensionPostProcessor?.IsEnabled != true)
            return reflection;

        // A reflection travels the extension twice, hence the factor 2. Example: 1 ns at 100 MHz
        // gives a phase of 2*2π*1e8*1e-9 ≈ 1.257 rad.
        if (portExtensionPostProcessor.TimeDelay != null)
        {
            //convert the frequency to omega
            var omega = 2 * Math.PI * frequency;
            
            // Calculate the shift of reflection coefficient
            reflection *= Complex.Exp(new Complex(0, 2 * omega * (double)portExtensionPostProcessor.TimeDelay));
        }

        // Loss correction is independent of the delay and also applies when TimeDelay is null.
        if (portExtensionPostProcessor.IncludeCableLoss)
        {
            var cableLossFactor = CalculateCableLossFactor(portExtensionPostProcessor, frequency, sweepMode);
            reflection *= cableLossFactor;
        }

        return reflection;
    }

    /// <summary>
    /// Calculate the cable loss
    /// </summary>
    /// <param name="portExtensionPostProcessor">PortExtensionPostProcessor</param>
    /// <param name="frequency">Frequency [Hz]</param>
    /// <param name="sweepMode">Sweep mode</param>
    /// <returns>Cable loss factor</returns>
    private static double CalculateCableLossFactor(PortExtensionPostProcessor portExtensionPostProcessor,
        double frequency, SweepMode sweepMode)
    {
        // Without a physical length, one metre is assumed.
        var cableLength = portExtensionPostProcessor?.PhysicalCableLength ?? 1;
        // Calculate the cable attenuation
        var cableAttenuation = CalculateCableAttenuation(frequency, sweepMode,
            portExtensionPostProcessor?.CableLoss);

        // Convert the cable attenuation to a magnitude factor
        var cableLossFactor = Math.Pow(10, cableAttenuation * cableLength / 20);
        // Example: 0.5 dB per unit at 2 m gives 10^(0.5*2/20) ≈ 1.122; a positive attenuation
        // scales the magnitude up.
        return cableLossFactor;
    }

    /// <summary>
    /// Calculate the cable attenuation
    /// </summary>
    /// <param name="frequency">Frequency [Hz]</param>
    /// <param name="sweepMode">Sweep mode</param>
    /// <param name="cableLoss">Wire frequency dependent loss values</param>
    /// <returns>Cable attenuation [dB]</returns>
    private static double CalculateCableAttenuation(double frequency, SweepMode sweepMode,
        IDictionary<double, double> cableLoss)
    {
        // Nearest table key at or below the frequency; with no such key the default key 0 comes
        // back.
        var lowerFrequency = cableLoss.Where(kv => kv.Key <= frequency).OrderByDescending(kv => kv.Key)
            .FirstOrDefault().Key;
        var higherFrequency = cableLoss.Where(kv => kv.Key >= frequency).OrderBy(kv => kv.Key)
            .FirstOrDefault().Key;

        //in case of no values available:
        if (lowerFrequency.Equals(0))
        {
            //find the lowest frequency
            lowerFrequency = cableLoss.Keys.Min();
        }

        // Key 0 is treated as "not found", so an actual entry at 0 Hz is also replaced by the
        // table's extreme. Beyond the table's range, both neighbours can end up at the same end,
        // which returns that end's value without extrapolation.
        if (higherFrequency.Equals(0))
        {
            //find the highest frequency
            higherFrequency = cableLoss.Keys.Max();
        }

        //If both neighbouring frequencies are the same, the attenuation of that frequency is used
        if (lowerFrequency.Equals(higherFrequency))
            return cableLoss[lowerFrequency];

        // Perform linear interpolation to calculate the cable attenuation
        return frequency.Interpolate(lowerFrequency, higherFrequency,
            sweepMode == SweepMode.VPol, cableLoss[lowerFrequency],
            cableLoss[higherFrequency], false);
    }
}
