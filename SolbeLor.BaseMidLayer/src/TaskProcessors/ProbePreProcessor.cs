/*
 * Scales a task's complex result and its input RMS levels by the attenuation of probes on external
 * channels. Each attenuation setter stores the value, raises a change, caches its reciprocal as a
 * complex number and recomputes _probeFactor as the ratio of the two reciprocals. Execute picks
 * the scaling from the measurement mode's channel configuration: both external, only channel 2
 * external, or only channel 1 external. With both channels internal, or when disabled, the result
 * is left as is. The three names listed as calibration relevant are the same three properties that
 * raise changes.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using SolbeLor.BaseCommon.Interfaces;
using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Interfaces;

namespace SolbeLor.BaseMidLayer.TaskProcessors;

public class ProbePreProcessor : ITaskProcessor
{
    #region Fields

    private bool _isEnabled;
    /// <summary>
    /// Equals (1 / AttenuationChannel1) / (1 / AttenuationChannel2), that is, attenuation 2 over
    /// attenuation 1; for example, 10 and 1 give 0.1.
    /// </summary>
    private Complex _probeFactor;

    
    private double _probeFactorChannel1;
    private Complex _complexProbeFactorChannel1;
    private double _probeFactorChannel2;
    private Complex _complexProbeFactorChannel2;

    #endregion

    #region Properties

    public bool IsEnabled
    {
        [ExcludeFromCodeCoverage]
        set
        {
            if (_isEnabled == value)
                return;
            _isEnabled = value;
            OnPropertyChanged();
        }
        get => _isEnabled;
    }

    public bool IsCalibrationRelevant { get; } = true;
    public ImmutableList<string> CalibrationRelevantProperties { get; }

    public double AttenuationChannel1
    {
        get => _probeFactorChannel1;
        set
        {
            if (_probeFactorChannel1 == value)
                return;
            _probeFactorChannel1 = value;
            OnPropertyChanged();
            _complexProbeFactorChannel1 = new Complex(1 / value, 0);
            UpdateProbeFactor();
        }
    }

    public double AttenuationChannel2
    {
        get => _probeFactorChannel2;
        set
        {
            if (_probeFactorChannel2 == value)
                return;
            _probeFactorChannel2 = value;
            OnPropertyChanged();
            _complexProbeFactorChannel2 = new Complex(1 / value, 0);
            UpdateProbeFactor();
        }
    }

    public int Position { get; } = 10;

    #endregion

    #region Constructors
    /// <param name="attenuationChannel1">ratio between original and measured potential in path channel 1</param>
    /// <param name="attenuationChannel2">ratio between original and measured potential in path channel 2</param>
    public ProbePreProcessor(double attenuationChannel1 = 1, double attenuationChannel2 = 1)
    {
        PropertyChangedWithPriority =
            new GlobalPropertyChangedEvent(this, nameof(PropertyChangedWithPriority), null);
        IsEnabled = true;

        // Channel 2 is set first so its reciprocal is already in place as the divisor when channel
        // 1's setter recomputes the ratio. Both setters recompute it, so the final factor is the
        // same either way.
        AttenuationChannel2 = attenuationChannel2;
        AttenuationChannel1 = attenuationChannel1;
        
        CalibrationRelevantProperties = ImmutableList<string>.Empty.AddRange(new[] {
            "IsEnabled",
            "AttenuationChannel1",
            "AttenuationChannel2",
        });
    }
    #endregion

    #region Implementation of IOnPropertyChanged

    public GlobalPropertyChangedEvent PropertyChangedWithPriority { get; }


    public virtual void OnPropertyChanged([CallerMemberName] string? name = null)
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
            if (_propertyChanged is null || !_propertyChanged.GetInvocationList().Contains(value))
                _propertyChanged += value;
        }
        remove => _propertyChanged -= value;
    }

    #endregion


    #region Implementation of ITaskProcessor

    /// <inheritdoc />
    public bool Execute(IMeasurementTask task)
    {
        if (!IsEnabled)
            return true;

        // With both attenuations at 1 nothing would change, so neither the result nor the input
        // levels are touched.
        if (_probeFactorChannel1.Equals(1)
            && _probeFactorChannel2.Equals(1))
            return true;

        ChannelConfigurationAttribute channelConfiguration = task.MeasurementSuite.MeasurementModeChannelConfiguration;
        if (!channelConfiguration.CH1Internal
            && !channelConfiguration.CH2Internal)
        {
            // Both probes external: for example, attenuation 10 on channel 1 and 1 on channel 2
            // scales the result by 0.1.
            task.Result *= _probeFactor;
        }
        else if (channelConfiguration.CH1Internal
            && !channelConfiguration.CH2Internal)
        {
            // Dividing by 1 / attenuation2 multiplies the result by the channel 2 attenuation
            // alone, since channel 1 is internal.
            task.Result /= _complexProbeFactorChannel2;
        }
        else if (!channelConfiguration.CH1Internal
                 && channelConfiguration.CH2Internal)
        {
            task.Result *= _complexProbeFactorChannel1;
        }

        // Input levels are left unscaled when overflow detection is off or no levels were
        // measured.
        if (task.DeviceConfiguration.DisableOverflowDetection || task.InputLevel is null)
            return true;

        if (!channelConfiguration.CH1Internal)
        {
            // The reported level is divided by the attenuation; for example, 5 with attenuation 10
            // becomes 0.5.
            task.InputLevel.VRmsChannel1 /= AttenuationChannel1;
        }

        if (!channelConfiguration.CH2Internal)
        {
            task.InputLevel.VRmsChannel2 /= AttenuationChannel2;
        }

        return true;
    }

    #endregion

    #region Private Methods

    private void UpdateProbeFactor()
    {
        _probeFactor = _complexProbeFactorChannel1 / _complexProbeFactorChannel2;
    }

    #endregion
}
