/*
 * Device command contract: produce the bytes to send, then parse the reply into a typed result.
 */
namespace SolbeLor.EmbeddedDevice.Interfaces;

public interface IStatusCommand<out TStatusResult> where TStatusResult:IStatusResult
{
    byte[] GetWritableData();

    TStatusResult ParseResult(ReadOnlySpan<byte> response);
}
