/*
 * Carries four flags from the device's error register. It rebuilds them as a 4-byte frame and also
 * renders them as one text line.
 */
using SolbeLor.EmbeddedDevice.Interfaces;

namespace SolbeLor.EmbeddedDevice.Results
{
    public class ReadErrorRegisterResult : IStatusResult
    {
        public bool OperationOk { get; set; }
        public bool InvalidCommandTypeOfCommandInterface { get; internal set; }
        public bool InvalidCommandTypeOfStatusInterface { get; internal set; }
        public bool SourceOffsetDacNackError { get; internal set; }
        public bool LedNackError { get; internal set; }
        public byte[] GetResultBytes()
        {
            // Byte 0 stays zero, the code goes at 1, the flag bits at 2 and 0x01 at 3.
            var data = new byte[3 + 1];
            data[1] = (byte)EmbeddedCommandCodes.ReadErrorRegister;
            // Bit 0 is the command interface flag, bit 1 the status interface flag, bit 2 the
            // source offset DAC flag and bit 3 the LED flag. For example, the LED flag plus bit 0
            // gives 0x09.
            data[2] = (byte)(((LedNackError ? 1 : 0) << 3) | ((SourceOffsetDacNackError ? 1 : 0) << 2) | ((InvalidCommandTypeOfStatusInterface ? 1 : 0) << 1) | (InvalidCommandTypeOfCommandInterface ? 1 : 0));
            data[^1] = 0x01;
            return data;
        }

        public override string ToString()
        {
            return $"{nameof(InvalidCommandTypeOfCommandInterface)}={InvalidCommandTypeOfCommandInterface} " +
                $"| {nameof(InvalidCommandTypeOfStatusInterface)}={InvalidCommandTypeOfStatusInterface} " +
                $"| {nameof(SourceOffsetDacNackError)}={SourceOffsetDacNackError} " +
                $"| {nameof(LedNackError)}={LedNackError}";
        }
    }
}
