/*
 * Reports the outcome of setting device init values. Its frame takes the length of
 * SetDeviceInitValuesCommand, with the code at byte 1 and 0x01 last.
 */
using SolbeLor.EmbeddedDevice.Commands;
using SolbeLor.EmbeddedDevice.Interfaces;

namespace SolbeLor.EmbeddedDevice.Results
{
    public class SetDeviceInitValuesResult : IStatusResult
    {
        public bool OperationOk { get; set; }

        public byte[] GetResultBytes()
        {
            var data = new byte[SetDeviceInitValuesCommand.Length];
            data[1] = (byte)EmbeddedCommandCodes.SetDeviceInitValues;
            data[^1] = 0x01;
            return data;
        }
    }
}
