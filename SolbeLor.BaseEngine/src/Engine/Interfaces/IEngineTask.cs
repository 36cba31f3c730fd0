using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Logging;
using System.Buffers;

namespace SolbeLor.BaseEngine.Engine.Interfaces
{
    /// <summary>
    /// Interface for a task that the engine has to engine (by reading or sending data from/to the device)
    /// </summary>
    internal interface IEngineTask
    {
        /// <summary>
        /// To compare a task against response from a device
        /// </summary>
        int CommandIndex { get; }

        /// <summary>
        /// The number of samples the task recevies to be completed
        /// </summary>
        int RequestedSamplesCount { get; set; }

        /// <summary>
        /// The number of samples that are already written to the Task by the Engine.
        /// </summary>
        int ReceivedSamplesCount { get; set; }

        /// <summary>
        /// Th emeasured samples for a tasks
        /// </summary>
        PooledSegmentedBuffer<Sample> Samples { get; }

        /// <summary>
        /// Indicates if the task was corrupted when receiving the last sample batch
        /// </summary>
        bool HasFaultySample { get; set; }

        /// <summary>
        /// The number of settling samples to be completed 
        /// </summary>
        int RequestedSettlingSamplesCount { get; }

        /// <summary>
        /// The number of settling samples that are already written to the Task by the Engine.
        /// </summary>
        int ReceivedSettlingSamplesCount { get; set; }

        /// <summary>
        /// The settling samples 
        /// </summary>
        Sample[] SettlingSamples { get; }

        /// <summary>
        /// CHANNEL 1
        /// Detector value for ground loop preventation
        /// </summary>
        public int DetectorValueChannel1 { get; set; }

        /// <summary>
        /// CHANNEL 2
        /// Detector Value for ground loop preventation
        /// </summary> 
        public int DetectorValueChannel2 { get; set; }
    }
}
