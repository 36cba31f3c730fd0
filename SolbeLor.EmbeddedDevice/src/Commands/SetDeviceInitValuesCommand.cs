using SolbeLor.EmbeddedDevice.Data;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.EmbeddedDevice.Results;
using System;

namespace SolbeLor.EmbeddedDevice.Commands
{
    /// <summary>
    /// Command for writing some internal values default value that may be needed to calculate measurement results
    /// </summary>
    public class SetDeviceInitValuesCommand : IStatusCommand<SetDeviceInitValuesResult>
    {
        /// <summary>
        /// This command has no case in either factory, so it can only be created directly.
        /// </summary>
        internal const byte CommandType = 0x18;

        internal static readonly int Length = 4;

        /// <summary>
        /// Data used for the command
        /// </summary>
        public DeviceInitValues Values { get; set; } = new DeviceInitValues();

        /// <summary>
        /// Create DeviceInitValues command with given "Nz" value defined by the setting of the external reference (PXI =150 ; OCXO=170).
        /// </summary>
        /// <param name="nZ"></param>
        public SetDeviceInitValuesCommand(ushort nZ)
        {
            Values.Nz = nZ;
        }

        /// <summary>
        /// Byte data to write to the device (only data, start sequence and checksum must be added)
        /// </summary>
        /// <returns></returns>
        public byte[] GetWritableData()
        {
            var bytes = new byte[Length];
            bytes[0] = CommandType;
            // Nz is sent high byte first, unlike the native-order pointer writes elsewhere.
            // Example: 170 gives bytes 0x00, 0xAA.
            bytes[1] = (byte)((Values.Nz >> 8) & 0xFF);
            bytes[2] = (byte)(Values.Nz & 0xFF);

            return bytes;
        }

        /// <summary>
        /// Converts a response into a strong-typed <see cref="SetDeviceInitValuesResult"/>
        /// </summary>
        /// <param name="response">Raw response data</param>
        /// <returns><see cref="SetDeviceInitValuesResult"/></returns>
        /// <exception cref="StatusInterfaceException">Thrown if the parsed response is not a valid response</exception>
        public SetDeviceInitValuesResult ParseResult(ReadOnlySpan<byte> response)
        {
            // A wrong length throws ArgumentOutOfRangeException; a wrong type echo or a trailing
            // status byte other than 0x01 throws StatusInterfaceException.
            if (response.Length != Length)
            {
                throw new ArgumentOutOfRangeException(nameof(response));
            }

            if (response[1] != CommandType || response[response.Length - 1] != 0x01)
            {
                throw new StatusInterfaceException(nameof(SetDeviceInitValuesCommand));
            }

            var result = new SetDeviceInitValuesResult
            {
                OperationOk = true
            };
            return result;
        }
    }
}
