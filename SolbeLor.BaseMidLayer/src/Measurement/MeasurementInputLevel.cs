namespace SolbeLor.BaseMidLayer.Measurement;

/// <summary>
/// Input level of one measurement point: the level of each channel relative to its overload limit
/// (1.0 is the limit) and the RMS voltage of each channel.
/// </summary>
public class MeasurementInputLevel
{
    public MeasurementInputLevel()
    {
    }

    public MeasurementInputLevel(double channel1, double channel2, double vRmsChannel1, double vRmsChannel2)
    {
        Channel1 = channel1;
        Channel2 = channel2;
        VRmsChannel1 = vRmsChannel1;
        VRmsChannel2 = vRmsChannel2;
    }

    /// <summary>
    /// Level of channel 1 relative to its overload limit
    /// </summary>
    public double Channel1 { get; set; }

    /// <summary>
    /// Level of channel 2 relative to its overload limit
    /// </summary>
    public double Channel2 { get; set; }

    /// <summary>
    /// RMS voltage of channel 1 in V
    /// </summary>
    public double VRmsChannel1 { get; set; }

    /// <summary>
    /// RMS voltage of channel 2 in V
    /// </summary>
    public double VRmsChannel2 { get; set; }

    /// <summary>
    /// True when a channel reached its overload limit
    /// </summary>
    public bool IsOverloaded => Channel1 >= 1 || Channel2 >= 1;
}
