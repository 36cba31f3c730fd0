/*
 * Bit masks for a 16-bit questionable status register. Each named member is one distinct bit, so
 * flags combine with OR; for example, Voltage | Temperature is 0x0011.
 */
using System;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.RegisterStructures
{
    [Flags]
    public enum QuestionableStatusBits
    {
        None = 0x0000,

        // {0x0001}
        Voltage = 0x0001,

        // {0x0002}
        Current = 0x0002,

        // {0x0004}
        Time = 0x0004,

        // {0x0008}
        Power = 0x0008,

        // {0x0010}
        Temperature = 0x0010,

        // {0x0020}
        Frequency = 0x0020,

        // {0x0040}
        Phase = 0x0040,

        // {0x0080}
        Modulation = 0x0080,

        // {0x0100}
        Calibration = 0x0100,

        // {0x0200}
        DesignerSpecific1 = 0x0200,

        // {0x0400}
        DesignerSpecific2 = 0x0400,

        // {0x0800}
        DesignerSpecific3 = 0x0800,

        // {0x1000}
        DesignerSpecific4 = 0x1000,

        // {0x2000}
        InstrumentSummary = 0x2000,

        // {0x4000}
        CommandWarning = 0x4000,

        // {0x8000}
        NotUsed = 0x8000,
        
        /// <summary>
        /// All equals the OR of all sixteen single bits, so testing against All matches any
        /// non-zero value below 0x10000.
        /// </summary>
        All = 0xFFFF,
    }
}
