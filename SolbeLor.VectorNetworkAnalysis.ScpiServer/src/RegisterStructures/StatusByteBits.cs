/*
 * Eight single-bit flags of an 8-bit status byte, combined with OR; for example, MessageAvailable
 * | StandardEventSummary is 0x30.
 */
using System;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.RegisterStructures
{
    [Flags]
    public enum StatusByteBits
    {
        None = 0x00,

        // {0x01}
        DesignerSpecific1 = 0x01,

        // {0x02}
        DesignerSpecific2 = 0x02,

        // {0x04}
        ErrorEventQueue = 0x04,

        // {0x08}
        QuestionableSummary = 0x08,

        // {0x10}
        MessageAvailable = 0x10,

        // {0x20}
        StandardEventSummary = 0x20,

        // {0x40}
        Request = 0x40,

        // {0x80}
        OperationSummary = 0x80,
        
        /// <summary>
        /// All sets all eight bits, 0xFF.
        /// </summary>
        All = 0xFF,
    }
}
