using SolbeLor.BaseCommon;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.EmbeddedDevice.Results;
using System;

namespace SolbeLor.EmbeddedDevice.Commands;

/// <summary>
///     Command to get additional error information
/// </summary>
public class ReadErrorRegisterCommand : IStatusCommand<ReadErrorRegisterResult>
{
    /// <summary>
    ///     Attention the First byte value will be insert in a binary Vector test changes also on the FPGA!
    /// </summary>
    internal const byte CommandType = 0x17;
    /// <summary>
    ///     Avoids wrong directing to error is needed
    /// </summary>
    internal const int CommandLength = 4;

    /// <summary>
    /// Byte data to write to the device (only data, start sequence and checksum must be added)
    /// </summary>
    /// <returns></returns>
    public byte[] GetWritableData()
    {
        byte[] bytes = new byte[CommandLength];
        bytes[0] = CommandType;
        return bytes;
    }

    /// <summary>
    /// Converts a response into a strong-typed <see cref="ReadErrorRegisterResult"/>
    /// </summary>
    /// <param name="response">Raw response data</param>
    /// <returns><see cref="ReadErrorRegisterResult"/></returns>
    /// <exception cref="StatusInterfaceException">Thrown if the parsed response is not a valid response</exception>
    public ReadErrorRegisterResult ParseResult(ReadOnlySpan<byte> response)
    {
        // The layout is 4 bytes: echoed type, one flag byte at 2, and 0x01 at 3.
        if (response.Length != CommandLength
         || response[1] != CommandType
         || response[response.Length - 1] != 0x01)
        {
            throw new StatusInterfaceException(nameof(ReadErrorRegisterResult));
        }

        // Bits 0-3 of byte 2 each map to one error flag. Higher bits are ignored.
        var result = new ReadErrorRegisterResult
        {
            OperationOk = true,
            InvalidCommandTypeOfCommandInterface = response[2].IsBitSet(0),
            InvalidCommandTypeOfStatusInterface = response[2].IsBitSet(1),
            SourceOffsetDacNackError = response[2].IsBitSet(2),
            LedNackError = response[2].IsBitSet(3)
        };

        return result;
    }
}
