using System.Runtime.InteropServices;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.BaseMidLayer.Resources;
using SolbeLor.Tools.Common.Collections;

namespace SolbeLor.BaseMidLayer.SamplesProcessors
{
    public class DcCompensator : ISamplesProcessor
    {
        private readonly double fSAdc;

        public DcCompensator(double fSAdc)
        {
            this.fSAdc = fSAdc;
        }
        #region Implementation of ITaskProcessor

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
        private struct LastSampleParameters
        {
            public int N;
            public int Ndc;
            public double Adc;
        }
    }
}
