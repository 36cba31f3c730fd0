using System;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.BaseEngine.Engine.Interfaces
{
    internal interface IEngine : IEngineBase
    {
        /// <summary>
        /// Are we a currently reconnect/changing the parameters of an already existing connection?
        /// </summary>
        bool IsReconnecting { get; }

        /// <summary>
        /// Whether received sample blocks are checked for a phase shift error.
        /// </summary>
        bool CheckForPhaseShiftError { get; }

        bool IsProgrammed { get; }

        event EventHandler IsProgrammedChanged;

        /// <summary>
        /// Returns if the engine is currently registered for an measurement
        /// </summary>
        bool IsRegisteredForMeasurement { get; }

        bool IsPerformingAuxiliaryMeasurement { get; }

        /// <summary>
        /// Whether the signal source is currently treated as powered.
        /// </summary>
        bool IsPowerOn { get; }

        /// <summary>
        /// Computing this may write to calibration memory and reset the engine.
        /// </summary>
        bool IsCalibrationAllowed { get; }

        event EventHandler<EventArgs<bool>> IsSourceOnChanged;

        /// <summary>
        /// Last read eeprom content.
        /// </summary>
        ReadOnlyMemory<byte> Flash { get; }

        /// <summary>
        /// DownloadFirmware the firmware for the previously selected VNA.
        /// </summary>
        /// <param name="fileName">Full path of firmware to be downloaded</param>
        /// <param name="enforceProgramming"> If true, the programming of the EEPROM will be enforced in any case, otherwise, the programming will be skipped in case the
        /// identifier in the EEPROM match the file content</param>
        /// <returns>Returns an error code describing the result of the firmware download</returns>
        FirmwareErrorCode DownloadFirmware(string fileName = null, bool enforceProgramming = false);

        /// <summary>
        /// Write calibration data from EEPROM data section into EEPROM and verify.
        /// </summary>
        /// <param name="data">the calibration data to write to the Eeprom</param>
        /// <returns>True if calibration data has been written</returns>
        bool WriteCalibrationData(ReadOnlySpan<byte> data);

        /// <summary>
        /// Read calibration data from eeprom data section.
        /// </summary>
        ReadOnlySpan<byte> ReadCalibrationData();

        /// <summary>
        /// Perform auxiliary measurement.
        /// </summary>
        bool PerformAuxiliaryMeasurement(bool performGroundLoopCheck = false);

        /// <summary>
        /// Measurement setup
        /// </summary>
        void InitializeMeasurement();

        /// <summary>
        /// Write a command with measurement data to the device.
        /// </summary>
        /// <param name="commandDefinition"> Command definition containing all command data </param>
        /// <param name="task">an IEngineTask that receives the corresponding detector values</param>
        void SendMeasureCommand(ICommandDefinition commandDefinition, IEngineTask task);

        /// <summary>
        /// Flush all measurement commands that are in the buffer to device.
        /// </summary>
        void FlushMeasureCommands();

        /// <summary>
        /// Turn off the power after measurement completion.
        /// </summary>
        void MeasurementCompleted(bool powerDown);

        /// <summary>
        /// Event gets raised if Auxiliary Measurement is finished
        /// </summary>
        event EventHandler<AuxiliaryMeasurementReadyEventArgs> AuxiliaryMeasurementReady;

        /// <summary>
        /// Event gets raised if the Engine receives Samples for a Task (task gets completed or if reading the next packet fails and the task is partially completed)
        /// </summary>
        event EventHandler<IEngineTask> SamplesReady;

        /// <summary>
        /// Event gets raised, if some data for a task gets lost
        /// </summary>
        event EventHandler<CorruptSampleBlockEventArgs> CorruptSampleBlock;

        /// <summary>
        /// Get the current status of the reset or download process, if ongoing.
        /// </summary>
        event EventHandler<EventArgs<double>> StatusUpdate;

        /// <summary>
        /// Resets the Hardware 
        /// </summary>
        void Reset();

        /// <summary>
        /// Shutdown the engine.
        /// </summary>
        void ShutDown();

        /// <summary>
        /// Turn the source off
        /// </summary>
        void SourceOff();
    }
}
