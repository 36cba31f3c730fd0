/*
 * Holds a frequency correction reply and rebuilds it as the byte frame a device would send.
 */
using System.Buffers.Binary;
using SolbeLor.EmbeddedDevice.Interfaces;

namespace SolbeLor.EmbeddedDevice.Results
{
    public class GetFrequencyCorrectionResult : IStatusResult
    {
        public bool OperationOk { get; set; }
        public uint CounterValue { get; internal set; }

        public byte[] GetResultBytes()
        {
            // Seven bytes: byte 0 stays zero, the code goes at 1, the little-endian counter at 2
            // to 5, and 0x01 at 6.
            var data = new byte[7];
            data[1] = (byte)EmbeddedCommandCodes.GetFrequencyCorrection;
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan()[2..], CounterValue);
            data[^1] = 0x01;
            return data;
        }
    }
}
