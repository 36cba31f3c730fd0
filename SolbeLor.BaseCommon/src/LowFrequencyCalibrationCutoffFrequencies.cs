/*
 * Four cutoff frequencies in hertz, from 10 Hz down to 0.01 Hz.
 */
namespace SolbeLor.BaseCommon;

public static class LowFrequencyCalibrationCutoffFrequencies
{
    public const double Hz10 = 10;
    public const double Hz1 = 1;
    public const double MilliHz100 = 0.1;
    public const double MilliHz10 = 0.01;
}
