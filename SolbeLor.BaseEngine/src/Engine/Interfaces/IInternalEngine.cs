using System.Collections.Concurrent;
using SolbeLor.BaseCommon;

namespace SolbeLor.BaseEngine.Engine.Interfaces
{
    internal interface IInternalEngine : IEngine
    {
        /// <summary>
        /// When set, the next reset also resets the device.
        /// </summary>
        bool ForceDeviceReset { get; set; }

        /// <summary>
        /// Pre-Delay used for stabilizing the source before switching it on.
        /// cannot be lower than 100 microseconds. device specific hardware delay must be overwritten
        /// Used for all commands right after the initialization.
        /// </summary>
        bool IsSourcePowerOnDelayRequired { get; }

        /// <summary>
        /// Hardware delay used if the source attenuation has to be switched.
        /// </summary>
        bool IsSourceAttenuatorChangeDelayRequired { get; }

        /// <summary>
        /// Pool where measurement commands collect before they are flushed to the device.
        /// </summary>
        CommandPool CommandPool { get; }

        /// <summary>
        /// Checks and applies the checksum of flash data; it has to be applied before calibration
        /// data is written.
        /// </summary>
        FlashDataCheckBase FlashDataChecker { get; }

        /// <summary>
        /// Holds the tasks, that were offered to the Engine for sending data in order to receive the detector value
        /// MEMO: Holds only the tasks for ground-loop-measurements or auxiliary-measurements - no tasks for S-Parameter measurements
        /// </summary>
        ConcurrentQueue<IEngineTask> TasksWaitingForSamples { get; }
    }

    internal interface IInternalEngine<out TCommandDefinition> : IInternalEngine
        where TCommandDefinition : ICommandDefinition
    {
        /// <summary>
        /// The last command sent, used as the template for completion and source-off commands.
        /// </summary>
        TCommandDefinition LastCommandQueued { get; }
    }
}
