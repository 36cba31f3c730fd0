/*
 * Exposes an embedded engine's device operations through the base IEngineCommands interface,
 * mostly by passing calls straight to the engine's device. Programming forwards device progress as
 * ProgrammingStatusUpdate events. It sets the engine's programmed flag on success or when the
 * firmware is already present. Reset stops the data collectors, tries a soft reset and falls back
 * to a device reset, then resends the init values and restarts measurement collection.
 */
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.EmbeddedDevice.Interfaces;
using CA2From = SolbeLor.BaseEngine.Engine.Interfaces;

namespace SolbeLor.Embedded.Engine;

internal class EmbeddedEngineCommands<TDevice, TCommandDefinition>(EmbeddedEngine<TDevice, TCommandDefinition> engine) :
    CA2From.IEngineCommands
    where TDevice : class, CA2From.IDevice<TDevice>, IEmbeddedDevice, new()
    where TCommandDefinition : CA2From.IEmbeddedEngineCommandDefinition
{
    public CA2From.IEngine Engine => engine;

    public event EventHandler<EventArgs<double>>? ProgrammingStatusUpdate;

    public FirmwareErrorCode ProgramEngine(string? fileName = null, bool enforceProgramming = true)
    {
        // The progress callback raises the event only when there are subscribers, passing on the
        // state the device reports.
        var firmwareErrorCode = engine.Device.ProgramEngine(state => ProgrammingStatusUpdate?.Invoke(this, new EventArgs<double>(state)), fileName);

        if (firmwareErrorCode is FirmwareErrorCode.Success or FirmwareErrorCode.FirmwareIsAlreadyThere)
        {
            engine.IsProgrammed = true;
        }

        return firmwareErrorCode;
    }

    public FirmwareErrorCode CheckFirmwareDownload()
    {
        return engine.Device.CheckFirmwareDownload();
    }

    public ReadOnlySpan<byte> ReadCalibrationData()
    {
        return engine.Device.ReadCalibrationData();
    }

    public bool WriteCalibrationData(ReadOnlySpan<byte> data)
    {
        return engine.Device.WriteCalibrationData(data);
    }

    public bool WriteMeasurementCommand(ReadOnlySpan<byte> command)
    {
        return engine.Device.WriteMeasurement(command);
    }

    public bool Reset()
    {
        engine.DataCollectorsStop();

        // ResetDevice is tried only if Reset fails. If both fail, the collectors stay stopped and
        // false is returned.
        if (!engine.Device.Reset() && !ResetDevice())
        {
            return false;
        }

        engine.Device.SendInitValues();

        engine.MeasurementDataCollectorStart();

        return true;
    }

    public bool ResetDevice() => engine.Device.ResetDevice();

    public bool PerformAuxiliaryMeasurement(bool performGroundLoopCheck, CA2From.ICommandDefinition commandDefinition)
    {
        throw new NotSupportedException();
    }
}
