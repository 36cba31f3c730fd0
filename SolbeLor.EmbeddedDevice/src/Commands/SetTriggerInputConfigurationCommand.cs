using SolbeLor.EmbeddedDevice.Data;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.EmbeddedDevice.Results;
using System;

namespace SolbeLor.EmbeddedDevice.Commands
{
    /// <summary>
    /// Command for setting the configuration of the trigger input
    /// </summary>
    public class SetTriggerInputConfigurationCommand : IStatusCommand<SetTriggerInputConfigurationResult>
    {
        internal const byte CommandType = 0x21;
        /// <summary>
        /// 3 bytes: type, one pin-state byte, and one trailing byte.
        /// </summary>
        internal const int CommandLength = 3;

        /// <summary>
        /// The configuration of the trigger input pin
        /// </summary>
        public TriggerInputConfiguration TriggerInputConfiguration { get; } = new TriggerInputConfiguration();

        /// <summary>
        /// Default constructor
        /// </summary>
        public SetTriggerInputConfigurationCommand()
        {}

        /// <summary>
        /// This constructor takes a byte array rather than a span and is internal, so it is
        /// reachable only through StatusCommandFactory.
        /// </summary>
        internal unsafe SetTriggerInputConfigurationCommand(byte[] rawData)
        {
            if (rawData.Length != CommandLength
             || rawData[0] != CommandType)
            {
                throw new StatusInterfaceException(nameof(SetTriggerInputConfigurationCommand));
            }

            fixed (byte* startPointer = &rawData[1])
            {
                // The byte is cast straight to TriggerPinState. Values with no named member are
                // kept as they are.
                TriggerInputConfiguration.PinState = (Helper.TriggerPinState)(*(startPointer + 0));
            }
        }

        /// <summary>
        /// Byte data to write to the device (only data, start sequence and checksum must be added)
        /// </summary>
        /// <returns></returns>
        public unsafe byte[] GetWritableData()
        {
            var bytes = new byte[CommandLength];
            bytes[0] = CommandType;

            // Only byte 1 carries data. Byte 2 stays zero.
            fixed (byte* startPointer = &bytes[1])
            {
                *startPointer = (byte)TriggerInputConfiguration.PinState;
            }
            return bytes;
        }

        /// <summary>
        /// Converts a response into a strong-typed <see cref="SetTriggerInputConfigurationResult"/>
        /// </summary>
        /// <param name="response">Raw response data</param>
        /// <returns><see cref="SetTriggerInputConfigurationResult"/></returns>
        /// <exception cref="StatusInterfaceException">Thrown if the parsed response is not a valid response</exception>
        public SetTriggerInputConfigurationResult ParseResult(ReadOnlySpan<byte> response)
        {
            // Responses use the same 3-byte layout, with the 0x01 status in byte 2.
            if (response.Length != CommandLength
             || response[1] != CommandType
             || response[response.Length - 1] != 0x01)
            {
                throw new StatusInterfaceException(nameof(SetTriggerOutConfigurationCommand));
            }
            SetTriggerInputConfigurationResult result = new SetTriggerInputConfigurationResult
            {
                OperationOk = true
            };

            return result;
        }
    }
}
