/*
 * Connects the SCPI command layer to one measurement device through the mid layer and exposes that
 * device's settings, measurements, calibrations and status registers as plain calls. A connect
 * overload sets up the mid layer and obtains a device handle. ConnectAsync then builds presets, a
 * Trigger and DeviceSettings, and applies a preset. At any time either Measurement or Calibrator
 * is in use, never both, chosen by the measurement parameter in LoadNewMeasurement. Sweeps and
 * calibrations run as trigger actions that this class installs and removes around resets. Work
 * started with AsOpc is tracked in longRunningTasks so that operation-complete queries can wait on
 * it. Every failure is queued as an error in the shared registers object instead of being thrown
 * to the client.
 */
using System.Numerics;
using System.ComponentModel;
using System.Security;
using SolbeLor.BaseCalibrator;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode500.Calibrator;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Interfaces;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.RegisterStructures;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer.Results;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Settings;
using System.Net.Sockets;
using HardwareType = SolbeLor.Tools.Common.Devices.DeviceType;
using DeviceInformation = SolbeLor.Embedded.Helper.DeviceInformation;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;

/// <summary>
/// Implements IErrorHandler by routing errors into the register error queue, and
/// IApplyCalibratorValues by passing calibration data on to every calibrator object collected in
/// ApplicableCalibrators.
/// </summary>
public class ScpiDevice : IDisposable, IErrorHandler, IApplyCalibratorValues
{
   #region Data members

   /// <summary>
   /// Mantissa with one leading digit and one to ten decimals, plus a signed exponent of at least
   /// two digits; for example 1234.5 formats as 1.2345E+03.
   /// </summary>
   public const string DoubleAsciiFormatter = "0.0#########E+00";
   private readonly string logSource = Resources.LogSourceDevice;
   private readonly Registers registers = new();
   /// <summary>
   /// Maps each task started by AsOpc to its identifier. While any entry exists, IsProcessing is
   /// true, which blocks further AsOpc calls and delays operation-complete. An entry is removed by
   /// the task's continuation or through StopLongRunningTask with its identifier.
   /// </summary>
   private readonly Dictionary<Task, Guid> longRunningTasks = new();
   private Trigger? trigger;
   private ScpiMidLayer.ScpiMidLayer? scpiMidLayer;
   private ScpiMidLayerDevice? device;
   private bool isDisposed;
   /// <summary>
   /// Set only by the overload that receives an external task handler, and passed to ShutDown on
   /// dispose.
   /// </summary>
   private bool connectByHandler;
   /// <summary>
   /// Holds the background RequestLock run, so the lock attempt keeps going after TryRequestLock
   /// stops waiting for it.
   /// </summary>
   private Task<int>? lockingTask;

   /// <summary>
   /// Filled by CreateCalibrator while InitializeCalibrator runs and cleared at its start; the two
   /// Synchronize methods pass device data to every entry.
   /// </summary>
   private List<IApplyCalibratorValues> ApplicableCalibrators { get; } = new();

   #endregion

   #region Properties

   /// <summary>
   /// This and the other hardware checks below dereference ConnectedDevice directly, so they need a
   /// completed connection and throw NullReferenceException before one.
   /// </summary>
   public string? DeviceType => ConnectedDevice!.Hardware.Type.ToString();

   public ConnectionStatus BodeConnectionStatus { get; private set; } = ConnectionStatus.NotConnected;

   /// <summary>
   /// The LockingDevice bit is set on connect when a task handler exists and by a successful
   /// RequestLock. ReleaseLock clears it after a successful reset, and a failed initialization
   /// clears it too.
   /// </summary>
   public bool IsLocked => registers.OperationStatusCondition.HasFlag(OperationStatusBits.LockingDevice);

   /// <summary>
   /// True only while TryRequestLock runs, because that method sets the bit and clears it in its
   /// finally block.
   /// </summary>
   public bool IsSettingUpHandler => registers.OperationStatusCondition.HasFlag(OperationStatusBits.RequestingDeviceLock);

   public bool IsBode500 => ConnectedDevice!.Hardware.Type == HardwareType.Bode500;

   /// <summary>
   /// Reads the board type only when the device type file exists; otherwise reports NotSpecified.
   /// This lets IsBode500Embedded tell the software running on the board itself apart from a remote
   /// connection.
   /// </summary>
   public static DeviceType BoardDeviceType => File.Exists(CommonBodeDefinitions.DeviceTypeFile)
      ? DeviceInformation.GetBoardDeviceType()
      : HardwareType.NotSpecified;

   /// <summary>
   /// Both the connected hardware and the board file must report the same type;
   /// ReadCalibrateCatalog uses this to decide whether local disk space and files can be listed.
   /// </summary>
   public bool IsBode500Embedded => IsBode500 && BoardDeviceType == HardwareType.Bode500;

   public bool IsBode100 => ConnectedDevice!.Hardware.Type is HardwareType.Bode100R1 or HardwareType.Bode100Demo or HardwareType.Bode100R2;

   public bool IsBode100R1 => ConnectedDevice!.Hardware.Type == HardwareType.Bode100R1;

   public bool IsFraneo => ConnectedDevice!.Hardware.Type == HardwareType.FraNeo;

   public IVnaDevice? ConnectedDevice { get; private set; }

   public event Action OnServiceRequest = () => { };

   public event Action? OnStatusByteChanged;

   public DeviceSettings? DeviceSettings
   {
      get;
      set;
   }

   /// <summary>
   /// Averaging members need a live Measurement; after switching to a calibrator parameter
   /// Measurement is null and these accessors throw.
   /// </summary>
   public bool IsAveragingEnabled
   {
      get => Measurement!.Averaging.IsEnabled;
      set => Measurement!.Averaging.IsEnabled = value;
   }

   public void ResetAveraging()
   {
      Measurement!.Averaging.Reset();
   }

   public int AveragingCount
   {
      get => Measurement!.Averaging.AveragingFactor;
      set => Measurement!.Averaging.AveragingFactor = value;
   }

   public bool IsTriggerInContinuesMode
   {
      get => trigger!.IsInContinuousMode;
      set => trigger!.IsInContinuousMode = value;
   }

   public ReceiverBandwidth MaximumReceiverBandwidth => Measurement!.MaximumReceiverBandwidth;

   public double MaximumSweepFrequency => DeviceSettings!.MaxFrequency;

   public double MinimumSweepFrequency => DeviceSettings!.MinFrequency;

   public double MaximumSourcePower => DeviceSettings!.MaxOutputLevel;

   public double MinimumSourcePower => DeviceSettings!.MinOutputLevel;

   public double MaximumPoints => DeviceSettings!.MaxNumberOfPoints;

   /// <summary>
   /// The setter turns an ArgumentException from the measurement into a DataOutOfRangeError, so an
   /// out-of-range impedance reaches the client as a queued error instead of an exception.
   /// </summary>
   public double NominalImpedance
   {
      get => Measurement!.NominalImpedanceZ0;

      set
      {
         try
         {
            Measurement!.NominalImpedanceZ0 = value;
         }
         catch (ArgumentException)
         {
            AddError(new DataOutOfRangeError(string.Empty));
         }
      }
   }

   /// <summary>
   /// Runs the asynchronous time calculation on the thread pool and blocks for the result, so the
   /// continuation does not need the caller's synchronization context.
   /// </summary>
   public double SweepTime => Task.Run(() => Measurement!.MeasurementSuite.CalculateMeasurementTimeAsync()).Result;

   public double PathSwitchSettlingTime
   {
      get => Measurement!.PathSwitchSettlingTime;
      set => Measurement!.PathSwitchSettlingTime = value;
   }

   /// <summary>
   /// The exposed value is the enum's numeric value divided by 1000 with integer division; an enum
   /// value of 10000 reads as 10, and writing 10 casts 10000 back to the enum.
   /// </summary>
   public int ReceiverBandwidth
   {
      get => (int)Measurement!.ReceiverBandwidth / 1000;
      set => Measurement!.ReceiverBandwidth = (ReceiverBandwidth)(value * 1000);
   }

   /// <summary>
   /// Stored value is the exposed value times 1000; writing 0.002 stores 2, and a stored 5 reads as
   /// 0.005.
   /// </summary>
   public double SettlingTime
   {
      get => Measurement!.DutSettlingTime / 1000.0;
      set => Measurement!.DutSettlingTime = value * 1000.0;
   }

   /// <summary>
   /// The getter throws without a Measurement, but the setter uses a null-conditional call and does
   /// nothing in that case.
   /// </summary>
   public double SourceLevel
   {
      get => Measurement!.GetSourceLevel(LevelUnit.dBm);
      set => Measurement?.SetSourceLevel(value, LevelUnit.dBm);
   }

   /// <summary>
   /// Allowed sources come from the presets that PreparePresets passes to the Trigger constructor,
   /// so they depend on the connected hardware type.
   /// </summary>
   public TriggerSourceOptions TriggerSource
   {
      get => trigger!.TriggerSource;
      set
      {
         // A source the trigger does not allow is refused with ParameterIllegalError, and the
         // current source stays in place.
         if (!trigger!.AllowedTriggerSources.Contains(value))
         {
            AddError(new ParameterIllegalError(ErrorMessages.TriggerNotSupported));
            return;
         }

         trigger!.TriggerSource = value;
         // A trigger already waiting when the source switches to Internal would otherwise keep
         // waiting, because no external event is expected; firing an immediate trigger starts the
         // pending sweep.
         if (trigger.TriggerState == TriggerState.WaitForTrigger && trigger.TriggerSource == TriggerSourceOptions.Internal) GenerateTrigger(TriggerType.Immediate);
      }
   }

   public string ScpiVersion { get; } = Resources.Version;

   internal ScpiMeasurement? Measurement { get; private set; }

   internal bool IsConnected { get; set; }

   /// <summary>
   /// Falls back to the default capabilities when the device, its task handler or the handler's
   /// device is not yet available.
   /// </summary>
   internal DeviceCapabilities DeviceCapabilities => device?.MeasurementTaskHandler?.Device?.Capabilities ?? default;

   internal IPresetsScpiDevice? Presets { get; private set; }

   /// <summary>
   /// Replaced by a new source on every StopRunningTasks call, so code that needs cancellation must
   /// read Token from this property when it needs it instead of keeping an old source.
   /// </summary>
   internal CancellationTokenSource CancellationTokenSource { get; private set; } = null!;

   #endregion

   #region Methods

   /// <summary>
   /// The registers are initialized and forwarded before any connection, so status queries and
   /// error reporting work even when no device is attached.
   /// </summary>
   public ScpiDevice()
   {
      registers.InitializeOnPowerOn();
      registers.OnServiceRequest += () =>
      {
         OnServiceRequest();
      };
      registers.OnStatusByteChanged += () => { OnStatusByteChanged?.Invoke(); };
      // Creates the first token source so that CancellationTokenSource is never null after
      // construction.
      CreateCancellationTokenSource();
   }

   /// <summary>
   /// The finalizer path skips all managed teardown and only marks the object disposed.
   /// </summary>
   ~ScpiDevice()
   {
      Dispose(false);
   }

   /// <summary>
   /// Reports success with 0 without running any check.
   /// </summary>
   public static int SelfTest()
   {
      return 0;
   }

   /// <summary>
   /// Returns true at once when the device is already locked. It refuses while another request is
   /// in progress. Otherwise it stops any sweep or calibration, starts RequestLock in the
   /// background and waits up to waitTime milliseconds for the result. With a null waitTime, or on
   /// timeout, it queues DeviceIsNotReady and returns false while the lock attempt keeps running.
   /// </summary>
   public bool TryRequestLock(int? waitTime)
   {
      try
      {
         if (IsLocked) return true;

         // The RequestingDeviceLock bit shows that another TryRequestLock call is between setting
         // and clearing it, so a second concurrent request is rejected.
         if (IsSettingUpHandler)
         {
            AddError(new ExecutionError(ErrorMessages.DeviceIsNotReady));
            return false;
         }

         registers.SetOperationConditionBit(OperationStatusBits.RequestingDeviceLock);

         // Stops the current trigger action and blocks until nothing is processing, so
         // RequestLock's preset does not run into an active sweep.
         StopAndWait();

         // Task.Run with a task-returning delegate unwraps the inner task, so lockingTask is a
         // Task<int> that carries RequestLock's 1 or 0.
         lockingTask = Task.Run(() => Task.Run(RequestLock));

         if (waitTime != null)
         {
            var awaitStatus = lockingTask.Wait(waitTime.Value);
            // Convert.ToBoolean turns 1 into true and 0 into false.
            if (awaitStatus) return Convert.ToBoolean(lockingTask.Result);
         }

         AddError(new ExecutionError(ErrorMessages.DeviceIsNotReady));
         return false;
      }
      finally
      {
         // Runs on every exit path, including the early rejection, so the request bit never stays
         // set after this call returns.
         registers.ResetOperationConditionBit(OperationStatusBits.RequestingDeviceLock);
      }
   }

