using SolbeLor.BaseCommon.ResourceLibrary;

namespace SolbeLor.Bode100.MidLayer;

/// <summary>
///   <para>The exception that is thrown when internal calibration measurement fails due to RF overflow.</para>
/// </summary>
public class InternalCalibrationRfOverflowException
    : InternalCalibrationOverflowException
{
    /// <summary>
    ///   <para>Initializes a new instance of the <see cref="InternalCalibrationRfOverflowException" /> class with a specified
    /// error message.</para>
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public InternalCalibrationRfOverflowException(string message)
        : base(message)
    {
    }

    /// <summary>
    ///   <para>Initializes a new instance of the <see cref="InternalCalibrationRfOverflowException" /> class.</para>
    /// </summary>
    public InternalCalibrationRfOverflowException()
    {
    }

    /// <summary>
    /// Tests for rf overflow condition and in the case of overflow throws an
    /// <see cref="InternalCalibrationRfOverflowException"/>.
    /// </summary>
    /// <param name="condition">The condition.</param>
    /// <exception cref="InternalCalibrationRfOverflowException">The exception that occurs if the argument is <c>true</c>.</exception>
    public static void ThrowIf(bool condition)
    {
        // Lets measurement code check for overflow in a single call; when the condition is false
        // it does nothing.
        if (condition)
            throw new InternalCalibrationRfOverflowException(Exceptions.InternalCalibrationOverloadRf);
    }
}
