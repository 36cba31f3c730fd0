using System.Collections.Generic;

using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.FRAnalyzer.MidLayer {
  /// <summary>
  /// Configuration object containing a set of parameters to determine the output level and the receiver bandwidth.
  /// </summary>
  public class FRAnalyzerDeviceConfiguration : DeviceConfigurationBase {
    /// <summary>
    /// DDS power defaults to on, so a new configuration drives the source unless it is switched
    /// off.
    /// </summary>
    private bool ddsPowerOn = true;

    /// <summary>
    /// Gets or sets a value indicating whether the DDS power is set to on (true) or off (false)
    /// </summary>
    /// <value><c>true</c> if the DDS power should be on; otherwise, <c>false</c>.</value>
    public bool DdsPowerOn {
      get => ddsPowerOn;
      set {
        // Setting the same value raises no change notification.
        if (ddsPowerOn == value)
          return;

        ddsPowerOn = value;
        OnPropertyChanged(nameof(DdsPowerOn));
      }
    }

    /// <summary>
    /// Initializes a new instance of the FRAnalyzerDeviceConfiguration class.
    /// </summary>
    public FRAnalyzerDeviceConfiguration() {}

    /// <summary>
    /// Initializes a new instance of the FRAnalyzerDeviceConfiguration class.
    /// </summary>
    public FRAnalyzerDeviceConfiguration(IDictionary<Channel, Termination> channelTermination,
                                         IDictionary<Channel, Attenuation> channelAttenuation)
      : base(channelTermination, channelAttenuation) {}

    /// <summary>
    /// Clones this instance.
    /// </summary>
    /// <param name="frequency">Optional parameter overriding the frequency of the new configuration instance.</param>
    /// <returns>DeviceConfigurationBase.</returns>
    public override IReadOnlyDeviceConfiguration AsReadOnly(double? frequency = null,
                                                            double? sourceLevel = null,
                                                            ReceiverBandwidth? bandwidth = null,
                                                            IReadOnlyDictionary<Channel, Attenuation> attenuation = null) {
      // The null arguments keep this instance's values; only the given ones are overridden in the
      // read-only copy.
      return new FRAnalyzerReadOnlyDeviceConfiguration(this, frequency, sourceLevel, bandwidth, attenuation);
    }

    /// <summary>
    /// Clones this instance.
    /// </summary>
    /// <param name="frequency">Optional parameter overriding the frequency of the new configuration instance.</param>
    /// <returns>DeviceConfigurationBase.</returns>
    public override IDeviceConfiguration Clone(double? frequency = null) {
      // The base clone does not copy DdsPowerOn, so it is copied here; leaving this out would
      // reset clones to power on.
      var clone = (FRAnalyzerDeviceConfiguration) base.Clone(frequency);
      clone.DdsPowerOn = DdsPowerOn;
      return clone;
    }

    protected override IDeviceConfiguration GetNewInstance(IDictionary<Channel, Termination> channelTermination,
                                                           IDictionary<Channel, Attenuation> channelAttenuation) {
      // Lets the base class create clones of this derived type.
      return new FRAnalyzerDeviceConfiguration(channelTermination, channelAttenuation);
    }
  }
}
