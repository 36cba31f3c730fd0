/*
 * Declares an InvalidOperationException subtype, built with or without a message, adding no
 * members of its own.
 */
namespace SolbeLor.BaseMidLayer.Helper;

public class InvalidMeasurementModeException: InvalidOperationException
{
    #region Constructors
    
    public InvalidMeasurementModeException()
    {
    }

    public InvalidMeasurementModeException(string message) : base(message)
    {
    }
    #endregion
}
