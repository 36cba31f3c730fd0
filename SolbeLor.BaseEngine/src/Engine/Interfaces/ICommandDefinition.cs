using System;
using SolbeLor.Tools.Common.Devices;

namespace SolbeLor.BaseEngine.Engine.Interfaces
{
    /// <summary>
    /// Interface describing a prepared command, that will be written to the device during measurement.
    /// </summary>
    internal interface ICommandDefinition
    {
        /// <summary>
        /// Define the source switch states. 
        /// </summary>
        ushort CommandIndex { get; set; }

        /// <summary>
        /// The actual command time. Must be sent to the device, because the device uses it (and we don't want to change the Command after writing to the device).
        /// </summary>
        uint CommandTime { get; set; }

        /// <summary>
        /// The maximum possible command time. Needed because the hardware needs to know the maximum available commandTime for the last command that has to be executed
        /// The maximum commandTime for all previous commands is defined by the commandTime.
        /// </summary>
        uint MaxCommandTime { get; }

        /// <summary>
        /// Total command time. If the command time is greater than FFFF, we trigger additional source commands.
        /// In that case, the device can stop the averager only at the edge of the lowest source command. SegmentTime/TotalCommandTime define this sub-source command that has to be used to stop the averager.
        /// Note, that even for source commands with SegmentTime = 0, we need the proper source sub-command (two sub-commands with CommandTime = MaxCommandTime
        /// + 1 for all but the last source sub-command in case the file has more than one source tone (and the source commands are not the last commands in the ProgramData arrays.
        /// </summary>
        uint TotalCommandTime { get; set; }

        /// <summary>
        /// The value for the DDS
        /// </summary>
        ushort SourceDdsDacSignalLevel { get; set; }

        /// <summary>
        /// Frequency in Hz.
        /// </summary>
        ulong SourceDdsFrequency { get; set; }

        /// <summary>
        /// Frequency in Hz. Has to be set here for debugging purposes
        /// </summary>
        double SourceDeviceFrequency { get; set; }

        /// <summary>
        /// Frequency in Hz.
        /// </summary>
        ulong LocalOscillatorDdsFrequency { get; set; }

        /// <summary>
        /// Frequency in Hz. Has to be set here for debugging purposes
        /// </summary>
        double LocalOscillatorDeviceFrequency { get; set; }

        /// <summary>
        /// Defines if this is a RF signal measurement or not.
        /// </summary>
        bool MeasureRFSignals { get; set; }

        /// <summary>
        /// Frequency in Hz. Has to be set here for debugging purposes
        /// </summary>
        double IntermediateFrequency { get; set; }

        /// <summary>
        /// Source Attenuator switches. If you want to set more than one at a time, use the logical operator "OR".
        /// </summary>
        ushort SourceAttenuator { get; set; }

        /// <summary>
        /// Channel 1 Attenuator 10 dB 1 switch.
        /// </summary>
        bool Channel1Attenuator10dB1 { get; set; }

        /// <summary>
        /// Channel 2 Attenuator 10 dB 1 switch.
        /// </summary>
        bool Channel2Attenuator10dB1 { get; set; }

        /// <summary>
        /// Channel 1 Attenuator 10 dB 2 switch.
        /// </summary>
        bool Channel1Attenuator10dB2 { get; set; }

        /// <summary>
        /// Channel 2 Attenuator 10 dB 2 switch.
        /// </summary>
        bool Channel2Attenuator10dB2 { get; set; }

        /// <summary>
        /// Channel 1 Attenuator 20 dB switch.
        /// </summary>
        bool Channel1Attenuator20dB { get; set; }

        /// <summary>
        /// Channel 2 Attenuator 20 dB switch.
        /// </summary>
        bool Channel2Attenuator20dB { get; set; }

        /// <summary>
        /// Some device need a specific HW delay to enable stable measurement.
        /// If the value has not been set higher than default it is overwriting the regular hardware delay.
        /// Returns the delay in micro seconds.
        /// </summary>
        double DeviceSpecificHardwareDelay { get; }

        /// <summary>
        /// Creates a clone of this instance. Used to create command definitions for previously undefined gaps.
        /// </summary>
        /// <param name="newCommandTime">The new command time for the clone, which is less than or equal to the <see cref="ICommandDefinition.CommandTime"/> of this instance</param>
        /// <param name="newTotalCommandTime">The new total command time for the clone, which is less than or equal to the <see cref="ICommandDefinition.TotalCommandTime"/> of this instance</param>
        /// <returns>A clone of this instance with a new command time</returns>
        ICommandDefinition Clone(uint? newCommandTime = null, uint? newTotalCommandTime = null);

        /// <summary>
        /// Calculate the PipeIn Transfer Delay for this instance, which is needed to ensure the state of the last command has stabilized
        /// </summary>
        /// <param name="previousCommand">The previous <see cref="ICommandDefinition"/> and used to calculate any required delay</param>
        /// <param name="minDelay">The minimum delay requested</param>
        /// <returns>The required delay or the calculated delay</returns>
        double CalculateRequiredDelay(ICommandDefinition previousCommand, double? minDelay = null);

        /// <summary>
        /// Writes the command to the buffer, overwriting any content in the buffer
        /// </summary>
        /// <param name="buffer">The buffer where the command is written to</param>
        /// <returns> Returns the number of bytes written to buffer</returns>
        int PrepareCommand(Span<byte> buffer);
    }

    /// <summary>
    /// Command definition for USB-chip devices, adding DDS multiplier, DDS power and detector
    /// switching.
    /// </summary>
    internal interface IUsbChipCommandDefinition : ICommandDefinition
    {
        /// <summary>
        /// Define the source DDS multiplier.
        /// </summary>
        bool SourceDdsMultiplier { get; set; }

        /// <summary>
        /// Contains the default quartz oscillator DDS for this device (if any).
        /// Will be overwritten by FindInit command indices to stabilize the DDS.
        /// </summary>
        bool DdsPowerOn { get; set; }

        /// <summary>
        /// Turn the detector signals on or off.
        /// </summary>
        bool MeasureDetectorSignals { get; set; }
    }

    /// <summary>
    /// Command definition for embedded engines, which switch the source DDS with an explicit on
    /// flag.
    /// </summary>
    internal interface IEmbeddedEngineCommandDefinition : ICommandDefinition
    {
        /// <summary>
        /// Define if the source DDS is on or off.
        /// </summary>
        bool SourceOn { get; set; }
    }
}
