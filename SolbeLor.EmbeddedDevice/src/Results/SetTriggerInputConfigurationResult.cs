/*
 * Reports the outcome of a trigger input configuration as a 3-byte frame: byte 0 zero, the code at
 * byte 1, and 0x01 at byte 2.
 */
using System.Buffers.Binary;
using SolbeLor.EmbeddedDevice.Interfaces;

namespace SolbeLor.EmbeddedDevice.Results
{
    public class SetTriggerInputConfigurationResult : IStatusResult
    {
        public bool OperationOk { get; set; }

        public byte[] GetResultBytes()
        {
            var data = new byte[1 + 2];
            data[1] = (byte)EmbeddedCommandCodes.SetTriggerInputConfiguration;
            data[^1] = 0x01;

            return data;
        }
    }
}
