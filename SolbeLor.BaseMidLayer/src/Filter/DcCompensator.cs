/*
 * Removes the DC offset from both channels' sample arrays by subtracting each channel's mean. The
 * mean is taken over the longest stretch at the end of the record that holds a whole number of
 * signal periods. The period count and the fractional window length come from the signal frequency
 * (the intermediate frequency in radio-frequency mode), the ADC rate and the received sample
 * count. The window is integrated with the trapezoid rule, including a fractional first interval
 * found by linear interpolation. The mean is then subtracted in vector chunks when UseSIMD is set,
 * or in a plain loop otherwise.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.BaseMidLayer.Filter;

public class DcCompensator : ISamplesFilter
{
    private readonly double fSAdc;

    public DcCompensator(double fSAdc)
    {
        this.fSAdc = fSAdc;
    }

    public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
    {
        return 0;
    }

    public bool Execute(MeasurementTask task)
    {
        var f = task.FrequencyConfiguration.Algorithm == MeasurementAlgorithm.RadioFrequencyMode
            ? task.FrequencyConfiguration.IntermediateFrequency
            : task.Frequency;
        int N = task.ReceivedSamplesCount;

        // A is the number of whole periods in the N - 1 sample intervals, B their length in
        // samples, Ndc the whole intervals in the window and Adc the fractional one; this needs A
        // to be at least 1. Example: fSAdc = 1000, f = 33, N = 101 gives A = 3, B ≈ 90.909, Ndc =
        // 90, Adc ≈ 0.909.
        var A = (int)Math.Truncate(f / fSAdc * (N - 1));
        double B = fSAdc / f * A;
        int Ndc = ((int)Math.Ceiling(B)) - 1;

        double[] channel1RealValues = task.Channel1Values;
        double[] channel1ImagValues = task.Channel2Values;

        double Adc = B - Ndc;

        // Returns the window's edge contributions. The first is the partial interval of width Adc
        // before index N-1-Ndc, whose far end is interpolated between that sample and its
        // predecessor. The rest is half of each end sample of the whole intervals. This requires
        // N-2-Ndc to be at least 0.
        double CalculateTrapezoidStartAndEndValues(double[] values)
        {
            double v1 = values[N - 2 - Ndc];
            double v0 = values[N - 1 - Ndc];
            double vs = Adc * v1 + (1 - Adc) * v0;
            double trapezoid = Adc * ((vs + v0) / 2);
            return trapezoid + (values[N - 1 - Ndc] + values[N - 1]) / 2;
        }

        double realSum = CalculateTrapezoidStartAndEndValues(channel1RealValues);

        double imagSum = CalculateTrapezoidStartAndEndValues(channel1ImagValues);

        if (CommonDefinitions.UseSIMD)
        {
            // Interior samples N-Ndc through N-2 get weight 1; the slice length Ndc - 1 covers the
            // same range as the scalar loop.
            var subarrayRealSpan = channel1RealValues.AsSpan().Slice(N - Ndc, N - 1 - (N - Ndc));
            var subarrayImagSpan = channel1ImagValues.AsSpan().Slice(N - Ndc, N - 1 - (N - Ndc));

            // Casting to vectors drops trailing elements that do not fill a whole vector; the loop
            // after the reduction adds them back into the sums.
            var subarrayReal = System.Runtime.InteropServices.MemoryMarshal
                .Cast<double, System.Numerics.Vector<double>>(subarrayRealSpan);
            var subarrayImag = System.Runtime.InteropServices.MemoryMarshal
                .Cast<double, System.Numerics.Vector<double>>(subarrayImagSpan);

            var sumVectorReal = new System.Numerics.Vector<double>(0);
            var sumVectorImag = new System.Numerics.Vector<double>(0);

            // unrolled indexing
            for (int i = 0; i < subarrayReal.Length - 1; i += 2)
            {
                sumVectorReal += subarrayReal[i] + subarrayReal[i + 1];
                sumVectorImag += subarrayImag[i] + subarrayImag[i + 1];
            }

            if (subarrayReal.Length % 2 == 1)
            {
                sumVectorReal += subarrayReal[subarrayReal.Length - 1];
                sumVectorImag += subarrayImag[subarrayImag.Length - 1];
            }

            realSum += System.Numerics.Vector.Sum(sumVectorReal);
            imagSum += System.Numerics.Vector.Sum(sumVectorImag);

            int count = System.Numerics.Vector<double>.Count;

            for (int i = subarrayReal.Length * count; i < subarrayRealSpan.Length; i++)
            {
                realSum += subarrayRealSpan[i];
                imagSum += subarrayImagSpan[i];
            }

            // Dividing the integral by its length B gives the mean over the whole periods; that
            // mean is then subtracted from samples 0 through N-1 of its channel.
            double yModFirst = realSum / B;
            double yModLast = imagSum / B;

            var firstVector = new System.Numerics.Vector<double>(yModFirst);
            var lastVector = new System.Numerics.Vector<double>(yModLast);

            // The ref locals update each vector chunk of the arrays in place; the loop that
            // follows handles the N % count samples left over.
            var channel1DispArray =
                System.Runtime.InteropServices.MemoryMarshal
                    .Cast<double, System.Numerics.Vector<double>>(channel1RealValues);
            var channel2DispArray =
                System.Runtime.InteropServices.MemoryMarshal
                    .Cast<double, System.Numerics.Vector<double>>(channel1ImagValues);

            // compute in 'count'-sized chunks
            for (int i = 0; i < N / count; i++)
            {
                ref var RealRef = ref channel1DispArray[i];
                RealRef -= firstVector;

                ref var ImagRef = ref channel2DispArray[i];
                ImagRef -= lastVector;
            }

            for (int i = N / count * count; i < N; i++)
            {
                channel1RealValues[i] -= yModFirst;
                channel1ImagValues[i] -= yModLast;
            }
        }
        else
        {
            for (int i = N - Ndc; i < N - 1; i++)
            {
                realSum += channel1RealValues[i];
                imagSum += channel1ImagValues[i];
            }

            double yMeanReal = realSum / B;
            double yMeanImag = imagSum / B;

            for (int n = 0; n < channel1RealValues.Length; n++)
            {
                channel1RealValues[n] -= yMeanReal;
                channel1ImagValues[n] -= yMeanImag;
            }
        }

        return true;
    }
}
