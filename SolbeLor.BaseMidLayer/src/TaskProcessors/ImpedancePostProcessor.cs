using System.Collections.Immutable;
using System.ComponentModel;
using System.Numerics;
using System.Runtime.CompilerServices;
using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.BaseMidLayer.TaskProcessors;

/// <summary>
/// Turns the corrected result of an impedance mode into the impedance in Ω: the reflection
/// coefficient of the one-port and coupler modes, the transmission of the shunt-thru (with the
/// series resistors of the results configuration) and series-thru modes; the voltage/current
/// gain already is the impedance. The suites of impedance modes run it first of the
/// post-processors. Calibration measurements keep their raw result.
/// </summary>
public class ImpedancePostProcessor : ITaskProcessor
{
    #region Fields

    private bool _isEnabled;

    #endregion

    #region Properties

    /// <summary>
    /// Reference resistance of the calibration standards in Ω, which the reflection coefficient
    /// refers to
    /// </summary>
    public const double ReferenceResistor = 50;

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled == value)
                return;
            _isEnabled = value;
            OnPropertyChanged();
        }
    }

    public int Position { get; } = 0;

    public bool IsCalibrationRelevant { get; } = false;

    public ImmutableList<string> CalibrationRelevantProperties { get; } = ImmutableList<string>.Empty;

    #endregion

    #region Constructors

    public ImpedancePostProcessor()
    {
        PropertyChangedWithPriority = new GlobalPropertyChangedEvent(this, nameof(PropertyChangedWithPriority), null);
        IsEnabled = true;
    }

    #endregion

    #region Implementation of ITaskProcessor

    /// <inheritdoc />
    public bool Execute(IMeasurementTask task)
    {
        if (!task.IsImpedanceMeasurement || task.DeviceConfiguration?.CalibrationMeasurement != CalibrationMeasurement.None)
            return true;

        var suite = task.MeasurementSuite;
        var value = task.Result;
        var modeAttribute = suite.MeasurementMode.GetAttribute<ImpedanceMeasurementModeAttribute>();

        if (modeAttribute?.IsCalculatingShuntThru == true)
        {
            // The DUT lies to ground between source and receiver, each seen through the reference
            // plus the series resistor R: S21 = 2Z / (2Z + R), so Z = R / 2 · S21 / (1 − S21).
            task.Result = (ReferenceResistor + suite.ResultsConfiguration.ShuntThruSeriesResistor) / 2 * value / (1 - value);
        }
        else if (modeAttribute?.IsCalculatingSeriesThru == true)
        {
            // The DUT lies in series between source and receiver: S21 = 2R / (2R + Z).
            task.Result = 2 * ReferenceResistor * (1 - value) / value;
        }
        else if (suite.MeasurementMode != MeasurementMode.ImpedanceVoltageCurrentGain)
        {
            task.Result = value.ToSmith(ReferenceResistor);
        }

        return true;
    }

    #endregion

    #region Implementation of IOnPropertyChanged

    public GlobalPropertyChangedEvent PropertyChangedWithPriority { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public virtual void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChangedWithPriority.Raise(this, name, PropertyChanged);
    }

    #endregion
}
