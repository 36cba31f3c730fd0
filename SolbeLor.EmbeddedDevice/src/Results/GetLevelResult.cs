/*
 * Carries a source level reply with two detector readings and rebuilds it as the 9-byte frame a
 * device would send.
 */
using System.Buffers.Binary;
using SolbeLor.EmbeddedDevice.Interfaces;

namespace SolbeLor.EmbeddedDevice.Results
{
    public class GetLevelResult : IStatusResult
    {
        public bool OperationOk { get; set; }
        public ushort SourceLevel { get; internal set; }
        public ushort DetectorCH1 { get; internal set; }
        public ushort DetectorCH2 { get; internal set; }

        public byte[] GetResultBytes()
        {
            // Byte 0 stays zero and the code goes at 1. Source level, CH1 and CH2 follow as
            // little-endian ushorts at 2, 4 and 6, and 0x01 ends the frame at 8.
            var data = new byte[9];
            data[1] = (byte)EmbeddedCommandCodes.GetSourceLevel;
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan()[2..], SourceLevel);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan()[4..], DetectorCH1);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan()[6..], DetectorCH2);
            data[^1] = 0x01;
            return data;
        }
    }
}
