/*
 * Applies a first-order recursive high-pass to both channels' sample arrays in place. Each output
 * is the input minus a tracked value, and that value then moves a fraction δ toward the new
 * output. The SIMD path holds both channels in lanes 0 and 1 of one vector; the scalar path keeps
 * two doubles.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.BaseMidLayer.Filter;

public sealed class HighPassFilter : ISamplesFilter
{
    private readonly double δ;

    public HighPassFilter(double fSAdc)
    {
        // δ = f0 / (1 + f0/2) with f0 = 1/fSAdc; for example, fSAdc = 1000 gives f0 = 0.001 and δ
        // ≈ 0.0009995.
        double f0 = 1 / fSAdc;
        δ = f0 / 1 * (1 / (1 + f0 / 2));
    }

    public bool Execute(MeasurementTask task)
    {
        double[] channel1RealValues = task.Channel1Values;
        double[] channel1ImagValues = task.Channel2Values;
        int num = channel1RealValues.Length;

        if (CommonDefinitions.UseSIMD)
        {
            int count = System.Numerics.Vector<double>.Count;
            // The buffer is reused as scratch for each sample; lanes past 1 stay zero.
            var zero = new double[count];
            var lastYVector = new System.Numerics.Vector<double>(zero);

            for (int n = 0; n < num; n++)
            {
                zero[0] = channel1RealValues[n];
                zero[1] = channel1ImagValues[n];
                var sample = new System.Numerics.Vector<double>(zero);
                var highPass = sample - lastYVector;

                channel1RealValues[n] = highPass[0];
                channel1ImagValues[n] = highPass[1];

                lastYVector += δ * (highPass - lastYVector);
            }
        }
        else
        {
            double y_prevReal = 0;
            double y_prevImag = 0;

            for (int i = 0; i < num; i++)
            {
                double realVal = channel1RealValues[i] - y_prevReal;
                double imagVal = channel1ImagValues[i] - y_prevImag;

                channel1RealValues[i] = realVal;
                channel1ImagValues[i] = imagVal;

                y_prevReal += δ * (realVal - y_prevReal);
                y_prevImag += δ * (imagVal - y_prevImag);
            }
        }

        return true;
    }

    public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
    {
        return 0;
    }
}
