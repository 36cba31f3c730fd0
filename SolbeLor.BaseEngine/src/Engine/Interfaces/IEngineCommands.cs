using System;
using SolbeLor.BaseEngine.Enumerations;

namespace SolbeLor.BaseEngine.Engine.Interfaces
{
    internal interface IEngineCommands
    {
        /// <summary>
        /// Get the engine this instance executes the commands for
        /// </summary>
        IEngine Engine { get; }

        /// <summary>
        /// Event raised if new information is available about the status of the programming
        /// </summary>
        public event EventHandler<EventArgs<double>> ProgrammingStatusUpdate;

        /// <summary>
        /// Program the engine with with the firmware. Needs to set the EngineState according to the flashed program
        /// </summary>
        /// <param name="fileName">The file of the firmware. If null, the firmware defined in the configuration will be used</param>
        /// <param name="enforceProgramming">if true, force re-programming, otherwise the engine will skip unnecessary programming</param>
        /// <returns>an error code</returns>
        FirmwareErrorCode ProgramEngine(string fileName = null, bool enforceProgramming = true);

        /// <summary>
        /// Checks the result of a firmware download and returns its status code.
        /// </summary>
        FirmwareErrorCode CheckFirmwareDownload();

        ReadOnlySpan<byte> ReadCalibrationData();

        /// <summary>
        /// Writes calibration data to the device; returns false when writing failed.
        /// </summary>
        bool WriteCalibrationData(ReadOnlySpan<byte> data);

        /// <summary>
        /// Writes one or more prepared command bytes as a single block; returns false when the
        /// write failed.
        /// </summary>
        bool WriteMeasurementCommand(ReadOnlySpan<byte> command);

        /// <summary>
        /// Resets the engine; returns false when it could not.
        /// </summary>
        bool Reset();

        /// <summary>
        /// Resets the device
        /// </summary>
        /// <returns>true, if the device could be reset, false if in error condition</returns>
        bool ResetDevice();

        /// <summary>
        /// Performs an auxiliary measurement and raises <see cref="IEngine.AuxiliaryMeasurementReady"/>
        /// </summary>
        /// <param name="performGroundLoopCheck">true if this is a frequeny based GLM</param>
        /// <param name="commandDefinition">The definition if the command to perform the measurement</param>
        /// <returns>true, if the measurement has been performed</returns>
        bool PerformAuxiliaryMeasurement(bool performGroundLoopCheck, ICommandDefinition commandDefinition);
    }
}