   /// <summary>
   /// Blocks on the asynchronous sensor query on a pool thread and returns the three readings in
   /// the fixed order OCXO, source, receiver, or an empty array when the handler returns a null or
   /// empty dictionary.
   /// </summary>
   public double[] ReadSensorTemperatures()
   {
      var result = Task.Run(async () =>
      {
         var temperatures = await device!.MeasurementTaskHandler!.GetSensorTemperaturesAsync().ConfigureAwait(false);
         return temperatures;
      }).Result;

      return result?.Count > 0
         ? [result[SensorType.OcxoTemp], result[SensorType.SourceTemp], result[SensorType.ReceiverTemp]]
         : [];
   }

   public string? RequestLockOwner()
   {
      return device!.RequestLockOwner(ConnectedDevice!);
   }

   /// <summary>
   /// Releases this client's hold on the device by disposing whichever of Measurement or Calibrator
   /// exists and then resetting the device. It does not reinstall trigger actions, so a later
   /// preset or measurement load must do that.
   /// </summary>
   public void ReleaseLock(bool addErrorOnFail)
   {
      // A device that is not resettable stays as it is; the caller chooses whether this counts as
      // an error.
      if (!device!.IsResettable)
      {
         if (addErrorOnFail) AddError(new NotAllowedError(ErrorMessages.InstrumentIsExclusivelyLockedByAppliction));
         return;
      }

      // Nothing is held when neither object exists, so the device is not reset.
      if (Measurement == null && Calibrator == null) return;

      if (Measurement != null)
      {
         // Trigger actions are removed before stopping, so the trigger cannot start a new sweep on
         // the measurement that is about to be disposed.
         RemoveTriggerActions();
         StopAndWait();
         Measurement?.Dispose();
         Measurement = null;
      }
      else
      {
         Calibrator?.Dispose();
         Calibrator = null;
      }

      // The lock bit is cleared only when Reset reports success; otherwise IsLocked keeps
      // reporting true.
      if (device?.Reset() == true) registers.ResetOperationConditionBit(OperationStatusBits.LockingDevice);
   }

   /// <summary>
   /// Connects to the device that the mid layer picks by default. ConnectedDevice is cleared first
   /// so that ConnectAsync finds it again by scanning for the handle's serial number. Only
   /// InvalidOperationException becomes ConnectionError; any other exception faults the returned
   /// task.
   /// </summary>
   public Task ConnectToDeviceAsync(Action? resetLogger = null)
   {
      return Task.Run(async () =>
      {
         ConnectedDevice = null;
         Log.Write(() => Resources.ConnectingToMeasurementDevice, logSource, LogLevel.Debug, this);
         BodeConnectionStatus = ConnectionStatus.IsConnecting;
         // Subscribes to device add and remove events before connecting, so a removal during setup
         // is already noticed.
         InitializeConnection();
         resetLogger?.Invoke();
         try
         {
            device = scpiMidLayer!.Connect();
            // The LockingDevice bit is set as soon as a task handler exists, before ConnectAsync
            // applies the preset.
            if (device.MeasurementTaskHandler != null) registers.SetOperationConditionBit(OperationStatusBits.LockingDevice);
            await ConnectAsync().ConfigureAwait(false);
         }
         catch (InvalidOperationException)
         {
            BodeConnectionStatus = ConnectionStatus.ConnectionError;
         }
      });
   }

   /// <summary>
   /// Finds the device by serial number first and connects with the product number the scan
   /// returns. An empty product number raises ArgumentException, which is not among the caught
   /// types and so comes out of the returned task.
   /// </summary>
   public Task ConnectToDeviceAsync(string serialNumber, Action? resetLogger = null)
   {
      return Task.Run(async () =>
      {
         Log.Write(() => Resources.ConnectingToMeasurementDevice + " (" + SerialNumber + ")", logSource, LogLevel.Debug, this);
         BodeConnectionStatus = ConnectionStatus.IsConnecting;
         InitializeConnection();
         resetLogger?.Invoke();
         try
         {
            (var deviceProductNumber, var vnaDevice) = scpiMidLayer!.ScanForVnaDevice(serialNumber);
            if (string.IsNullOrEmpty(deviceProductNumber)) throw new ArgumentException(string.Format(Resources.NoDeviceWithSerialNumber, serialNumber));
            device = scpiMidLayer.ConnectWithSerialNumber(deviceProductNumber)!;
            if (device.MeasurementTaskHandler != null) registers.SetOperationConditionBit(OperationStatusBits.LockingDevice);
            // Passes the scanned device on, so ConnectAsync skips its own rescan.
            await ConnectAsync(vnaDevice).ConfigureAwait(false);
         }
         catch (InvalidOperationException)
         {
            BodeConnectionStatus = ConnectionStatus.ConnectionError;
         }
      });
   }

   /// <summary>
   /// Connects through a task handler supplied by the caller and marks the connection as
   /// handler-based, which Dispose later passes to ShutDown.
   /// </summary>
   public Task ConnectToDeviceAsync(IMeasurementTaskHandler? taskHandler, IVnaDevice? vnaDevice, Action? resetLogger = null)
   {
      return Task.Run(async () =>
      {
         connectByHandler = true;
         Log.Write(() => Resources.ConnectingToMeasurementDevice, logSource, LogLevel.Debug, this);
         BodeConnectionStatus = ConnectionStatus.IsConnecting;
         resetLogger?.Invoke();
         try
         {
            // Unlike the other overloads, connection setup runs inside the try block here, so an
            // InvalidOperationException from InitializeConnection is also reported as
            // ConnectionError.
            InitializeConnection();
            device = scpiMidLayer!.Connect(taskHandler);
            if (device.MeasurementTaskHandler != null) registers.SetOperationConditionBit(OperationStatusBits.LockingDevice);
            await ConnectAsync(vnaDevice).ConfigureAwait(false);
         }
         catch (InvalidOperationException)
         {
            BodeConnectionStatus = ConnectionStatus.ConnectionError;
         }
      });
   }

   /// <summary>
   /// Sets up the mid layer as a connect would, and reports an InvalidOperationException from the
   /// scan as an empty result.
   /// </summary>
   public IEnumerable<KeyValuePair<string, IVnaDevice>> ScanForVnaDevices(bool performSearchReconnect = true)
   {
      try
      {
         InitializeConnection();
         return scpiMidLayer!.ScanForVnaDevices(performSearchReconnect);
      }
      catch (InvalidOperationException)
      {
         return [];
      }
   }

   /// <summary>
   /// Returns the trigger, registers and settings to their preset state and can rebuild the
   /// measurement. Trigger actions are detached first so no sweep can start during the reset. The
   /// finally block drops the long-running entry for identifier, so a caller waiting for
   /// operation-complete is released, and it reattaches the actions even when a step throws.
   /// </summary>
   public void SetToPreset(bool? continuousMode, bool loadMeasurement, Guid? identifier)
   {
      try
      {
         RemoveTriggerActions();
         // Cancels the current token and installs a new source before the trigger is reset, so
         // work that checks the token gives up.
         StopRunningTasks().Wait();
         // The null continuous mode passed from connect and RequestLock is handed straight to the
         // trigger together with the presets.
         trigger?.ResetTrigger(continuousMode, Presets);
         registers.SetToPreset();
         DeviceSettings!.ApplyPresetsSilently(Presets);
         // RequestLock and connect pass false here, so a freshly loaded measurement starts from
         // preset settings rather than keeping earlier ones.
         if (loadMeasurement) LoadNewMeasurement(false);
      }
      finally
      {
         StopLongRunningTask(identifier);
         // DefineTriggerActions also runs OnTriggerStateChange once, so the waiting-for-trigger
         // bit matches the reset trigger.
         DefineTriggerActions();
      }
   }

   public string Id()
   {
      // The model is the name the device reports (e.g. "Bode 500"); the device type may carry
      // several names for one value and prints any of them.
      return string.Format(Resources.Identification, Resources.Manufacturer, ConnectedDevice!.Hardware.Name, device!.SerialNumber, ConnectedDevice.Hardware.FirmwareVersion);
   }

   public string? SerialNumber => device?.SerialNumber;

   /// <summary>
   /// Presets with continuous mode off and a new measurement, then turns the source off when the
   /// measurement's task handler has an engine.
   /// </summary>
   public void ResetDevice()
   {
      SetToPreset(false, true, null);
      if (Measurement?.MeasurementSuite?.MeasurementTaskHandler is MeasurementTaskHandler { Engine: not null } taskHandler)
         taskHandler.Engine.SourceOff();
   }

   /// <summary>
   /// Queues an OperationCompleteEvent either at once when nothing is processing, or from a
   /// background loop that checks every 100 ms. The loop ends without the event if the current
   /// token source is found cancelled.
   /// </summary>
   public void SetOperationComplete()
   {
      if (!IsProcessing)
      {
         registers.NotifyAboutError(new OperationCompleteEvent(string.Empty));
         return;
      }

      Task.Run(async () =>
         {
            while (IsProcessing)
            {
               // The property is read on each pass, so the check sees whichever token source is
               // current at that moment.
               if (CancellationTokenSource.Token.IsCancellationRequested) return;

               await Task.Delay(100).ConfigureAwait(true);
            }

            registers.NotifyAboutError(new OperationCompleteEvent(string.Empty));
         },
         CancellationTokenSource.Token);
   }

   /// <summary>
   /// Polls every 10 ms until nothing is processing and then answers with the text 1.
   /// </summary>
   public async Task<string> GetOperationCompleteAsync()
   {
      while (IsProcessing) await Task.Delay(10).ConfigureAwait(false);
      // The text is 1 because it is the string form of the integer 1.
      return 1.ToString();
   }

   /// <summary>
   /// Used both asynchronously and through StopAndWait's blocking Wait; passing false there keeps
   /// the continuation off the blocked caller's context.
   /// </summary>
   public async Task WaitAsync(bool continueOnCapturedContext = true)
   {
      while (IsProcessing) await Task.Delay(100).ConfigureAwait(continueOnCapturedContext);
   }

   public void GenerateTrigger(TriggerType triggerType)
   {
      Log.Write(() => $"{nameof(GenerateTrigger)} ({nameof(triggerType)} = {triggerType}) ...", nameof(ScpiDevice));
      trigger!.GenerateTrigger(triggerType, this);
   }

   /// <summary>
   /// Cancelling first runs the callback from CreateCancellationTokenSource, which stops internal
   /// device calibration. Then a new source is created so that operations started afterwards get an
   /// uncancelled token.
   /// </summary>
   public Task StopRunningTasks()
   {
      return Task.Run(() =>
      {
         CancellationTokenSource.Cancel();
         CreateCancellationTokenSource();
      });
   }

   /// <summary>
   /// Sets the attenuation of channel 1 or 2 and then asks the measurement whether the combination
   /// is valid. If it is not, the requested channel's attenuation is replaced by the value the
   /// check proposes. Any other channel number queues a SettingsConflictError.
   /// </summary>
   public void SetAttenuation(int channel, Attenuation attenuator)
   {
      switch (channel)
      {
         case 1: Measurement!.AttenuationChannel1 = attenuator; break;
         case 2: Measurement!.AttenuationChannel2 = attenuator; break;
         default:
            AddError(new SettingsConflictError(string.Format(ErrorMessages.AttenuationSettingError, channel, DeviceSettings!.MeasurementParameter)));
            break;
      }

      (var success, var newAttenuationChannel1, var newAttenuationChannel2, _, _) = Measurement!.CheckDeviceSettings();
      // The check's own proposed values are used only when it fails; on success the requested
      // value stays.
      if (success) return;

      if (channel == 1)
         Measurement.Attenuation[Channel.Ch1Rf] = newAttenuationChannel1;
      else
         Measurement.Attenuation[Channel.Ch2Rf] = newAttenuationChannel2;
   }

   /// <summary>
   /// Returns the negated numeric value of the attenuation enum, so a member with value -20 reads
   /// as 20. Channels other than 1 and 2 throw instead of queuing an error.
   /// </summary>
   public int GetAttenuation(int channel)
   {
      switch (channel)
      {
         case 1: return -(int)Measurement!.Attenuation[Channel.Ch1Rf];
         case 2: return -(int)Measurement!.Attenuation[Channel.Ch2Rf];
         default: throw new InvalidOperationException();
      }
   }

   /// <summary>
   /// Only channels 1 and 2 exist; any other number queues a SettingsConflictError and changes
   /// nothing.
   /// </summary>
   public void SetGain(int channel, double gain)
   {
      switch (channel)
      {
         case 1:
            Measurement!.ExternalProbeChannel1 = gain;
            break;
         case 2:
            Measurement!.ExternalProbeChannel2 = gain;
            break;
         default:
            AddError(new SettingsConflictError(string.Format(ErrorMessages.GainSettingError, channel, DeviceSettings!.MeasurementParameter)));
            break;
      }
   }

