/*
 * Reports the outcome of a source offset write as a 6-byte frame: the code at byte 1, 0x01 at byte
 * 5, and zeros elsewhere.
 */
using System.Buffers.Binary;
using SolbeLor.EmbeddedDevice.Interfaces;

namespace SolbeLor.EmbeddedDevice.Results
{
    public class SetSourceOffsetResult : IStatusResult
    {
        public bool OperationOk { get; set; }

        public byte[] GetResultBytes()
        {
            var data = new byte[4 + 2];
            data[1] = (byte)EmbeddedCommandCodes.SetSourceOffset;
            data[^1] = 0x01;

            return data;
        }
    }
}
