namespace SolbeLor.Bode100.MidLayer;

/// <summary>
/// The exception that is thrown when internal calibration measurement fails due to shunt overflow.
/// </summary>
public class InternalCalibrationOverflowException
    : InternalCalibrationException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="InternalCalibrationOverflowException"/> class with a specified error message.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public InternalCalibrationOverflowException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InternalCalibrationOverflowException"/> class.
    /// </summary>
    public InternalCalibrationOverflowException()
    {
    }
}