   /// <summary>
   /// Unknown channels throw InvalidOperationException here, unlike the setter, which queues an
   /// error.
   /// </summary>
   public double GetGain(int channel)
   {
      return channel switch
      {
         1 => Measurement!.ExternalProbeChannel1,
         2 => Measurement!.ExternalProbeChannel2,
         _ => throw new InvalidOperationException(),
      };
   }

   public Termination GetTermination(int channel)
   {
      return channel switch
      {
         1 => Measurement!.TerminationChannel1,
         2 => Measurement!.TerminationChannel2,
         _ => throw new InvalidOperationException(),
      };
   }

   /// <summary>
   /// Follows the same set, check and correct steps as SetAttenuation, but applies the proposed
   /// terminations.
   /// </summary>
   public void SetTermination(int channel, Termination termination)
   {
      switch (channel)
      {
         case 1: Measurement!.TerminationChannel1 = termination; break;
         case 2: Measurement!.TerminationChannel2 = termination; break;
         default:
            AddError(new SettingsConflictError(string.Format(ErrorMessages.ImpedanceSettingError, channel, DeviceSettings!.MeasurementParameter)));
            break;
      }

      (var success, _, _, var newTerminationChannel1, var newTerminationChannel2) = Measurement!.CheckDeviceSettings();
      if (success) return;

      if (channel == 1)
         Measurement.TerminationChannel1 = newTerminationChannel1;
      else
         Measurement.TerminationChannel2 = newTerminationChannel2;
   }

   /// <summary>
   /// Replaces Measurement or Calibrator according to MeasurementParameter and, for impedance,
   /// ZMethod. A parameter or method that no case matches leaves the current objects in place.
   /// </summary>
   public void LoadNewMeasurement(bool keepSettings = true)
   {
      try
      {
         // Both handlers are detached while the measurement is rebuilt, so setting changes made
         // during creation neither cancel the trigger action nor recheck extrapolation. They are
         // attached again in finally exactly once.
         DeviceSettings!.FrequencyValuesChanged -= FrequencyValuesChanged;
         DeviceSettings.MeasurementModeChanged -= MeasurementModeChanged;
         // Blocks until any sweep or calibration on the old measurement has finished, because the
         // factories reuse or replace that object.
         WaitForCompletion();
         // Gain-type parameters share one factory; each Z method has its own; the calibrate and
         // engine parameters build a calibrator instead of a measurement.
         switch (DeviceSettings.MeasurementParameter)
         {
            case MeasurementParameters.S21:
               InitializeMeasurement(m => device.ChangeOrCreateS21Measurement(m, keepSettings, this));
               break;
            case MeasurementParameters.GainPhase:
            case MeasurementParameters.Ch1:
            case MeasurementParameters.Ch2:
            case MeasurementParameters.R:
            case MeasurementParameters.T:
            case MeasurementParameters.Auxiliary:
               InitializeMeasurement(m => device.ChangeOrCreateGainMeasurement(m, keepSettings, this));
               break;
            case MeasurementParameters.S11:
               InitializeMeasurement(m => device.ChangeOrCreateS11OnePortMeasurement(m, keepSettings, this));
               break;
            case MeasurementParameters.Z:
               switch (DeviceSettings.ZMethod)
               {
                  case ZMethods.P1Reflection:
                     InitializeMeasurement(m => device.ChangeOrCreateOnePortMeasurement(m, keepSettings, this));
                     break;
                  case ZMethods.ShuntThru:
                     InitializeMeasurement(m => device.ChangeOrCreateShuntThruMeasurement(m, keepSettings, this));
                     break;
                  case ZMethods.SeriesThru:
                     InitializeMeasurement(m => device.ChangeOrCreateSeriesThruMeasurement(m, keepSettings, this));
                     break;
                  case ZMethods.S11ExternalCoupler:
                     InitializeMeasurement(m => device.ChangeOrCreateS11ExternalCouplerMeasurement(m, keepSettings, this));
                     break;
                  case ZMethods.ExternalBridge:
                     InitializeMeasurement(m => device.ChangeOrCreateExternalBridgeMeasurement(m, keepSettings, this));
                     break;
                  case ZMethods.ImpedanceAdapter:
                     InitializeMeasurement(m => device.ChangeOrCreateAdapterMeasurement(m, keepSettings, this));
                     break;
                  case ZMethods.VoltageCurrentGain:
                     InitializeMeasurement(m => device.ChangeOrCreateVoltageCurrentGainMeasurement(m, keepSettings, this));
                     break;
               }

               break;
            case MeasurementParameters.Calibrate:
            case MeasurementParameters.Engine:
               InitializeCalibrator();
               break;
         }
      }
      finally
      {
         DeviceSettings.FrequencyValuesChanged += FrequencyValuesChanged;
         DeviceSettings.MeasurementModeChanged += MeasurementModeChanged;
      }
   }

   public void TriggerInitiateImmediate()
   {
      trigger!.InitializeTrigger(this);
   }

   /// <summary>
   /// Stops work like SetToPreset does but keeps registers and settings. It resets the trigger in
   /// its current continuous mode with no presets, then reattaches the trigger actions.
   /// </summary>
   public void Abort()
   {
      try
      {
         RemoveTriggerActions();
         StopRunningTasks().Wait();
         trigger?.ResetTrigger(trigger.IsInContinuousMode, null);
      }
      finally
      {
         DefineTriggerActions();
      }
   }

   /// <summary>
   /// True maps to the Switchable source mode and false to Constant.
   /// </summary>
   public bool PowerAutoOff
   {
      get => Measurement!.SourceMode == SourceMode.Switchable;
      set => Measurement!.SourceMode = value ? SourceMode.Switchable : SourceMode.Constant;
   }

   public void Dispose()
   {
      Dispose(true);
      GC.SuppressFinalize(this);
   }

   /// <summary>
   /// A change that stays within the same kind of parameter (measurement or not) runs at once. A
   /// change between kinds runs through AsOpc, so it is tracked for operation-complete and is
   /// refused with an ExecutionError while other work is processing.
   /// </summary>
   public void SetMeasurementParameter(MeasurementParameters parameter, bool keepSettings)
   {
      if (DeviceSettings!.MeasurementParameter.IsOfTypeMeasurement() == parameter.IsOfTypeMeasurement())
      {
         PerformSetMeasurementParameter(parameter, keepSettings);
         return;
      }

      AsOpc(() => { PerformSetMeasurementParameter(parameter, keepSettings); });
   }

   /// <summary>
   /// The new method takes effect only through the rebuild, because LoadNewMeasurement reads
   /// ZMethod to choose the factory.
   /// </summary>
   public void SetZMethod(ZMethods zMethod, bool keepSettings)
   {
      DeviceSettings!.ZMethod = zMethod;
      LoadNewMeasurement(keepSettings);
   }

   /// <summary>
   /// Runs action on the thread pool and tracks it until it ends, so operation-complete and wait
   /// commands include it. It returns this so calls can be chained.
   /// </summary>
   public ScpiDevice AsOpc(Action action, bool checkForProcessing = true, Guid? identifier = null)
   {
      // With checkForProcessing set, a second operation while one is running is refused with an
      // ExecutionError and is not started.
      if (IsProcessing && checkForProcessing)
      {
         AddError(new ExecutionError(string.Empty));
         return this;
      }

      // A caller-supplied identifier lets SetToPreset and StopLongRunningTask(Guid) release this
      // entry before the task itself ends.
      var taskIdentification = identifier ?? Guid.NewGuid();
      var task = Task.Run(action);
      longRunningTasks.Add(task, taskIdentification);
      // The continuation runs after the entry has been added, because it is attached only after
      // Add.
      task.ContinueWith(_ =>
      {
         // An operation that throws is reported like one that fails, before it counts as complete.
         if (task.Exception?.GetBaseException() is { } exception) AddError(new ExecutionError(exception.Message));
         StopLongRunningTask(task);
      });

      return this;
   }

   #region Internal methods

   /// <summary>
   /// Passes the current TCP clients to the device handle; once the last client has gone, the lock
   /// is released without queuing an error.
   /// </summary>
   internal void ApplyClientsInformation(ICollection<TcpClient> clients)
   {
      device!.ApplyClientsInformation(clients);
      if (!clients.Any()) ReleaseLock(false);
   }

   internal bool IsAwaitableActionRunning => longRunningTasks.Any();

   /// <summary>
   /// A null task, such as the default from a failed lookup, is ignored.
   /// </summary>
   internal void StopLongRunningTask(Task? task)
   {
      if (task == null) return;

      longRunningTasks.Remove(task);
   }

   /// <summary>
   /// ToUniversalTime converts a local or unspecified time to UTC and leaves a UTC value as it is.
   /// </summary>
   internal DateTime? GetSystemDate()
   {
      return DateAndTime.SystemDateTime.ToUniversalTime();
   }

   /// <summary>
   /// Expects at least six values in the order year, month, day, hour, minute, second, all taken as
   /// UTC.
   /// </summary>
   internal void SetSystemDateTime(int[] dateTimeValues)
   {
      try
      {
         // An invalid part, such as a month of 13, makes the constructor throw
         // ArgumentOutOfRangeException, which the ArgumentException handler catches. An array with
         // fewer than six values throws IndexOutOfRangeException.
         var selectedDate = new DateTime(dateTimeValues[0], dateTimeValues[1], dateTimeValues[2], dateTimeValues[3], dateTimeValues[4], dateTimeValues[5], DateTimeKind.Utc);
         SystemEventHelper.SaveDateTime(selectedDate);
      }
      catch (ArgumentException exception)
      {
         AddError(new ParameterIllegalError(string.Format(ErrorMessages.WrongDateTimeFormat, exception.Message)));
      }
      catch (IndexOutOfRangeException exception)
      {
         AddError(new ParameterIllegalError(string.Format(ErrorMessages.WrongDateTimeFormat, exception.Message)));
      }
   }

   /// <summary>
   /// Finds the first task registered with this identifier. With no match, FirstOrDefault gives a
   /// default pair whose task is null, so nothing is removed.
   /// </summary>
   internal void StopLongRunningTask(Guid? taskIdentifier)
   {
      if (taskIdentifier == null) return;

      var task = longRunningTasks.FirstOrDefault(t => t.Value == taskIdentifier).Key;
      StopLongRunningTask(task);
   }

   #endregion

   #region Dispose patter

   /// <summary>
   /// Only managed teardown is done, and only when called from Dispose. The isDisposed flag makes
   /// repeated calls do nothing.
   /// </summary>
   protected virtual void Dispose(bool isDisposing)
   {
      if (isDisposed) return;

      if (isDisposing)
      {
         Log.Write(() => Resources.DisposingScpiDevice + " (" + SerialNumber + ")", logSource, LogLevel.Debug, this);
         RemoveTriggerActions();
         if (DeviceSettings != null)
         {
            DeviceSettings.FrequencyValuesChanged -= FrequencyValuesChanged;
            DeviceSettings.MeasurementModeChanged -= MeasurementModeChanged;
         }

         // Cancelling runs the registered callback, which stops internal device calibration before
         // the objects are disposed.
         CancellationTokenSource.Cancel(false);

         // Teardown of the measurement objects and the mid layer happens only while the mid layer
         // still lists this device's serial number among its connected devices.
         if (scpiMidLayer?.ConnectedDevices.Any(d => d.SerialNumber == device?.SerialNumber) == true)
         {
            Measurement?.Dispose();
            Calibrator?.Dispose();
            scpiMidLayer.ConnectedDevices.Remove(device);
            device?.ShutDown(connectByHandler);
            scpiMidLayer?.Dispose();
         }
      }

      isDisposed = true;
   }

   #endregion

   #region Private

   /// <summary>
   /// Every new source registers a callback that stops internal device calibration when cancelled.
   /// Measurement is read when cancellation happens, not when the source is created.
   /// </summary>
   private void CreateCancellationTokenSource()
   {
      CancellationTokenSource = new CancellationTokenSource();
      CancellationTokenSource.Token.Register(() =>
      {
         Measurement?.InternalDeviceCalibration.Stop();
      });
   }

   /// <summary>
   /// Asks the running sweep or calibration to stop and then blocks until IsProcessing is false.
   /// </summary>
   private void StopAndWait()
   {
      CancelTriggerAction();
      WaitAsync(false).Wait();
   }

