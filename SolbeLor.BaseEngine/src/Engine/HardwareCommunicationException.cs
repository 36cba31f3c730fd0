/*
 * Exception for hardware communication failures; EngineTaskRunner discards it when the engine
 * turns inactive within its wait limit.
 */
using System.Diagnostics.CodeAnalysis;

namespace SolbeLor.BaseEngine.Engine;

public class HardwareCommunicationException : EngineException
{
    public HardwareCommunicationException(string message) : base(message) { }
    public HardwareCommunicationException(string serialNumber, int usbErrorNumber, string message) :
        base(serialNumber, usbErrorNumber, message) { }
}
