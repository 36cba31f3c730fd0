/*
 * Builds a default flash image: a zeroed buffer the size of the engine's flash, holding a revision
 * byte, the serial number and fixed bytes, with the checksum applied last so that it covers every
 * write.
 */
using System;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;

namespace SolbeLor.FRAnalyzer.Engine.Default
{
    internal static class FRAnalyzerDefaultMemory
    {
        public static byte[] DefaultMemory(IEngine engine, uint? deviceRevision)
        {
            byte[] defaultMemory = new byte[engine.Flash.Length];
            defaultMemory[((FRAnalyzerEngine)engine).DeviceRevisionAddress] = 1;
            // Padding to six characters and copying exactly six bytes puts the serial at offsets
            // 3–8, so "AB" is stored with four trailing spaces and a longer serial keeps only its
            // first six characters.
            byte[] sn = System.Text.Encoding.ASCII.GetBytes(engine.SerialNumber.PadRight(6));
            Buffer.BlockCopy(sn, 0, defaultMemory, 3, 6);
            defaultMemory[17] = 0x0A;
            defaultMemory[18] = 0x1E;
            defaultMemory[19] = 0x64;
            defaultMemory[20] = 0x78;
            defaultMemory[32] = 0x48;
            defaultMemory[33] = 0x71;
            defaultMemory[34] = 0x98;
            defaultMemory[35] = 0x3A;
            defaultMemory[38] = 0x48;
            defaultMemory[39] = 0x71;
            defaultMemory[40] = 0x98;
            defaultMemory[41] = 0x3A;
            // A supplied revision replaces the default of 1, and only its low byte is kept, so 258
            // is stored as 2.
            if (deviceRevision != null)
            {
                defaultMemory[((FRAnalyzerEngine)engine).DeviceRevisionAddress] = (byte)deviceRevision.Value;
            }
            ((IInternalEngine)engine).FlashDataChecker.ApplyCheckSum(defaultMemory);
            return defaultMemory;
        }
    }
}
