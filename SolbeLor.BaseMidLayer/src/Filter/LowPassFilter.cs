/*
 * Low-pass filters the mixed complex samples of both channels through a cascade of six
 * second-order recursive sections. The last filtered sample of each channel is stored as the
 * task's complex result. The constructor loads fixed prototype values per section. Each Execute
 * scales them by the stopband edge frequency into section coefficients and a gain k that brings
 * the cascade's zero-frequency gain to one. Execute chooses one of five paths by UseSIMD, vector
 * width and UseParallelFiltering, each reading the layout that MixerFilter.ExecuteMixer writes
 * under the same settings. GetRequiredSamplesCount turns the same edge frequency into a sample
 * count.
 */
using System.Linq;
using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.BaseMidLayer.Filter;

public sealed class LowPassFilter : ISamplesFilter
{
    /// <summary>
    /// StopbandEdgeFrequency divides the bandwidth's integer value by 1000 and by 2λ0, then caps
    /// the result at the given frequency. Example: an integer value of 1000 gives 1 / 0.441382308 ≈
    /// 2.266, so a frequency of 1.5 is returned instead.
    /// </summary>
    static LowPassFilter()
    {
        λ0 = 0.220691154;
        Tf0 = 6;

        StopbandEdgeFrequency = new Func<double, ReceiverBandwidth, double>((f, B) =>
        {
            double fSB = (int)B / 1000.0 / (2 * λ0);
            return fSB < f ? fSB : f;
        });
    }

    public LowPassFilter()
    {
        // The setter reallocates the three prototype arrays with length 6, so it must run before
        // FillFilterValues writes into them.
        BiQuadDegree = 6;

        void FillFilterValues(int degree, double nr, double ni, double zi)
        {
            NR_IIR[degree] = nr;
            NI_IIR[degree] = ni;
            ZI_IIR[degree] = zi;
        }

        // Each row gives one section's nr, ni and zi, later scaled by T3db in
        // CalculateBiQuadCoefficient; a zi of 0 selects a different numerator there.
        FillFilterValues(0, -0.599746586, 0.06305218, 0);
        FillFilterValues(1, -0.581132981, 0.18959151, 2.814542889);
        FillFilterValues(2, -0.542496295, 0.317564555, 1.696823745);
        FillFilterValues(3, -0.480397976, 0.448463321, 1.282507211);
        FillFilterValues(4, -0.387290814, 0.585175869, 1.090284292);
        FillFilterValues(5, -0.242925518, 0.73569635, 1.009546185);
    }

    private int biQuadDegree;

    /// <summary>
    /// Setting the degree discards any values already in NR_IIR, NI_IIR and ZI_IIR.
    /// </summary>
    private int BiQuadDegree
    {
        get => biQuadDegree;
        set
        {
            biQuadDegree = value;

            NR_IIR = new double[BiQuadDegree];
            NI_IIR = new double[BiQuadDegree];
            ZI_IIR = new double[BiQuadDegree];
        }
    }

    private double[] NR_IIR;

    private double[] NI_IIR;

    private double[] ZI_IIR;

    /// <summary>
    /// These are static and settable, so changing λ0 or Tf0 affects every instance: λ0 through
    /// StopbandEdgeFrequency and Tf0 through GetRequiredSamplesCount.
    /// </summary>
    internal static double λ0 { get; set; }
    internal static double Tf0 { get; set; }

    internal static Func<double, ReceiverBandwidth, double> StopbandEdgeFrequency { get; }

    /// <summary>
    /// The samples needed cover Tf0 periods of the stopband edge at the ADC rate, rounded up; in
    /// radio-frequency mode the edge is also capped at the intermediate frequency. Example: fSB =
    /// 100 Hz and a 1 MHz ADC give TfB = 0.06 s and 60000 samples.
    /// </summary>
    public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
    {
        double fSB = StopbandEdgeFrequency(frequencyConfiguration.Frequency, frequencyConfiguration.Bandwidth);
        if (frequencyConfiguration.Algorithm == MeasurementAlgorithm.RadioFrequencyMode)
        {
            double f0 = frequencyConfiguration.IntermediateFrequency;
            fSB = fSB > f0 ? f0 : fSB;
        }
        double TfB = Tf0 / fSB;
        return Convert.ToInt32(Math.Ceiling(TfB * frequencyConfiguration.AdcSamplingFrequency));
    }

