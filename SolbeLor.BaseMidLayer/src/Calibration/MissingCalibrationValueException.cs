/*
 * Wraps a KeyNotFoundException, reusing its message and keeping it as the inner exception; ThrowIf
 * throws such a wrapper only when the condition is true and otherwise returns.
 */
namespace SolbeLor.BaseMidLayer.Calibration
{
    public class MissingCalibrationValueException : Exception
    {
        public MissingCalibrationValueException(KeyNotFoundException keyNotFoundException)
            : base(keyNotFoundException.Message, keyNotFoundException) { }
        
        public static void ThrowIf(bool condition, KeyNotFoundException keyNotFoundException)
        {
            if (condition)
            {
                throw new MissingCalibrationValueException(keyNotFoundException);
            }
        }
    }
}
