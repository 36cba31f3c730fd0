/*
 * Builds a default flash image: a zeroed buffer holding the serial number, fixed bytes,
 * engine-type-specific bytes and an optional revision at index 10. When the engine is an
 * IInternalEngine, a checksum is applied last.
 */
using System.Text;

using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Bode100.Engine.Interfaces;

namespace SolbeLor.Bode100.Engine.Default
{
    internal static class Bode100DefaultMemory
    {
        public static byte[] DefaultMemory(IEngine engine, uint? deviceRevision = null)
        {
            // Indices written below reach 57, so a Flash length under 58 throws
            // IndexOutOfRangeException.
            var rtn = new byte[engine.Flash.Length];

            // PadRight ensures at least 6 characters and BlockCopy takes only the first 6 bytes,
            // so "AB12" gains two spaces and longer serials are cut.
            var serialNumber = Encoding.ASCII.GetBytes(engine.SerialNumber.PadRight(6));
            Buffer.BlockCopy(
                serialNumber,
                0,
                rtn,
                13,
                6);

            rtn[27] = 10;
            rtn[28] = 50;
            rtn[29] = 0xe2;
            rtn[30] = 0x0d;

            if (engine is IBode100R1Engine)
            {
                rtn[10] = 16;
                rtn[12] = 0xe5;

                rtn[48] = 0x48;
                rtn[49] = 0x71;
                rtn[50] = 0x50;
                rtn[51] = 0x46;
                rtn[54] = 0x48;
                rtn[55] = 0x71;
                rtn[56] = 0x50;
                rtn[57] = 0x46;
            }
            else
            {
                rtn[10] = 2;
                rtn[31] = 26;
                rtn[48] = 0x48;
                rtn[49] = 0x71;
                rtn[50] = 0x98;
                rtn[51] = 0x3a;
                rtn[54] = 0x48;
                rtn[55] = 0x71;
                rtn[56] = 0x98;
                rtn[57] = 0x3a;
            }

            // The override replaces byte 10 before the checksum step, so the checksum covers the
            // final value.
            if (deviceRevision != null)
            {
                rtn[10] = (byte)deviceRevision.Value;
            }

            (engine as IInternalEngine)?.FlashDataChecker.ApplyCheckSum(rtn);

            return rtn;
        }
    }
}
