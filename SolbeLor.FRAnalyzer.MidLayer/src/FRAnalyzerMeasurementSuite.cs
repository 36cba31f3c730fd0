/*
 * Runs frequency sweeps for the analyzer and collects one complex result per frequency point from
 * each measurement task. It turns off automatic error handling and returns empty calibration and
 * processor lists. It clones itself by building a new suite on the same task handler with a copied
 * device configuration and source mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Numerics;

using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.FRAnalyzer.MidLayer {

  /// <summary>
  /// Class defining a measurement over an interval of multiple frequency points. This implementation is for a voltage
  /// voltage receiver.
  /// This type is not thread-safe.
  /// </summary>
  public class FRAnalyzerMeasurementSuite : MeasurementSuiteBase<FRAnalyzerDeviceConfiguration, Complex> {

    public FRAnalyzerMeasurementSuite(MeasurementTaskHandler measurementTaskHandler)
      : base(measurementTaskHandler) {
      AutoHandleErrors = false;
    }

    public override Dictionary<double, Complex> GetComplexResults() {
      // ToDictionary builds a new dictionary, so callers can change it without touching Results.
      return Results.ToDictionary(x => x.Key, x => x.Value);
    }

    /// <summary>
    /// Returns the device option.
    /// </summary>
    public int DeviceOption {
      get {
        // Throws NotSupportedException when the handler is not the FRAnalyzer-specific type,
        // because only that type exposes the option.
        if (!(MeasurementTaskHandler is FRAnalyzerMeasurementTaskHandler taskHandler))
          throw new NotSupportedException();

        return taskHandler.DeviceOption;
      }
    }

    protected override Complex GetResult(MeasurementTask task) {
      return task.Result;
    }

    protected override MeasurementSuiteBase<FRAnalyzerDeviceConfiguration, Complex> CreateClonedSuite() {
      // The as cast yields null if the handler is not a MeasurementTaskHandler. The configuration
      // is cloned so the copy gets its own instance.
      return new FRAnalyzerMeasurementSuite(MeasurementTaskHandler as MeasurementTaskHandler) {
        DeviceConfiguration = (FRAnalyzerDeviceConfiguration) DeviceConfiguration.Clone(),
        SourceMode = SourceMode
      };
    }

    protected override ObservableCollection<ICalibration> PrepareCalibrations() {
      return new();
    }

    protected override List<ITaskProcessor> PreparePreProcessors() {
      return new();
    }

    protected override List<ITaskProcessor> PreparePostProcessors() {
      return new();
    }

    protected override FRAnalyzerDeviceConfiguration CreateDefaultDeviceConfiguration() {
      return new FRAnalyzerDeviceConfiguration();
    }
  }
}
