using System.ComponentModel;
using SolbeLor.BaseCommon.Interfaces;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Interfaces;

namespace SolbeLor.BaseMidLayer.Configuration;

/// <summary>
/// Stores the user settings for the data that will be saved to a file in XML format
/// </summary>
public class ResultsConfiguration : IGlobalNotifyPropertyChanged, INotifyPropertyChanged, IOnPropertyChanged
{
    #region Fields & Properties

    /// <summary>
    /// The load resistance starts at 50 ohms until it is set.
    /// </summary>
    private double z0 = 50;
    private double shuntThruSeriesResistor;
    private double? unwrapPhaseStartFrequency;
    private double? unwrapPhaseStopFrequency;
    private PropertyChangedEventHandler? propertyChanged;

    /// <summary>
    /// Load resistance in ohms
    /// </summary>
    public double Z0
    {
        get => z0;
        set
        {
            // Plain == treats NaN as unequal to itself, so assigning NaN raises a notification
            // every time.
            if (z0 == value)
                return;
            z0 = value;
            OnPropertyChanged(nameof(Z0));
        }
    }

    /// <summary>
    /// Series resistance for S-parameter measurement using Shunt-Through-Series method
    /// </summary>
    public double ShuntThruSeriesResistor
    {
        get => shuntThruSeriesResistor;
        set
        {
            if (shuntThruSeriesResistor == value)
                return;
            shuntThruSeriesResistor = value;
            OnPropertyChanged(nameof(ShuntThruSeriesResistor));
        }
    }

    /// <summary>
    /// Start frequency to apply phase unwrapping. If value is null or NaN, the unwrapping will start at sweep start frequency
    /// </summary>
    public double? UnwrapPhaseStartFrequency
    {
        get => unwrapPhaseStartFrequency;
        set
        {
            // Nullable.Equals uses double.Equals, which treats NaN as equal to NaN, so a repeated
            // NaN or null raises nothing.
            if (Nullable.Equals(unwrapPhaseStartFrequency, value))
                return;
            unwrapPhaseStartFrequency = value;
            OnPropertyChanged(nameof(UnwrapPhaseStartFrequency));
        }
    }

    /// <summary>
    /// Stop frequency to apply phase wrapping. If value is null or NaN, the unwrapping will stop at sweep stop frequency
    /// </summary>
    public double? UnwrapPhaseStopFrequency
    {
        get => unwrapPhaseStopFrequency;
        set
        {
            if (Nullable.Equals(unwrapPhaseStopFrequency, value))
                return;
            unwrapPhaseStopFrequency = value;
            OnPropertyChanged(nameof(UnwrapPhaseStopFrequency));
        }
    }

    #endregion

    #region Events and Handlers

    public ResultsConfiguration()
    {
        // Created before any setter can run, because OnPropertyChanged dereferences it without a
        // null check.
        PropertyChangedWithPriority = new GlobalPropertyChangedEvent(this, nameof(PropertyChangedWithPriority));
    }

    public GlobalPropertyChangedEvent PropertyChangedWithPriority { get; }

    public event PropertyChangedEventHandler? PropertyChanged
    {
        add
        {
            // A handler that is already subscribed is not added again, so each subscriber gets at
            // most one notification per change. Remove drops one occurrence.
            if (propertyChanged == null || !propertyChanged.GetInvocationList().Contains(value))
                propertyChanged += value;
        }
        remove
        {
            propertyChanged -= value;
        }
    }

    /// <summary>
    /// Every setter routes through this method, so an override sees every change after the backing
    /// field is updated.
    /// </summary>
    public virtual void OnPropertyChanged(string name)
    {
        PropertyChangedWithPriority.Raise(this, name, propertyChanged);
    }

    #endregion
}
