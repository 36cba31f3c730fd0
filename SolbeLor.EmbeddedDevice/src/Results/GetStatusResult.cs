/*
 * Carries a full status reply (hardware configuration, two FIFO counts, LED data and three source
 * offsets) and rebuilds it as a 54-byte frame. The FIFO counts at 31, LED bytes at 37 and offsets
 * 2 and 3 at 49 and 51 line up with where the test device's GetStatus reply writes them.
 */
using System.Buffers.Binary;
using SolbeLor.EmbeddedDevice.Data;
using SolbeLor.EmbeddedDevice.Interfaces;

namespace SolbeLor.EmbeddedDevice.Results
{
    public class GetStatusResult : IStatusResult
    {
        public HardwareConfiguration HardwareConfiguration { get; } = new();

        public LedData LedData { get; } = new();

        public bool OperationOk { get; set; }
        public uint DataFifoCount { get; internal set; }
        public ushort CommandFifoCount { get; internal set; }
        public ushort SourceOffset1 { get; internal set; }
        public ushort SourceOffset2 { get; internal set; }
        public ushort SourceOffset3 { get; internal set; }

        public byte[] GetResultBytes()
        {
            var data = new byte[54];
            data[1] = (byte)EmbeddedCommandCodes.GetStatus;
            // The hardware configuration fills the 29 bytes from 2 to 30, just ahead of the data
            // FIFO count at 31.
            HardwareConfiguration.PrepareHardwareBytes(data.AsSpan()[2..31]);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan()[(2 + 29)..], DataFifoCount);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan()[(2 + 33)..], CommandFifoCount);
            // The command FIFO count ends at 36, so LED data takes the 10 bytes from offset 37 and
            // the source offsets start at 47.
            var pos = data.AsSpan()[(2 + 33 + 2)..];
            LedData.WriteRawData(pos[..10]);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan()[(2 + 45)..], SourceOffset1);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan()[(2 + 45 + 2)..], SourceOffset2);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan()[(2 + 45 + 4)..], SourceOffset3);

            // Byte 53 is the final byte and gets the 0x01 marker, as in the other result frames.
            data[^1] = 0x01;

            return data;
        }
    }
}
