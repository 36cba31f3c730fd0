using SolbeLor.BaseCommon.ResourceLibrary;

namespace SolbeLor.Bode100.MidLayer;

/// <summary>
///   <para>The exception that is thrown when internal calibration measurement fails due to AF overflow.</para>
/// </summary>
public class InternalCalibrationAfOverflowException
    : InternalCalibrationOverflowException
{
    /// <summary>
    ///   <para>Initializes a new instance of the <see cref="InternalCalibrationAfOverflowException" /> class with a specified
    /// error message.</para>
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public InternalCalibrationAfOverflowException(string message)
        : base(message)
    {
    }

    /// <summary>
    ///   <para>Initializes a new instance of the <see cref="InternalCalibrationAfOverflowException" /> class.</para>
    /// </summary>
    public InternalCalibrationAfOverflowException()
    {
    }

    /// <summary>
    /// Tests for af overflow condition and in the case of overflow throws an
    /// <see cref="InternalCalibrationAfOverflowException"/>.
    /// </summary>
    /// <param name="condition">The condition.</param>
    /// <exception cref="InternalCalibrationAfOverflowException">The exception that occurs if the argument is <c>true</c>.</exception>
    public static void ThrowIf(bool condition)
    {
        // Lets measurement code check for overflow in a single call; when the condition is false
        // it does nothing.
        if (condition)
            throw new InternalCalibrationAfOverflowException(Exceptions.InternalCalibrationOverloadAf);
    }
}