   /// <summary>
   /// Returns 1 when the device needs no initialization, without touching the lock bit. Otherwise
   /// it initializes the device. On success it presets and builds a new measurement and then sets
   /// LockingDevice; on failure it queues InstrumentIsLocked and clears the bit.
   /// </summary>
   private int RequestLock()
   {
      var requiresInitialization = device!.RequiresInitialization;
      if (!requiresInitialization) return Convert.ToInt32(true);

      var initializationSuccessful = device.Initialize();
      if (initializationSuccessful)
      {
         SetToPreset(null, true, null);
         // The bit is set after the preset, so IsLocked becomes true only once the measurement
         // exists.
         registers.SetOperationConditionBit(OperationStatusBits.LockingDevice);
      }
      else
      {
         AddError(new NotAllowedError(ErrorMessages.InstrumentIsLocked));
         registers.ResetOperationConditionBit(OperationStatusBits.LockingDevice);
      }

      return Convert.ToInt32(initializationSuccessful);
   }

   /// <summary>
   /// Chooses presets by hardware type, checked in this order: IsFraneo, then IsBode100, then
   /// IsBode500. Any other type throws NotSupportedException with the type name.
   /// </summary>
   private void PreparePresets()
   {
      if (IsFraneo) Presets = new PresetsFraneo800();
      else if (IsBode100) Presets = new PresetsBode100();
      else if (IsBode500) Presets = new PresetsBode500();
      else throw new NotSupportedException(DeviceType);
      // A new Trigger replaces the previous one on every connect; it gets its actions only when
      // the following SetToPreset calls DefineTriggerActions.
      trigger = new Trigger(Presets.PossibleTriggerSources);
   }

   /// <summary>
   /// Busy means a calibration is running or the measurement suite is in any state other than
   /// ReadyToSweep or Off.
   /// </summary>
   private bool IsRunning()
   {
      if (Measurement?.Calibration is { IsCalibrating: true }) return true;

      if (Measurement?.MeasurementSuite != null
          && Measurement.MeasurementSuite.State != MeasurementSuiteState.ReadyToSweep
          && Measurement.MeasurementSuite.State != MeasurementSuiteState.Off)
         return true;

      return false;
   }

   /// <summary>
   /// Stops a running sweep and a running calibration separately, because both can be active on the
   /// same measurement.
   /// </summary>
   private void CancelTriggerAction()
   {
      Log.Write(() => $"{nameof(CancelTriggerAction)} ...", nameof(ScpiDevice));
      if (Measurement?.MeasurementSuite != null
          && Measurement.MeasurementSuite.State != MeasurementSuiteState.ReadyToSweep
          && Measurement.MeasurementSuite.State != MeasurementSuiteState.Off)
      {
         Log.Write(() => $"{nameof(CancelTriggerAction)} (Measurement {nameof(Measurement.StopCurrentExecution)})", nameof(ScpiDevice));
         Measurement.StopCurrentExecution();
      }

      if (Measurement?.Calibration is { IsCalibrating: true })
      {
         Log.Write(() => $"{nameof(CancelTriggerAction)} (Calibration {nameof(Measurement.StopCurrentExecution)})", nameof(ScpiDevice));
         Measurement.Calibration?.Stop();
      }

      Log.Write(() => $"{nameof(CancelTriggerAction)} {LogMessages.Done}", nameof(ScpiDevice));
   }

   /// <summary>
   /// Finishes a connection synchronously, even though it returns a Task. The order matters:
   /// presets need the hardware type from ConnectedDevice, DeviceSettings needs the presets, and
   /// the final preset needs both.
   /// </summary>
   private Task ConnectAsync(IVnaDevice? vnaDevice = null)
   {
      if (vnaDevice != null)
         ConnectedDevice = vnaDevice;
      else
      {
         var devices = scpiMidLayer!.ScanForVnaDevices(true);
         // A scan entry matches when its key equals the handle's serial number or contains it.
         ConnectedDevice = devices.FirstOrDefault(s => s.Key == device!.SerialNumber || s.Key.Contains(device.SerialNumber)).Value;
      }

      PreparePresets();
      DeviceSettings = new DeviceSettings(device!, Presets!);
      BodeConnectionStatus = ConnectionStatus.Connected;
      // A measurement is loaded only when the device handle has a task handler, so a connection
      // without one keeps Measurement null.
      SetToPreset(null, device!.MeasurementTaskHandler != null, null);
      Log.Write(() => Resources.ConnectedToMeasurementDevice, logSource, LogLevel.Debug, this);
      return Task.CompletedTask;
   }

   private void FrequencyValuesChanged(object? sender, FrequencyValuesChangedEventArgs args)
   {
      HandleFrequencyValuesChanged(args);
   }

   /// <summary>
   /// A change of measurement parameter, or of Z method while measuring impedance, stops the
   /// running sweep because that sweep belongs to the old configuration.
   /// </summary>
   private void MeasurementModeChanged(object? _, PropertyChangedEventArgs args)
   {
      if (args.PropertyName == nameof(DeviceSettings.MeasurementParameter))
      {
         CancelTriggerAction();
      }
      else if (args.PropertyName == nameof(DeviceSettings.ZMethod) && DeviceSettings!.MeasurementParameter == MeasurementParameters.Z)
      {
         CancelTriggerAction();
      }
   }

   /// <summary>
   /// Only frequency changes that ask for it update the questionable calibration bit.
   /// </summary>
   private void HandleFrequencyValuesChanged(FrequencyValuesChangedEventArgs args)
   {
      if (args.RecalculateCalibrationExtrapolation) CheckForExtrapolation();
   }

   /// <summary>
   /// Installed as the trigger action. It waits until the measurement is idle and returns without
   /// sweeping when the measurement is not configured. Otherwise it runs one sweep or auxiliary
   /// measurement and maps the outcome to queued errors or the voltage questionable bit. The
   /// finally block always clears the Measuring bit.
   /// </summary>
   private void StartSweep()
   {
      try
      {
         Log.Write(() => "StartSweep ...", nameof(ScpiDevice));
         // Missing shaped-level data is reported, but the sweep still goes ahead.
         if (DeviceSettings!.PowerMode == PowerModes.List && !DeviceSettings.IsShapedLevelModeInitialized) 
            AddError(new MissingShapedLevels(ErrorMessages.MissingShapedLevelData));
         
         CommonExtensions.WaitUntil(() => !IsRunning(), 250, 1);
         if (!Measurement!.IsConfigured) return;

         // The handler sets the Measuring bit while the suite is busy or checking; it is detached
         // in finally.
         Measurement.MeasurementSuite!.StateChanged += MeasurementSuite_StateChanged;

         Log.Write(() => Resources.StartingMeasurement);
         // The auxiliary path gets true when the ground-loop results format is selected.
         var executionState = DeviceSettings.MeasurementParameter == MeasurementParameters.Auxiliary
            ? Measurement.ExecuteAuxiliaryMeasurement(DeviceSettings.ResultsFormat == ResultsFormats.AuxiliaryGroundLoop)
            : Measurement.ExecuteMeasurement();
         Log.Write(() => Resources.MeasurementComplete);
         
         switch (executionState)
         {
            case ExecutionState.Error: AddError(new ExecutionError(string.Empty)); break;
            case ExecutionState.CalibrationMandatory: AddError(new DeviceSpecificError(ErrorMessages.CalibrationMandatory)); break;
            case ExecutionState.DeviceLost: AddError(new DeviceSpecificError(ErrorMessages.DeviceLost)); break;
            // Overload sets the voltage questionable bit and a clean run clears it; the error
            // outcomes leave that bit as it was.
            case ExecutionState.Overload: registers.SetQuestionableConditionBit(QuestionableStatusBits.Voltage); break;
            case ExecutionState.Ok: registers.ResetQuestionableConditionBit(QuestionableStatusBits.Voltage); break;
         }
      }
      finally
      {
         // Removing a handler that was never added has no effect, so this is harmless after the
         // early return for an unconfigured measurement.
         Measurement!.MeasurementSuite!.StateChanged -= MeasurementSuite_StateChanged;
         registers.ResetOperationConditionBit(OperationStatusBits.Measuring);
         Log.Write(() => $"StartSweep {LogMessages.Done}", nameof(ScpiDevice));
      }
   }

   /// <summary>
   /// Sets Measuring on Busy or Checking but never clears it; StartSweep's finally block does that.
   /// </summary>
   private void MeasurementSuite_StateChanged(object? sender, ValueChangedEventArgs<MeasurementSuiteState> e)
   {
      Log.Write(() => $"{nameof(MeasurementSuite_StateChanged)} ({nameof(e.NewValue)} = {e.NewValue}) ...", nameof(ScpiDevice));
      var state = (int)e.NewValue;
      if ((MeasurementSuiteState)state is MeasurementSuiteState.Busy or MeasurementSuiteState.Checking) registers.SetOperationConditionBit(OperationStatusBits.Measuring);
   }

   /// <summary>
   /// Mirrors the trigger's waiting state into the WaitingForTriggerSummary bit and fires the
   /// triggers that need no outside event. An internal source fires Immediate. A one-shot action
   /// with any other source fires an Ieee trigger. A waiting trigger with another source and no
   /// one-shot action stays waiting.
   /// </summary>
   private void OnTriggerStateChange()
   {
      Log.Write(() => $"{nameof(OnTriggerStateChange)} ({nameof(trigger.TriggerState)} = {trigger!.TriggerState} / {nameof(trigger.IsOneShot)} = {trigger.IsOneShot} / {nameof(trigger.TriggerSource)} = {trigger.TriggerSource} ...",
         nameof(ScpiDevice));

      if (trigger.TriggerState == TriggerState.WaitForTrigger)
         registers.SetOperationConditionBit(OperationStatusBits.WaitingForTriggerSummary);
      else
         registers.ResetOperationConditionBit(OperationStatusBits.WaitingForTriggerSummary);

      if (trigger.TriggerState == TriggerState.WaitForTrigger)
         if (trigger.TriggerSource == TriggerSourceOptions.Internal || trigger.IsOneShot)
            GenerateTrigger(trigger.TriggerSource == TriggerSourceOptions.Internal
               ? TriggerType.Immediate
               : TriggerType.Ieee);
   }

   private void PerformSetMeasurementParameter(MeasurementParameters parameter, bool keepSettings)
   {
      DeviceSettings!.MeasurementParameter = parameter;
      LoadNewMeasurement(keepSettings);
   }

   /// <summary>
   /// Must be paired with RemoveTriggerActions, because each call adds the state handler again; two
   /// calls without a removal in between would run it twice per change.
   /// </summary>
   private void DefineTriggerActions()
   {
      trigger!.TriggerCancelAction = CancelTriggerAction;
      trigger.TriggerAction = StartSweep;
      trigger.PreTriggerAction = SetSweepingRegisters;
      trigger.TriggerStateChanged += OnTriggerStateChange;

      // Runs the state handler once, so registers and any pending trigger reflect the trigger's
      // current state right away.
      OnTriggerStateChange();
   }

   /// <summary>
   /// The cancel action stays installed, so a later StopAndWait can still stop a sweep while the
   /// other actions are detached.
   /// </summary>
   private void RemoveTriggerActions()
   {
      if (trigger == null) return;

      trigger.TriggerAction = null!;
      trigger.PreTriggerAction = null!;
      trigger.TriggerStateChanged -= OnTriggerStateChange;
   }

   /// <summary>
   /// Waits first for the sweep and then for any calibration, blocking the current thread between
   /// checks.
   /// </summary>
   private void WaitForCompletion()
   {
      while (Measurement?.MeasurementSuite != null &&
             Measurement.MeasurementSuite.State != MeasurementSuiteState.ReadyToSweep &&
             Measurement.MeasurementSuite.State != MeasurementSuiteState.Off) ThreadTools.WaitOne();

      while (Measurement?.Calibration != null &&
             Measurement.Calibration.IsCalibrating) ThreadTools.WaitOne();
   }

   private bool IsProcessing => trigger?.IsAwaitableActionRunning == true || IsAwaitableActionRunning;


   /// <summary>
   /// Marks the device as connected, creates the mid layer only once and reuses it. Handlers are
   /// removed before being added, so repeated connects or scans do not subscribe twice.
   /// </summary>
   private void InitializeConnection()
   {
      IsConnected = true;
      if (scpiMidLayer != null)
      {
         scpiMidLayer.DeviceAdded -= DeviceAdded;
         scpiMidLayer.DeviceRemoved -= DeviceRemoved;
      }

      scpiMidLayer ??= new ScpiMidLayer.ScpiMidLayer();
      scpiMidLayer.DeviceAdded += DeviceAdded;
      scpiMidLayer.DeviceRemoved += DeviceRemoved;
   }

   /// <summary>
   /// On any device arrival the mid layer is rescanned; the connection is marked live again only if
   /// this device's serial number shows up.
   /// </summary>
   private void DeviceAdded()
   {
      if (device == null) return;

      var serialNumber = device.SerialNumber;
      var devices = scpiMidLayer!.ScanForDevices(false);

      if (devices.Any(d => d.Contains(serialNumber))) IsConnected = true;
   }

