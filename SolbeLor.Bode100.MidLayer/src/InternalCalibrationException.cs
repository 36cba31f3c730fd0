/*
 * An Exception subclass with no members of its own; each constructor hands its arguments unchanged
 * to the base Exception.
 */
using System;

namespace SolbeLor.Bode100.MidLayer
{
    public class InternalCalibrationException : Exception
    {
        public InternalCalibrationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// A null message makes Message fall back to the base default text, while InnerException
        /// still holds the cause.
        /// </summary>
        public InternalCalibrationException(Exception innerException)
            : base(null, innerException)
        {
        }

        public InternalCalibrationException(string message)
            : base(message)
        {
        }

        public InternalCalibrationException()
        {
        }
    }
}
