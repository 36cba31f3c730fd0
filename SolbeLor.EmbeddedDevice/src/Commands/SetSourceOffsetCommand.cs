using SolbeLor.EmbeddedDevice.Data;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.EmbeddedDevice.Results;
using System;

namespace SolbeLor.EmbeddedDevice.Commands;

/// <summary>
/// Command for setting the source offset values
/// </summary>
public class SetSourceOffsetCommand : IStatusCommand<SetSourceOffsetResult>
{
    /// <summary>
    /// Attention the First byte value will be insert in a binary Vector test changes also on the FPGA!
    /// </summary>
    internal const byte CommandType = 0x14;
    /// <summary>
    /// Avoids wrong directing to error is needed
    /// </summary>
    internal const int CommandLength = 6;

    /// <summary>
    /// Source offset values
    /// </summary>
    public SourceOffsetData SourceOffsetData { get; } = new SourceOffsetData();

    /// <summary>
    /// Default constructor
    /// </summary>
    public SetSourceOffsetCommand()
    {}

    /// <summary>
    /// Read existing data from the device
    /// </summary>
    /// <param name="rawData"></param>
    /// <exception cref="StatusInterfaceException"></exception>
    public unsafe SetSourceOffsetCommand(ReadOnlySpan<byte> rawData)
    {
        // The layout is 6 bytes: type, Offset2 at 1-2, Offset3 at 3-4, and one trailing byte.
        if (rawData.Length != CommandLength
         || rawData[0] != CommandType)
        {
            throw new StatusInterfaceException(nameof(SetSourceOffsetCommand));
        }

        fixed (byte* startPointer = &rawData[1])
        {
            // Offset1 is not part of this command and keeps its default value.
            SourceOffsetData.Offset2 = *(ushort*)startPointer;
            SourceOffsetData.Offset3 = *(ushort*)(startPointer + 2);
        }
    }

    /// <summary>
    /// Byte data to write to the device (only data, start sequence and checksum must be added)
    /// </summary>
    /// <returns></returns>
    public unsafe byte[] GetWritableData()
    {
        byte[] bytes = new byte[CommandLength];
        bytes[0] = CommandType;

        // Pointer writes use machine byte order, matching the parser in the raw-data constructor.
        fixed (byte* startPointer = &bytes[1])
        {
            *(ushort*)startPointer = SourceOffsetData.Offset2;
            *(ushort*)(startPointer + 2) = SourceOffsetData.Offset3;
        }

        return bytes;
    }

    /// <summary>
    /// Converts a response into a strong-typed <see cref="SetSourceOffsetResult"/>
    /// </summary>
    /// <param name="response">Raw response data</param>
    /// <returns><see cref="SetSourceOffsetResult"/></returns>
    /// <exception cref="StatusInterfaceException">Thrown if the parsed response is not a valid response</exception>
    public SetSourceOffsetResult ParseResult(ReadOnlySpan<byte> response)
    {
        // The response has the same 6-byte length as the request, with the 0x01 status in the last
        // byte.
        if (response.Length != CommandLength
         || response[1] != CommandType
         || response[response.Length - 1] != 0x01)
        {
            throw new StatusInterfaceException(nameof(SetSourceOffsetCommand));
        }

        SetSourceOffsetResult result = new SetSourceOffsetResult
        {
            OperationOk = true
        };
        return result;
    }
}
