using SolbeLor.BaseCommon;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.EmbeddedDevice.Results;
using System;

namespace SolbeLor.EmbeddedDevice.Commands;

/// <summary>
/// Command requests the firmware version of the bode100
/// </summary>
public class GetVersionCommand : IStatusCommand<GetVersionResult>
{
    /// <summary>
    /// Attention the First byte value will be insert in a binary Vector test changes also on the FPGA!
    /// </summary>
    internal const byte CommandType = 0xFF;
    /// <summary>
    /// Avoids wrong directing to error is needed
    /// </summary>
    internal const int CommandLength = 5;

    /// <summary>
    /// Byte data to write to the device (only data, start sequence and checksum must be added)
    /// </summary>
    public byte[] GetWritableData()
    {
        // Only the type byte is set. The other 4 bytes stay zero.
        byte[] bytes = new byte[CommandLength];
        bytes[0] = CommandType;
        return bytes;
    }

    /// <summary>
    /// Converts a response into a strong-typed <see cref="GetVersionResult"/>
    /// </summary>
    /// <param name="response">Raw response data</param>
    /// <returns><see cref="GetVersionResult"/></returns>
    /// <exception cref="StatusInterfaceException">Thrown if the parsed response is not a valid response</exception>
    public GetVersionResult ParseResult(ReadOnlySpan<byte> response)
    {
        if (response.Length != CommandLength
         || response[1] != CommandType
         || response[response.Length - 1] != 0x01)
        {
            throw new StatusInterfaceException(nameof(GetVersionCommand));
        }

        GetVersionResult result = new GetVersionResult
        {
            OperationOk = true
        };

        unsafe
        {
            fixed (byte* startPointer = &response[2])
            {
                // The version is 2 bytes at offsets 2-3, read in machine byte order.
                result.Version = *(ushort*)startPointer;
            }
        }

        return result;
    }
}
