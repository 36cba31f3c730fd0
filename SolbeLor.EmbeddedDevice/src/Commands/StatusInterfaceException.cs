/*
 * Thrown by commands when raw command or reply bytes fail validation.
 */
namespace SolbeLor.EmbeddedDevice.Commands;

public class StatusInterfaceException : Exception
{
    public StatusInterfaceException(string message) : base(message)
    {

    }
}
