using System;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.EmbeddedDevice.Results;
using SolbeLor.BaseCommon;

namespace SolbeLor.EmbeddedDevice.Commands
{
    /// <summary>
    /// Command for getting the state of the trigger inputs
    /// </summary>
    public class GetTriggerInputStateCommand : IStatusCommand<GetTriggerInputStateResult>
    {
        internal const byte CommandType = 0x22;
        internal const int CommandLength = 11;

        /// <summary>
        /// Byte data to write to the device (only data, start sequence and checksum must be added)
        /// </summary>
        /// <returns></returns>
        public byte[] GetWritableData()
        {
            // The request is zero-padded to the full 11-byte length.
            var bytes = new byte[CommandLength];
            bytes[0] = CommandType;
            return bytes;
        }

        /// <summary>
        /// Converts a response into a strong-typed <see cref="GetTriggerInputStateResult"/>
        /// </summary>
        /// <param name="response">Raw response data</param>
        /// <returns><see cref="GetTriggerInputStateResult"/></returns>
        /// <exception cref="StatusInterfaceException">Thrown if the parsed response is not a valid response</exception>
        public unsafe GetTriggerInputStateResult ParseResult(ReadOnlySpan<byte> response)
        {
            if (response.Length != CommandLength
             || response[1] != CommandType
             || response[response.Length - 1] != 0x01)
            {
                throw new StatusInterfaceException(nameof(GetTriggerInputStateCommand));
            }

            // The span is copied into an array before pinning the payload.
            byte[] dataArr = response.ToArray();
            GetTriggerInputStateResult result = new GetTriggerInputStateResult
            {
                OperationOk = true
            };

            fixed (byte* startPointer = &dataArr[2])
            {
                // Period and on-count are each 4 bytes, at 2-5 and 6-9, in the same units
                // TriggerPinData uses.
                uint countPeriod = *(uint*)(startPointer);
                uint countOn = *(uint*)(startPointer + 4);

                result.TriggerPinData.CountPeriod = countPeriod;
                result.TriggerPinData.CountOn = countOn;
            }
            return result;
        }
    }
}
