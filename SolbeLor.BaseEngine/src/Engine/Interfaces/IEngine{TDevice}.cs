/*
 * Extends the internal engine with what device code needs to drive it: settable connection state,
 * the opened device, the command executor and a way to report corrupted sample blocks.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.BaseCommon.Interfaces;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Logging;

// ReSharper disable InconsistentNaming

namespace SolbeLor.BaseEngine.Engine.Interfaces
{
    /// <summary>
    /// TDevice is covariant, so an engine on a more derived device type can be used where an engine
    /// on a base device type is expected.
    /// </summary>
    internal interface IEngine<out TDevice> : IInternalEngine
        where TDevice : class, IDevice
    {
        string SerialNumber { get; set; }

        ReadOnlyMemory<byte> Flash { get; set; }

        bool IsActive { get; set; }

        bool IsReconnecting { get; set; }

        TDevice Device { get; }

        IEngineCommands EngineCommands { get; }

        /// <summary>
        /// The log message is passed as a Func, so its string is built only if the implementation
        /// invokes it.
        /// </summary>
        void RaiseCorruptSamplesError(CorruptSampleBlockReason reason, Func<string> logMessage);
    }

    /// <summary>
    /// An engine on its device and command type, as the engine bases implement it.
    /// </summary>
    internal interface IEngine<out TDevice, out TCommandDefinition> : IEngine<TDevice>, IInternalEngine<TCommandDefinition>
        where TDevice : class, IDevice
        where TCommandDefinition : ICommandDefinition
    {
    }
}