   /// <summary>
   /// When this device's serial number no longer appears in a scan, the device is marked
   /// disconnected, the lock is released without a second error and CheckConnection is queued.
   /// </summary>
   private void DeviceRemoved()
   {
      if (device == null) return;

      var serialNumber = device.SerialNumber;
      var devices = scpiMidLayer!.ScanForDevices(false);
      if (!devices.Any(d => d.Contains(serialNumber)))
      {
         IsConnected = false;
         ReleaseLock(false);
         AddError(new AnalyzerError(ErrorMessages.CheckConnection));
      }
   }

   #endregion

   #region Calibration

   /// <summary>
   /// Returns used space, then available space, then one entry per calibration file. Each file
   /// entry is the name without the extension, two delimiters and the size in bytes, and the
   /// entries are sorted. Devices other than IsBode500 get an empty list; a remote IsBode500 device
   /// gets only zero space values and no files.
   /// </summary>
   public string[] ReadCalibrateCatalog()
   {
      if (!IsBode500) return [];
      if (!IsBode500Embedded) return ["0", "0"];

      var path = CommonBodeDefinitions.PathToUserDefinedScpiCalibrationFiles(IsBode500Embedded);
      var extension = CommonBodeDefinitions.CalibrationFileExtension;
      var directory = new DirectoryInfo(path);
      // Used space is total size minus total free space, while available space is the space free
      // to the current user, so the two need not add up to the drive size.
      var drive = new DriveInfo(path);
      var availableSpace = drive.AvailableFreeSpace;
      var usedSpace = drive.TotalSize - drive.TotalFreeSpace;
      var catalog = new List<string> { usedSpace.ToString(), availableSpace.ToString() };
      // The extension is cut off by length; a file named ref plus the extension with 2048 bytes
      // gives ref, two delimiters and 2048.
      var files = directory.EnumerateFiles()
         .Select(f => $"{f.Name.Remove(f.Name.Length - extension.Length)}{Commands.ReturnValueDelimiter}{Commands.ReturnValueDelimiter}{f.Length}")
         .OrderBy(f => f)
         .ToList();

      return catalog.Concat(files).ToArray();
   }

   /// <summary>
   /// These single-board calls need Calibrator, which exists only while a calibrate or engine
   /// parameter is selected; with a measurement parameter they throw.
   /// </summary>
   public void ApplySingleBoardCommandDefinition(string parameter, object value)
   {
      if (!Calibrator!.SingleBoardTest.ApplyCommandDefinitionValue(parameter, value))
         AddError(new CommandError(string.Format(ErrorMessages.SingleBoardTestAccessError, parameter)));
   }

   /// <summary>
   /// The value is returned even when the read fails, in addition to the queued CommandError.
   /// </summary>
   public T ReadSingleBoardDeviceConfiguration<T>(string parameter)
   {
      (var value, var success) = Calibrator!.SingleBoardTest.ReadDeviceConfigurationValue<T>(parameter);
      if (!success) AddError(new CommandError(string.Format(ErrorMessages.SingleBoardTestAccessError, parameter)));
      return value;
   }

   public T ReadSingleBoardCommandDefinition<T>(string parameter)
   {
      (var value, var success) = Calibrator!.SingleBoardTest.ReadCommandDefinitionValue<T>(parameter);
      if (!success) AddError(new CommandError(string.Format(ErrorMessages.SingleBoardTestAccessError, parameter)));
      return value;
   }

   public void ResetSingleBoardConfiguration()
   {
      Calibrator!.SingleBoardTest.SetToDefault();
   }

   public void SetEngineOutputLevelVpp(double voltagePeakPeak)
   {
      Calibrator!.SingleBoardTest.SetOutputLevelVpp(voltagePeakPeak);
   }

   public double ReadEngineOutputLevelVpp()
   {
      return Calibrator!.SingleBoardTest.GetOutputLevelVpp();
   }

   public void SetEngineOutputLevelDBm(double dBm)
   {
      Calibrator!.SingleBoardTest.SetOutputLevelDBm(dBm);
   }

   public double ReadEngineOutputLevelDBm()
   {
      return Calibrator!.SingleBoardTest.GetOutputLevelDBm();
   }

   public void SetEngineLocalOscillatorFrequency(double frequency)
   {
      Calibrator!.SingleBoardTest.SetLocalOscillatorFrequency(frequency);
   }

   public double ReadEngineLocalOscillatorFrequency()
   {
      return Calibrator!.SingleBoardTest.GetLocalOscillatorFrequency();
   }

   public void SetEngineSourceFrequency(double frequency)
   {
      Calibrator!.SingleBoardTest.SetSourceFrequency(frequency);
   }

   public int EngineMeasureFrequencyReferenceInput()
   {
      return Calibrator!.SingleBoardTest.MeasureFrequencyReferenceInputState();
   }

   /// <summary>
   /// Runs as a tracked operation, so it is refused while another operation is processing and
   /// operation-complete waits for it.
   /// </summary>
   public void SetEngineSourceOffset(ushort[] offsets)
   {
      AsOpc(() => { Calibrator!.SingleBoardTest.SetSourceOffset(offsets); });
   }

   public double ReadEngineSourceFrequency()
   {
      return Calibrator!.SingleBoardTest.GetSourceFrequency();
   }

   /// <summary>
   /// The token is read when the action runs, so the token source that is current at that moment
   /// can cancel the command.
   /// </summary>
   public void EngineSendCommand(int commandTime)
   {
      AsOpc(() => { Calibrator!.SingleBoardTest.SendEngineCommand(commandTime, CancellationTokenSource.Token); });
   }

   public void EngineWriteDefaultDeviceCalibration(int deviceRevision)
   {
      AsOpc(() => { Calibrator!.SingleBoardTest.WriteDefaultDeviceCalibration((uint)deviceRevision); });
   }

   public (ushort, ushort, ushort) EngineMeasureLevels()
   {
      return Calibrator!.SingleBoardTest.MeasureLevels();
   }

   public uint ReadEngineTriggerInputFrequency()
   {
      return Calibrator!.SingleBoardTest.GetTriggerInputFrequency();
   }

   public uint ReadEngineTriggerInputDutyCycle()
   {
      return Calibrator!.SingleBoardTest.GetTriggerInputDutyCycle();
   }

   public void SetEngineTriggerOutput(double frequency, double dutyCycle)
   {
      Calibrator!.SingleBoardTest.SetTriggerOutput(frequency, dutyCycle);
   }

   /// <summary>
   /// Turns calibration access on only when the device allows it; otherwise it queues an access
   /// error and returns false.
   /// </summary>
   public bool TryRequestCalibrateStatus()
   {
      if (IsDeviceCalibrationEnabled) return true;

      if (IsDeviceCalibrationAllowed)
         IsDeviceCalibrationEnabled = true;
      else
         AddError(new CommandError(ErrorMessages.AccessErrorEnableCalibrationStatus));

      return IsDeviceCalibrationEnabled;
   }

   public void ReleaseCalibrateStatus()
   {
      IsDeviceCalibrationEnabled = false;
   }

   /// <summary>
   /// Runs through AsOpc, so the status changes only once the operation runs, and a refusal shows
   /// up as a queued error rather than a return value.
   /// </summary>
   public void WriteCalibrateStatus(bool status)
   {
      AsOpc(() =>
      {
         if (!status)
         {
            IsDeviceCalibrationEnabled = false;
            return;
         }

         if (IsDeviceCalibrationAllowed)
         {
            IsDeviceCalibrationEnabled = true;
            return;
         }

         AddError(new CommandError(ErrorMessages.AccessErrorEnableCalibrationStatus));
      });
   }

   public bool ReadCalibrateStatus()
   {
      return IsDeviceCalibrationEnabled;
   }

   /// <summary>
   /// Any failure while writing, whatever the exception type, is reported as CouldNotSaveFile with
   /// the name as given.
   /// </summary>
   public void CalibrateWriteCalibrationToFile(string fileName)
   {
      AsOpc(() =>
      {
         try
         {
            Calibrator!.WriteFile(fileName.TrimQuotes());
         }
         catch
         {
            AddError(new FileNotFoundError(string.Format(ErrorMessages.CouldNotSaveFile, fileName)));
         }
      });
   }

   public void EngineHardwareReset()
   {
      Calibrator!.SingleBoardTest.SendEngineHardwareReset();
   }

   public void CalibrateReadCalibrationFromDevice()
   {
      AsOpc(() => { Calibrator!.ReadFlash(); });
   }

   public void CalibrateWriteCalibrationToDevice()
   {
      AsOpc(() => { Calibrator!.WriteFlash(); });
   }

   /// <summary>
   /// With IsBode500 only the board serial is written, through GeneralCalibration, and deviceSerial
   /// is not used; other devices write both to the calibrator results.
   /// </summary>
   public void CalibrateWriteSerialNumbers(string deviceSerial, string boardSerial)
   {
      if (IsBode500)
      {
         GeneralCalibration!.Results.BoardSerial = boardSerial;
         return;
      }

      Calibrator!.Results.DeviceSerialNumber = deviceSerial;
      Calibrator.Results.BoardSerialNumber = boardSerial;
   }

   /// <summary>
   /// Only IsFraneo devices accept a device option; others queue DeviceDoesNotSupportDeviceOption.
   /// </summary>
   public void CalibrateWriteDeviceOption(uint deviceOption)
   {
      if (IsFraneo)
      {
         Calibrator!.Results.DeviceOption = deviceOption;
         return;
      }

      AddError(new CommandError(ErrorMessages.DeviceDoesNotSupportDeviceOption));
   }

   public (string?, string?) ReadCalibrateSerialNumbers()
   {
      if (!IsBode500) return (Calibrator!.Results.DeviceSerialNumber, Calibrator.Results.BoardSerialNumber);

      // Serial numbers come from the calibration data held by the Bode500Calibrator; if Calibrator
      // is of another type, both values are null.
      var calibrationData = (Calibrator as Bode500Calibrator)?.CalibrationData;
      return (calibrationData?.DeviceProperties.DeviceSerial.Value, calibrationData?.DeviceProperties.BoardSerial.Value);
   }

   public uint ReadCalibrateDeviceOption()
   {
      if (IsFraneo) return Calibrator!.Results.DeviceOption;

      AddError(new CommandError(ErrorMessages.DeviceDoesNotSupportDeviceOption));
      return 0;
   }

   public void CalibrateWriteFrequencies(double minFrequency, double maxFrequency)
   {
      Calibrator!.Results.FrequencyMin = minFrequency;
      Calibrator.Results.FrequencyMax = maxFrequency;
   }

   public void CalibrateWritePowers(double minPower, double maxPower)
   {
      try
      {
         Calibrator!.Results.PowerMin = minPower;
         Calibrator.Results.PowerMax = maxPower;
      }
      catch (NotSupportedException)
      {
         AddError(new CommandError(string.Format(ErrorMessages.PowerMinMaxNotSupported, DeviceType)));
      }
   }

   public void CalibrateWriteVoltages(double minVoltage, double maxVoltage)
   {
      try
      {
         Calibrator!.Results.VoltageMin = minVoltage;
         Calibrator.Results.VoltageMax = maxVoltage;
      }
      catch (NotSupportedException)
      {
         AddError(new CommandError(string.Format(ErrorMessages.VoltageMinMaxNotSupported, DeviceType)));
      }
   }

   /// <summary>
   /// With IsBode500 the stored revision text is parsed as hexadecimal, so 1A reads as 26. A null
   /// text, as with a calibrator of another type, converts to 0.
   /// </summary>
   public uint CalibrateReadDeviceRevision()
   {
      if (!IsBode500) return Calibrator!.Results.DeviceRevision;

      return Convert.ToUInt32((Calibrator as Bode500Calibrator)?.CalibrationData.DeviceProperties.DeviceRevision.Value, 16);
   }

   /// <summary>
   /// Stored divided by one million; 10,000,000 is stored as 10.
   /// </summary>
   public void CalibrateWriteQuartzOscillatorFrequency(double frequency)
   {
      Calibrator!.Results.QuartzFrequency = frequency / 1e6;
   }

