/*
 * Eight single-bit flags of an 8-bit standard event register, combined with OR; for example,
 * QueryError | CommandError is 0x24.
 */
using System;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.RegisterStructures
{
    [Flags]
    public enum StandardEventStatusBits
    {
        None = 0x00,

        // {0x01}
        OperationComplete = 0x01,

        // {0x02}
        RequestControl = 0x02,

        // {0x04}
        QueryError = 0x04,

        // {0x08}
        DeviceDependentError = 0x08,

        // {0x10}
        ExecutionError = 0x10,

        // {0x20}
        CommandError = 0x20,

        // {0x40}
        UserRequest = 0x40,

        // {0x80}
        PowerOn = 0x80,
        
        /// <summary>
        /// All is 0xFF, with every defined bit set.
        /// </summary>
        All = 0xFF,
    }
}
