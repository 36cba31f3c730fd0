using System;
using SolbeLor.EmbeddedDevice.Data;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.EmbeddedDevice.Results;
using SolbeLor.BaseCommon;

namespace SolbeLor.EmbeddedDevice.Commands;

/// <summary>
///     Command for reading the bode100 status and hardware configuration
/// </summary>
public class GetStatusCommand : IStatusCommand<GetStatusResult>
{
    internal const byte CommandType = 0x12;
    /// <summary>
    /// The response layout is 54 bytes: hardware config at 2-30, FIFO counts at 31-36, LED data at
    /// 37-46, three offsets at 47-52, and status at 53.
    /// </summary>
    internal const int CommandLength = 54;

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
    /// Converts a response into a strong-typed <see cref="GetStatusResult"/>
    /// </summary>
    /// <param name="response">Raw response data</param>
    /// <returns><see cref="GetStatusResult"/></returns>
    /// <exception cref="StatusInterfaceException">Thrown if the parsed response is not a valid response</exception>
    public GetStatusResult ParseResult(ReadOnlySpan<byte> response)
    {
        if (response.Length != CommandLength
         || response[1] != CommandType
         || response[response.Length - 1] != 0x01)
        {
            throw new StatusInterfaceException(nameof(GetStatusCommand));
        }

        GetStatusResult result = new GetStatusResult
        {
            OperationOk = true
        };

        /*HardwareConfiguration*/
        ReadOnlySpan<byte> hardwareConfig = response.Slice(2, HardwareConfiguration.HardwareConfigurationLength);
        // A 29-byte slice takes the shortest-layout branch of ParseBytes, which reads from index
        // 0.
        result.HardwareConfiguration.ParseBytes(hardwareConfig, 0);

        unsafe
        {
            fixed (byte* startPointer = &response[31])
            {
                // The data FIFO count is 4 bytes at 31-34, followed by a 2-byte command FIFO count
                // at 35-36.
                result.DataFifoCount = *(uint*)startPointer;
                result.CommandFifoCount = *(ushort*)(startPointer + 4);
            }
        }

        /*LED*/
        var ledData = response.Slice(37, LedData.Length);
        // This slice is exactly LedData.Length bytes, as LedData.ParseBytes requires.
        result.LedData.ParseBytes(ledData);

        unsafe
        {
            fixed (byte* startPointer = &response[47])
            {
                // All three offsets are read here, whereas SetSourceOffsetCommand writes only
                // Offset2 and Offset3.
                result.SourceOffset1 = *(ushort*)startPointer;
                result.SourceOffset2 = *(ushort*)(startPointer + 2);
                result.SourceOffset3 = *(ushort*)(startPointer + 4);
            }
        }

        return result;
    }
}
