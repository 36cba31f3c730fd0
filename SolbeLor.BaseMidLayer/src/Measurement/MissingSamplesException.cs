/*
 * Exception type that passes a message, and optionally a causing inner exception, to its base
 * Exception.
 */
using System;

namespace SolbeLor.BaseMidLayer.Measurement;

public class MissingSamplesException : Exception
{
    public MissingSamplesException(string message) : base(message)
    {
    }

    public MissingSamplesException(string message, Exception innerException): base(message, innerException)
    {
    }
    
}