    public bool Execute(MeasurementTask task)
    {
        // Coefficient arrays and filter states are created per call, so no state carries over
        // between tasks and every filtering run starts from zero.
        var B1_IIR = new double[biQuadDegree];
        var A1_IIR = new double[biQuadDegree];
        var A2_IIR = new double[biQuadDegree];

        // calc the biquad coefficient
        double k = CalculateBiQuadCoefficient(task, B1_IIR, A1_IIR, A2_IIR);

        // Each path reads the layout MixerFilter.ExecuteMixer wrote under the same UseSIMD and
        // vector-width settings, and returns false when that input is null or empty.
        if (CommonDefinitions.UseSIMD)
        {
            int vectorSize = System.Numerics.Vector<double>.Count;

            if (vectorSize >= 4)
            {
                // One vector holds both channels' real and imaginary parts, so a single state pair
                // filters all four signals in one pass; the vector ApplyFilter already applies k.
                System.Numerics.Vector<double>[] vectorFilterState1 = new System.Numerics.Vector<double>[biQuadDegree];
                System.Numerics.Vector<double>[] vectorFilterState2 = new System.Numerics.Vector<double>[biQuadDegree];

                var samples = task.ChannelValues;
                if (samples == null || samples.Length < 1)
                    return false;

                int count = samples.Length;
                for (int i = 0; i < count; ++i)
                    samples[i] = ApplyFilter(vectorFilterState1, vectorFilterState2,
                        B1_IIR, A1_IIR, A2_IIR, k, samples[i]);

                // set ComplexSamples property (only last sample is necessary)
                var lastSample = samples[count - 1];
                // Lanes 0, 2, 1 and 3 are ch1 re, ch1 im, ch2 re and ch2 im, matching the mixer's
                // [ch1 re, ch2 re, ch1 im, ch2 im] layout.
                task.ComplexSamples =
                [
                    new ComplexSample(lastSample[0], lastSample[2], lastSample[1], lastSample[3])
                ];
            }
            else if (CommonDefinitions.UseParallelFiltering)
            {
                // Real and imaginary vectors, each holding [ch1, ch2], need their own state arrays
                // because the two tasks run concurrently.
                System.Numerics.Vector<double>[] vectorFilterStateReal1 = new System.Numerics.Vector<double>[biQuadDegree];
                System.Numerics.Vector<double>[] vectorFilterStateReal2 = new System.Numerics.Vector<double>[biQuadDegree];
                System.Numerics.Vector<double>[] vectorFilterStateImag1 = new System.Numerics.Vector<double>[biQuadDegree];
                System.Numerics.Vector<double>[] vectorFilterStateImag2 = new System.Numerics.Vector<double>[biQuadDegree];

                System.Numerics.Vector<double>[] samplesReal = task.ChannelValuesReal;
                System.Numerics.Vector<double>[] samplesImag = task.ChannelValuesImag;

                if (samplesReal == null || samplesReal.Length < 1 ||
                    samplesImag == null || samplesImag.Length < 1)
                    return false;

                int count = samplesReal.Length;

                var taskReal = System.Threading.Tasks.Task.Run(() =>
                {
                    for (int i = 0; i < count; ++i)
                        samplesReal[i] = ApplyFilter(vectorFilterStateReal1, vectorFilterStateReal2,
                            B1_IIR, A1_IIR, A2_IIR, k, samplesReal[i]);
                });

                var taskImag = System.Threading.Tasks.Task.Run(() =>
                {
                    for (int i = 0; i < count; ++i)
                        samplesImag[i] = ApplyFilter(vectorFilterStateImag1, vectorFilterStateImag2,
                            B1_IIR, A1_IIR, A2_IIR, k, samplesImag[i]);
                });

                // Blocks until both tasks finish, so the last samples read below are final.
                System.Threading.Tasks.Task.WhenAll(taskReal, taskImag).Wait();

                // set ComplexSamples property (only last sample is necessary)
                var lastReal = samplesReal[count - 1];
                var lastImag = samplesImag[count - 1];

                task.ComplexSamples =
                [
                    new ComplexSample(lastReal[0], lastImag[0], lastReal[1], lastImag[1])
                ];
            }
            else
            {
                // Serial form of the parallel path: the same four state arrays, with real and
                // imaginary parts filtered alternately per sample.
                System.Numerics.Vector<double>[] vectorFilterStateReal1 = new System.Numerics.Vector<double>[biQuadDegree];
                System.Numerics.Vector<double>[] vectorFilterStateReal2 = new System.Numerics.Vector<double>[biQuadDegree];
                System.Numerics.Vector<double>[] vectorFilterStateImag1 = new System.Numerics.Vector<double>[biQuadDegree];
                System.Numerics.Vector<double>[] vectorFilterStateImag2 = new System.Numerics.Vector<double>[biQuadDegree];

                var realValues = task.ChannelValuesReal;
                var imagValues = task.ChannelValuesImag;
                if (realValues == null || realValues.Length < 1 ||
                    imagValues == null || imagValues.Length < 1)
                    return false;

                int count = realValues.Length;
                for (int i = 0; i < count; i++)
                {
                    realValues[i] = ApplyFilter(vectorFilterStateReal1, vectorFilterStateReal2,
                        B1_IIR, A1_IIR, A2_IIR, k, realValues[i]);

                    imagValues[i] = ApplyFilter(vectorFilterStateImag1, vectorFilterStateImag2,
                        B1_IIR, A1_IIR, A2_IIR, k, imagValues[i]);
                }

                // set ComplexSamples property (only last sample is necessary)
                var lastReal = task.ChannelValuesReal[count - 1];
                var lastImag = task.ChannelValuesImag[count - 1];

                task.ComplexSamples =
                [
                    new ComplexSample(lastReal[0], lastImag[0], lastReal[1], lastImag[1])
                ];
            }
        }
        else if (CommonDefinitions.UseParallelFiltering)
        {
            // Each of the four signals uses its own row (0-3) of the shared state arrays, so the
            // four tasks write disjoint rows and separate output arrays.
            var complexSamples = task.ComplexSamples;

            if (complexSamples == null || complexSamples.Length < 1)
                return false;

            double[,] filterState1 = new double[4, biQuadDegree];
            double[,] filterState2 = new double[4, biQuadDegree];

            int count = complexSamples.Length;

            var channel1RealValues = new double[count];
            var channel1ImagValues = new double[count];
            var channel2RealValues = new double[count];
            var channel2ImagValues = new double[count];

            var taskChannel1Real = System.Threading.Tasks.Task.Run(() =>
            {
                for (int i = 0; i < count; ++i)
                    channel1RealValues[i] = ApplyFilter(filterState1, filterState2,
                        B1_IIR, A1_IIR, A2_IIR,
                        complexSamples[i].Channel1Real, 0) * k;
            });

            var taskChannel1Imag = System.Threading.Tasks.Task.Run(() =>
            {
                for (int i = 0; i < count; ++i)
                    channel1ImagValues[i] = ApplyFilter(filterState1, filterState2,
                        B1_IIR, A1_IIR, A2_IIR,
                        complexSamples[i].Channel1Imag, 1) * k;
            });

            var taskChannel2Real = System.Threading.Tasks.Task.Run(() =>
            {
                for (int i = 0; i < count; ++i)
                    channel2RealValues[i] = ApplyFilter(filterState1, filterState2,
                        B1_IIR, A1_IIR, A2_IIR,
                        complexSamples[i].Channel2Real, 2) * k;
            });

            var taskChannel2Imag = System.Threading.Tasks.Task.Run(() =>
            {
                for (int i = 0; i < count; ++i)
                    channel2ImagValues[i] = ApplyFilter(filterState1, filterState2,
                        B1_IIR, A1_IIR, A2_IIR,
                        complexSamples[i].Channel2Imag, 3) * k;
            });

            System.Threading.Tasks.Task.WhenAll(taskChannel1Real,
                taskChannel1Imag,
                taskChannel2Real,
                taskChannel2Imag).Wait();

            // The filtered parts are recombined into ComplexSample only after all four tasks
            // finish.
            for (int i = 0; i < count; ++i)
                complexSamples[i] = new ComplexSample(channel1RealValues[i], channel1ImagValues[i],
                    channel2RealValues[i], channel2ImagValues[i]);
        }
        else
        {
            var samples = task.ComplexSamples;
            if (samples == null || samples.Length < 1)
                return false;

            // Rows 0 to 3 hold the state of ch1 re, ch1 im, ch2 re and ch2 im; the scalar
            // ApplyFilter returns an unscaled value, so k is applied at each call.
            double[,] filterState1 = new double[4, biQuadDegree];
            double[,] filterState2 = new double[4, biQuadDegree];

            for (int i = 0, count = samples.Length; i < count; ++i)
            {
                var currentSample = samples[i];

                double newChannel1Real = ApplyFilter(filterState1, filterState2,
                    B1_IIR, A1_IIR, A2_IIR,
                    currentSample.Channel1Real, 0) * k;

                double newChannel1Imag = ApplyFilter(filterState1, filterState2,
                    B1_IIR, A1_IIR, A2_IIR,
                    currentSample.Channel1Imag, 1) * k;

                double newChannel2Real = ApplyFilter(filterState1, filterState2,
                    B1_IIR, A1_IIR, A2_IIR,
                    currentSample.Channel2Real, 2) * k;

                double newChannel2Imag = ApplyFilter(filterState1, filterState2,
                    B1_IIR, A1_IIR, A2_IIR,
                    currentSample.Channel2Imag, 3) * k;

                samples[i] = new ComplexSample(newChannel1Real, newChannel1Imag,
                    newChannel2Real, newChannel2Imag);
            }
        }

        // set ComplexSample Properties
        var lastComplexSample = task.ComplexSamples.Last();
        // In the SIMD paths ComplexSamples holds only the last sample, elsewhere the full filtered
        // sequence; either way its last element gives the channel results.
        task.ValueChannel1 = new(lastComplexSample.Channel1Real, lastComplexSample.Channel1Imag);
        task.ValueChannel2 = new(lastComplexSample.Channel2Real, lastComplexSample.Channel2Imag);

        return true;
    }

