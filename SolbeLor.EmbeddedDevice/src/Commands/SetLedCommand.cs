using SolbeLor.EmbeddedDevice.Data;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.EmbeddedDevice.Results;
using System;

namespace SolbeLor.EmbeddedDevice.Commands;

/// <summary>
///     Command for setting the LED brightness on the Bode100
/// </summary>
public class SetLedCommand : IStatusCommand<SetLedResult>
{
    internal const byte CommandType = 0x11;
    /// <summary>
    /// 1 type byte, the 10 LED bytes, and 1 trailing byte.
    /// </summary>
    internal const int CommandLength = 12; //1 bytes before and 1 after the data part!
    /// <summary>
    /// LED colors and brightness values
    /// </summary>
    public LedData LedData { get; } = new LedData();

    /// <summary>
    /// Default constructor
    /// </summary>
    public SetLedCommand()
    {}

    /// <summary>
    /// Create command class with given LED-Data
    /// </summary>
    /// <param name="ledData"></param>
    public SetLedCommand(LedData ledData)
    {
        // The passed instance is stored by reference. Later changes to it affect this command.
        LedData = ledData;
    }

    /// <summary>
    /// Read existing data from the device
    /// </summary>
    /// <param name="rawData"></param>
    /// <exception cref="StatusInterfaceException"></exception>
    public SetLedCommand(ReadOnlySpan<byte> rawData)
    {
        if (rawData.Length != CommandLength
         || rawData[0] != CommandType)
        {
            throw new StatusInterfaceException(nameof(SetLedCommand));
        }

        // Only the 10 LED bytes are sliced out. The trailing byte is excluded so that ParseBytes'
        // exact-length check passes.
        var restBytes = rawData[1..(LedData.Length+1)];

        LedData.ParseBytes(restBytes);
    }

    /// <summary>
    /// Byte data to write to the device (only data, start sequence and checksum must be added)
    /// </summary>
    /// <returns></returns>
    public byte[] GetWritableData()
    {
        byte[] bytes = new byte[CommandLength];
        bytes[0] = CommandType;
        // The span is limited to the LED bytes so the trailing byte stays zero.
        LedData.WriteRawData(bytes.AsSpan(1, LedData.Length));
        return bytes;
    }

    /// <summary>
    /// Converts a response into a strong-typed <see cref="SetLedResult"/>
    /// </summary>
    /// <param name="response">Raw response data</param>
    /// <returns><see cref="SetLedResult"/></returns>
    /// <exception cref="StatusInterfaceException">Thrown if the parsed response is not a valid response</exception>
    public SetLedResult ParseResult(ReadOnlySpan<byte> response)
    {
        if (response.Length != CommandLength
         || response[1] != CommandType
         || response[response.Length - 1] != 0x01)
        {
            throw new StatusInterfaceException(nameof(SetLedCommand));
        }

        return new SetLedResult
        {
            OperationOk = true
        };
    }
}
