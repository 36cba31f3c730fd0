/*
 * Runs the calibration steps of a measurement device and keeps their results in a memory mapping,
 * which can later be written to the device flash or to a file. Each step configures the shared
 * measurement suite and edits command definitions through the handler's SettingsOverruling
 * callback. It then runs the suite synchronously and turns the results into deviations that it
 * stores in the mapping. Because the handler, the suite and the mapping are shared, steps run one
 * after another, and each reconfigures the suite before it executes. Derived classes supply the
 * suite, the mapping, the nominal values and the device-specific measurements. The step methods
 * implemented here that run the suite report success, or a caught failure, through
 * CalibrationPerformed.
 */
using SolbeLor.BaseCalibrator.Collections;
using SolbeLor.BaseCalibrator.MemoryMapping;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.BaseMidLayer.SamplesProcessors;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace SolbeLor.BaseCalibrator;

/// <summary>
/// Generic over configuration, mapping, task, handler and suite types so the same steps work with
/// each derived device's own types; TDeviceConfiguration needs a parameterless constructor for
/// CreateDeviceConfiguration.
/// </summary>
internal abstract class DeviceCalibratorBase<TDeviceConfiguration, TMemoryMapping, TMeasurementTask, TMeasurementTaskHandler, TMeasurementSuite, TResult> : Interfaces.IDeviceCalibrator<TMemoryMapping>, INotifyPropertyChanged, IDisposable
  where TDeviceConfiguration : class, IDeviceConfiguration, new()
  where TMemoryMapping : MemoryMappingBase
  where TMeasurementTask : MeasurementTask, new()
  where TMeasurementTaskHandler : MeasurementTaskHandler<TMeasurementTask>
  where TMeasurementSuite : MeasurementSuiteBase<TDeviceConfiguration, TResult>
{
  /// <summary>
  /// Divisor that MeasureOffset applies to the sample means: 65536 = 2^16.
  /// </summary>
  private const double TwoPow16 = 65536.0;

  /// <summary>
  /// Source name used by the routine logs and by RunStep; the other catch blocks log under the
  /// class name instead.
  /// </summary>
  protected const string LogSource = "DeviceCalibrator";

  /// <summary>
  /// Reference factors per algorithm, created on the first PerformCalculateConversionFactor call
  /// and replaced on each later call for the same algorithm; PerformCalculateFrequencyResponseValue
  /// divides by them.
  /// </summary>
  private Dictionary<MeasurementAlgorithm, ((double Channel1, double Channel2) External, (double Channel1, double Channel2) Internal)> referenceConversionFactors;

  /// <summary>
  /// Copy of the handler's samples processors, taken by InitializeFiltersCalculateConversionFactor
  /// and put back by CleanUpFiltersForCalculateConversionFactor.
  /// </summary>
  private List<ISamplesProcessor> backupFilters;

  /// <summary>
  /// Frequency at or below which PerformCalculateFrequencyResponseValue picks UseSMax; above it
  /// UseMMax is used. Set once in the constructor.
  /// </summary>
  private double switchoverFrequency;

  private TMeasurementSuite suite;

  private TMemoryMapping memoryMapping;

  private TMeasurementTaskHandler measurementTaskHandler;

  /// <summary>
  /// The control voltages, nominal values and attenuations below are set by derived classes through
  /// the protected properties and feed the source and attenuator calculations.
  /// </summary>
  private double maxPowerControlVoltage;

  private double minPowerControlVoltage;

  private double controlVoltageNominal;

  private double ddsReferenceVoltageNominal;

  private double powerNominal;

  private double inputAttenuatorNominalAttenuation;

  private double attenuatorNominalAttenuation;

  private double sourceAttenuator5dBNominalAttenuation;

  private double sourceAttenuator10dBNominalAttenuation;

  private double sourceAttenuator20dBNominalAttenuation;

  /// <summary>
  /// Device-specific measurements returning complex deviations keyed by frequency; the direct path
  /// and input attenuator calibrations treat a null result as a failure.
  /// </summary>
  protected abstract Dictionary<double, Complex> MeasureDirectPathAttenuator(Channel channel);

  protected abstract Dictionary<double, Complex> MeasureInputAttenuator(Channel channel, bool internalPath = false);

  /// <summary>
  /// MeasureCorrectedGainPhase is the shared helper that combines MeasureGainPhaseCalibration with
  /// adapter correction and delay removal.
  /// </summary>
  public abstract void PerformGainPhaseCalibration(bool optimizeDelay = false, Func<double, Complex> calibrationAdapterCorrection = null);

  protected abstract Dictionary<double, Complex> MeasureGainPhaseCalibration(bool internalRef = false);

  protected List<ISamplesProcessor> BackupFilters
  {
    get => backupFilters;
    set
    {
      // Static Equals compares by reference or the type's Equals, so assigning the same list
      // raises no PropertyChanged.
      if (Equals(backupFilters, value)) 
        return;
      backupFilters = value;
      OnPropertyChanged();
    }
  }

  protected DeviceCalibratorBase(TMeasurementTaskHandler handler)
  {
    // Engine and the handler are stored first because the switchover query below goes through
    // MeasurementTaskHandler.
    Engine = handler.Engine;
    MeasurementTaskHandler = handler;
    // Blocks until the handler returns the switchover frequency for a fresh default configuration.
    // Suite and MemoryMapping are not assigned here, and the steps dereference both, so a derived
    // constructor must set them through their protected setters before any step runs.
    SwitchoverFrequency = AsyncPump.Run(() => MeasurementTaskHandler.GetSwitchoverFrequencyAsync(CreateDeviceConfiguration().AsReadOnly()));
  }

  /// <summary>
  /// Static so the constructor can build a default configuration before the instance is complete;
  /// it relies on the new() constraint.
  /// </summary>
  public static TDeviceConfiguration CreateDeviceConfiguration()
  {
    return new();
  }

  public double SwitchoverFrequency
  {
    get => switchoverFrequency;
    protected set
    {
      if (switchoverFrequency == value) return;
      switchoverFrequency = value;
      OnPropertyChanged();
    }
  }

  public void DisposeCalibrator()
  {
    async Task DisposeCalibratorInternalAsync()
    {
      await MeasurementTaskHandler.ShutDownAsync().ConfigureAwait(false);
    }

    // Runs the handler shutdown on the thread pool and blocks until it ends, so the awaits inside
    // do not depend on the caller's synchronization context; a shutdown exception comes back
    // wrapped in an AggregateException from Wait.
    Task.Run(async () => await DisposeCalibratorInternalAsync()).Wait();
  }

  /// <summary>
  /// Unlike ReadFlashDataFromDevice and WriteFlashDataToDevice below, ReadFlash and WriteFlash
  /// discard the result, raise no PropertyChanged and do not reload the handler's
  /// DeviceCalibration.
  /// </summary>
  public void ReadFlash()
  {
    MemoryMapping.ReadMemoryFromDevice();
  }

  public void WriteFlash()
  {
    MemoryMapping.WriteMemoryToDevice();
  }

  /// <summary>
  /// Virtual, unlike WriteMemoryToFile, so a derived calibrator can change how the file is written.
  /// </summary>
  public virtual void WriteFile(string fileName)
  {
    MemoryMapping.WriteToFile(fileName);
  }

  #region Events

  /// <summary>
  /// CalibrationPerformed carries the outcome of a step: success with the changed flash addresses,
  /// or null for measurement-only steps, or failure with the exception. The other events carry the
  /// new values of a single step.
  /// </summary>
  public event EventHandler<FlashCalibrationDoneEventArgs> CalibrationPerformed;
  public event EventHandler<FlashCalibrationPerformedEventArgs<double>> ClockFrequencyCalibrationPerformed;
  public event EventHandler<FlashCalibrationPerformedEventArgs<double>> SourceAttenuatorCalibrationPerformed;
  public event EventHandler<FlashCalibrationPerformedEventArgs<double>> SourcePowerCalibrationPerformed;
  public event EventHandler<FlashCalibrationPerformedEventArgs<double>> DdsReferenceCalibrationPerformed;
  public event EventHandler<FlashCalibrationPerformedEventArgs<double>> OffsetCalibrationPerformed;
  public event EventHandler<FlashCalibrationPerformedEventArgs<GainPhaseMemoryCollection<Attenuator>>> AttenuatorCalibrationPerformed;
  public event EventHandler<FlashCalibrationPerformedEventArgs<GainPhaseMemoryCollection<double>>> InputAttenuatorCalibrationPerformed;
  public event EventHandler<FlashCalibrationPerformedEventArgs<GainPhaseMemoryCollection<double>>> DirectPathAttenuatorCalibrationPerformed;
  public event EventHandler<FlashCalibrationPerformedEventArgs<GainPhaseMemoryCollection<double>>> GainPhaseCalibrationPerformed;
  public event EventHandler<FlashCalibrationPerformedEventArgs<ObservableDictionary<double, Complex>>> ImpedanceExternalCalibrationPerformed;
  public event EventHandler<FlashCalibrationPerformedEventArgs<GainPhaseMemoryCollection<double>>> GainPhaseInternalCalibrationPerformed;

  /// <summary>
  /// C# events can only be raised inside the declaring class, so these helpers let derived classes
  /// raise the events they need.
  /// </summary>
  protected void OnCalibrationPerformed(object sender, FlashCalibrationDoneEventArgs args)
  {
    CalibrationPerformed?.Invoke(sender, args);
  }

  protected void OnGainPhaseCalibrationPerformed(object sender, FlashCalibrationPerformedEventArgs<GainPhaseMemoryCollection<double>> args)
  {
    GainPhaseCalibrationPerformed?.Invoke(sender, args);
  }

  protected void OnImpedanceExternalCalibrationPerformed(object sender, FlashCalibrationPerformedEventArgs<ObservableDictionary<double, Complex>> args)
  {
    ImpedanceExternalCalibrationPerformed?.Invoke(sender, args);
  }

  protected void OnGainPhaseInternalCalibrationPerformed(object sender, FlashCalibrationPerformedEventArgs<GainPhaseMemoryCollection<double>> args)
  {
    GainPhaseInternalCalibrationPerformed?.Invoke(sender, args);
  }

  #endregion Events

  /// <summary>
  /// Drives the source in continuous-wave mode at the requested frequency and level and returns the
  /// frequency the command definition actually carried, which can differ from the request; a return
  /// of 0 means the run failed.
  /// </summary>
  public virtual double PerformDDSClockFrequencyMeasurement(double frequency, double voltage)
  {
    try
    {
      Suite.DeviceConfiguration.SourceLevel = voltage;
      Suite.SourceMode = SourceMode.ContinuousWaveMode;
      Suite.ConfigureSweep(new FrequencySweepSettings(frequency));
      // Starts with the requested value, so if the callback never sees a definition the request is
      // returned unchanged.
      var actualFrequency = frequency;
      // The callback records the source frequency of every definition it receives, so the last one
      // it sees is returned.
      MeasurementTaskHandler.DeviceCalibratorSettings.SettingsOverruling =
        (ICommandDefinition definition) =>
          {
            if (definition is null) return;
            actualFrequency = definition.SourceDeviceFrequency;
          };
      LogSuiteConfiguration(nameof(PerformDDSClockFrequencyMeasurement) + " (#1)");
      // The run is synchronous, so actualFrequency already holds its final value when it is
      // returned below.
      if (!Suite.Execute(ExecutionMode.Synchronous))
        throw new InvalidOperationException($"Execute Suite returned false!");
      // A measurement-only step: success is reported without changed flash addresses.
      CalibrationPerformed?.Invoke(
            this,
            new FlashCalibrationDoneEventArgs(
              true,
              null,
              null)
        );
      return actualFrequency;
    }
    catch (InvalidOperationException e)
    {
      Log.Write(() => $"{e.Message}", nameof(DeviceCalibratorBase<TDeviceConfiguration, TMemoryMapping, TMeasurementTask, TMeasurementTaskHandler, TMeasurementSuite, TResult>), LogLevel.Error, this, e);
      CalibrationPerformed?.Invoke(this, new FlashCalibrationDoneEventArgs(false, null, e));
      // Only InvalidOperationException is caught here, and it yields 0.
      return 0;
    }
  }

  /// <summary>
  /// Rounds deviations to whole units with halves away from zero: 2.5 becomes 3 and -2.5 becomes
  /// -3.
  /// </summary>
  public virtual void PerformClockFrequencyCalibration(
    double actualFrequency,
    double measuredFrequency,
    double? adcDeviation)
  {
    PerformClockFrequencyCalibration(
      actualFrequency,
      measuredFrequency,
      deviation => Math.Round(deviation, MidpointRounding.AwayFromZero),
      adcDeviation);
  }

  public virtual void PerformSourceAttenuatorCalibration(double frequency = 1000)
  {
    // The watchdog is cancelled either by the result handler after four results or by the hardware
    // timeout, whichever comes first; the wait below ends on either.
    using var watchDog = new CancellationTokenSource();
    EventHandler<EventArgs<BaseMidLayer.Measurement.MeasurementTask>> onNewResultAvailable = null;
    try
    {
      Suite.ConfigureSweep(new FrequencySweepSettings(frequency));
      watchDog.CancelAfter(CommonDefinitions.HardwareTimeout);
      // Holds the channel 1 value of the last sample of each result, in arrival order; index 0 is
      // read as the setting-0 run and indices 1, 2 and 3 as settings 1, 2 and 4.
      List<Complex> meas = new(4);
      onNewResultAvailable = (_, e) =>
        {
          var samples = e.Value.ComplexSamples;
          // Only the final sample of each result is kept, indexed from the end.
          var lastSample = samples[^1];

          Complex result = new(lastSample.Channel1Real, lastSample.Channel1Imag);
          meas.Add(result);

          // Four results mean every run is in; cancelling releases the wait below.
          if (meas.Count >= 4)
          {
            watchDog.Cancel();
          }
        };
      Suite.NewResultAvailable += onNewResultAvailable;
      // Each run fixes the DAC level at 1800 and changes only SourceAttenuator, so the four
      // results differ only by the source attenuator setting. Each step assigns a fresh callback
      // that replaces the previous one.
      MeasurementTaskHandler.DeviceCalibratorSettings.SettingsOverruling =
        (ICommandDefinition definition) =>
          {
            if (definition is null) return;
            definition.SourceDdsDacSignalLevel = 1800;
            definition.SourceAttenuator = 0;
            LogCommandDefinition(nameof(PerformSourceAttenuatorCalibration) + " (#1!)", definition);
          };
      LogSuiteConfiguration(nameof(PerformSourceAttenuatorCalibration) + " (#1)");
      if (!Suite.Execute(ExecutionMode.Synchronous))
        throw new InvalidOperationException($"Execute Suite returned false!");
      MeasurementTaskHandler.DeviceCalibratorSettings.SettingsOverruling =
        (ICommandDefinition definition) =>
          {
            if (definition is null) return;
            definition.SourceAttenuator = 1;
            definition.SourceDdsDacSignalLevel = 1800;
            LogCommandDefinition(nameof(PerformSourceAttenuatorCalibration) + " (#2!)", definition);
          };
      LogSuiteConfiguration(nameof(PerformSourceAttenuatorCalibration) + " (#2)");
      if (!Suite.Execute(ExecutionMode.Synchronous))
        throw new InvalidOperationException($"Execute Suite returned false!");
      MeasurementTaskHandler.DeviceCalibratorSettings.SettingsOverruling =
        (ICommandDefinition definition) =>
          {
            if (definition is null) return;
            LogCommandDefinition(nameof(PerformSourceAttenuatorCalibration) + " (#3!)", definition);
            definition.SourceDdsDacSignalLevel = 1800;
            definition.SourceAttenuator = 2;
          };
      LogSuiteConfiguration(nameof(PerformSourceAttenuatorCalibration) + " (#3)");
      if (!Suite.Execute(ExecutionMode.Synchronous))
        throw new InvalidOperationException($"Execute Suite returned false!");
      MeasurementTaskHandler.DeviceCalibratorSettings.SettingsOverruling =
        (ICommandDefinition definition) =>
          {
            if (definition is null) return;
            definition.SourceDdsDacSignalLevel = 1800;
            LogCommandDefinition(nameof(PerformSourceAttenuatorCalibration) + " (#4!)", definition);
            definition.SourceAttenuator = 4;
          };
      LogSuiteConfiguration(nameof(PerformSourceAttenuatorCalibration) + " (#4)");
      if (!Suite.Execute(ExecutionMode.Synchronous))
        throw new InvalidOperationException($"Execute Suite returned false!");
      // Blocks until four results have arrived or the hardware timeout has elapsed.
      watchDog.Token.WaitHandle.WaitOne();
      var ref5sim0 = meas[0].Magnitude;
      var att0_5sim = meas[1].Magnitude;
      var att0_10sim = meas[2].Magnitude;
      var att0_20sim = meas[3].Magnitude;
      // Each ratio is the unattenuated level over an attenuated one, so a larger attenuation gives
      // a larger decibel value.
      var full5DeviationDecibel = (ref5sim0 / att0_5sim).ToDB();
      var full10DeviationDecibel = (ref5sim0 / att0_10sim).ToDB();
      var full20DeviationDecibel = (ref5sim0 / att0_20sim).ToDB();
      // Only the deviation from nominal is stored: a measured 5.2 dB against a nominal 5 dB gives
      // 0.2 dB.
      var oneDb5DeviationDecibel = full5DeviationDecibel - SourceAttenuator5dBNominalAttenuation;
      var oneDb10DeviationDecibel = full10DeviationDecibel - SourceAttenuator10dBNominalAttenuation;
      var oneDb20DeviationDecibel = full20DeviationDecibel - SourceAttenuator20dBNominalAttenuation;
      MemoryMapping.SourceAttenuatorDeviation5dB = oneDb5DeviationDecibel;
      MemoryMapping.SourceAttenuatorDeviation10dB = oneDb10DeviationDecibel;
      MemoryMapping.SourceAttenuatorDeviation20dB = oneDb20DeviationDecibel;
      SourceAttenuatorCalibrationPerformed?.Invoke(
        this,
        new FlashCalibrationPerformedEventArgs<double>(
          MemoryMapping.ChangedFlashAddresses,
          MemoryMapping.SourceAttenuatorDeviation5dB,
          MemoryMapping.SourceAttenuatorDeviation10dB,
          MemoryMapping.SourceAttenuatorDeviation20dB));
      CalibrationPerformed?.Invoke(
        this,
        new FlashCalibrationDoneEventArgs(true, MemoryMapping.ChangedFlashAddresses));
    }
    catch (InvalidOperationException e)
    {
      Log.Write(() => $"{e.Message}", nameof(DeviceCalibratorBase<TDeviceConfiguration, TMemoryMapping, TMeasurementTask, TMeasurementTaskHandler, TMeasurementSuite, TResult>), LogLevel.Error, this, e);
      CalibrationPerformed?.Invoke(this, new FlashCalibrationDoneEventArgs(false, null, e));
    }
    finally
    {
      // The handler is detached on every path so later runs cannot append to this list; a second
      // Cancel has no effect.
      if (onNewResultAvailable != null)
        Suite.NewResultAvailable -= onNewResultAvailable;
      watchDog?.Cancel();
    }
  }

  /// <summary>
  /// minPower true drives the DAC with MinPowerControlVoltage and false with
  /// MaxPowerControlVoltage, both in continuous-wave mode; null switches to square-wave mode with a
  /// DAC level of 0.
  /// </summary>
  public virtual void PerformSourcePowerMeasurement(bool? minPower, double frequency = 1000)
  {
    try
    {
      double voltage;
      if (minPower != null)
      {
        voltage = (bool) minPower ? MinPowerControlVoltage : MaxPowerControlVoltage;
        Suite.SourceMode = SourceMode.ContinuousWaveMode;
      }
      else
      {
        voltage = 0;
        Suite.SourceMode = SourceMode.SquarewaveMode;
      }

      Suite.ConfigureSweep(new FrequencySweepSettings(frequency));
      MeasurementTaskHandler.DeviceCalibratorSettings.SettingsOverruling = (ICommandDefinition definition) =>
        {
          if (definition is null) return;
          // The DAC level is the voltage times 1000, rounded with halves away from zero: 1.2345
          // becomes 1235.
          definition.SourceDdsDacSignalLevel = (ushort)Math.Round(voltage * 1000, MidpointRounding.AwayFromZero);
          // Setting 1 is the setting whose run supplies the 5 dB deviation in
          // PerformSourceAttenuatorCalibration, and PerformSourcePowerCalibration adds that
          // nominal 5 dB attenuation and its deviation to its result.
          definition.SourceAttenuator = 1;
          LogCommandDefinition(nameof(PerformSourcePowerMeasurement) + " (#1!)", definition);
        };
      LogSuiteConfiguration(nameof(PerformSourcePowerMeasurement) + " (#1)");
      if (!Suite.Execute(ExecutionMode.Synchronous))
        throw new InvalidOperationException($"Execute Suite returned false!");
      // A measurement-only step: success is reported without changed flash addresses.
      CalibrationPerformed?.Invoke(
        this,
        new FlashCalibrationDoneEventArgs(true, null, null));
    }
    catch (InvalidOperationException e)
    {
      Log.Write(() => $"{e.Message}", nameof(DeviceCalibratorBase<TDeviceConfiguration, TMemoryMapping, TMeasurementTask, TMeasurementTaskHandler, TMeasurementSuite, TResult>), LogLevel.Error, this, e);
      CalibrationPerformed?.Invoke(this, new FlashCalibrationDoneEventArgs(false, null, e));
    }
  }

  /// <summary>
  /// Throws NotSupportedException unless a derived class overrides it.
  /// </summary>
  public virtual void PerformSourcePowerMeasurement(double frequency, double attenuator1, double attenuator2,
    bool isSourceOn = true)
  {
    throw new NotSupportedException();
  }

  /// <summary>
  /// Switches the source on at <paramref name="frequency"/> with <paramref name="sourceLevel"/> in
  /// dBm; the source stays on after the run.
  /// </summary>
  public virtual void PerformSourcePowerMeasurement(double sourceLevel, double frequency = 1000)
  {
    // SetDefaultSuiteSettings stops a running suite, clears earlier results and resets the
    // calibrator settings before this run; RunStep reports the outcome.
    RunStep(nameof(PerformSourcePowerMeasurement), () =>
    {
      SetDefaultSuiteSettings();
      Suite.SourceMode = SourceMode.ContinuousWaveMode;
      // The suite takes its level as a peak-to-peak voltage, so the dBm value is converted with
      // ToVpp.
      Suite.DeviceConfiguration.SourceLevel = sourceLevel.ToVpp();
      Suite.ConfigureSweep(new FrequencySweepSettings(frequency));
      ExecuteForTask(nameof(PerformSourcePowerMeasurement));
    });
  }

  public void PerformSourcePowerCalibration(double minPower, double maxPower)
  {
    try
    {
      // Deviation of source attenuator setting 1 as the mapping currently holds it, whether from
      // PerformSourceAttenuatorCalibration or from a flash or file read.
      var attenuatorCorrectionDecibel = MemoryMapping.SourceAttenuatorDeviation5dB;
      // Amplitude ratio between the two powers: max 10 dBm and min -10 dBm give 10^(20/20) = 10.
      // Equal powers give 1, which makes the divisor below zero.
      var powerRangeFactor = Math.Pow(10, (maxPower - minPower) / 20);
      // Models the output amplitude as proportional to control voltage plus an offset; solving
      // Vmax + o = k(Vmin + o) for o gives this line. With Vmax 1.9, Vmin 0.1 and k 10: o = (1.9 -
      // 1.0) / 9 = 0.1.
      var offsetVoltage = (MaxPowerControlVoltage - powerRangeFactor * MinPowerControlVoltage) /
                          (powerRangeFactor - 1);
      // Power at the nominal control voltage, scaled up from the min power by the same amplitude
      // model and then corrected by the full 5 dB attenuator loss. With min -10 dBm, a nominal
      // voltage of 1.0 and the values above, 20·log10(1.1 / 0.2) ≈ 14.81 dB, giving -10 + 14.81
      // plus the attenuator term.
      var newPower = minPower
                      + 20 * Math.Log10((ControlVoltageNominal + offsetVoltage) / (MinPowerControlVoltage + offsetVoltage))
                      + (SourceAttenuator5dBNominalAttenuation + attenuatorCorrectionDecibel);

      // Offset voltage as a percent deviation from the nominal DDS reference: 0.1 against a
      // nominal 0.1 gives 0 %, and 0.11 gives 10 %.
      MemoryMapping.DdsReferenceDeviation = (offsetVoltage / DdsReferenceVoltageNominal - 1) * 100;
      // Both deviations are stored before the suite runs, so they stay in the mapping even if the
      // run below fails.
      MemoryMapping.SourcePowerDeviation = newPower - PowerNominal;

      SetDefaultSuiteSettings();

      Suite.ConfigureSweep(new FrequencySweepSettings(1000));
      LogSuiteConfiguration(nameof(PerformSourcePowerCalibration) + " (#1)");
      if (!Suite.Execute(ExecutionMode.Synchronous))
        throw new InvalidOperationException($"Execute Suite returned false!");

      SourcePowerCalibrationPerformed?.Invoke(
        this,
        new FlashCalibrationPerformedEventArgs<double>(
          MemoryMapping.ChangedFlashAddresses,
          MemoryMapping.SourcePowerDeviation));
      DdsReferenceCalibrationPerformed?.Invoke(
        this,
        new FlashCalibrationPerformedEventArgs<double>(
          MemoryMapping.ChangedFlashAddresses,
          MemoryMapping.DdsReferenceDeviation));
      CalibrationPerformed?.Invoke(
        this,
        new FlashCalibrationDoneEventArgs(true, MemoryMapping.ChangedFlashAddresses));
    }
    catch (InvalidOperationException e)
    {
      Log.Write(() => $"{e.Message}", nameof(DeviceCalibratorBase<TDeviceConfiguration, TMemoryMapping, TMeasurementTask, TMeasurementTaskHandler, TMeasurementSuite, TResult>), LogLevel.Error, this, e);
      CalibrationPerformed?.Invoke(this, new FlashCalibrationDoneEventArgs(false, null, e));
    }
  }

  /// <summary>
  /// Throws NotSupportedException unless a derived class overrides it.
  /// </summary>
  public virtual (int ch1Offset, int ch2Offset) PerformDetectorOffsetCalibration()
  {
    throw new NotSupportedException();
  }

  /// <summary>
  /// Measures the eight receiver attenuators in a fixed order, AF ones over the AF frequency list
  /// and RF ones over the RF list. Each call writes its own entry in AttenuatorDeviations, so a
  /// failure part-way leaves the earlier entries updated.
  /// </summary>
  public void PerformAttenuatorCalibration(bool internalPath = false)
  {
    try
    {
      MeasureAttenuator(Attenuator.Channel1AFAttenuator1, MemoryMapping.AfAttenuatorCalibrationFrequencies, internalPath);
      MeasureAttenuator(Attenuator.Channel2AFAttenuator1, MemoryMapping.AfAttenuatorCalibrationFrequencies, internalPath);
      MeasureAttenuator(Attenuator.Channel1AFAttenuator2, MemoryMapping.AfAttenuatorCalibrationFrequencies, internalPath);
      MeasureAttenuator(Attenuator.Channel2AFAttenuator2, MemoryMapping.AfAttenuatorCalibrationFrequencies, internalPath);
      MeasureAttenuator(Attenuator.Channel1RFAttenuator1, MemoryMapping.RfAttenuatorCalibrationFrequencies, internalPath);
      MeasureAttenuator(Attenuator.Channel2RFAttenuator1, MemoryMapping.RfAttenuatorCalibrationFrequencies, internalPath);
      MeasureAttenuator(Attenuator.Channel1RFAttenuator2, MemoryMapping.RfAttenuatorCalibrationFrequencies, internalPath);
      MeasureAttenuator(Attenuator.Channel2RFAttenuator2, MemoryMapping.RfAttenuatorCalibrationFrequencies, internalPath);
      AttenuatorCalibrationPerformed?.Invoke(
        this,
        new FlashCalibrationPerformedEventArgs<GainPhaseMemoryCollection<Attenuator>>(
          MemoryMapping.ChangedFlashAddresses,
          MemoryMapping.AttenuatorDeviations));
      CalibrationPerformed?.Invoke(
        this,
        new FlashCalibrationDoneEventArgs(true, MemoryMapping.ChangedFlashAddresses));
    }
    catch (InvalidOperationException e)
    {
      Log.Write(() => $"{e.Message}", nameof(DeviceCalibratorBase<TDeviceConfiguration, TMemoryMapping, TMeasurementTask, TMeasurementTaskHandler, TMeasurementSuite, TResult>), LogLevel.Error, this, e);
      CalibrationPerformed?.Invoke(this, new FlashCalibrationDoneEventArgs(false, null, e));
    }
  }

  protected void PerformClockFrequencyCalibration(
    double actualFrequency,
    double measuredFrequency,
    Func<double, double> rounding,
    double? adcDeviation)
  {
    try
    {
      // The run happens before any value is stored, so a failed run leaves ClockDeviation and
      // AdcClockDeviation unchanged.
      SetDefaultSuiteSettings();

      Suite.ConfigureSweep(new FrequencySweepSettings(1000));
      LogSuiteConfiguration(nameof(PerformClockFrequencyCalibration) + " (#1)");
      if (!Suite.Execute(ExecutionMode.Synchronous))
        throw new InvalidOperationException($"Execute Suite returned false!");

      // Relative deviation in parts per million: actual 1000 Hz and measured 1000.05 Hz give 1e6 ·
      // 0.00005 = 50.
      var clockDeviation = 1e6 * (measuredFrequency / actualFrequency - 1);

      MemoryMapping.ClockDeviation = rounding(clockDeviation);
      // The ADC deviation is scaled by the actual frequency and negated: 0.02 at 1000 Hz gives -20
      // before rounding. Null leaves the stored value untouched.
      if (adcDeviation != null)
        MemoryMapping.AdcClockDeviation = rounding(-1e6 * adcDeviation / actualFrequency ?? 0);

      // The event reports the unrounded clock deviation, while the mapping holds the rounded one.
      ClockFrequencyCalibrationPerformed?.Invoke(
        this,
        new FlashCalibrationPerformedEventArgs<double>(
          MemoryMapping.ChangedFlashAddresses,
          clockDeviation));
      CalibrationPerformed?.Invoke(
        this,
        new FlashCalibrationDoneEventArgs(true, MemoryMapping.ChangedFlashAddresses));
    }
    catch (InvalidOperationException e)
    {
      Log.Write(() => $"{e.Message}", nameof(DeviceCalibratorBase<TDeviceConfiguration, TMemoryMapping, TMeasurementTask, TMeasurementTaskHandler, TMeasurementSuite, TResult>), LogLevel.Error, this, e);
      CalibrationPerformed?.Invoke(this, new FlashCalibrationDoneEventArgs(false, null, e));
    }
  }

  /// <summary>
  /// Per-mode factors for both channels. The base throws, but with the default empty
  /// ConversionFactorModes it is never called.
  /// </summary>
  protected virtual (double channel1, double channel2) CalculateConversionFactor(
    MeasurementMode mode,
    MeasurementAlgorithm alg,
    double levelSource,
    double levelCh1,
    double levelCh2,
    double frequency,
    params double[] sourceOptions)
  {
    throw new NotSupportedException();
  }

  /// <summary>
  /// Empty by default, so both conversion-factor methods leave every factor at 0 unless a derived
  /// class lists modes. The expression body returns a new list on each access.
  /// </summary>
  protected virtual List<MeasurementMode> ConversionFactorModes => [];

  #region Routines

  /// <summary>
  /// Logs the source attenuator, DAC level and RF flag of a definition, plus the detector flag for
  /// USB-chip definitions.
  /// </summary>
  protected virtual void LogCommandDefinition(string prefix, ICommandDefinition commandDefinition)
  {
    Log.Write(() => $"{prefix}: {nameof(commandDefinition.SourceAttenuator)} = {commandDefinition.SourceAttenuator}", LogSource);
    Log.Write(() => $"{prefix}: {nameof(commandDefinition.SourceDdsDacSignalLevel)} = {commandDefinition.SourceDdsDacSignalLevel}", LogSource);
    Log.Write(() => $"{prefix}: {nameof(commandDefinition.MeasureRFSignals)} = {commandDefinition.MeasureRFSignals}", LogSource);
    if (commandDefinition is IUsbChipCommandDefinition usbDef)
    {
      Log.Write(() => $"{prefix}: {nameof(usbDef.MeasureDetectorSignals)} = {usbDef.MeasureDetectorSignals}", LogSource);
    }
  }

  /// <summary>
  /// Logs the current suite before a run: per-channel attenuation and termination, bandwidth, DUT
  /// delay, source level, mode and measurement points.
  /// </summary>
  protected virtual void LogSuiteConfiguration(string prefix)
  {
    var config = Suite.DeviceConfiguration;
    config.Attenuation.ToList().ForEach(a =>
    {
      Log.Write(() => $"{prefix}: {nameof(config.Attenuation)}[{a.Key}] = {a.Value}", LogSource);
    });
    config.Termination.ToList().ForEach(t =>
    {
      Log.Write(() => $"{prefix}: {nameof(config.Termination)}[{t.Key}] = {t.Value}", LogSource);
    });
    Log.Write(() => $"{prefix}: {nameof(config.Bandwidth)} = {config.Bandwidth}", LogSource);
    Log.Write(() => $"{prefix}: {nameof(config.DutDelay)} = {config.DutDelay}", LogSource);
    Log.Write(() => $"{prefix}: {nameof(config.SourceLevel)} = {config.SourceLevel}", LogSource);
    Log.Write(() => $"{prefix}: {nameof(Suite.MeasurementMode)} = {Suite.MeasurementMode}", LogSource);
    {
      var measIndex = 0;
      Suite.MeasurementPoints.ForEach(m => { Log.Write(() => $"{prefix}: {nameof(Suite.MeasurementPoints)}[{measIndex++}] = {m}", LogSource); });
    }
  }

  protected virtual void MeasureAttenuator(
    Attenuator attenuator,
    IList<double> frequencies,
    bool internalPath = false)
  {
    // Receiver attenuator 1 of either range uses the receiver attenuator 1 setting, attenuator 2
    // the receiver attenuator 2 setting. The values are compared, not the names: an aliased value
    // prints any of its names.
    var highAttenuation = attenuator is Attenuator.Channel1AFAttenuator1 or Attenuator.Channel2AFAttenuator1 or Attenuator.Channel1RFAttenuator1 or Attenuator.Channel2RFAttenuator1
      ? Attenuation.dB11
      : Attenuation.Minus20DecibelsReceiverAttenuator2;
    // Channel 1 attenuators measure on channel 1, and all others on channel 2.
    var channel = attenuator is Attenuator.Channel1AFAttenuator1 or Attenuator.Channel1AFAttenuator2 or Attenuator.Channel1RFAttenuator1 or Attenuator.Channel1RFAttenuator2
      ? Channel.Channel1
      : Channel.Channel2;
    // Skips the device calibration so both runs see uncorrected values; this method does not reset
    // the flag.
    MeasurementTaskHandler.DeviceCalibratorSettings.SkipDeviceCalibration = true;
    // Results are sorted by frequency below, so cal[0] belongs to the lowest frequency of this
    // list and cal[1] to the second lowest.
    Suite.ConfigureCustomSweep(frequencies);

    // disable attenuations
    Suite.DeviceConfiguration.Attenuation[Channel.Channel1] = 0;
    Suite.DeviceConfiguration.Attenuation[Channel.Channel2] = 0;

    LogSuiteConfiguration(nameof(MeasureAttenuator) + $"-{attenuator} (#1)");
    if (!Suite.Execute(ExecutionMode.Synchronous))
      throw new InvalidOperationException($"Execute Suite returned false!");
    // Sorting by key pairs the two runs point by point in the Zip below.
    var gain0DB = Suite.GetComplexResults().OrderBy( kv => kv.Key).Select(x => x.Value).ToList();

    // enable attenuation
    Suite.DeviceConfiguration.Attenuation[channel] = highAttenuation;

    LogSuiteConfiguration(nameof(MeasureAttenuator) + $"-{attenuator} (#2)");
    if (!Suite.Execute(ExecutionMode.Synchronous))
      throw new InvalidOperationException($"Execute Suite returned false!");
    var gain20DB = Suite.GetComplexResults().OrderBy( kv => kv.Key).Select(x => x.Value).ToList();

    // Channel 1 keeps attenuated over unattenuated and channel 2 the inverse, as in
    // MeasureInputAttenuator. Zip stops at the shorter list.
    var cal = gain0DB.Zip(gain20DB,
      (gain0dB, gain20dB) => channel == Channel.Channel1 ? gain20dB / gain0dB : gain0dB / gain20dB).ToList();

    // Only the lowest frequency gives the magnitude, divided by the nominal attenuation as a
    // magnitude, so a ratio equal to nominal gives 1.
    var corrMag = cal[0].Magnitude / AttenuatorNominalAttenuation.ToMagnitude();
    // The phase comes from the second lowest frequency, so the list needs at least two points, or
    // the index throws ArgumentOutOfRangeException.
    var corrPhase = cal[1].Phase;

    // One complex entry per attenuator, built from the chosen magnitude and phase.
    this.MemoryMapping.AttenuatorDeviations[attenuator].ComplexValue = Complex.FromPolarCoordinates(corrMag, corrPhase);
  }

  public void PerformDirectPathAttenuatorCalibration()
  {
    try
    {
      var ch1 = MeasureDirectPathAttenuator(Channel.Channel1);
      var ch2 = MeasureDirectPathAttenuator(Channel.Channel2);
      // Both channels are measured before either is stored, so a null result aborts before
      // anything is written.
      if (ch1 == null || ch2 == null)
        throw new InvalidOperationException($"MeasureInputAttenuator returned null!");
      // Every listed frequency must be a key in both results; a missing key throws
      // KeyNotFoundException, which this catch does not handle. Extra keys in the results are
      // ignored.
      foreach (var frequency in MemoryMapping.LinearPathCalibrationFrequencies)
      {
        MemoryMapping.DirectPathAttenuatorDeviationsCh1[frequency].ComplexValue = ch1[frequency];
        MemoryMapping.DirectPathAttenuatorDeviationsCh2[frequency].ComplexValue = ch2[frequency];
      }

      DirectPathAttenuatorCalibrationPerformed?.Invoke(
        this,
        new FlashCalibrationPerformedEventArgs<GainPhaseMemoryCollection<double>>(
          MemoryMapping.ChangedFlashAddresses,
          MemoryMapping.DirectPathAttenuatorDeviationsCh1,
          MemoryMapping.DirectPathAttenuatorDeviationsCh2));
      CalibrationPerformed?.Invoke(
        this,
        new FlashCalibrationDoneEventArgs(true, MemoryMapping.ChangedFlashAddresses));
    }
    catch (InvalidOperationException e)
    {
      Log.Write(() => $"{e.Message}", nameof(DeviceCalibratorBase<TDeviceConfiguration, TMemoryMapping, TMeasurementTask, TMeasurementTaskHandler, TMeasurementSuite, TResult>), LogLevel.Error, this, e);
      CalibrationPerformed?.Invoke(this, new FlashCalibrationDoneEventArgs(false, null, e));
    }
  }

  public void PerformInputAttenuatorCalibration(bool internalPath = false)
  {
    try
    {
      // Both channels use the same path choice, which is passed through to the derived
      // measurement.
      var ch1 = MeasureInputAttenuator(Channel.Channel1, internalPath);
      var ch2 = MeasureInputAttenuator(Channel.Channel2, internalPath);

      if (ch1 == null || ch2 == null)
        throw new InvalidOperationException($"MeasureInputAttenuator returned null!");

      // Only frequencies in the mapping's list are copied; extra result keys are ignored, and a
      // missing one throws KeyNotFoundException past this catch.
      foreach (var frequency in MemoryMapping.InputAttenuatorCalibrationFrequencies)
      {
        MemoryMapping.InputAttenuatorDeviationsCh1[frequency].ComplexValue = ch1[frequency];
        MemoryMapping.InputAttenuatorDeviationsCh2[frequency].ComplexValue = ch2[frequency];
      }

      InputAttenuatorCalibrationPerformed?.Invoke(
        this,
        new FlashCalibrationPerformedEventArgs<GainPhaseMemoryCollection<double>>(
          MemoryMapping.ChangedFlashAddresses,
          MemoryMapping.InputAttenuatorDeviationsCh1,
          MemoryMapping.InputAttenuatorDeviationsCh2));
      CalibrationPerformed?.Invoke(
        this,
        new FlashCalibrationDoneEventArgs(true, MemoryMapping.ChangedFlashAddresses));
    }
    catch (InvalidOperationException e)
    {
      Log.Write(() => $"{e.Message}", nameof(DeviceCalibratorBase<TDeviceConfiguration, TMemoryMapping, TMeasurementTask, TMeasurementTaskHandler, TMeasurementSuite, TResult>), LogLevel.Error, this, e);
      CalibrationPerformed?.Invoke(this, new FlashCalibrationDoneEventArgs(false, null, e));
    }
  }

  /// <summary>
  /// Measures the offsets of both channels with the source off, for the detector, the mixer (RF)
  /// and the audio (AF) path: the mean of the raw samples of one run each, in the steps of 2^16 in
  /// which the device keeps them. The audio offsets are stored as the channel offsets.
  /// </summary>
  /// <returns>The offsets (channel 1, channel 2) of the detector, the mixer and the audio path.</returns>
  public virtual List<Tuple<double, double>> PerformOffsetCalibration()
  {
    try
    {
      // The detector run sets MeasureDetectorSignals only for USB-chip definitions; other
      // definitions keep their path unchanged.
      var detector = MeasureOffset(nameof(PerformOffsetCalibration) + " detector", definition =>
      {
        if (definition is IUsbChipCommandDefinition usbDefinition)
          usbDefinition.MeasureDetectorSignals = true;
      });
      var mixer = MeasureOffset(nameof(PerformOffsetCalibration) + " mixer", definition => definition.MeasureRFSignals = true);
      // Three separate runs, each with its own callback. Only the audio pair is stored; the
      // detector and mixer pairs are only returned.
      var audio = MeasureOffset(nameof(PerformOffsetCalibration) + " audio", definition => definition.MeasureRFSignals = false);
      MemoryMapping.OffsetChannel1 = audio.Item1;
      MemoryMapping.OffsetChannel2 = audio.Item2;
      OffsetCalibrationPerformed?.Invoke(
        this,
        new FlashCalibrationPerformedEventArgs<double>(
          MemoryMapping.ChangedFlashAddresses,
          MemoryMapping.OffsetChannel1,
          MemoryMapping.OffsetChannel2));
      CalibrationPerformed?.Invoke(
        this,
        new FlashCalibrationDoneEventArgs(true, MemoryMapping.ChangedFlashAddresses));
      return [detector, mixer, audio];
    }
    catch (InvalidOperationException e)
    {
      Log.Write(() => $"{e.Message}", nameof(DeviceCalibratorBase<TDeviceConfiguration, TMemoryMapping, TMeasurementTask, TMeasurementTaskHandler, TMeasurementSuite, TResult>), LogLevel.Error, this, e);
      CalibrationPerformed?.Invoke(this, new FlashCalibrationDoneEventArgs(false, null, e));
      // NaN pairs mark a failed calibration and stay distinct from a measured offset of 0.
      return [Tuple.Create(double.NaN, double.NaN), Tuple.Create(double.NaN, double.NaN), Tuple.Create(double.NaN, double.NaN)];
    }
  }

  /// <summary>
  /// One run at 1 kHz with the source DAC at 0 and <paramref name="selectPath"/> applied to the
  /// command definition; the mean of the raw samples of each channel divided by 2^16.
  /// </summary>
  private Tuple<double, double> MeasureOffset(string prefix, Action<ICommandDefinition> selectPath)
  {
    Suite.ConfigureSweep(new FrequencySweepSettings(1000));
    // Replaces any earlier callback. selectPath runs after the DAC level is set, so it can change
    // the definition further.
    MeasurementTaskHandler.DeviceCalibratorSettings.SettingsOverruling = definition =>
    {
      if (definition is null) return;
      definition.SourceDdsDacSignalLevel = 0;
      selectPath(definition);
      LogCommandDefinition(prefix + "!", definition);
    };
    var task = ExecuteForTask(prefix);
    // Passing the requested count takes every requested sample, starting at index 0.
    var samples = ToSamples(task, task.RequestedSamplesCount);
    // amplitude and phase are the tuple names from ToSamples; they hold the raw channel 1 and
    // channel 2 values.
    return Tuple.Create(samples.Average(s => s.amplitude) / TwoPow16, samples.Average(s => s.phase) / TwoPow16);
  }

  /// <summary>
  /// Measures both channels uncorrected at <paramref name="frequency"/>, DC coupled and then AC
  /// coupled (<paramref name="setDirectCoupling"/> switches the coupling). The AC coupling is a
  /// high-pass jωτ/(1 + jωτ), so the ratio r of AC to DC gives its time constant
  /// τ = −1/(ω·Im(1/r)) for each channel.
  /// </summary>
  /// <exception cref="InvalidOperationException">No positive, finite time constant was found.</exception>
  protected Dictionary<Channel, double> MeasureAcInputTime(double frequency, Action<bool> setDirectCoupling)
  {
    // Uncorrected values, together with the removal of the RMS and AC-coupling processors, leave
    // the coupling's own effect in the AC result.
    MeasurementTaskHandler.DeviceCalibratorSettings.SkipDeviceCalibration = true;
    InitializeFiltersCalculateConversionFactor();
    try
    {
      Suite.ConfigureSweep(new FrequencySweepSettings(frequency));
      setDirectCoupling(true);
      // The DC values are read out before the second run, because both runs go through the same
      // suite.
      var dc = ExecuteForTask(nameof(MeasureAcInputTime) + " DC");
      var (dcChannel1, dcChannel2) = (dc.ValueChannel1, dc.ValueChannel2);
      setDirectCoupling(false);
      var ac = ExecuteForTask(nameof(MeasureAcInputTime) + " AC");

      // Uses the frequency the device was actually set to in the AC run. Example: 10 Hz gives ω ≈
      // 62.83; with τ = 0.1 s, Im(1/r) = −1/(ωτ) ≈ −0.159, and −1/(62.83 · −0.159) gives back 0.1
      // s.
      var omega = 2 * Math.PI * ac.Definition.SourceDeviceFrequency;
      var timeConstants = new Dictionary<Channel, double>
      {
        [Channel.Channel1] = -1 / (omega * (dcChannel1 / ac.ValueChannel1).Imaginary),
        [Channel.Channel2] = -1 / (omega * (dcChannel2 / ac.ValueChannel2).Imaginary)
      };
      // A zero imaginary part gives an infinite value and the wrong sign a negative one; either
      // aborts the measurement.
      if (timeConstants.Values.Any(t => !double.IsFinite(t) || t <= 0))
        throw new InvalidOperationException($"No AC coupling found at {frequency} Hz.");
      return timeConstants;
    }
    finally
    {
      // Puts the processor list back even when a run throws.
      CleanUpFiltersForCalculateConversionFactor();
    }
  }

  /// <summary>
  /// Runs a step and reports its end through CalibrationPerformed; a step that fails is logged and
  /// reported with its exception.
  /// </summary>
  protected void RunStep(string step, Action action)
  {
    // Only the listed exception types are reported as failed steps; any other exception propagates
    // to the caller without an event.
    try
    {
      action();
      // Success reports the mapping's changed flash addresses whether or not this step changed
      // any.
      CalibrationPerformed?.Invoke(this, new FlashCalibrationDoneEventArgs(true, MemoryMapping.ChangedFlashAddresses));
    }
    catch (Exception e) when (e is InvalidOperationException or ArgumentException or ArithmeticException or KeyNotFoundException or NotSupportedException)
    {
      Log.Write(() => $"{step}: {e.Message}", LogSource, LogLevel.Error, this, e);
      CalibrationPerformed?.Invoke(this, new FlashCalibrationDoneEventArgs(false, null, e));
    }
  }

  /// <summary>
  /// Gain/phase against the internal or external reference, divided by the values of the
  /// calibration adapter and kept in <paramref name="target"/>; with <paramref name="optimizeDelay"/>
  /// the delay is taken out of the values and returned.
  /// </summary>
  protected double? MeasureCorrectedGainPhase(bool internalRef, bool optimizeDelay, Func<double, Complex> calibrationAdapterCorrection, GainPhaseMemoryCollection<double> target)
  {
    // Dividing by the adapter's value at each frequency takes the adapter out of the result; the
    // dictionary is replaced, not edited.
    var results = MeasureGainPhaseCalibration(internalRef);
    if (calibrationAdapterCorrection != null)
      results = results.ToDictionary(kv => kv.Key, kv => kv.Value / calibrationAdapterCorrection(kv.Key));

    // With optimizeDelay the values are rotated in place before they are copied, so the target
    // holds the delay-free values.
    double? delay = optimizeDelay ? CorrectAndRotateGainPhaseDelay(ref results) : null;
    // Each target entry looks up its own frequency; a frequency missing from the results throws
    // KeyNotFoundException, and extra results are ignored.
    foreach (var entry in target)
      entry.ComplexValue = results[entry.Parameter];
    return delay;
  }

  /// <summary> Runs the suite once; the last task measured </summary>
  protected MeasurementTask ExecuteForTask(string prefix)
  {
    MeasurementTask task = null;
    // The handler keeps overwriting task, so after the run it holds the last result raised.
    EventHandler<EventArgs<BaseMidLayer.Measurement.MeasurementTask>> onNewResultAvailable = (_, e) => task = e.Value;
    Suite.NewResultAvailable += onNewResultAvailable;
    try
    {
      LogSuiteConfiguration(prefix);
      // A run that reports success but raised no result is treated as failed too.
      if (!Suite.Execute(ExecutionMode.Synchronous) || task is null)
        throw new InvalidOperationException($"Execute Suite returned false!");
      return task;
    }
    finally
    {
      // Detaching in finally stops this handler from catching results of later runs.
      Suite.NewResultAvailable -= onNewResultAvailable;
    }
  }

  /// <summary>
  /// Sweeps <paramref name="frequencies"/> (by default the input attenuator frequencies) once
  /// without and once with the attenuator that <paramref name="applyAttenuator"/> switches in on
  /// <paramref name="channel"/>. Channel 1 keeps attenuated / unattenuated, channel 2 the inverse
  /// ratio (the device corrects channel 2 with the reciprocal), each divided by the nominal
  /// attenuation.
  /// </summary>
  protected Dictionary<double, Complex> MeasureInputAttenuator(Channel channel, Action<Channel> applyAttenuator, bool internalPath, IList<double> frequencies = null)
  {
    // Skips the device calibration so both sweeps are uncorrected.
    MeasurementTaskHandler.DeviceCalibratorSettings.SkipDeviceCalibration = true;
    // The internal path measures against the internal reference (channel 1 on the bridge).
    var internalSuite = internalPath ? Suite as IInternalMeasurementSuite : null;
    // A suite without IInternalMeasurementSuite ignores internalPath and measures the normal path.
    internalSuite?.ChangeMeasurementMode(MeasurementMode.GainPhaseInternal, true);
    Dictionary<double, Complex> unattenuated, attenuated;
    try
    {
      // Both channels start unattenuated, so the first sweep is the reference for the second.
      Suite.ConfigureCustomSweep(frequencies ?? MemoryMapping.InputAttenuatorCalibrationFrequencies);
      Suite.DeviceConfiguration.Attenuation[Channel.Channel1] = Attenuation.None;
      Suite.DeviceConfiguration.Attenuation[Channel.Channel2] = Attenuation.None;

      LogSuiteConfiguration(nameof(MeasureInputAttenuator) + $"-{channel} (#1)");
      if (!Suite.Execute(ExecutionMode.Synchronous))
        throw new InvalidOperationException($"Execute Suite returned false!");
      unattenuated = Suite.GetComplexResults();

      // The caller decides how the attenuator is switched in, for example with
      // Apply20DecibelInputAttenuator.
      applyAttenuator(channel);

      LogSuiteConfiguration(nameof(MeasureInputAttenuator) + $"-{channel} (#2)");
      if (!Suite.Execute(ExecutionMode.Synchronous))
        throw new InvalidOperationException($"Execute Suite returned false!");
      attenuated = Suite.GetComplexResults();
    }
    finally
    {
      // Switches back to gain/phase mode even when a run throws.
      internalSuite?.ChangeMeasurementMode(MeasurementMode.GainPhase, true);
    }

    var nominal = InputAttenuatorNominalAttenuation.ToMagnitude();
    // Example for channel 1: unattenuated 1.0, attenuated 0.1 and a nominal magnitude of 0.1 give
    // 1, so no deviation. Every frequency of the first sweep must also be in the second, or the
    // lookup throws KeyNotFoundException.
    return unattenuated.ToDictionary(
      kv => kv.Key,
      kv => (channel == Channel.Channel1 ? attenuated[kv.Key] / kv.Value : kv.Value / attenuated[kv.Key]) / nominal);
  }

  protected virtual double ZeroFrequencyCorrection => 70.0;

  /// <summary>
  /// Matches the Action&lt;Channel&gt; shape that MeasureInputAttenuator takes for applyAttenuator.
  /// </summary>
  protected virtual void Apply20DecibelInputAttenuator(Channel channel)
  {
    Suite.DeviceConfiguration.Attenuation[channel] = Attenuation.Minus20Decibels;
  }

  /// <summary>
  /// Throws NotSupportedException unless a derived class overrides it.
  /// </summary>
  protected virtual void ApplyDirectLinearPathAttenuator(Channel channel)
  {
    throw new NotSupportedException();
  }

  protected static double CorrectAndRotateGainPhaseDelay(
    ref Dictionary<double, Complex> gainPhaseValues)
  {
    // Keys are copied to a sorted list first, so the second loop can write the dictionary while it
    // iterates the list.
    List<double> measPoints = gainPhaseValues.Select(kv => kv.Key).OrderBy(k => k).ToList();
    double sum = 0;
    double sum1 = 0;
    double cumPhase = 0;
    // Starting from 1 makes the first step's phase equal to the first value's own phase.
    Complex lastPhaseVal2 = 1;
    foreach (var f in measPoints)
    {
      var phaseVal2 = gainPhaseValues[f];
      // Dividing by the previous value gives the phase step between neighbouring points, within
      // ±π. Adding up the steps unwraps the phase as long as no step exceeds half a turn.
      var phaseVal = phaseVal2 / lastPhaseVal2;
      cumPhase += phaseVal.Phase;
      lastPhaseVal2 = phaseVal2;
      // Phase in turns times frequency, and frequency squared, are the sums for a least-squares
      // line through the origin.
      sum += cumPhase.ToDegree() / 360.0 * f;
      sum1 += f * f;
    }

    // The negated slope of phase in turns over frequency, which is a delay in seconds. Example: a
    // pure 1 µs delay has −0.1 turns at 100 kHz and −0.2 at 200 kHz, so sum = −1e4 − 4e4 = −5e4
    // and sum1 = 1e10 + 4e10 = 5e10, giving 1e-6. With no points both sums are 0 and the result is
    // NaN.
    var phaseDerivativeSum = -sum / sum1;
    foreach (var f in measPoints)
    {
      var phaseVal = gainPhaseValues[f];
      // Rotating by +2π·f·delay cancels the linear phase: at 100 kHz and 1 µs the shift is 0.2π,
      // undoing the −0.2π of the delay.
      var phaseShift = 2 * Math.PI * f * phaseDerivativeSum;
      phaseVal *= new Complex(Math.Cos(phaseShift), Math.Sin(phaseShift));
      gainPhaseValues[f] = phaseVal;
    }

    // The values are changed in place, and the caller also gets the delay.
    return phaseDerivativeSum;
  }

  /// <summary>
  /// The DC and trigger members below throw NotSupportedException unless a derived class overrides
  /// them.
  /// </summary>
  public virtual void PerformDcCalibration(double frequency, uint nZ)
  {
    throw new NotSupportedException();
  }

  public virtual void PerformDcCalibrationFineAdjustment(double frequency, uint nZ)
  {
    throw new NotSupportedException();
  }

  public virtual ushort MeasureDcCalibrationOffset(double frequency)
  {
    throw new NotSupportedException();
  }

  public virtual ((double Channel1, double Channel2) External, (double Channel1, double Channel2) Internal)
    PerformCalculateConversionFactor(
      MeasurementAlgorithm algorithm,
      double levelSource,
      double levelCh1,
      double levelCh2,
      double frequency,
      params double[] sourceOptions)
  {
    double externalChannel1Correction = 0, externalChannel2Correction = 0, internalChannel1Correction = 0, internalChannel2Correction = 0;
    // Each listed mode is computed once. External fills the external pair and every other mode the
    // internal pair, so if two non-external modes are listed, the later one wins.
    ConversionFactorModes.ForEach(
          mode =>
          {
            var correctionFactor = CalculateConversionFactor(mode, algorithm, levelSource, levelCh1, levelCh2, frequency, sourceOptions);
            if (mode == MeasurementMode.External)
              (externalChannel1Correction, externalChannel2Correction) = correctionFactor;
            else
              (internalChannel1Correction, internalChannel2Correction) = correctionFactor;
          });
    // Created on first use; a call for an algorithm replaces its previous factors.
    referenceConversionFactors ??= [];
    referenceConversionFactors[algorithm] = (
      (externalChannel1Correction, externalChannel2Correction),
      (internalChannel1Correction, internalChannel2Correction));
    return referenceConversionFactors[algorithm];
  }

  public virtual ((double Channel1, double Channel2) External, (double Channel1, double Channel2) Internal)
    PerformCalculateFrequencyResponseValue(
      double levelSource,
      double levelCh1,
      double levelCh2,
      double frequency,
      params double[] sourceOptions)
  {
    const MeasurementMode External = MeasurementMode.External;
    const MeasurementMode Internal = MeasurementMode.Internal;
    var modes = ConversionFactorModes;
    // Both entries start at (0, 0), so a mode not in ConversionFactorModes is returned as zeros.
    var corrections = new Dictionary<MeasurementMode, (double channel1, double channel2)>
    {
      [External] = default,
      [Internal] = default
    };

    modes.ForEach(
      mode =>
      {
        // The algorithm depends only on frequency: UseSMax at or below SwitchoverFrequency,
        // including exactly equal, and UseMMax above it.
        var algorithm = frequency <= SwitchoverFrequency
          ? MeasurementAlgorithm.UseSMax
          : MeasurementAlgorithm.UseMMax;
        var (channel1, channel2) = CalculateConversionFactor(mode, algorithm, levelSource,
          levelCh1, levelCh2, frequency, sourceOptions);
        if (mode == External)
        {
          // Needs reference factors for this algorithm from PerformCalculateConversionFactor. With
          // no earlier call the dictionary is null and this throws NullReferenceException; with
          // none for this algorithm it throws KeyNotFoundException. The reference-to-current ratio
          // is returned in decibels, so equal factors give 0.
          var deltaExternalChannel1 = referenceConversionFactors![algorithm].External.Channel1 / channel1;
          var deltaExternalChannel2 = referenceConversionFactors[algorithm].External.Channel2 / channel2;
          corrections[mode] = (
            deltaExternalChannel1.ToDB(),
            deltaExternalChannel2.ToDB());
        }
        else
        {
          // Non-external modes compare against the internal reference pair and are stored under
          // their own mode key.
          var deltaInternalChannel1 = referenceConversionFactors![algorithm].Internal.Channel1 / channel1;
          var deltaInternalChannel2 = referenceConversionFactors[algorithm].Internal.Channel2 / channel2;
          corrections[mode] = (
            deltaInternalChannel1.ToDB(),
            deltaInternalChannel2.ToDB());
        }
      });

    // Only the External and Internal entries are returned.
    return (corrections[External], corrections[Internal]);
  }

  protected virtual void InitializeFiltersCalculateConversionFactor()
  {
    // ToList copies the list, so removing processors below leaves the backup intact.
    BackupFilters = Suite.MeasurementTaskHandler.SamplesProcessors.ToList();

    // Only the first VRmsCalculator and the first AcCouplingCorrection are removed.
    var vrms = Suite.MeasurementTaskHandler.SamplesProcessors.FirstOrDefault(f => f is VRmsCalculator);
    var acc = Suite.MeasurementTaskHandler.SamplesProcessors.FirstOrDefault(f => f is AcCouplingCorrection);

    Suite.MeasurementTaskHandler.SamplesProcessors.Remove(vrms);
    Suite.MeasurementTaskHandler.SamplesProcessors.Remove(acc);
  }

  protected void CleanUpFiltersForCalculateConversionFactor()
  {
    // Clear and AddRange restore the original processors in their original order; BackupFilters
    // must have been set by InitializeFiltersCalculateConversionFactor first.
    Suite.MeasurementTaskHandler.SamplesProcessors.Clear();
    Suite.MeasurementTaskHandler.SamplesProcessors.AddRange(BackupFilters);
  }

  public virtual (uint Frequency, uint DutyCycle) GetTriggerInputState()
  {
    throw new NotSupportedException();
  }

  public virtual void SetTriggerOutput(uint triggerOutputFrequency, uint triggerOutputDutyCycle)
  {
    throw new NotSupportedException();
  }

  #endregion Routines

  #region Memory Handling

  /// <summary>
  ///   Writes the in-memory calibration data to the device
  /// </summary>
  public bool WriteFlashDataToDevice()
  {
    // The handler's DeviceCalibration is replaced with a fresh one from the engine after the
    // write, whatever the write returned.
    var result = MemoryMapping.WriteMemoryToDevice();
    MeasurementTaskHandler.DeviceCalibration = MeasurementTaskHandler.GetDeviceCalibration(Engine);
    return result;
  }

  /// <summary>
  ///   Reads the calibration data from the device into memory
  /// </summary>
  public uint ReadFlashDataFromDevice()
  {
    var result = MemoryMapping.ReadMemoryFromDevice();
    // The mapping object stays the same, so its setter would not notify; raising the event by name
    // here tells bindings that its content changed.
    OnPropertyChanged(nameof(MemoryMapping));
    return result;
  }

  public void WriteMemoryToFile(string filePath)
  {
    MemoryMapping.WriteToFile(filePath);
  }

  public void ReadMemoryFromFile(string filePath)
  {
    MemoryMapping.ReadFromFile(filePath);
    // Same notification as after a device read, since the file read changes the content but not
    // the object.
    OnPropertyChanged(nameof(MemoryMapping));
  }

  #endregion Memory Handling

  protected virtual void SetDefaultSuiteSettings()
  {
    // Stops only a suite that has left its initial state, then resets the suite and its results.
    if (Suite.State != MeasurementSuiteState.Initial)
      Suite.Stop();
    Suite.Reset();
    Suite.ResetResults();
    Suite.SourceMode = SourceMode.SquarewaveMode;
    // Disabled overflow detection, a DUT delay of 5.0 and bandwidth factor 10 form the baseline
    // each step starts from.
    Suite.DeviceConfiguration.DisableOverflowDetection = true;
    Suite.DeviceConfiguration.DutDelay = 5.0;
    Suite.DeviceConfiguration.Bandwidth = ReceiverBandwidth.BandwidthFactor10;
    ((Interfaces.ICalibratorDeviceCalibration)MeasurementTaskHandler.DeviceCalibration).UseOriginalConfiguration = false;
    // The null-conditional call skips the reset when no settings object exists.
    MeasurementTaskHandler.DeviceCalibratorSettings?.ResetToDefault();
  }

  #region properties

  /// <summary>
  /// Set only by the constructor; the setter is private.
  /// </summary>
  internal TMeasurementTaskHandler MeasurementTaskHandler
  {
    get => measurementTaskHandler;
    private set
    {
      if (Equals(measurementTaskHandler, value))
        return;
      measurementTaskHandler = value;
      OnPropertyChanged();
    }
  }

  public TMeasurementSuite Suite
  {
    get => suite;
    protected set
    {
      if (Equals(suite, value))
        return;
      suite = value;
      OnPropertyChanged();
    }
  }

  public TMemoryMapping MemoryMapping
  {
    get => memoryMapping;
    protected set
    {
      if (Equals(memoryMapping, value))
        return;
      memoryMapping = value;
      OnPropertyChanged();
    }
  }

  protected IEngine Engine { get; }

  /// <summary>
  /// These setters compare doubles exactly, so only a changed value raises PropertyChanged. NaN
  /// never equals itself, so assigning NaN always notifies.
  /// </summary>
  protected double MaxPowerControlVoltage
  {
    get => maxPowerControlVoltage;
    set
    {
      if (maxPowerControlVoltage == value) return;
      maxPowerControlVoltage = value;
      OnPropertyChanged();
    }
  }

  protected double MinPowerControlVoltage
  {
    get => minPowerControlVoltage;
    set
    {
      if (minPowerControlVoltage == value) return;
      minPowerControlVoltage = value;
      OnPropertyChanged();
    }
  }

  protected double ControlVoltageNominal
  {
    get => controlVoltageNominal;
    set
    {
      if (controlVoltageNominal == value) return;
      controlVoltageNominal = value;
      OnPropertyChanged();
    }
  }

  protected double DdsReferenceVoltageNominal
  {
    get => ddsReferenceVoltageNominal;
    set
    {
      if (ddsReferenceVoltageNominal == value) return;
      ddsReferenceVoltageNominal = value;
      OnPropertyChanged();
    }
  }

  protected double PowerNominal
  {
    get => powerNominal;
    set
    {
      if (powerNominal == value) return;
      powerNominal = value;
      OnPropertyChanged();
    }
  }

  protected double InputAttenuatorNominalAttenuation
  {
    get => inputAttenuatorNominalAttenuation;
    set
    {
      if (inputAttenuatorNominalAttenuation == value) return;
      inputAttenuatorNominalAttenuation = value;
      OnPropertyChanged();
    }
  }

  protected double AttenuatorNominalAttenuation
  {
    get => attenuatorNominalAttenuation;
    set
    {
      if (attenuatorNominalAttenuation == value) return;
      attenuatorNominalAttenuation = value;
      OnPropertyChanged();
    }
  }

  protected double SourceAttenuator5dBNominalAttenuation
  {
    get => sourceAttenuator5dBNominalAttenuation;
    set
    {
      if (sourceAttenuator5dBNominalAttenuation == value) return;
      sourceAttenuator5dBNominalAttenuation = value;
      OnPropertyChanged();
    }
  }

  protected double SourceAttenuator10dBNominalAttenuation
  {
    get => sourceAttenuator10dBNominalAttenuation;
    set
    {
      if (sourceAttenuator10dBNominalAttenuation == value) return;
      sourceAttenuator10dBNominalAttenuation = value;
      OnPropertyChanged();
    }
  }

  protected double SourceAttenuator20dBNominalAttenuation
  {
    get => sourceAttenuator20dBNominalAttenuation;
    set
    {
      if (sourceAttenuator20dBNominalAttenuation == value) return;
      sourceAttenuator20dBNominalAttenuation = value;
      OnPropertyChanged();
    }
  }

  #endregion properties

  /// <summary>
  /// Takes the last numberOfPoints of the requested samples: with 5000 requested and 2000 points,
  /// indices 3000 to 4999. Channel1 and Channel2 of each sample are returned under the names
  /// amplitude and phase.
  /// </summary>
  protected static (double amplitude, double phase)[] ToSamples(IEngineTask task, int numberOfPoints = 2000)
  {
    (double, double)[] results = new (double, double)[numberOfPoints];
    for (int i = 0; i < numberOfPoints; i++)
    {
      results[i] = (task.Samples[task.RequestedSamplesCount - numberOfPoints + i].Channel1, task.Samples[task.RequestedSamplesCount - numberOfPoints + i].Channel2);
    }
    return results;
  }

  #region INotifyPropertyChanged

  public event PropertyChangedEventHandler PropertyChanged;

  /// <summary>
  /// CallerMemberName fills in the calling property's name, so setters call it without arguments.
  /// </summary>
  protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
  {
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }

  #endregion INotifyPropertyChanged

  #region IDisposable

  /// <summary>
  /// Standard dispose pattern; SuppressFinalize matters only if a derived class adds a finalizer.
  /// </summary>
  public void Dispose()
  {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing)
  {
    // Only the suite is disposed here; the handler is shut down separately through
    // DisposeCalibrator.
    if (disposing)
      Suite?.Dispose();
  }

  #endregion
}
