namespace SolbeLor.Bode100.MidLayer;

/// <summary>
/// The exception that is thrown when internal calibration measurement fails due to DC overflow.
/// </summary>
public class InternalCalibrationDcOverflowException
    : InternalCalibrationOverflowException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="InternalCalibrationDcOverflowException"/> class with a specified error message.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public InternalCalibrationDcOverflowException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InternalCalibrationDcOverflowException"/> class.
    /// </summary>
    public InternalCalibrationDcOverflowException()
    {
    }
}
