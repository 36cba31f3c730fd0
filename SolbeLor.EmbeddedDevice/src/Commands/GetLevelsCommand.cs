using SolbeLor.BaseCommon;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.EmbeddedDevice.Results;
using System;

namespace SolbeLor.EmbeddedDevice.Commands;

/// <summary>
/// Command for getting the peak levels since the last call of this command
/// </summary>
public class GetLevelsCommand : IStatusCommand<GetLevelResult>
{
    /// <summary>
    /// Attention the First byte value will be insert in a binary Vector test changes also on the FPGA!
    /// </summary>
    internal const byte CommandType = 0x15;

    /// <summary>
    /// Avoids wrong directing to error is needed
    /// </summary>
    internal const int CommandLength = 9;

    /// <summary>
    /// Byte data to write to the device (only data, start sequence and checksum must be added)
    /// </summary>
    /// <returns></returns>
    public byte[] GetWritableData()
    {
        // The request is padded with zeros to the full 9-byte length.
        byte[] bytes = new byte[CommandLength];
        bytes[0] = CommandType;
        return bytes;
    }

    /// <summary>
    /// Converts a response into a strong-typed <see cref="GetLevelResult"/>
    /// </summary>
    /// <param name="response">Raw response data</param>
    /// <returns><see cref="GetLevelResult"/></returns>
    /// <exception cref="StatusInterfaceException">Thrown if the parsed response is not a valid response</exception>
    public GetLevelResult ParseResult(ReadOnlySpan<byte> response)
    {
        // The layout is 9 bytes: echoed type at 1, three 16-bit levels at 2-7, and 0x01 at 8.
        if (response.Length != 9
         || response[1] != CommandType
         || response[response.Length - 1] != 0x01)
        {
            throw new StatusInterfaceException(nameof(GetLevelsCommand));
        }

        GetLevelResult result = new GetLevelResult
        {
            OperationOk = true
        };

        unsafe
        {
            fixed (byte* startPointer = &response[2])
            {
                // The source level is followed by the CH1 and CH2 detector levels, 2 bytes each in
                // machine byte order.
                result.SourceLevel = *(ushort*)startPointer;
                result.DetectorCH1 = *(ushort*)(startPointer + 2);
                result.DetectorCH2 = *(ushort*)(startPointer + 4);
            }
        }

        return result;
    }
}