    /// <summary>
    /// Runs value through the cascade of biQuadDegree second-order sections, each output feeding
    /// the next section. Per section: y = x + s2, s2 = B1·x − A1·y + s1, s1 = x − A2·y. That is
    /// y[n] = x[n] + B1·x[n−1] + x[n−2] − A1·y[n−1] − A2·y[n−2]. stateIndex selects the signal's
    /// row in both state arrays.
    /// </summary>
    private double ApplyFilter(double[,] filterState1, double[,] filterState2,
        double[] B1_IIR, double[] A1_IIR, double[] A2_IIR,
        double value, int stateIndex)
    {
        double sum = 0.0;
        for (int i = 0; i < biQuadDegree; ++i)
        {
            sum = value + filterState2[stateIndex, i];
            filterState2[stateIndex, i] =
                B1_IIR[i] * value -
                A1_IIR[i] * sum +
                filterState1[stateIndex, i];
            filterState1[stateIndex, i] =
                value -
                A2_IIR[i] * sum;

            value = sum;
        }

        return sum;
    }

    /// <summary>
    /// Vector form of the same cascade: it filters every lane at once and scales the result by the
    /// gain coefficient before returning.
    /// </summary>
    private System.Numerics.Vector<double> ApplyFilter(
        System.Numerics.Vector<double>[] filterState1,
        System.Numerics.Vector<double>[] filterState2,
        double[] B1_IIR, double[] A1_IIR, double[] A2_IIR,
        double biQuadCoefficient,
        System.Numerics.Vector<double> value)
    {
        System.Numerics.Vector<double> sum = default;
        for (int i = 0; i < biQuadDegree; ++i)
        {
            sum = value + filterState2[i];
            filterState2[i] =
                B1_IIR[i] * value -
                A1_IIR[i] * sum +
                filterState1[i];
            filterState1[i] =
                value -
                A2_IIR[i] * sum;

            value = sum;
        }

        return sum * biQuadCoefficient;
    }

