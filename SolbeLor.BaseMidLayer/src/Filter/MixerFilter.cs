/*
 * Turns real ADC samples of both channels into complex samples by multiplying each with a
 * unit-magnitude oscillator that rotates by a fixed phase step per sample. Execute derives that
 * step as 2π times the frequency over the ADC rate. It uses the negated source frequency in direct
 * mode and the intermediate frequency otherwise. ExecuteMixer writes its output in one of three
 * layouts chosen by UseSIMD and vector width, the same choice LowPassFilter.Execute makes when
 * reading it.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.BaseMidLayer.Filter;

public sealed class MixerFilter : ISamplesFilter
{
    private readonly double preCalculatedExponentFactor;

    public MixerFilter(double adcSamplingFrequency)
    {
        preCalculatedExponentFactor = 2 * Math.PI / adcSamplingFrequency;
    }

    public bool Execute(MeasurementTask task)
    {
        var fConfig = task.FrequencyConfiguration;

        const double signalFactor = -1;

        double frequency = fConfig.Algorithm == MeasurementAlgorithm.DirectMode
            ? signalFactor * task.Definition.SourceDeviceFrequency
            : fConfig.IntermediateFrequency;

        // Example: a 1 MHz ADC and a 10 kHz intermediate frequency give a step of 2π·0.01 ≈ 0.0628
        // rad.
        double prefactor = preCalculatedExponentFactor * frequency;
        return ExecuteMixer(task, prefactor);
    }

    public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
    {
        return 0;
    }

    internal static bool ExecuteMixer(MeasurementTask task, double preCalculatedExponent)
    {
        // Rotating the oscillator by the cosine and sine of the step avoids a trigonometric call
        // per sample; the oscillator starts at 1 + 0j.
        double cosinus = Math.Cos(preCalculatedExponent);
        double sinus = Math.Sin(preCalculatedExponent);

        if (CommonDefinitions.UseSIMD)
        {
            double[] channel1Values = task.Channel1Values;
            double[] channel2Values = task.Channel2Values;

            // Channel1Values sets the sample count, so Channel2Values must be at least as long.
            int numSamples = channel1Values.Length;

            int count = System.Numerics.Vector<double>.Count;
            if (count >= 4)
            {
                // Samples [ch1, ch2, ch1, ch2] are multiplied by [re, re, im, im], so each output
                // vector is [ch1 re, ch2 re, ch1 im, ch2 im].
                double[] zero = new double[count];
                zero[0] = 1;
                zero[1] = 1;
                zero[2] = 0;
                zero[3] = 0;

                var lastSignal = new System.Numerics.Vector<double>(zero);
                var values = new System.Numerics.Vector<double>[numSamples];

                for (int n = 0; n < numSamples; ++n)
                {
                    var vector = new System.Numerics.Vector<double>(
                        [
                            channel1Values[n], channel2Values[n], channel1Values[n], channel2Values[n]
                        ]);

                    values[n] = vector * lastSignal;

                    // lo-fi rounding error compensation using first-order Taylor decomposition
                    double f = 1.5 - 0.5 * (lastSignal[0] * lastSignal[0] + lastSignal[2] * lastSignal[2]);

                    // f is about 1/|z| to first order, so repeated rotation does not let the
                    // magnitude drift. For example, |z|² = 1.0002 gives f = 0.9999, pulling |z| ≈
                    // 1.0001 back to about 1.
                    zero[0] = zero[1] = f * (lastSignal[0] * cosinus - lastSignal[2] * sinus);
                    // Lanes 0 and 1 both get the new real part and lanes 2 and 3 the new imaginary
                    // part, matching the sample vector's layout.
                    zero[2] = zero[3] = f * (lastSignal[0] * sinus + lastSignal[2] * cosinus);
                    lastSignal = new System.Numerics.Vector<double>(zero);
                }

                task.ChannelValues = values;
            }
            else
            {
                // With two lanes, real and imaginary products go to separate arrays, each vector
                // holding [ch1, ch2].
                double lastSignalReal = 1;
                double lastSignalImag = 0;
                var valuesReal = new System.Numerics.Vector<double>[numSamples];
                var valuesImag = new System.Numerics.Vector<double>[numSamples];

                for (int n = 0; n < numSamples; ++n)
                {
                    var vector = new System.Numerics.Vector<double>(
                        [
                            channel1Values[n], channel2Values[n]
                        ]);

                    // (a+ib)*(c+id) = (ac-bd)+i(bc+ad)
                    valuesReal[n] = vector * lastSignalReal;
                    valuesImag[n] = vector * lastSignalImag;

                    // lo-fi rounding error compensation using first-order Taylor decomposition
                    double f = 1.5 - 0.5 * (lastSignalReal * lastSignalReal + lastSignalImag * lastSignalImag);
                    // The new real part is kept in a temporary because the imaginary update still
                    // needs the old real part.
                    double currentSignalReal = f * (lastSignalReal * cosinus - lastSignalImag * sinus);
                    lastSignalImag = f * (lastSignalReal * sinus + lastSignalImag * cosinus);
                    lastSignalReal = currentSignalReal;
                }

                task.ChannelValuesReal = valuesReal;
                task.ChannelValuesImag = valuesImag;
            }
        }
        else
        {
            // Without SIMD each sample becomes a ComplexSample ordered ch1 re, ch1 im, ch2 re, ch2
            // im.
            double lastSignalReal = 1;
            double lastSignalImag = 0;
            double[] channel1Values = task.Channel1Values;
            double[] channel2Values = task.Channel2Values;

            int num = channel1Values.Length;
            var values = new ComplexSample[num];

            for (int n = 0; n < num; ++n)
            {
                double channel1Real = channel1Values[n];
                double channel2Real = channel2Values[n];

                // (a+ib)*(c+id) = (ac-bd)+i(bc+ad)
                double AReal = channel1Real * lastSignalReal;
                double AImag = channel1Real * lastSignalImag;

                double BReal = channel2Real * lastSignalReal;
                double BImag = channel2Real * lastSignalImag;

                var sample = new ComplexSample(AReal, AImag, BReal, BImag);
                values[n] = sample;

                // lo-fi rounding error compensation using first-order Taylor decomposition
                double f = 1.5 - 0.5 * (lastSignalReal * lastSignalReal + lastSignalImag * lastSignalImag);
                double currentSignalReal = f * (lastSignalReal * cosinus - lastSignalImag * sinus);
                lastSignalImag = f * (lastSignalReal * sinus + lastSignalImag * cosinus);
                lastSignalReal = currentSignalReal;
            }

            task.ComplexSamples = values;
        }

        return true;
    }
}
