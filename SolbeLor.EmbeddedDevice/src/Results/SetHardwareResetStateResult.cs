/*
 * Reports the outcome of setting the hardware reset state as a 28-byte frame: the code at byte 1,
 * 0x01 at byte 27, and zeros elsewhere.
 */
using System.Buffers.Binary;
using SolbeLor.EmbeddedDevice.Interfaces;

namespace SolbeLor.EmbeddedDevice.Results
{
    public class SetHardwareResetStateResult : IStatusResult
    {
        public bool OperationOk { get; set; }

        public byte[] GetResultBytes()
        {
            var data = new byte[26 + 2];
            data[1] = (byte)EmbeddedCommandCodes.SetHardwareResetState;
            data[^1] = 0x01;

            return data;
        }
    }
}