   /// <summary>
   /// Concatenates the Normal and Extended correction values for one calibration type, each sorted
   /// by frequency. Three normal points and two extended points give five values, with the extended
   /// ones starting at index 3. A type with no data gives an empty array.
   /// </summary>
   public Complex[] ReadCalibrationData(CalibrationMode mode, CalibrationType type)
   {
      var calibration = mode == CalibrationMode.UserRange ? Measurement!.Calibration.UserRangeCalibration : Measurement!.Calibration.FullRangeCalibration;
      if (calibration?.CorrectionValues.ContainsKey(type) != true) return [];

      var correctionValues = calibration.CorrectionValues[type];
      var normalValues = correctionValues[MeasurementAlgorithm.Normal].OrderBy(a => a.Key).Select(a => a.Value).ToArray();
      var extendedValues = correctionValues[MeasurementAlgorithm.Extended].OrderBy(a => a.Key).Select(a => a.Value).ToArray();
      var result = new Complex[normalValues.Length + extendedValues.Length];
      normalValues.CopyTo(result, 0);
      extendedValues.CopyTo(result, normalValues.Length);
      return result;
   }

   /// <summary>
   /// Takes the frequencies of the correction type with the most points in total, since the stable
   /// sort puts it last, so the result covers the widest frequency set. As in ReadCalibrationData,
   /// normal frequencies come before extended ones.
   /// </summary>
   public double[] ReadCalibrationFrequencies(CalibrationMode mode)
   {
      var calibration = mode == CalibrationMode.UserRange ? Measurement!.Calibration.UserRangeCalibration : Measurement!.Calibration.FullRangeCalibration;
      var correction = calibration?.CorrectionValues
         .OrderBy(c => c.Value[MeasurementAlgorithm.Normal].Keys.Count + c.Value[MeasurementAlgorithm.Extended].Keys.Count)
         .LastOrDefault();
      // No calibration, or a calibration with no types, leaves a default entry with no value,
      // which gives an empty array.
      if (correction?.Value == null) return [];

      var normalFrequencies = correction.Value.Value[MeasurementAlgorithm.Normal].OrderBy(a => a.Key).Select(a => a.Key).ToArray();
      var extendedFrequencies = correction.Value.Value[MeasurementAlgorithm.Extended].OrderBy(a => a.Key).Select(a => a.Key).ToArray();
      var result = new double[normalFrequencies.Length + extendedFrequencies.Length];
      normalFrequencies.CopyTo(result, 0);
      extendedFrequencies.CopyTo(result, normalFrequencies.Length);
      return result;
   }

   public bool SupportsDirectLinearPathCalibration => ConnectedDevice!.Hardware.Type == HardwareType.Bode500;

   /// <summary>
   /// Runs the calibration as a one-shot trigger action and keeps the current pre-trigger action,
   /// so the Sweeping bit is handled as it is for a sweep.
   /// </summary>
   public void ExecuteCalibration(CalibrationMode calibrationMode, CalibrationOptions calibrationOption)
   {
      trigger!.SetOneShot(() => { StartCalibration(calibrationMode, calibrationOption); }, trigger.PreTriggerAction, this);
   }

   public void ExecuteInternalCalibration()
   {
      trigger!.SetOneShot(StartInternalDeviceCalibration, trigger.PreTriggerAction, this);
   }

   /// <summary>
   /// The questionable calibration bit depends on whether full-range calibration is active, so it
   /// is recomputed after every change.
   /// </summary>
   public void SetCalibrationEnableState(CalibrationMode calibrationMode, bool isEnabled)
   {
      Measurement!.Calibration.SetCalibrationEnableState(calibrationMode, isEnabled);
      CheckForExtrapolation();
   }

   public bool GetCalibrationEnableState(CalibrationMode calibrationMode)
   {
      return Measurement!.Calibration.GetCalibrationEnableState(calibrationMode);
   }

   public bool GetCalibrationActiveState(CalibrationMode calibrationMode)
   {
      return Measurement!.Calibration.GetCalibrationActiveState(calibrationMode);
   }

   public bool GetCalibrationAvailableState(CalibrationMode calibrationMode)
   {
      return Measurement!.Calibration.GetCalibrationAvailableState(calibrationMode);
   }

   /// <summary>
   /// Multi-mode calibration applies only to Z with SeriesThru, ShuntThru or VoltageCurrentGain; in
   /// any other setting an error is queued and the enum default is returned.
   /// </summary>
   public CalibrationMultiMode GetCalibrationMultiModeValue(CalibrationMode calibrationMode)
   {
      if (DeviceSettings!.MeasurementParameter == MeasurementParameters.Z
          && DeviceSettings.ZMethod is ZMethods.SeriesThru or ZMethods.ShuntThru or ZMethods.VoltageCurrentGain)
         return Measurement!.Calibration.GetMultiModeCalibrationType(calibrationMode);

      AddError(new SettingsConflictError(ErrorMessages.MultiModeNotSupported));
      return default;
   }

   public void SetCalibrationMultiModeValue(CalibrationMode calibrationMode, CalibrationMultiMode calibrationType)
   {
      if (DeviceSettings!.MeasurementParameter == MeasurementParameters.Z
          && DeviceSettings.ZMethod is ZMethods.SeriesThru or ZMethods.ShuntThru or ZMethods.VoltageCurrentGain)
      {
         Measurement!.Calibration.SetMultiModeCalibrationType(calibrationType, calibrationMode);
         return;
      }

      AddError(new SettingsConflictError(ErrorMessages.MultiModeNotSupported));
   }

   /// <summary>
   /// Readable and writable only when IsShortDelayTimeSettable allows it; otherwise the getter
   /// queues an error and returns 0, and the setter ignores the value.
   /// </summary>
   public double CalibrationShortDelayTime
   {
      get
      {
         if (IsShortDelayTimeSettable()) return Measurement!.Calibration.ShortDelayTime;

         AddError(new SettingsConflictError(ErrorMessages.MultiModeNotSupported));
         return 0;
      }
      set
      {
         if (IsShortDelayTimeSettable())
         {
            Measurement!.Calibration.ShortDelayTime = value;
            return;
         }

         AddError(new SettingsConflictError(ErrorMessages.MultiModeNotSupported));
      }
   }

   public double CalibrationLoad
   {
      get
      {
         if (IsLoadValueSettable()) return Measurement!.Calibration.Load;

         AddError(new SettingsConflictError(ErrorMessages.MultiModeNotSupported));
         return 0;
      }
      set
      {
         if (IsLoadValueSettable())
         {
            Measurement!.Calibration.Load = value;
            return;
         }

         AddError(new SettingsConflictError(ErrorMessages.MultiModeNotSupported));
      }
   }

   public bool IsCalibrationExtrapolated => Measurement!.Calibration.IsCalibrationExtrapolated;

   public double? ExtrapolationFrequency => Measurement!.Calibration.ExtrapolationFrequency;

   /// <summary>
   /// Loading runs as a one-shot trigger action with no pre-trigger action, so the Sweeping bit is
   /// not set for it.
   /// </summary>
   public void LoadFullRangeCalibrationData(string path)
   {
      trigger!.SetOneShot(() => { StartLoadFullRangeCalibrationData(path); }, null, this);
   }

   public void LoadUserRangeCalibrationData(string path)
   {
      trigger!.SetOneShot(() => { StartLoadUserRangeCalibrationData(path); }, null, this);
   }

   /// <summary>
   /// A missing file gives FileNameError; I/O, permission and unsupported-path failures give
   /// MassStorageError with the system message.
   /// </summary>
   public void ClearCalibrationFile(string file)
   {
      try
      {
         if (File.Exists(file))
            File.Delete(file);
         else
            AddError(new FileNameError(string.Format(ErrorMessages.WrongFileName, file)));
      }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
      {
         AddError(new MassStorageError(exception.Message));
      }
   }

   public void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
   {
      ApplicableCalibrators.ForEach(c => c.SynchronizeToDeviceData(deviceData));
   }

   public void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
   {
      ApplicableCalibrators.ForEach(c => c.SynchronizeFromDeviceData(deviceData));
   }

   /// <summary>
   /// A false result and I/O or security exceptions are reported as FileNotFoundError; an
   /// ArgumentException, such as an invalid path, is reported as FailedWritingFile.
   /// </summary>
   public void SaveCalibrationData(string path)
   {
      try
      {
         if (!Measurement!.Calibration.SaveCalibration(path.TrimQuotes()))
            AddError(new FileNotFoundError(string.Format(ErrorMessages.CouldNotSaveFile, path)));
      }
      catch (IOException exception)
      {
         AddError(new FileNotFoundError(exception.Message));
      }
      catch (SecurityException exception)
      {
         AddError(new FileNotFoundError(exception.Message));
      }
      catch (ArgumentException exception)
      {
         AddError(new FailedWritingFile(exception.Message));
      }
   }

   /// <summary>
   /// The calibration step objects below are created together in InitializeCalibrator and are not
   /// cleared when InitializeMeasurement later replaces the calibrator.
   /// </summary>
   internal ClockCalibration? ClockCalibration { get; private set; }

   internal ReferenceVoltageCalibration? ReferenceVoltageCalibration { get; private set; }

   internal ACHighPassCalibration? ACHighPassCalibration { get; private set; }

   internal SourceAttenuatorCalibration? SourceAttenuatorCalibration { get; private set; }

   internal ChannelAttenuatorCalibration? ChannelAttenuatorCalibration { get; private set; }

   internal ChannelGainCalibration? ChannelGainCalibration { get; private set; }

   internal InputAttenuatorCalibration? InputAttenuatorCalibration { get; private set; }

   internal LinearPathAttenuationCalibration? LinearPathAttenuationCalibration { get; private set; }

   internal OutputDcCalibration? OutputDcCalibration { get; private set; }

   internal SourcePowerCalibration? SourcePowerCalibration { get; private set; }

   internal OutputPowerCalibration? OutputPowerCalibration { get; private set; }

   internal GainPhaseCalibration? GainPhaseCalibration { get; private set; }

   internal ImpedanceCalibration? ImpedanceCalibration { get; private set; }

   internal OffsetCalibration? OffsetCalibration { get; private set; }
   internal DetectorOffsetCalibration? DetectorOffsetCalibration { get; private set; }

   internal GeneralCalibration? GeneralCalibration { get; private set; }

   internal ICalibrator? Calibrator { get; private set; }

   /// <summary>
   /// Set through TryRequestCalibrateStatus or WriteCalibrateStatus and cleared by
   /// ReleaseCalibrateStatus.
   /// </summary>
   internal bool IsDeviceCalibrationEnabled { get; private set; }

   internal bool IsDeviceCalibrationAllowed => device!.IsDeviceCalibrationAllowed;

   internal DateTime? GetInternalDeviceCalibrationDate()
   {
      return Measurement?.InternalDeviceCalibration?.InternalDeviceCalibrationDate;
   }

   internal DateTime? GetDeviceAdjustmentDate()
   {
      return Measurement?.AdjustmentTime;
   }

   /// <summary>
   /// The settings flag skips the check entirely; otherwise only the S11 and Z parameters allow
   /// short delay time and load values.
   /// </summary>
   private bool IsShortDelayTimeSettable()
   {
      if (DeviceSettings!.SkipImpedanceCalibrationSettingsChecks) return true;

      var parameter = DeviceSettings.MeasurementParameter;
      return parameter is MeasurementParameters.S11 or MeasurementParameters.Z;
   }

   private bool IsLoadValueSettable()
   {
      return IsShortDelayTimeSettable();
   }

   /// <summary>
   /// Waits until the measurement is idle, then holds the Calibrating bit for the whole internal
   /// calibration and reports any result other than Ok with the state in the message.
   /// </summary>
   private void StartInternalDeviceCalibration()
   {
      try
      {
         CommonExtensions.WaitUntil(() => !IsRunning(), 250, 1);
         Log.Write(() => $"{nameof(StartInternalDeviceCalibration)} ...", nameof(ScpiDevice), LogLevel.Debug);

         registers.SetOperationConditionBit(OperationStatusBits.Calibrating);

         var state = Measurement!.InternalDeviceCalibration.Execute();
         if (state != ExecutionState.Ok) AddError(new CalibrationError(string.Format(ErrorMessages.CalibrationError, state)));
      }
      finally
      {
         registers.ResetOperationConditionBit(OperationStatusBits.Calibrating);
         Log.Write(() => $"{nameof(StartInternalDeviceCalibration)} {LogMessages.Done}", nameof(ScpiDevice), LogLevel.Debug);
      }
   }

