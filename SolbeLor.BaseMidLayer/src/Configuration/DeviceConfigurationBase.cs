/*
 * Abstract base for a device's measurement settings: source level, frequency, bandwidth,
 * per-channel termination and attenuation, delays and timing factors. Every setter returns early
 * when the value is unchanged, checks the allowed range where one exists, stores the value and
 * then raises a change notification. All notifications go through OnPropertyChanged into
 * PropertyChangedWithPriority, handing it the handlers subscribed via PropertyChanged. The two
 * channel dictionaries are watched, so replacing an entry is reported as a change of the whole
 * Termination or Attenuation property. Subclasses supply new instances through GetNewInstance,
 * which Clone fills with copies of the scalar settings.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Helper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Specialized;
using System.Linq;

namespace SolbeLor.BaseMidLayer.Configuration
{
  /// <inheritdoc cref="IDeviceConfiguration"/>
  public abstract class DeviceConfigurationBase : IDeviceConfiguration
  {
    /// <inheritdoc />
    public abstract IReadOnlyDeviceConfiguration AsReadOnly(double? frequency = null, double? sourceLevel = null, ReceiverBandwidth? bandwidth = null, IReadOnlyDictionary<Channel, Attenuation>? attenuation = null);
    /// <summary>
    /// Gets the new instance.
    /// </summary>
    /// <param name="channelTermination">The channel termination.</param>
    /// <param name="channelAttenuation">The channel attenuation.</param>
    /// <returns>IDeviceConfiguration.</returns>
    protected abstract IDeviceConfiguration GetNewInstance(IDictionary<Channel, Termination> channelTermination, IDictionary<Channel, Attenuation> channelAttenuation);
    /// <inheritdoc />
    public double SourceLevel
    {
      get { return sourceLevel; }
      set
      {
        // The equality check comes before the range check, so assigning the current value never
        // throws; only a new value of zero or below is rejected.
        if (sourceLevel == value)
          return;

        if (value <= 0)
          throw new ArgumentOutOfRangeException(Exceptions.SourceLevelToSmall);

        sourceLevel = value;
        OnPropertyChanged(nameof(SourceLevel));
      }
    }

    /// <inheritdoc />
    public double Frequency
    {
      get { return frequency; }
      set
      {
        // No range check here; because double NaN never compares equal, assigning NaN raises a
        // notification every time.
        if (frequency == value)
          return;

        frequency = value;
        OnPropertyChanged(nameof(Frequency));
      }
    }

    /// <inheritdoc />
    public ReceiverBandwidth Bandwidth
    {
      get { return bandwidth; }
      set
      {
        if (bandwidth == value)
          return;

        bandwidth = value;
        OnPropertyChanged(nameof(Bandwidth));
      }
    }

    /// <inheritdoc />
    public ObservableDictionary<Channel, Termination> Termination
    {
      get => termination;
      set
      {
        // A reference check, not a content check: assigning a different dictionary with identical
        // entries still swaps the subscriptions and raises a notification.
        if (ReferenceEquals(termination, value))
          return;

        // Unsubscribing first stops the replaced dictionary from raising notifications for this
        // instance after it is gone.
        if (termination != null)
          termination.CollectionChanged -= Termination_OnCollectionChanged;

        termination = value;
        OnPropertyChanged(nameof(Termination));

        // Subscribing after the notification means handlers see the new dictionary before any
        // entry change on it is reported; a null dictionary gets no subscription.
        if (termination != null)
          termination.CollectionChanged += Termination_OnCollectionChanged;
      }
    }

    /// <inheritdoc />
    public ObservableDictionary<Channel, Attenuation> Attenuation
    {
      get => attenuation;
      set
      {
        // Same swap as Termination: reference check, detach from the old dictionary, notify,
        // attach to the new one.
        if (ReferenceEquals(attenuation, value))
          return;

        if (attenuation != null)
          attenuation.CollectionChanged -= Attenuation_OnCollectionChanged;

        attenuation = value;
        OnPropertyChanged(nameof(Attenuation));

        if (attenuation != null)
          attenuation.CollectionChanged += Attenuation_OnCollectionChanged;
      }
    }

    /// <inheritdoc />
    public double DutDelay
    {
      get
      {
        return dutDelay;
      }
      set
      {
        if (dutDelay == value)
          return;

        dutDelay = value;
        OnPropertyChanged(nameof(DutDelay));
      }
    }

    /// <inheritdoc />
    public bool DisableOverflowDetection
    {
      get { return disableOverflowDetection; }
      set
      {
        if (disableOverflowDetection == value)
          return;

        disableOverflowDetection = value;
        OnPropertyChanged(nameof(DisableOverflowDetection));
      }
    }

    /// <inheritdoc />
    public double HardwareSettlingTimeFactor
    {
      get => hardwareSettlingTimeFactor;
      set
      {
        if (hardwareSettlingTimeFactor == value) return;
        // Both bounds are inclusive; a value equal to the minimum or maximum is accepted, and the
        // exception message carries the two bounds.
        if (value < CommonDefinitions.MinimumHardwareSettlingTimeFactor || value > CommonDefinitions.MaximumHardwareSettlingTimeFactor)
          throw new ArgumentOutOfRangeException(string.Format(Exceptions.ValueMustBeBetween, CommonDefinitions.MinimumHardwareSettlingTimeFactor, CommonDefinitions.MaximumHardwareSettlingTimeFactor));

        hardwareSettlingTimeFactor = value;
        OnPropertyChanged(nameof(HardwareSettlingTimeFactor));
      }
    }

    /// <inheritdoc />
    public double FilterPeriods
    {
      get => filterPeriods;
      set
      {
        if (filterPeriods == value) return;
        // Inclusive range check against the filter-period limits.
        if (value < CommonDefinitions.MinimumFilterPeriods || value > CommonDefinitions.MaximumFilterPeriods)
          throw new ArgumentOutOfRangeException(string.Format(Exceptions.ValueMustBeBetween, CommonDefinitions.MinimumFilterPeriods, CommonDefinitions.MaximumFilterPeriods));

        filterPeriods = value;
        OnPropertyChanged(nameof(FilterPeriods));
      }
    }

    /// <inheritdoc />
    public double TransientFactor
    {
      get => transientFactor;
      set
      {
        if (transientFactor == value) return;
        // Inclusive range check against the transient-factor limits.
        if (value < CommonDefinitions.MinimumTransientFactor || value > CommonDefinitions.MaximumTransientFactor)
          throw new ArgumentOutOfRangeException(string.Format(Exceptions.ValueMustBeBetween, CommonDefinitions.MinimumTransientFactor, CommonDefinitions.MaximumTransientFactor));

        transientFactor = value;
        OnPropertyChanged(nameof(TransientFactor));
      }
    }

    /// <inheritdoc/>
    public double DetectorTimeFactor
    {
      get => detectorTimeFactor;
      set
      {
        if (detectorTimeFactor == value) return;
        // Inclusive range check against the detector-time-factor limits.
        if (value < CommonDefinitions.MinimumDetectorTimeFactor || value > CommonDefinitions.MaximumDetectorTimeFactor)
          throw new ArgumentOutOfRangeException(string.Format(Exceptions.ValueMustBeBetween, CommonDefinitions.MinimumDetectorTimeFactor, CommonDefinitions.MaximumDetectorTimeFactor));

        detectorTimeFactor = value;
        OnPropertyChanged(nameof(DetectorTimeFactor));
      }
    }

    /// <inheritdoc />
    public CalibrationMeasurement CalibrationMeasurement
    {
      get => calibrationMeasurement;
      // Only code in the same assembly can set this; outside callers can only read it.
      internal set
      {
        if (calibrationMeasurement == value)
          return;

        calibrationMeasurement = value;
        OnPropertyChanged(nameof(CalibrationMeasurement));
      }
    }

    /// <inheritdoc />
    public CalibrationType? CalibrationType
    {
      get => calibrationType;
      internal set
      {
        // Static object.Equals handles null on either side, so clearing a set calibration type is
        // detected as a change.
        if (Equals(calibrationType, value))
          return;

        calibrationType = value;
        OnPropertyChanged(nameof(CalibrationType));
      }
    }

    /// <summary>
    /// These four factors start from the defaults in CommonDefinitions through field initializers,
    /// which run before either constructor body, so they bypass the range checks and raise no
    /// notification.
    /// </summary>
    private double hardwareSettlingTimeFactor = CommonDefinitions.DefaultHardwareSettlingTimeFactor;
    private double filterPeriods = CommonDefinitions.DefaultFilterPeriods;
    private double transientFactor = CommonDefinitions.DefaultTransientFactor;
    private double detectorTimeFactor = CommonDefinitions.DefaultDetectorTimeFactor;

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceConfigurationBase"/> class.
    /// </summary>
    protected DeviceConfigurationBase()
    {
      // Must be the first statement: the setters below call OnPropertyChanged, which uses this
      // event object and would fail on null.
      PropertyChangedWithPriority = new GlobalPropertyChangedEvent(this, nameof(PropertyChangedWithPriority));
      // Written to the field, so this start value raises no notification and skips the setter's
      // check.
      sourceLevel = 1;
      Frequency = CommonExtensions.kHz(1);
      Bandwidth = ReceiverBandwidth.kHz1;
      // Assigning through the property subscribes to the new dictionary; both channels start at 1
      // MOhm termination and 20 dB attenuation.
      Termination = new ObservableDictionary<Channel, Termination>
      {
        [Channel.CH1] = Enumerations.Termination.Ohm1M,
        [Channel.CH2] = Enumerations.Termination.Ohm1M
      };
      Attenuation = new ObservableDictionary<Channel, Attenuation>
      {
        [Channel.CH1] = Enumerations.Attenuation.dB20,
        [Channel.CH2] = Enumerations.Attenuation.dB20
      };
      DutDelay = 0;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceConfigurationBase"/> class.
    /// </summary>
    /// <param name="channelTermination">The channel termination.</param>
    /// <param name="channelAttenuation">The channel attenuation.</param>
    protected DeviceConfigurationBase(IDictionary<Channel, Termination> channelTermination,
                                      IDictionary<Channel, Attenuation> channelAttenuation)
    {
      PropertyChangedWithPriority = new GlobalPropertyChangedEvent(this, nameof(PropertyChangedWithPriority));
      sourceLevel = 1;
      Frequency = CommonExtensions.kHz(1);
      Bandwidth = ReceiverBandwidth.kHz1;
      // Wraps the caller's entries in new observable dictionaries, so this instance watches its
      // own dictionary objects; Clone arrives here through GetNewInstance.
      Termination = new ObservableDictionary<Channel, Termination>(channelTermination);
      Attenuation = new ObservableDictionary<Channel, Attenuation>(channelAttenuation);
      DutDelay = 0;
    }

    /// <summary>
    /// Applies the measurement mode defaults.
    /// </summary>
    /// <param name="mode">The measurement mode.</param>
    public virtual void ApplyDefaults(MeasurementMode mode)
    {
      // Modes carrying ImpedanceMeasurementModeAttribute get the Hz300 bandwidth; all other modes
      // get kHz1.
      var impedance = mode.HasAttribute<ImpedanceMeasurementModeAttribute>();
      Bandwidth = impedance ? ReceiverBandwidth.Hz300 : ReceiverBandwidth.kHz1;
      DutDelay = 0;
      SourceLevel = 0d.ToVpp();

      // Modes not listed here keep their current per-channel settings. For ImpedanceOnePort both
      // channels become 10 dB and 1 MOhm; the first case group differs from the last only in
      // terminating CH2 with 50 Ohm. Each entry change the dictionaries report raises another
      // notification.
      switch (mode)
      {
        case MeasurementMode.GainPhaseInternal:
        case MeasurementMode.ImpedanceShuntThru:
        case MeasurementMode.ImpedanceSeriesThru:
          Attenuation[Channel.CH1] = Enumerations.Attenuation.dB20;
          Attenuation[Channel.CH2] = Enumerations.Attenuation.dB20;
          Termination[Channel.CH1] = Enumerations.Termination.Ohm1M;
          Termination[Channel.CH2] = Enumerations.Termination.Ohm50;
          break;
        case MeasurementMode.ImpedanceOnePort:
          Attenuation[Channel.CH1] = Enumerations.Attenuation.dB10;
          Attenuation[Channel.CH2] = Enumerations.Attenuation.dB10;
          Termination[Channel.CH1] = Enumerations.Termination.Ohm1M;
          Termination[Channel.CH2] = Enumerations.Termination.Ohm1M;
          break;
        case MeasurementMode.GainPhase:
        case MeasurementMode.ImpedanceVoltageCurrentGain:
        case MeasurementMode.ImpedanceExternalCoupler:
          Attenuation[Channel.CH1] = Enumerations.Attenuation.dB20;
          Attenuation[Channel.CH2] = Enumerations.Attenuation.dB20;
          Termination[Channel.CH1] = Enumerations.Termination.Ohm1M;
          Termination[Channel.CH2] = Enumerations.Termination.Ohm1M;
          break;
      }
    }

    /// <summary>
    /// Clones this instance of <see cref="IDeviceConfiguration"/>.
    /// </summary>
    /// <param name="frequency">The frequency.</param>
    /// <returns>A new instance of <see cref="IDeviceConfiguration"/> as clone.</returns>
    public virtual IDeviceConfiguration Clone(double? frequency = null)
    {
      // The cast throws InvalidCastException if a subclass returns an IDeviceConfiguration that
      // does not derive from this class.
      var configuration = (DeviceConfigurationBase)GetNewInstance(Termination, Attenuation);
      // The values go through the clone's setters, so range checks and notifications run on the
      // new instance. DisableOverflowDetection, CalibrationMeasurement and CalibrationType are not
      // copied and keep the clone's own values.
      configuration.SourceLevel = sourceLevel;
      // Clone(5000) gives the copy a frequency of 5000; Clone() keeps this instance's frequency.
      configuration.Frequency = frequency ?? Frequency;
      configuration.Bandwidth = Bandwidth;
      configuration.DutDelay = DutDelay;
      configuration.HardwareSettlingTimeFactor = hardwareSettlingTimeFactor;
      configuration.FilterPeriods = FilterPeriods;
      configuration.TransientFactor = TransientFactor;
      configuration.DetectorTimeFactor = detectorTimeFactor;

      return configuration;
    }

    /// <summary>
    /// Occurs when a property value changed with priority handling.
    /// </summary>
    public GlobalPropertyChangedEvent PropertyChangedWithPriority { get; }

    /// <inheritdoc />
    public event PropertyChangedEventHandler PropertyChanged
    {
      add
      {
        // Delegate equality keeps the same handler from being added twice, so a repeated
        // subscription does not lead to duplicate calls.
        if (propertyChanged == null || !propertyChanged.GetInvocationList().Contains(value))
          propertyChanged += value;
      }
      remove => propertyChanged -= value;
    }

    /// <summary>
    /// Called when a property changed.
    /// </summary>
    /// <param name="name">The name of the property.</param>
    public virtual void OnPropertyChanged([CallerMemberName] string name = null)
    {
      // Passes the handlers gathered by the PropertyChanged accessors; PropertyChangedWithPriority
      // decides how they are invoked.
      PropertyChangedWithPriority.Raise(this, name, propertyChanged);
    }

    /// <summary>
    /// Sets the field and raises the change of the calling property when the value differs.
    /// </summary>
    /// <returns>True when the value changed.</returns>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
      // EqualityComparer default handles null and value types without boxing; on equal values it
      // returns false and raises nothing. CallerMemberName supplies the calling property's name
      // when none is given.
      if (EqualityComparer<T>.Default.Equals(field, value))
        return false;

      field = value;
      OnPropertyChanged(name);
      return true;
    }

    /// <summary>
    /// The event arguments are ignored: listeners learn that the termination dictionary changed,
    /// not which channel changed.
    /// </summary>
    private void Termination_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
    {
      OnPropertyChanged(nameof(Termination));
    }

    /// <summary>
    /// As with termination, any reported change in the attenuation dictionary is raised as a change
    /// of the whole Attenuation property.
    /// </summary>
    private void Attenuation_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
    {
      OnPropertyChanged(nameof(Attenuation));
    }

    private double sourceLevel;
    private double frequency;
    private ReceiverBandwidth bandwidth;
    private ObservableDictionary<Channel, Termination> termination;
    private ObservableDictionary<Channel, Attenuation> attenuation;
    private double dutDelay;
    private bool disableOverflowDetection;
    private CalibrationMeasurement calibrationMeasurement;
    private CalibrationType? calibrationType;
    /// <summary>
    /// Backing delegate for the PropertyChanged accessors; it stays null until a first handler is
    /// added.
    /// </summary>
    private PropertyChangedEventHandler propertyChanged;
  }
}
