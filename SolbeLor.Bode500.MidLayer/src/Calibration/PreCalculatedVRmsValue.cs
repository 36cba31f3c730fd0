/*
 * Bundles six precomputed doubles, three per channel (internal, external, linear), in a read-only
 * value type whose values are fixed once by the constructor.
 */
namespace SolbeLor.Bode500.MidLayer.Calibration;

internal struct PreCalculatedVRmsValue
{
    #region Properties

    public double Channel1Internal { get; }
    public double Channel1External { get; }
    public double Channel1Linear { get; }
    public double Channel2Internal { get; }
    public double Channel2External { get; }
    public double Channel2Linear { get; }

    #endregion

    #region Constructors

    /// <summary>
    /// All six parameters are double, so swapping two arguments still compiles and silently stores
    /// a value under the wrong channel or path.
    /// </summary>
    public PreCalculatedVRmsValue(double channel1Internal, double channel1External, double channel1Linear,
        double channel2Internal, double channel2External, double channel2Linear)
    {
        Channel1Internal = channel1Internal;
        Channel1External = channel1External;
        Channel1Linear = channel1Linear;
        Channel2Internal = channel2Internal;
        Channel2External = channel2External;
        Channel2Linear = channel2Linear;
    }

    #endregion
}