   /// <summary>
   /// Waits until idle and checks that the chosen standard fits the current parameter, then runs
   /// the calibration. The Calibrating bit is set by the suite state handler and cleared in
   /// finally. Extrapolation is checked again after both success and a suite-state failure.
   /// </summary>
   private void StartCalibration(CalibrationMode calibrationMode, CalibrationOptions calibrationOptions)
   {
      try
      {
         Log.Write(() => $"{nameof(StartCalibration)} ...", nameof(ScpiDevice), LogLevel.Debug);
         // Missing shaped-level data is reported, but the calibration still goes ahead.
         if (DeviceSettings!.PowerMode == PowerModes.List && !DeviceSettings.IsShapedLevelModeInitialized) 
            AddError(new MissingShapedLevels(ErrorMessages.MissingShapedLevelData));
         
         CommonExtensions.WaitUntil(() => !IsRunning(), 250, 1);
         // An unsuitable standard is refused before the handler is attached; the finally block's
         // removal of a handler that was never added has no effect.
         var isPossible = IsCalibrationPossible(calibrationOptions);
         if (!isPossible)
         {
            AddError(new SettingsConflictError(ErrorMessages.CalibrationMethodError));
            return;
         }

         Measurement!.Calibration.SuiteStateChanged += CalibrationSuiteStateChanged;
         var state = Measurement.Calibration.Execute(calibrationMode, calibrationOptions.Convert());
         if (state != ExecutionState.Ok) AddError(new CalibrationError(string.Format(ErrorMessages.CalibrationError, state)));
         CheckForExtrapolation();
      }
      catch (InvalidMeasurementSuiteStateException exception)
      {
         AddError(new CalibrationError(exception.Message));
         CheckForExtrapolation();
      }
      finally
      {
         Measurement!.Calibration.SuiteStateChanged -= CalibrationSuiteStateChanged;
         registers.ResetOperationConditionBit(OperationStatusBits.Calibrating);
         Log.Write(() => $"{nameof(StartCalibration)} {LogMessages.Done}", nameof(ScpiDevice), LogLevel.Debug);
      }
   }

   /// <summary>
   /// Like the sweep handler, this only sets its bit; StartCalibration's finally block clears it.
   /// </summary>
   private void CalibrationSuiteStateChanged(object? sender, EventArgs<MeasurementSuiteState> args)
   {
      Log.Write(() => $"{nameof(CalibrationSuiteStateChanged)} ({nameof(args.Value)} = {args.Value}) ...", nameof(ScpiDevice), LogLevel.Debug);
      var state = (int)args.Value;
      if ((MeasurementSuiteState)state is MeasurementSuiteState.Busy or MeasurementSuiteState.Checking) registers.SetOperationConditionBit(OperationStatusBits.Calibrating);
   }

   /// <summary>
   /// A calibration step that failed is reported as a calibration error with the reason.
   /// </summary>
   private void OnCalibrationPerformed(object? sender, FlashCalibrationDoneEventArgs args)
   {
      if (!args.Succeeded) AddError(new CalibrationError(args.Exception?.Message ?? string.Empty));
   }

   /// <summary>
   /// Turns the loader's outcome into queued errors: None means success, while access and
   /// missing-file states name the path. Every other state is reported as a content mismatch using
   /// the state's friendly name.
   /// </summary>
   private void CalibrationLoadingFailedHandler((CalibrationLoadingState state, string path) args)
   {
      if (args.state == CalibrationLoadingState.None)
         return;

      if (args.state is CalibrationLoadingState.AccessViolation or CalibrationLoadingState.FileNotFound)
      {
         // no file exists -> pass error to client
         AddError(new FileNotFoundError(string.Format(ErrorMessages.CouldNotAccessFile, args.path)));
         return;
      }

      AddError(new FailedReadingFile(string.Format(ErrorMessages.FileContentMissmatch, args.state.GetFriendlyName())));
   }

   /// <summary>
   /// Any exception from loading becomes FailedReadingFile. The finally block recomputes the
   /// extrapolation bit and clears the Calibrating bit whether or not loading worked.
   /// </summary>
   private void StartLoadCalibrationData(CalibrationMode mode, string path)
   {
      try
      {
         registers.SetOperationConditionBit(OperationStatusBits.Calibrating);
         Measurement!.Calibration.LoadCalibration(mode, path.TrimQuotes(), CalibrationLoadingFailedHandler);
      }
      catch (Exception exc)
      {
         AddError(new FailedReadingFile(exc.Message));
      }
      finally
      {
         CheckForExtrapolation();
         registers.ResetOperationConditionBit(OperationStatusBits.Calibrating);
      }
   }

   private void StartLoadFullRangeCalibrationData(string path)
   {
      StartLoadCalibrationData(CalibrationMode.FullRange, path);
   }

   private void StartLoadUserRangeCalibrationData(string path)
   {
      StartLoadCalibrationData(CalibrationMode.UserRange, path);
   }

   /// <summary>
   /// The calibration questionable bit is set only when full-range calibration is active and
   /// extrapolated; every other case, including having no measurement, clears it.
   /// </summary>
   private void CheckForExtrapolation()
   {
      if (Measurement?.Calibration?.GetCalibrationActiveState(CalibrationMode.FullRange) == true
          && Measurement.Calibration?.IsCalibrationExtrapolated == true)
         registers.SetQuestionableConditionBit(QuestionableStatusBits.Calibration);
      else
         registers.ResetQuestionableConditionBit(QuestionableStatusBits.Calibration);
   }

   /// <summary>
   /// Thru fits transmission and channel parameters and the Z thru-type methods. Open, Short and
   /// Load fit only S11 and Z. Any other option is refused.
   /// </summary>
   private bool IsCalibrationPossible(CalibrationOptions calibrationOption)
   {
      var result = false;
      switch (calibrationOption)
      {
         case CalibrationOptions.Thru:
         {
            if (DeviceSettings!.MeasurementParameter is MeasurementParameters.S21 or MeasurementParameters.GainPhase)
               result = true;
            else if (DeviceSettings.MeasurementParameter is MeasurementParameters.Ch1 or MeasurementParameters.Ch2 or MeasurementParameters.R or MeasurementParameters.T)
               result = true;
            else if (DeviceSettings.MeasurementParameter == MeasurementParameters.Z
                     && DeviceSettings.ZMethod is ZMethods.SeriesThru or ZMethods.ShuntThru or ZMethods.VoltageCurrentGain)
               result = true;
            break;
         }
         case CalibrationOptions.Open:
         {
            if (DeviceSettings!.MeasurementParameter is MeasurementParameters.S11 or MeasurementParameters.Z) result = true;
            break;
         }
         case CalibrationOptions.Short:
         {
            if (DeviceSettings!.MeasurementParameter is MeasurementParameters.S11 or MeasurementParameters.Z) result = true;
            break;
         }
         case CalibrationOptions.Load:
         {
            if (DeviceSettings!.MeasurementParameter is MeasurementParameters.S11 or MeasurementParameters.Z) result = true;
            break;
         }
      }

      return result;
   }

   private void CollectApplyObjects(object objectToRemember)
   {
      if (objectToRemember is IApplyCalibratorValues applyObject) ApplicableCalibrators.Add(applyObject);
   }

   /// <summary>
   /// Builds T by reflection from the arguments (calibrator, device) or (calibrator, device,
   /// parameter), so T needs a public constructor with exactly that signature; otherwise Activator
   /// throws.
   /// </summary>
   private T CreateCalibrator<T>(ICalibrator cal, ScpiDevice dev, object? parameter = null)
   {
      var list = new List<object?> { cal, dev };
      if (parameter != null) list.Add(parameter);
      var newCalibrator = (T?)Activator.CreateInstance(typeof(T), list.ToArray());

      CollectApplyObjects(newCalibrator!);
      return newCalibrator!;
   }

   /// <summary>
   /// Disposes any calibrator and clears old auxiliary results. The factory gets the current
   /// measurement so it can change or replace it. A null factory leaves Measurement null.
   /// </summary>
   private void InitializeMeasurement(Func<ScpiMeasurement?, ScpiMeasurement?>? creator)
   {
      Calibrator?.Dispose();
      Calibrator = null;
      Measurement?.AuxiliaryResults?.Clear();
      Measurement = creator?.Invoke(Measurement);
      CheckForExtrapolation();
   }

   /// <summary>
   /// Replaces the measurement with a calibrator from the device and rebuilds every calibration
   /// step object around it. The collected list is cleared first, so it holds only the new objects.
   /// </summary>
   private void InitializeCalibrator()
   {
      Measurement?.Dispose();
      Measurement = null;
      Calibrator = device!.CreateCalibrator(this);
      Calibrator.CalibrationPerformed += OnCalibrationPerformed;
      ApplicableCalibrators.Clear();

      // One SourceCalibration instance is passed to both the source attenuator and the source
      // power calibrations, so the two share it.
      var sourceCalibration = new SourceCalibration();
      GeneralCalibration = CreateCalibrator<GeneralCalibration>(Calibrator, this);
      SourceAttenuatorCalibration = CreateCalibrator<SourceAttenuatorCalibration>(Calibrator, this, sourceCalibration);
      SourcePowerCalibration = CreateCalibrator<SourcePowerCalibration>(Calibrator, this, sourceCalibration);
      ClockCalibration = CreateCalibrator<ClockCalibration>(Calibrator, this);
      OutputPowerCalibration = CreateCalibrator<OutputPowerCalibration>(Calibrator, this);
      OffsetCalibration = CreateCalibrator<OffsetCalibration>(Calibrator, this);
      DetectorOffsetCalibration = CreateCalibrator<DetectorOffsetCalibration>(Calibrator, this);
      ChannelAttenuatorCalibration = CreateCalibrator<ChannelAttenuatorCalibration>(Calibrator, this);
      ChannelGainCalibration = CreateCalibrator<ChannelGainCalibration>(Calibrator, this);
      InputAttenuatorCalibration = CreateCalibrator<InputAttenuatorCalibration>(Calibrator, this);
      LinearPathAttenuationCalibration = CreateCalibrator<LinearPathAttenuationCalibration>(Calibrator, this);
      GainPhaseCalibration = CreateCalibrator<GainPhaseCalibration>(Calibrator, this);
      ImpedanceCalibration = CreateCalibrator<ImpedanceCalibration>(Calibrator, this);
      ACHighPassCalibration = CreateCalibrator<ACHighPassCalibration>(Calibrator, this);
      ReferenceVoltageCalibration = CreateCalibrator<ReferenceVoltageCalibration>(Calibrator, this);
      OutputDcCalibration = CreateCalibrator<OutputDcCalibration>(Calibrator, this);

      // With a Bode500Calibrator the data it holds is passed to every collected object right after
      // creation.
      if (Calibrator is Bode500Calibrator serialCalibrator) SynchronizeFromDeviceData(serialCalibrator.CalibrationData);
   }

   #endregion

   #region Registers

   public int ErrorCount => registers.ErrorEventQueue.Count;

   public void PresetRegisters()
   {
      registers.SetToPreset();
   }

   /// <summary>
   /// Destructive read: the event register is cleared after its value is taken, so a second read
   /// returns 0 until new events arrive.
   /// </summary>
   public int EventStatusRegister()
   {
      var result = registers.StandardEventStatusRegister;
      registers.StandardEventStatusRegister = StandardEventStatusBits.None;
      return (int)result;
   }

   public int EventStatusEnable()
   {
      return (int)registers.StandardEventStatusEnable;
   }

   public int StatusByteRegister()
   {
      return (int)registers.StatusByteRegister();
   }

   public int ServiceRequestEnable()
   {
      return (int)registers.ServiceRequestEnable;
   }

   /// <summary>
   /// Also a destructive read, like the questionable event register below.
   /// </summary>
   public int OperationEventRegister()
   {
      var result = (int)registers.OperationStatusEvent;
      registers.OperationStatusEvent = OperationStatusBits.None;
      return result;
   }

   public int OperationConditionRegister()
   {
      return (int)registers.OperationStatusCondition;
   }

   public int OperationEnableRegister()
   {
      return (int)registers.OperationStatusEnable;
   }

   public int QuestionableEventRegister()
   {
      var result = (int)registers.QuestionableStatusEvent;
      registers.QuestionableStatusEvent = QuestionableStatusBits.None;
      return result;
   }

   public int QuestionableConditionRegister()
   {
      return (int)registers.QuestionableStatusCondition;
   }

   public int QuestionableEnableRegister()
   {
      return (int)registers.QuestionableStatusEnable;
   }

   /// <summary>
   /// The numeric mask is cast straight to the flag enum, so every bit the client sends is stored.
   /// </summary>
   public void SetEventStatusEnable(byte value)
   {
      registers.StandardEventStatusEnable = (StandardEventStatusBits)value;
   }

   public void SetOperationStatusEnable(ushort value)
   {
      registers.OperationStatusEnable = (OperationStatusBits)value;
   }

   public void SetQuestionableStatusEnable(ushort value)
   {
      registers.QuestionableStatusEnable = (QuestionableStatusBits)value;
   }

   public void SetServiceRequestEnable(byte value)
   {
      registers.ServiceRequestEnable = (StatusByteBits)value;
   }

   public void ClearRegisters()
   {
      registers.Clear();
   }

   /// <summary>
   /// All errors and events in this class pass through here into the register error queue.
   /// </summary>
   public void AddError(DeviceErrorOrEvent errorEvent)
   {
      registers.NotifyAboutError(errorEvent);
   }

