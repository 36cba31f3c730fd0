/*
 * Configuration read by StabilityMarginProcessor: the instability point, sweep frequencies for
 * placeholders and fallback, hysteresis windows that gate the margins, axis scaling for
 * interpolation and search, and the measurement type used to read samples.
 */
using SolbeLor.BaseMidLayer.Enumerations;

namespace SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.ResultsProcessors.StabilityMargin;

public class StabilityMarginSettings
{
    /// <summary>
    /// A negative value moves both phase references to 180 degrees.
    /// </summary>
    public double InstabilityPointReal { get; set; }
    public double CenterFrequency { get; set; }
    public double FrequencySpan { get; set; }
    public double StartFrequency { get; set; }
    public double StopFrequency { get; set; }
    public double ZeroCrossingHysteresisMagnitudeDecibel { get; set; }
    public double ZeroCrossingHysteresisPhaseDegree { get; set; }
    public bool IsTrackingStabilityMargin { get; set; }
    public bool IsReverse { get; set; }
    public MeasurementType MeasurementType { get; set; }
    public bool XLog { get; set; }
    public bool YLog { get; set; }
}
