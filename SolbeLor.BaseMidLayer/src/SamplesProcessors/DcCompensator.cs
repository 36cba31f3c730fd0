using System.Runtime.InteropServices;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Collections;

namespace SolbeLor.BaseMidLayer.SamplesProcessors
{
    /// <summary>
    /// Removes the mean from both channels of the samples in place. The mean is taken over a whole
    /// number of periods of the measured frequency at the end of the record, so the tone itself
    /// averages out; it therefore waits until all samples are in.
    /// </summary>
    public class DcCompensator : ISamplesProcessor
    {
        private readonly double fSAdc;

        public DcCompensator(double fSAdc)
        {
            this.fSAdc = fSAdc;
        }
        #region Implementation of ITaskProcessor

        /// <inheritdoc />
        public (bool?, IProcessingState?) Execute(MeasurementTask task, IProcessingState? previousState)
        {
            PooledSegmentedBuffer<Sample>? values = task.Samples;
            if (values is null || !task.AllSamplesReady || (previousState?.ProcessedSamples ?? values.Count) < values.Count)
            {
                return (null, previousState);
            }

            // A task is compensated once; later runs over the same task find the stored state.
            if (task.ProcessingStates.ContainsKey(typeof(DcCompensator)))
            {
                return (true, previousState);
            }

            // In RF mode the sampled signal sits at the intermediate frequency, so that frequency
            // sets the period.
            var f = task.FrequencyConfiguration.Algorithm == MeasurementAlgorithm.RadioFrequencyMode
                ? task.FrequencyConfiguration.IntermediateFrequency
                : task.Frequency;
            var parameters = new LastSampleParameters { N = values.Count };

            // A is the number of whole periods that fit into N - 1 sample intervals, and B is that
            // span in samples, usually fractional. For fSAdc = 1000, f = 33 and N = 101: A = 3, B ≈
            // 90.909, Ndc = 90, Adc ≈ 0.909. Less than one whole period gives no mean.
            var A = (int)Math.Truncate(f / fSAdc * (parameters.N - 1));
            if (A < 1)
            {
                return (true, previousState);
            }

            double B = fSAdc / f * A;
            parameters.Ndc = ((int)Math.Ceiling(B)) - 1;
            parameters.Adc = B - parameters.Ndc;

            // Trapezoid integral over the last B samples: the half-weighted endpoints and the
            // interpolated fractional start, then the interior samples.
            Sample sum = ComputeLastSample(values, ref parameters);
            for (int i = parameters.N - parameters.Ndc; i < parameters.N - 1; i++)
            {
                sum += values[i];
            }

            // Dividing by B turns the integral into a mean. It is subtracted from every sample,
            // not only from those in the averaged span.
            Sample mean = sum / B;
            for (int i = 0; i < parameters.N; i++)
            {
                values[i] -= mean;
            }

            task.ProcessingStates[typeof(DcCompensator)] = new ProcessingState<LastSampleParameters>(parameters);
            return (true, previousState);
        }

        /// <inheritdoc />
        public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
        {
            return 0;
        }
    
        #endregion

        /// <summary>
        /// Combines two samples Ndc + 1 and Ndc from the end with the final sample, weighting by
        /// Adc; requires N &gt;= Ndc + 2 or the index goes negative.
        /// </summary>
        private static Sample ComputeLastSample(PooledSegmentedBuffer<Sample> values, ref LastSampleParameters parameters) {
            Sample sample = values[parameters.N - 2 - parameters.Ndc];
            Sample sample2 = values[parameters.N - 1 - parameters.Ndc];
            Sample sample3 = values[parameters.N - 1];
            Sample sample4 = sample * parameters.Adc + sample2 * (1 - parameters.Adc);
            // Average of the blended and middle sample weighted by Adc, plus the average of the
            // middle and last samples.
            return (sample4 + sample2) / 2 * parameters.Adc + (sample2 + sample3) / 2;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct LastSampleParameters : IDisposable
        {
            public int N;
            public int Ndc;
            public double Adc;

            public readonly void Dispose()
            {
            }
        }
    }
}
