using System.Collections.Generic;

using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.FRAnalyzer.MidLayer {
  /// <summary>
  /// Frequency configuration of the FRAnalyzer device.
  /// </summary>
  internal class FRAnalyzerFrequencyConfiguration : FrequencyConfiguration {
    /// <summary>
    /// Get or set the intermediate frequency.
    /// </summary>
    public override double IntermediateFrequency { get; protected set; } = CommonDefinitions.DefaultIntermediateFrequency;

    public override double SwitchoverFrequency { get; protected set; } = CommonDefinitions.DefaultSwitchoverFrequency;

    /// <summary>
    /// Default timings are 95, 10 and 1050; the units come from the base class.
    /// </summary>
    internal override int HardwareSettlingTime { get; set; } = 95;

    internal override int DetectorTime { get; set; } = 10;

    internal override int DetectorMeasurementInterval { get; set; } = 1050;

    /// <summary>
    /// Initializes a new instance of the FRAnalyzerFrequencyConfiguration class.
    /// </summary>
    public FRAnalyzerFrequencyConfiguration(IReadOnlyDeviceConfiguration setup, IEnumerable<ISamplesProcessor> filters, double fSAdc)
      : base(setup, filters, fSAdc, null) { }
  }
}
