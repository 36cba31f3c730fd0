/*
 * Reports the outcome of a LED write as a 12-byte frame: the code at byte 1, 0x01 at byte 11, and
 * zeros elsewhere.
 */
using System.Buffers.Binary;
using SolbeLor.EmbeddedDevice.Interfaces;

namespace SolbeLor.EmbeddedDevice.Results
{
    public class SetLedResult : IStatusResult
    {
        public bool OperationOk { get; set; }

        public byte[] GetResultBytes()
        {
            var data = new byte[10 + 2];
            data[1] = (byte)EmbeddedCommandCodes.SetLed;
            data[^1] = 0x01;

            return data;
        }
    }
}