    /// <summary>
    /// Fills the per-section coefficients for the current task and returns k, the product of (1 +
    /// A1 + A2) / (2 + B1). That is the inverse of the cascade's gain at zero frequency, so scaled
    /// output has unity DC gain. The prototype values are scaled by T3db = tan(π·fSB / fs).
    /// </summary>
    private double CalculateBiQuadCoefficient(MeasurementTask task, double[] B1_IIR, double[] A1_IIR, double[] A2_IIR)
    {
        var fc = task.FrequencyConfiguration;
        double fSB = StopbandEdgeFrequency(task.Definition.SourceDeviceFrequency, fc.Bandwidth);

        if (fc.Algorithm == MeasurementAlgorithm.RadioFrequencyMode)
        {
            double f0 = fc.IntermediateFrequency;
            fSB = fSB > f0 ? f0 : fSB;
        }

        // Example: fSB = 1 kHz at fs = 100 kHz gives aS0 ≈ 0.0628 and T3db ≈ 0.0314.
        double aS0 = 2 * Math.PI / fc.AdcSamplingFrequency * fSB;
        double T3db = Math.Tan(aS0 / 2);
        double k = 1;
        for (int n = 0; n < biQuadDegree; ++n)
        {
            double nr = T3db * NR_IIR[n];
            double ni = T3db * NI_IIR[n];
            double zi = T3db * ZI_IIR[n];

            // A1 and A2 map the scaled pole pair nr ± j·ni into a z-domain denominator via s = (1
            // − z⁻¹)/(1 + z⁻¹); div normalises the leading term to 1.
            double div = 1 / ((1 - nr) * (1 - nr) + ni * ni);
            A1_IIR[n] = 2 * (nr * nr + ni * ni - 1) * div;
            A2_IIR[n] = ((1 + nr) * (1 + nr) + ni * ni) * div;

            // A nonzero zi maps the zero pair ±j·zi the same way; a zi of 0 puts both zeros at z =
            // −1, giving B1 = 2 and the numerator (1 + z⁻¹)².
            if (zi != 0)
            {
                B1_IIR[n] = 2 * (zi * zi - 1) / (zi * zi + 1);
            }
            else
            {
                B1_IIR[n] = 2;
            }

            k *= ((1 + A1_IIR[n] + A2_IIR[n]) / (2 + B1_IIR[n]));
        }

        return k;
    }
}
