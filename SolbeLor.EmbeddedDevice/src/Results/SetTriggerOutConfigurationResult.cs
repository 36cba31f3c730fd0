/*
 * Reports the outcome of a trigger output configuration as an 11-byte frame: the code at byte 1,
 * 0x01 at byte 10, and zeros elsewhere.
 */
using System.Buffers.Binary;
using SolbeLor.EmbeddedDevice.Interfaces;

namespace SolbeLor.EmbeddedDevice.Results
{
    public class SetTriggerOutConfigurationResult : IStatusResult
    {
        public bool OperationOk { get; set; }

        public byte[] GetResultBytes()
        {
            var data = new byte[9 + 2];
            data[1] = (byte)EmbeddedCommandCodes.SetTriggerOutConfiguration;
            data[^1] = 0x01;

            return data;
        }
    }
}
