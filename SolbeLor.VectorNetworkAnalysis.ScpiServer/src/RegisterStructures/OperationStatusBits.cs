/*
 * Bit masks for a 16-bit operation status register. Each named member is one distinct bit from
 * 0x0001 to 0x8000, so members combine with bitwise OR; for example, Sweeping | Measuring is
 * 0x0018.
 */
using System;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.RegisterStructures
{
    [Flags]
    public enum OperationStatusBits
    {
        None = 0x0000,

        // {0x0001}
        Calibrating = 0x0001,

        // {0x0002}
        Settling = 0x0002,

        // {0x0004}
        Ranging = 0x0004,

        // {0x0008}
        Sweeping = 0x0008,

        // {0x0010}
        Measuring = 0x0010,

        // {0x0020}
        WaitingForTriggerSummary = 0x0020,

        // {0x0040}
        WaitingForArmSummary = 0x0040,

        // {0x0080}
        Correcting = 0x0080,

        // {0x0100}
        DesignerSpecific1 = 0x0100,

        // {0x0200}
        RequestingDeviceLock = 0x0200,

        // {0x0400}
        LockingDevice = 0x0400,

        // {0x0800}
        DesignerSpecific4 = 0x0800,

        // {0x1000}
        DesignerSpecific5 = 0x1000,

        // {0x2000}
        InstrumentSummary = 0x2000,

        // {0x4000}
        ProgramRunning = 0x4000,

        // {0x8000}
        NotUsed = 0x8000,
        
        /// <summary>
        /// All is the OR of all sixteen single bits, NotUsed included, so AND-ing a value with All
        /// keeps only its low 16 bits.
        /// </summary>
        All = 0xFFFF,
    }
}
