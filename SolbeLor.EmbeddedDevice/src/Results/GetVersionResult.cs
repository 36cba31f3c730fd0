/*
 * Carries a version reply and rebuilds it as a 5-byte frame: the code at byte 1, the version as a
 * little-endian ushort at 2 and 3, and 0x01 at byte 4.
 */
using System.Buffers.Binary;
using SolbeLor.EmbeddedDevice.Interfaces;

namespace SolbeLor.EmbeddedDevice.Results
{
    public class GetVersionResult : IStatusResult
    {
        public bool OperationOk { get; set; }
        public ushort Version { get; internal set; }

        public byte[] GetResultBytes()
        {
            var data = new byte[5];
            data[1] = (byte)EmbeddedCommandCodes.GetVersionString;
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan()[2..], Version);
            data[^1] = 0x01;
            return data;
        }
    }
}
