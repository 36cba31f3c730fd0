/*
 * Task processor that, when enabled, overwrites a task's result with NaN in both real and
 * imaginary parts; when disabled it leaves the task alone. It is disabled after construction. It
 * reports property changes by raising PropertyChangedWithPriority together with the handlers
 * attached to PropertyChanged.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using SolbeLor.BaseCommon.Interfaces;
using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Interfaces;

namespace SolbeLor.BaseMidLayer.TaskProcessors;

internal class NullPreProcessor : ITaskProcessor
{
    #region Fields

    private bool _isEnabled;

    #endregion

    #region Properties

    public bool IsEnabled
    {
        [ExcludeFromCodeCoverage]
        set
        {
            // A change is raised only when the value actually changes. The constructor's
            // assignment of false matches the field default, so it raises nothing.
            if (_isEnabled == value)
                return;
            _isEnabled = value;
            OnPropertyChanged();
        }
        get => _isEnabled;
    }

    public bool IsCalibrationRelevant { get; } = false;
    public ImmutableList<string> CalibrationRelevantProperties { get; }

    #endregion

    public NullPreProcessor()
    {
        PropertyChangedWithPriority =
            new GlobalPropertyChangedEvent(this, nameof(PropertyChangedWithPriority), null);
        IsEnabled = false;
    }

    #region Implementation of IOnPropertyChanged

    public GlobalPropertyChangedEvent PropertyChangedWithPriority { get; }

    public void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChangedWithPriority.Raise(this, name, _propertyChanged);
    }

    #endregion

    #region Implementation of INotifyPropertyChanged

    private PropertyChangedEventHandler? _propertyChanged;


    public event PropertyChangedEventHandler PropertyChanged
    {
        add
        {
            // A handler already in the invocation list is not added again, so subscribing twice
            // still gives one call per change.
            if (_propertyChanged is null || !_propertyChanged.GetInvocationList().Contains(value))
                _propertyChanged += value;
        }
        remove => _propertyChanged -= value;
    }

    #endregion

    #region Implementation of ITaskProcessor

    /// <summary>
    /// Fixed ordering value, here 1000 against 10 for ProbePreProcessor.
    /// </summary>
    public int Position { get; } = 1000;

    /// <inheritdoc />
    public bool Execute(IMeasurementTask task)
    {
        if (!IsEnabled)
            return true;
        task.Result = new System.Numerics.Complex(double.NaN, double.NaN);
        return true;
    }
}

#endregion
