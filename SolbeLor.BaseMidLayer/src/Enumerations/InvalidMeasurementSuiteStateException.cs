/*
 * Declares a plain exception type that carries only a message passed to Exception.
 */
using System;

namespace SolbeLor.BaseMidLayer.Enumerations
{
    public class InvalidMeasurementSuiteStateException : Exception
    {
        public InvalidMeasurementSuiteStateException(string message)
            : base(message)
        {
        }
    }
}
