using SolbeLor.EmbeddedDevice.Data;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.EmbeddedDevice.Results;
using System;

namespace SolbeLor.EmbeddedDevice.Commands;

/// <summary>
///     Set start configuration of all devices on the bode100
/// </summary>
public class SetHardwareResetStateCommand : IStatusCommand<SetHardwareResetStateResult>
{
    internal const byte CommandType = 0x13;
    /// <summary>
    /// The same 28-byte length is used for the request and for the response check.
    /// </summary>
    internal const int CommandLength = 28;

    /// <summary>
    ///     Predefined single frequency hardware configuration
    /// </summary>
    public HardwareConfiguration HardwareConfiguration { get; } = new HardwareConfiguration();

    /// <summary>
    /// Empty default constructor for object mapping that should be overwritten
    /// </summary>
    public SetHardwareResetStateCommand() {}

    /// <summary>
    /// Read existing data from the device
    /// </summary>
    /// <param name="rawData"></param>
    /// <exception cref="StatusInterfaceException"></exception>
    public SetHardwareResetStateCommand(ReadOnlySpan<byte> rawData)
    {
        if (rawData.Length != CommandLength
         || rawData[0] != CommandType)
        {
            throw new StatusInterfaceException(nameof(SetHardwareResetStateCommand));
        }

        // Everything after the type byte, including the trailing byte, is passed to ParseBytes.
        var restBytes = rawData[1..];
        HardwareConfiguration.ParseBytes(restBytes);
    }

    /// <summary>
    /// Byte data to write to the device (only data, start sequence and checksum must be added)
    /// </summary>
    /// <returns></returns>
    public byte[] GetWritableData()
    {
        byte[] bytes = new byte[CommandLength];
        bytes[0] = CommandType;
        // The configuration is written without a mask byte, starting at index 1 of the command.
        HardwareConfiguration.PrepareHardwareBytes(bytes.AsSpan(1));
        return bytes;
    }

    /// <summary>
    /// Converts a response into a strong-typed <see cref="SetHardwareResetStateResult"/>
    /// </summary>
    /// <param name="response">Raw response data</param>
    /// <returns><see cref="SetHardwareResetStateResult"/></returns>
    /// <exception cref="StatusInterfaceException">Thrown if the parsed response is not a valid response</exception>
    public SetHardwareResetStateResult ParseResult(ReadOnlySpan<byte> response)
    {
        if (response.Length != CommandLength
         || response[1] != CommandType
         || response[response.Length - 1] != 0x01)
        {
            throw new StatusInterfaceException(nameof(SetHardwareResetStateCommand));
        }

        return new SetHardwareResetStateResult
        {
            OperationOk = true
        };
    }
}
