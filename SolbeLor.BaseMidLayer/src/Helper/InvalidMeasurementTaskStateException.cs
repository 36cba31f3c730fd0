/*
 * Declares a plain Exception subtype, built with or without a message, adding no state or
 * behaviour beyond its base.
 */
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.BaseMidLayer.Helper;

public class InvalidMeasurementTaskStateException : Exception
{
    #region Constructors

    public InvalidMeasurementTaskStateException()
    {
    }

    public InvalidMeasurementTaskStateException(string message) : base(message)
    {
    }
    #endregion
}
