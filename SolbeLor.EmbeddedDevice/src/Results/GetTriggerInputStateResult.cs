/*
 * Carries a trigger input reply, a period count and an on count, and rebuilds it as an 11-byte
 * frame.
 */
using System.Buffers.Binary;
using SolbeLor.EmbeddedDevice.Data;
using SolbeLor.EmbeddedDevice.Interfaces;

namespace SolbeLor.EmbeddedDevice.Results
{
    public class GetTriggerInputStateResult : IStatusResult
    {
        public bool OperationOk { get; set; }
        public TriggerPinData TriggerPinData { get; internal set; } = new();

        public byte[] GetResultBytes()
        {
            // Both counts are cast to int and written little-endian at 2 and 6. Byte 10 gets 0x01,
            // and byte 0 stays zero.
            var data = new byte[9 + 2];
            data[1] = (byte)EmbeddedCommandCodes.GetTriggerInputState;
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan()[2..], (int)TriggerPinData.CountPeriod);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan()[6..], (int)TriggerPinData.CountOn);
            data[^1] = 0x01;
            return data;
        }
    }
}
