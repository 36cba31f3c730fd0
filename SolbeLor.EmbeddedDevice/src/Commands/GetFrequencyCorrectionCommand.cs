using SolbeLor.BaseCommon;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.EmbeddedDevice.Results;
using System;

namespace SolbeLor.EmbeddedDevice.Commands;

/// <summary>
/// Command to calculate the reference clock frequency Correction value
/// </summary>
public class GetFrequencyCorrectionCommand : IStatusCommand<GetFrequencyCorrectionResult>
{
    /// <summary>
    /// Attention the First byte value will be insert in a binary Vector test changes also on the FPGA!
    /// </summary>
    internal const byte CommandType = 0x16;
    /// <summary>
    /// Avoids wrong directing to error is needed
    /// </summary>
    internal const int CommandLength = 7;

    /// <summary>
    /// Byte data to write to the device (only data, start sequence and checksum must be added)
    /// </summary>
    /// <returns></returns>
    public byte[] GetWritableData()
    {
        // The request has no payload. The remaining 6 bytes stay zero so the length matches what
        // the device expects.
        byte[] bytes = new byte[CommandLength];
        bytes[0] = CommandType;
        return bytes;
    }

    /// <summary>
    /// Converts a response into a strong-typed <see cref="GetFrequencyCorrectionResult"/>
    /// </summary>
    /// <param name="response">Raw response data</param>
    /// <returns><see cref="GetFrequencyCorrectionResult"/></returns>
    /// <exception cref="StatusInterfaceException">Thrown if the parsed response is not a valid response</exception>
    public GetFrequencyCorrectionResult ParseResult(ReadOnlySpan<byte> response)
    {
        // Every response in this family has the form: byte 1 echoes the command type, the payload
        // starts at byte 2, and the last byte must be 0x01.
        if (response.Length != 7
         || response[1] != CommandType
         || response[response.Length - 1] != 0x01)
        {
            throw new StatusInterfaceException(nameof(GetFrequencyCorrectionCommand));
        }

        GetFrequencyCorrectionResult result = new GetFrequencyCorrectionResult
        {
            OperationOk = true
        };

        unsafe
        {
            fixed (byte* startPointer = &response[2])
            {
                // The counter is 4 bytes at offsets 2-5, read in machine byte order.
                result.CounterValue = *(uint*)startPointer;
            }
        }

        return result;
    }
}
