/*
 * Holds the sweep range, display format, axis scaling and peak-or-dip choice that FResQProcessor
 * reads when searching.
 */
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Enumerations;

namespace SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.ResultsProcessors.FResQ
{
    public class FResQSettings
    {
        public double CenterFrequency { get; set; }

        public double FrequencySpan { get; set; }

        public double StartFrequency { get; set; }

        public double StopFrequency { get; set; }

        /// <summary>
        /// True searches for a maximum; false searches for a minimum, with cursor levels above it.
        /// </summary>
        public bool SearchForPeak { get; set; }

        public FResQFormats Format { get; set; }

        public bool XLog { get; set; }

        public bool YLog { get; set; }

        public MeasurementType MeasurementType { get; set; }

        public bool IsReverse { get; set; }
    }
}