   /// <summary>
   /// Takes the oldest error; the registers are updated afterwards so the status byte reflects what
   /// is left in the queue. An empty queue returns the no-error message.
   /// </summary>
   public string NextErrorMessage()
   {
      if (registers.ErrorEventQueue.TryDequeue(out var error))
      {
         registers.Update();
         return error.Message();
      }

      return DeviceErrorOrEvent.MessageNoError();
   }

   /// <summary>
   /// Empties the whole queue and updates the registers once at the end. If the queue was empty,
   /// the result is a single no-error message.
   /// </summary>
   public string[] AllErrorMessages()
   {
      var allmessages = new List<string>();

      while (registers.ErrorEventQueue.TryDequeue(out var error)) allmessages.Add(error.Message());

      registers.Update();

      if (!allmessages.Any()) allmessages.Add(DeviceErrorOrEvent.MessageNoError());

      return allmessages.ToArray();
   }

   public void SetOperationNegativeTransitionFilter(ushort value)
   {
      registers.OperationNegativeTransitionFilter = (OperationStatusBits)value;
   }

   public void SetOperationPositiveTransitionFilter(ushort value)
   {
      registers.OperationPositiveTransitionFilter = (OperationStatusBits)value;
   }

   public void SetQuestionableNegativeTransitionFilter(ushort value)
   {
      registers.QuestionableNegativeTransitionFilter = (QuestionableStatusBits)value;
   }

   public void SetQuestionablePositiveTransitionFilter(ushort value)
   {
      registers.QuestionablePositiveTransitionFilter = (QuestionableStatusBits)value;
   }

   public OperationStatusBits OperationNegativeTransitionFilter => registers.OperationNegativeTransitionFilter;

   public OperationStatusBits OperationPositiveTransitionFilter => registers.OperationPositiveTransitionFilter;

   public QuestionableStatusBits QuestionableNegativeTransitionFilter => registers.QuestionableNegativeTransitionFilter;

   public QuestionableStatusBits QuestionablePositiveTransitionFilter => registers.QuestionablePositiveTransitionFilter;

   public void SetMessageAvailableBit()
   {
      registers.SetMav();
   }

   public void ResetMessageAvailableBit()
   {
      registers.ResetMav();
   }

   /// <summary>
   /// Updates only when the registers mark themselves as needing it.
   /// </summary>
   public void UpdateRegisters()
   {
      if (registers.NeedUpdate)
         registers.Update();
   }

   /// <summary>
   /// A missing measurement, missing results or null frequencies all queue
   /// FrequencyDataNotAvailable and return an empty array.
   /// </summary>
   public double[] GetMeasurementFrequencies()
   {
      if (Measurement?.Results?.MeasurementFrequencies() == null)
      {
         AddError(new SettingsConflictError(ErrorMessages.FrequencyDataNotAvailable));
         return [];
      }

      return Measurement.Results.MeasurementFrequencies();
   }

   /// <summary>
   /// Builds one array of length 2n for n points: the primary trace first, then the secondary trace
   /// when it has the same length, otherwise zeros. With three points in Phase format the result is
   /// p0, p1, p2, 0, 0, 0. Auxiliary results use one block, so supply voltage gives a single value
   /// and ground loop gives the channel 1 and channel 2 values.
   /// </summary>
   public double[] GetFormattedResultData()
   {
      var responseValuesCount = 2;
      double[] trace2OrPhaseResults;
      var trace1Results = Array.Empty<double>();
      double[] compositeResults;

      // Apart from auxiliary mode, no results means NoData and an empty array.
      if (DeviceSettings!.MeasurementParameter != MeasurementParameters.Auxiliary && !HasMeassurementResults)
      {
         AddError(new QueryError(ErrorMessages.NoData));
         return [];
      }

      if (DeviceSettings.MeasurementParameter == MeasurementParameters.Auxiliary)
      {
         if (Measurement?.AuxiliaryResults == null)
         {
            AddError(new QueryError(ErrorMessages.NoData));
            return [];
         }

         switch (DeviceSettings.ResultsFormat)
         {
            case ResultsFormats.AuxiliarySupplyVoltage:
               trace2OrPhaseResults = GetAuxiliaryMeasurementSupplyVoltageValue();
               break;
            case ResultsFormats.AuxiliaryGroundLoop:
               trace2OrPhaseResults = GetAuxiliaryMeasurementGroundLoopValues();
               break;
            default:
               AddError(new SettingsConflictError(ErrorMessages.MeasurementFormatConflict));
               return [];
         }

         responseValuesCount = 1;
      }
      else if (DeviceSettings.MeasurementParameter == MeasurementParameters.Z
               && DeviceSettings.ImpedanceMeasurement != ImpedanceMeasurements.Z
               && DeviceSettings.ImpedanceMeasurement != ImpedanceMeasurements.Y
               && DeviceSettings.ImpedanceMeasurement != ImpedanceMeasurements.Reflection)
      {
         // Derived impedance quantities such as Cp or Q come from GetMeasurementValuesImpedance
         // and have no secondary trace.
         trace2OrPhaseResults = GetMeasurementValuesImpedance();
      }
      else if (DeviceSettings.MeasurementParameter is MeasurementParameters.Ch1 or MeasurementParameters.R)
      {
         trace2OrPhaseResults = Measurement!.Results!.VrmsCh1();
      }
      else if (DeviceSettings.MeasurementParameter is MeasurementParameters.Ch2 or MeasurementParameters.T)
      {
         trace2OrPhaseResults = Measurement!.Results!.VrmsCh2();
      }
      else
      {
         try
         {
            (trace2OrPhaseResults, trace1Results) = GetMeasurementValues();
         }
         catch (InvalidMeasurementModeException)
         {
            trace1Results = [];
            trace2OrPhaseResults = [];
         }
      }

      // An empty primary trace means the chosen format does not fit the parameter, and a format
      // conflict is reported.
      if (trace2OrPhaseResults.Length == 0)
      {
         AddError(new SettingsConflictError(ErrorMessages.MeasurementFormatConflict));
         return [];
      }

      // Sized before the copies, so a secondary trace that is missing or has a different length
      // leaves the second half as zeros.
      compositeResults = new double[responseValuesCount * trace2OrPhaseResults.Length];
      Array.Copy(trace2OrPhaseResults, compositeResults, trace2OrPhaseResults.Length);
      if (trace2OrPhaseResults.Length == trace1Results.Length) 
         Array.Copy(trace1Results, 0, compositeResults, trace2OrPhaseResults.Length, trace1Results.Length);

      return compositeResults;
   }

   /// <summary>
   /// Applies the results format to the current results view. Smith formats fill both traces, but
   /// only for S21, S11, gain-phase and Z; for other parameters they leave both traces empty, which
   /// the caller reports as a format conflict. Other formats fill only the primary trace, and the
   /// secondary becomes zeros of the same length.
   /// </summary>
   private (double[] results, double[] dataResults) GetMeasurementValues()
   {
      var results = TransformZMeasurementResults();
      var trace1Results = Array.Empty<double>();
      var trace2OrPhaseResults = Array.Empty<double>();
      var allMode = DeviceSettings!.MeasurementParameter is 
            MeasurementParameters.S21 
         or MeasurementParameters.S11
         or MeasurementParameters.GainPhase
         or MeasurementParameters.Z;

      switch (DeviceSettings.ResultsFormat)
      {
         case ResultsFormats.MagnitudeLogarithmic: trace2OrPhaseResults = results.Magnitude(false); break;
         case ResultsFormats.MagnitudeLinear: trace2OrPhaseResults = results.Magnitude(true); break;
         case ResultsFormats.Phase: trace2OrPhaseResults = results.Phase(); break;
         case ResultsFormats.UnwrappedPhase: trace2OrPhaseResults = results.UnwrappedPhase(); break;
         case ResultsFormats.GroupDelayTime: trace2OrPhaseResults = results.Tg(); break;
         case ResultsFormats.Real: trace2OrPhaseResults = results.Real(); break;
         case ResultsFormats.Imaginary: trace2OrPhaseResults = results.Imaginary(); break;
         case ResultsFormats.StandingWaveRatio: trace2OrPhaseResults = results.Vswr(); break;
         case ResultsFormats.SmithAdmittance:
            if (allMode)
            {
               var admittanceResults = Measurement!.Results!.AsAdmittance;
               trace2OrPhaseResults = admittanceResults.Real();
               trace1Results = admittanceResults.Imaginary();
            }

            break;
         case ResultsFormats.SmithImpedance:
            if (allMode)
            {
               var impedanceResults = Measurement!.Results!.AsImpedance;
               trace2OrPhaseResults = impedanceResults.Real();
               trace1Results = impedanceResults.Imaginary();
            }

            break;
         case ResultsFormats.SmithLinear:
            if (allMode)
            {
               trace2OrPhaseResults = results.Magnitude(true);
               trace1Results = results.Phase();
            }

            break;
         case ResultsFormats.SmithLogarithmic:
            if (allMode)
            {
               trace2OrPhaseResults = results.Magnitude(false);
               trace1Results = results.Phase();
            }

            break;
         case ResultsFormats.SmithComplex:
            if (allMode)
            {
               trace2OrPhaseResults = results.Real();
               trace1Results = results.Imaginary();
            }

            break;
      }

      if (trace1Results.Length == 0) trace1Results = new double[trace2OrPhaseResults.Length];
      return (trace2OrPhaseResults, trace1Results);
   }

   /// <summary>
   /// For Z, the admittance, impedance or reflection view is chosen to match the impedance
   /// measurement; every other case uses the raw results.
   /// </summary>
   private ScpiResults TransformZMeasurementResults()
   {
      if (DeviceSettings!.MeasurementParameter == MeasurementParameters.Z && DeviceSettings.ImpedanceMeasurement == ImpedanceMeasurements.Y)
         return Measurement!.Results!.AsAdmittance;


      if (DeviceSettings.MeasurementParameter == MeasurementParameters.Z && DeviceSettings.ImpedanceMeasurement == ImpedanceMeasurements.Z)
         return Measurement!.Results!.AsImpedance;

      if (DeviceSettings.MeasurementParameter == MeasurementParameters.Z && DeviceSettings.ImpedanceMeasurement == ImpedanceMeasurements.Reflection)
         return Measurement!.Results!.AsReflection;

      return Measurement!.Results!;
   }

   private double[] GetAuxiliaryMeasurementGroundLoopValues()
   {
      return [Measurement!.AuxiliaryResults!.GroundLoopCH1, Measurement.AuxiliaryResults.GroundLoopCH2];
   }

   private double[] GetAuxiliaryMeasurementSupplyVoltageValue()
   {
      return [Measurement!.AuxiliaryResults!.SupplyVoltage];
   }

   /// <summary>
   /// Derived impedance values are given only in the Real format; any other format, or an unmatched
   /// quantity, returns empty.
   /// </summary>
   private double[] GetMeasurementValuesImpedance()
   {
      if (DeviceSettings!.ResultsFormat != ResultsFormats.Real) return [];

      return DeviceSettings.ImpedanceMeasurement switch
      {
         ImpedanceMeasurements.Cp => Measurement!.Results!.Cp(),
         ImpedanceMeasurements.Cs => Measurement!.Results!.Cs(),
         ImpedanceMeasurements.D => Measurement!.Results!.TanDelta(),
         ImpedanceMeasurements.Lp => Measurement!.Results!.Lp(),
         ImpedanceMeasurements.Ls => Measurement!.Results!.Ls(),
         ImpedanceMeasurements.Q => Measurement!.Results!.Q(),
         ImpedanceMeasurements.Qtg => Measurement!.Results!.QTg(),
         ImpedanceMeasurements.Rp => Measurement!.Results!.Rp(),
         ImpedanceMeasurements.Rs => Measurement!.Results!.Rs(),
         _ => [],
      };
   }

   /// <summary>
   /// Installed as the trigger's pre-trigger action. Sweeping is set only when enabling with a
   /// configured measurement; disabling, or an unconfigured measurement, clears it.
   /// </summary>
   private void SetSweepingRegisters(bool enable)
   {
      try
      {
         Log.Write(() => $"{nameof(SetSweepingRegisters)} ({nameof(enable)} = {enable}) ...", nameof(ScpiDevice));
         if (!enable)
         {
            registers.ResetOperationConditionBit(OperationStatusBits.Sweeping);
            return;
         }

         if (!Measurement!.IsConfigured)
         {
            registers.ResetOperationConditionBit(OperationStatusBits.Sweeping);
            return;
         }

         registers.SetOperationConditionBit(OperationStatusBits.Sweeping);
      }
      finally
      {
         Log.Write(() => $"{nameof(SetSweepingRegisters)} {LogMessages.Done}", nameof(ScpiDevice));
      }
   }

   private bool HasMeassurementResults => Measurement?.Results?.HasResults == true;

   #endregion

   #endregion
}
