/*
 * Holds a measurement handler's calibration state for tasks of type T and switches it between
 * calibration and measurement configuration. PerformConfigureForCalibration stores a settings
 * factory and creates calibrator settings through it when none exist. It then resets those
 * settings and takes the device and internal calibrations from them, and it always clears
 * IsConfiguredForMeasurement, so the next PerformConfigureForMeasurement prepares calibrations and
 * filters again. Both configure paths refuse to run while any suite is active.
 * CreateFrequencyConfiguration uses either the calibrator settings or the device calibration,
 * depending on IsConfiguredForCalibration.
 */
using System;
using System.Security;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Properties;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.Tools.Common.Helper;
using EngineException = SolbeLor.BaseEngine.Engine.EngineException;

namespace SolbeLor.BaseMidLayer.Measurement;

internal abstract class MeasurementTaskHandler<T> : MeasurementTaskHandler where T : MeasurementTask, new()
{
    #region Fields

    private IDeviceCalibratorSettings deviceCalibratorSettings;
    /// <summary>
    /// Kept so CreateDeviceCalibratorSettings can build settings on demand; the factory receives
    /// this handler as its argument.
    /// </summary>
    private Func<MeasurementTaskHandler, IDeviceCalibratorSettings> calibratorSettingsFactory;

    #endregion

    #region Constructors/Destructors

    internal MeasurementTaskHandler(DeviceInformation device, IInternalEngine<ICommandDefinition> engine, ITaskPipeline pipeline = null)
        : base(device, engine, pipeline)
    {
    }

    #endregion

    #region Properties

    internal IDeviceCalibratorSettings DeviceCalibratorSettings
    {
        get => deviceCalibratorSettings;
        set
        {
            // This is object.Equals, so assigning an equal value raises no PropertyChanged
            // notification.
            if (Equals(deviceCalibratorSettings, value))
                return;

            deviceCalibratorSettings = value;
            OnPropertyChanged(nameof(DeviceCalibratorSettings));
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Configure the handler for calibration
    /// </summary>
    /// <param name="calibratorSettingsFactory"></param>
    /// <exception cref="SecurityException"></exception>
    /// <exception cref="EngineException"></exception>
    internal override void PerformConfigureForCalibration(Func<MeasurementTaskHandler, IDeviceCalibratorSettings> calibratorSettingsFactory)
    {
        // Both checks run before any state changes, so a refused call leaves the factory, settings
        // and calibrations untouched.
        if (!Engine.IsCalibrationAllowed)
            throw new SecurityException(Properties.Resources.CommandRequiresCalibrationPrivileges);

        if (ActiveSuites.Count > 0)
            throw new EngineException(Exceptions.EngineAlreadyActive);

        try
        {
            CalibratorSettingsFactory = calibratorSettingsFactory;

            // Existing settings are reused and the factory is only invoked when none exist, so a
            // different factory passed later does not replace them.
            DeviceCalibratorSettings ??= CreateDeviceCalibratorSettings();
            // Runs on every call, for reused and new settings alike, so calibration always starts
            // from default values.
            DeviceCalibratorSettings.ResetToDefault();

            DeviceCalibration = DeviceCalibratorSettings.GetDeviceCalibration(Engine);
            InternalCalibration = DeviceCalibratorSettings.GetInternalCalibration();
        }
        finally
        {
            // Placed in finally so that even a failed calibration setup marks the measurement
            // configuration as stale and forces a fresh preparation.
            IsConfiguredForMeasurement = false;
        }
    }

    /// <summary>
    /// Via this handler the suite can check it the configuration can work with the devices or modules. This is the same check the suite does when performing a measurement.
    /// </summary>
    /// <returns></returns>
    /// <exception cref="EngineException"></exception>
    protected override void PerformConfigureForMeasurement()
    {
        // Already prepared: repeated calls do nothing until calibration setup clears the flag.
        if (IsConfiguredForMeasurement)
            return;

        if (ActiveSuites.Count > 0)
            throw new EngineException(Exceptions.EngineAlreadyActive);

        try
        {
            PrepareCalibrationsAndFilters();
        }
        catch
        {
            // The flag stays cleared if preparation throws, so a failed preparation is retried
            // on the next call.
            IsConfiguredForMeasurement = false;
            throw;
        }

        IsConfiguredForMeasurement = true;
    }

    /// <summary>
    /// Method to create configuration for calibration
    /// </summary>
    /// <returns></returns>
    protected IDeviceCalibratorSettings CreateDeviceCalibratorSettings() => CalibratorSettingsFactory?.Invoke(this);

    /// <summary>
    /// While configured for calibration, the calibrator settings define the frequencies; otherwise
    /// the device calibration does, and it is also given the handler's samples processors.
    /// </summary>
    internal override FrequencyConfiguration CreateFrequencyConfiguration(IReadOnlyDeviceConfiguration configuration) =>
        IsConfiguredForCalibration
            ? DeviceCalibratorSettings.CreateFrequencyConfiguration(configuration)
            : DeviceCalibration.CreateFrequencyConfiguration(configuration, this.SamplesProcessors);

    protected Func<MeasurementTaskHandler, IDeviceCalibratorSettings> CalibratorSettingsFactory
    {
        get => calibratorSettingsFactory;
        set
        {
            if (Equals(calibratorSettingsFactory, value))
                return;

            calibratorSettingsFactory = value;
            OnPropertyChanged(nameof(CalibratorSettingsFactory));
        }
    }

    /// <summary>
    /// The new() constraint on T lets each handler create tasks of its own concrete type.
    /// </summary>
    protected override MeasurementTask CreateNewTask() => new T();

    #endregion
}
