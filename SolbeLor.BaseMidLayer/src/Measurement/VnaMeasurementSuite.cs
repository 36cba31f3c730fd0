using System.Collections.ObjectModel;
using System.Numerics;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.BaseMidLayer.Measurement;

/// <summary>
/// Measurement suite of the vector network analysis devices (Bode 100, Bode 500, FRAnalyzer) for
/// one measurement mode. The results are the measured tasks, so every view of a point (gain/phase,
/// impedance, admittance, reflection, input level) is at hand.
/// </summary>
/// <typeparam name="TDeviceConfiguration">Device configuration of the device family</typeparam>
public class VnaMeasurementSuite<TDeviceConfiguration> : MeasurementSuiteBase<TDeviceConfiguration, MeasurementTask>, IInternalMeasurementSuite
   where TDeviceConfiguration : DeviceConfigurationBase, new()
{
   /// <summary>
   /// Creates a suite for <paramref name="mode"/> with the mode's default settings.
   /// </summary>
   public VnaMeasurementSuite(IMeasurementTaskHandler measurementTaskHandler, MeasurementMode mode)
      : base(measurementTaskHandler)
   {
      UpdateMeasurementMode(mode);
      ModeConfigurator<TDeviceConfiguration>.ConfigureMode(this, mode);
   }

   /// <summary>
   /// Switches to <paramref name="mode"/>; with <paramref name="keepSettings"/> false the mode's
   /// default settings are applied as well.
   /// </summary>
   public void ChangeMeasurementMode(MeasurementMode mode, bool keepSettings)
   {
      UpdateMeasurementMode(mode);
      ModeConfigurator<TDeviceConfiguration>.ConfigureMode(this, mode, keepSettings);
   }

   public override Dictionary<double, Complex> GetComplexResults() => Results.ToDictionary(x => x.Key, x => x.Value.Result);

   protected override MeasurementTask GetResult(MeasurementTask task) => task;

   protected override MeasurementSuiteBase<TDeviceConfiguration, MeasurementTask> CreateClonedSuite() =>
      new VnaMeasurementSuite<TDeviceConfiguration>(MeasurementTaskHandler, MeasurementMode)
      {
         DeviceConfiguration = (TDeviceConfiguration)DeviceConfiguration.Clone(),
         SourceMode = SourceMode
      };

   /// <summary>
   /// The device calibration comes first, then the internal calibration of devices that have
   /// one; user calibrations are added behind them.
   /// </summary>
   protected override ObservableCollection<ICalibration> PrepareCalibrations()
   {
      var calibrations = new ObservableCollection<ICalibration>();
      if (MeasurementTaskHandler is MeasurementTaskHandler handler)
      {
         if (handler.DeviceCalibration is not null)
            calibrations.Add(handler.DeviceCalibration);
         if (handler.InternalCalibration is not null)
            calibrations.Add(handler.InternalCalibration);
      }

      return calibrations;
   }

   protected override List<ITaskProcessor> PreparePreProcessors() => new();

   protected override List<ITaskProcessor> PreparePostProcessors() => new();

   protected override TDeviceConfiguration CreateDefaultDeviceConfiguration() => new();
}
