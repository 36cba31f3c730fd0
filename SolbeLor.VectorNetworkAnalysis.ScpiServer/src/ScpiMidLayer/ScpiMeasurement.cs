/*
 * Wraps one measurement suite, created for a task handler and mode, and exposes its device
 * settings (source level, bandwidth, attenuation, termination, probes, Z0) as properties that read
 * and write the suite's device configuration. A run goes through PrepareExecution, then the
 * suite's Execute, then CheckExecutionResult. The shared state field is written by the preparation
 * step, by cancellation, by the device-removed handler and by the result handler, and the final
 * outcome is taken from it. Results are forwarded only after ConfigureResult has attached a
 * handler. Dispose detaches the handlers, stops the run, waits up to two seconds for the suite to
 * become executable and then disposes it.
 */
using System;

using System.Collections.Generic;
using System.Linq;
using System.Threading;


using SolbeLor.Tools.Common.Logging;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.BaseMidLayer.TaskProcessors;
using SolbeLor.BaseMidLayer.Helper;

using SolbeLor.VectorNetworkAnalysis.MidLayer.Helper;

using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Interfaces;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer.Results;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.TaskPostProcessors;

using Engine = SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseCommon;
using SolbeLor.Bode100.MidLayer;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.PostProcessors;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer
{
    /// <summary>
    /// Wraps a measurement
    /// </summary>
	internal class ScpiMeasurement : IDisposable
	{
		/// <summary>
		/// Kept so Dispose can remove the same handler from Bode100Device.DeviceRemoved.
		/// </summary>
		private readonly GlobalEventHandler<(DeviceInformation, RemoveType)> deviceRemovedHandler;
		/// <summary>
		/// Kept so RemoveResultEvent can detach exactly the handler that ConfigureResult attached.
		/// </summary>
		private EventHandler<EventArgs<MeasurementTask>> addedResultsEvent;
		/// <summary>
		/// Outcome of the current run. PrepareExecution resets it to Ok, and it is later set to
		/// DeviceLost, Overload or Cancelled from handlers or StopCurrentExecution.
		/// </summary>
		private ExecutionState state;
		private bool disposedValue;
		/// <summary>
		/// Created by the first external probe setter, or adopted from the suite's pre-processors
		/// by GetExternalProbe.
		/// </summary>
		private ProbePreProcessor probeProcessor;
		private ScpiResults scpiResults;

		public delegate void NewResultAvailableDelegate(int index);

		/// <summary>
		/// Raised with the result's task index, or -1 when the result carries none.
		/// </summary>
		public event NewResultAvailableDelegate NewResultAvailable;

		public IMeasurementTaskHandler MeasurementTaskHandler { get; }

		public IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> MeasurementSuite { get; }

		public IErrorHandler Device { get; }

		public ScpiAveraging Averaging { get; }

		public double NominalImpedanceZ0
		{
			get => MeasurementSuite.ResultsConfiguration.Z0; 
			// The setter throws ArgumentException for values outside the allowed Z0 range.
			set => SetNominalImpedance(value);
		}

		/// <summary>
		/// Exposed in seconds but stored in milliseconds on a Bode500 configuration, so setting
		/// 0.005 stores 5. Reading or setting it on any other configuration throws
		/// NotSupportedException.
		/// </summary>
		public double PathSwitchSettlingTime 
		{ 
			get
			{
				if (MeasurementSuite.DeviceConfiguration is Bode500DeviceConfiguration bode500)
				{
					return bode500.PathSwitchSettlingTime / 1000d;
				}

				throw new NotSupportedException(ErrorMessages.DeviceDoesNotSupportPathSwitchSettlingTime);
			}
			set
			{
				if (MeasurementSuite.DeviceConfiguration is Bode500DeviceConfiguration bode500)
				{
					bode500.PathSwitchSettlingTime = value * 1000d;
				}
				else
				{
					throw new NotSupportedException(ErrorMessages.DeviceDoesNotSupportPathSwitchSettlingTime);
				}
			}
		}

		public ReceiverBandwidth MaximumReceiverBandwidth => MeasurementSuite.MaxBandwidth;

        public ReceiverBandwidth ReceiverBandwidth 
		{ 
			get => MeasurementSuite.DeviceConfiguration.Bandwidth; 
			set => MeasurementSuite.DeviceConfiguration.Bandwidth = value; 
		}

		public ObservableDictionary<Channel, Attenuation> Attenuation => MeasurementSuite.DeviceConfiguration.Attenuation;

		/// <summary>
		/// If no probe processor is held yet, the setter creates one with channel 2 at 1 and adds
		/// it to the suite. Later sets only change channel 1 on that processor.
		/// </summary>
		public double ExternalProbeChannel1
		{
			get => GetExternalProbe().Channel1;
			set
			{
				if (probeProcessor == null)
				{
					probeProcessor = new ProbePreProcessor(
						attenuationChannel1: value,
						attenuationChannel2: 1);
					MeasurementSuite.AddPreProcessor(probeProcessor);
				}
				else
				{
					probeProcessor.AttenuationChannel1 = value;
				}
			}
		}

		/// <summary>
		/// Mirrors ExternalProbeChannel1: a newly created processor gets 1 on channel 1.
		/// </summary>
		public double ExternalProbeChannel2
		{
			get => GetExternalProbe().Channel2;
			set
			{
				if (probeProcessor == null)
				{
					probeProcessor = new ProbePreProcessor(
						attenuationChannel1: 1,
						attenuationChannel2: value);
					MeasurementSuite.AddPreProcessor(probeProcessor);
				}
				else
				{
					probeProcessor.AttenuationChannel2 = value;
				}
			}
		}

		public Attenuation AttenuationChannel1
		{
			get => MeasurementSuite.DeviceConfiguration.Attenuation[Channel.Channel1];
			set => MeasurementSuite.DeviceConfiguration.Attenuation[Channel.Channel1] = value;
		}

		public Attenuation AttenuationChannel2
		{
			get => MeasurementSuite.DeviceConfiguration.Attenuation[Channel.Channel2];
			set => MeasurementSuite.DeviceConfiguration.Attenuation[Channel.Channel2] = value;
		}

		public Termination TerminationChannel1
		{
			get => MeasurementSuite.DeviceConfiguration.Termination[Channel.Channel1];
			set => MeasurementSuite.DeviceConfiguration.Termination[Channel.Channel1] = value;
		}

		public Termination TerminationChannel2
		{
			get => MeasurementSuite.DeviceConfiguration.Termination[Channel.Channel2];
			set => MeasurementSuite.DeviceConfiguration.Termination[Channel.Channel2] = value;
		}

		public double DutSettlingTime
		{
			get => MeasurementSuite.DeviceConfiguration.DutDelay;
			set => MeasurementSuite.DeviceConfiguration.DutDelay = value;

		}

		public MeasurementSubMode? MeasurementSubMode { get; }

		public MeasurementMode MeasurementMode => MeasurementSuite.MeasurementMode;

		/// <summary>
		/// Results are disposed and averaging is reset in every case. The calibration and all
		/// external calibrations are dropped only when the mode changes or keepSettings is false. A
		/// fresh ScpiCalibration is created only if the old one was dropped.
		/// </summary>
		public void ChangeMeasurementMode(MeasurementMode measurementMode, bool keepSettings)
		{
			this.Results?.Dispose();
			Averaging.Reset();
			if (MeasurementMode != measurementMode || !keepSettings)
			{
				Calibration?.Dispose();
				Calibration = null;
				// ToList copies the matches first, so removing from Calibrations does not change
				// the sequence being enumerated.
				MeasurementSuite?.Calibrations?.OfType<ExternalCalibration>().ToList().ForEach(c => MeasurementSuite.Calibrations.Remove(c));
			}
			(this.MeasurementSuite as IInternalMeasurementSuite)?.ChangeMeasurementMode(measurementMode, keepSettings);
			if (this.Calibration == null)
			{
				this.Calibration = new ScpiCalibration(this.MeasurementSuite);
			}
		}

		/// <summary>
		/// The suite must exist before the calibration and averaging wrappers, which are built on
		/// it. The device-removed handler only compares serial numbers, so removal of another
		/// device leaves this measurement untouched.
		/// </summary>
		public ScpiMeasurement(IMeasurementTaskHandler handler, MeasurementMode mode, MeasurementSubMode? subMode, IErrorHandler device)
		{
			MeasurementSubMode = subMode;
			Device = device;
			MeasurementSuite = CommonHelper.CreateSuite(handler, mode);
			MeasurementSuite.SourceMode = SourceMode;
			MeasurementTaskHandler = handler;
			InternalDeviceCalibration = new ScpiInternalDeviceCalibration(MeasurementSuite);
			Calibration = new ScpiCalibration(MeasurementSuite);
			Averaging = new ScpiAveraging(MeasurementSuite);
			handler.ConfigureForMeasurement();
			deviceRemovedHandler = new GlobalEventHandler<(DeviceInformation, RemoveType)>(this, (_, e) =>
			{
				if (e.Item1.SerialNumber == MeasurementTaskHandler.SerialNumber)
				{
					state = ExecutionState.DeviceLost;
				}
			}, 100);
			Bode100Device.DeviceRemoved.Subscribe(deviceRemovedHandler);
		}

		public SourceMode SourceMode
		{
			get => MeasurementSuite.SourceMode;
			set => MeasurementSuite.SourceMode = value;
		}

		public bool IsConfigured => MeasurementSuite.IsConfigured;

		/// <summary>
		/// Throws ArgumentException until a sweep has been configured. Returns the first of the
		/// sorted measurement points.
		/// </summary>
		public double StartFrequency
		{
			get
			{
				CheckConfigured();
				return MeasurementSuite.MeasurementPoints.Sort().First();
			}
		}

		public double StopFrequency
		{
			get
			{
				CheckConfigured();
				// Last of the sorted points. It uses the same configured check as StartFrequency.
				return MeasurementSuite.MeasurementPoints.Sort().Last();
			}
		}

		public int NumberOfPoints
		{
			get
			{
				CheckConfigured();
				return MeasurementSuite.MeasurementPoints.Count;
			}
		}

		public SweepMode SweepMode => MeasurementSuite.SweepMode;

		/// <summary>
		/// Stores the level in Vpp. A Vrms input is multiplied by sqrt(2)·2, so 1 Vrms becomes
		/// about 2.828 Vpp. dBm input is converted through ToVpp, and any other unit is stored
		/// unchanged.
		/// </summary>
		public void SetSourceLevel(double level, LevelUnit unit)
		{
			if (unit == LevelUnit.dBm)
			{
				level = CommonExtensions.ToVpp(level);
			}
			else if (unit == LevelUnit.Vrms)
			{
				level = level * Math.Sqrt(2) * 2;
			}
			MeasurementSuite.DeviceConfiguration.SourceLevel = level;
		}

		/// <summary>
		/// Converts the stored Vpp value back to the requested unit. Units other than dBm and Vrms
		/// get the raw value.
		/// </summary>
		public double GetSourceLevel(LevelUnit unit)
		{
			var level = MeasurementSuite.DeviceConfiguration.SourceLevel;
			if (unit == LevelUnit.dBm)
			{
				return CommonExtensions.ToDBm(level);
			}

			if (unit == LevelUnit.Vrms)
			{
				return CommonExtensions.ToVrms(level);
			}

			return level;
		}

		public void StopCurrentExecution()
		{
			// Set before stopping so that, when Execute then returns false, CheckExecutionResult
			// keeps Cancelled instead of reporting Error.
			state = ExecutionState.Cancelled;
			this.MeasurementSuite.Stop();
		}

		/// <summary>
		/// If preparation does not return Ok, the suite is not executed and that state is returned.
		/// After a cancel, the method waits until the suite is executable again, so the next call
		/// does not find it mid-stop. Engine and suite-state exceptions are logged and reported as
		/// Error.
		/// </summary>
		public ExecutionState ExecuteMeasurement()
		{
			var preparationResult = this.PrepareExecution();
			try
			{
				var runResult = preparationResult != ExecutionState.Ok
					? preparationResult
					: this.CheckExecutionResult(this.MeasurementSuite.Execute());

				if (runResult == ExecutionState.Cancelled)
				{
					// Wait until suite execution is finally stopped
					while (this.MeasurementSuite.State != MeasurementSuiteState.Executable)
					{
						ThreadTools.WaitOne();
					}
				}

				return runResult;
			}
			catch (Engine.EngineException exception)
			{
				Log.Write(() => SolbeLor.Tools.ResourceLibrary.Exceptions.UnhandledException, Log.GenericLog, LogLevel.ERR, this, exception);
				return ExecutionState.Error;
			}
			catch (InvalidMeasurementSuiteStateException exception)
			{
				Log.Write(() => SolbeLor.Tools.ResourceLibrary.Exceptions.UnhandledException, Log.GenericLog, LogLevel.ERR, this, exception);
				return ExecutionState.Error;
			}
		}

		public ExecutionState ExecuteAuxiliaryMeasurement(bool performGroundLoopCheck)
		{
			// The local handler captures the ready event's data, and the loop below polls for it.
			void EventHandler(object s, Engine.AuxiliaryMeasurementReadyEventArgs e) => this.AuxiliaryResults = new ScpiAuxiliaryResults(e);
			this.AuxiliaryResults = null;
			try
			{
				this.MeasurementSuite.MeasurementTaskHandler.AuxiliaryMeasurementReady += EventHandler;
				var result = this.MeasurementSuite.PerformAuxiliaryMeasurement(performGroundLoopCheck);
				// It only waits while the start call succeeded. Ok needs both a successful start
				// and received results.
				while (result && this.AuxiliaryResults == null)
				{
					ThreadTools.WaitOne();
				}

				return result && this.AuxiliaryResults != null ? ExecutionState.Ok : ExecutionState.Error;
			}
			finally
			{
				// Unsubscribes even on exceptions, so repeated calls never stack handlers on the
				// task handler.
				this.MeasurementSuite.MeasurementTaskHandler.AuxiliaryMeasurementReady -= EventHandler;
			}

		}

		internal ScpiResults Results
		{
			get => scpiResults;
		}

		internal ScpiAuxiliaryResults AuxiliaryResults { get; private set; }

		internal ScpiInternalDeviceCalibration InternalDeviceCalibration { get; private set; }

		internal ScpiCalibration Calibration { get; private set; }

		/// <summary>
		/// An ArgumentException from the suite is not rethrown. It is queued on Device as a
		/// DataOutOfRangeError. Averaging is reset whether configuration succeeds or fails.
		/// </summary>
		public void ConfigureSweep(double startFrequency, double stopFrequency, int numberOfPoints, SweepMode sweepMode, ShapedSettings shapedSettings)
		{
			try
			{
				// Clears old results before the new sweep, so stale points are not mixed with the
				// new grid.
				Action sweepSetAction = () =>
				{
					this.Results?.Clear();
					this.MeasurementSuite.ConfigureSweep(new FrequencySweepSettings(startFrequency, stopFrequency, numberOfPoints, sweepMode), shapedSettings, false);
					var (inputSettingsChanged, newAttenuationChannel1, newAttenuationChannel2, newTerminationChannel1, newTerminationChannel2) = this.CheckDeviceSettings();
					// Applies the termination and attenuation returned by CheckDeviceSettings only
					// when it reports false. For non-Bode500 devices it always reports true, so
					// nothing is reassigned.
					if (!inputSettingsChanged)
					{
						this.TerminationChannel1 = newTerminationChannel1;
						this.TerminationChannel2 = newTerminationChannel2;
						this.AttenuationChannel1 = newAttenuationChannel1;
						this.AttenuationChannel2 = newAttenuationChannel2;
					}
				};
				sweepSetAction.Invoke<InvalidMeasurementSuiteStateException>(10, 100);
			}
			catch (ArgumentException ex)
			{
				Device.AddError(new DataOutOfRangeError(ex.Message));
			}
			finally
			{
				this.Averaging.Reset();
			}
		}

		internal DateTime AdjustmentTime => this.MeasurementSuite.MeasurementTaskHandler.FactoryCalibrationDate;

		/// <summary>
		/// Needs a configured sweep because it reads StartFrequency and StopFrequency. For Bode500
		/// it builds a task whose configuration is read-only at the highest sweep frequency and
		/// returns that task's command-definition check. Other devices get true and their current
		/// settings.
		/// </summary>
		internal (bool InputSettingsChanged, Attenuation AttenuationChannel1, Attenuation AttenuationChannel2, Termination TerminationChannel1, Termination TerminationChannel2)
			CheckDeviceSettings()
		{
			if (MeasurementSuite.DeviceConfiguration is Bode500DeviceConfiguration)
			{
				var maximumFrequency = Math.Max(this.StartFrequency, this.StopFrequency);
				var frequencyConfiguration = MeasurementSuite.MeasurementTaskHandler.CreateFrequencyConfiguration(MeasurementSuite.DeviceConfiguration.AsReadOnly(maximumFrequency));
				var bode500MeasurementTask = new Bode500MeasurementTask()
				{
					FrequencyConfiguration = frequencyConfiguration,
					MeasurementSuite = MeasurementSuite,
					DeviceConfiguration = MeasurementSuite.DeviceConfiguration.AsReadOnly(maximumFrequency)
				};
				return bode500MeasurementTask.UpdateCommandDefinition(
					MeasurementSuite.MeasurementTaskHandler.HardwareRevision, false);
			}

			return (true, Attenuation[Channel.Channel1], Attenuation[Channel.Channel2], TerminationChannel1, TerminationChannel2);
		}

		internal void RaiseNewResultAvailable(int index)
		{
			this.NewResultAvailable?.Invoke(index);
		}

		/// <summary>
		/// The factory receives this instance. The previous handler is removed before the new one
		/// is attached, so repeated calls leave exactly one subscription.
		/// </summary>
		internal void ConfigureResult(Func<ScpiMeasurement, ScpiResults> resultsFactory)
		{
			this.scpiResults = resultsFactory(this);
			this.RemoveResultEvent();
			addedResultsEvent = (_, e) =>
			{
				// A missing input level counts as not overloaded.
				if (e.Value.InputLevel?.IsOverloaded ?? false) 
				{
					state = ExecutionState.Overload;
				}
				this.RaiseNewResultAvailable(e.Value.TaskIndex ?? -1); 
			};
			this.MeasurementSuite.NewResultAvailable += addedResultsEvent;
		}

		/// <summary>
		/// The handlers are detached before stopping, so a late event cannot touch disposed
		/// results. The second and later calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposedValue)
			{
				if (disposing)
				{
					Bode100Device.DeviceRemoved.Remove(this.deviceRemovedHandler);
					this.Results?.Dispose();
					this.RemoveResultEvent();
					this.StopCurrentExecution();
					using (var timeoutSource = new CancellationTokenSource(2000))
					{
						var timeout = false;
						// Here timeout becomes true once the suite is executable. The loop also
						// ends after about 2000 ms, and the suite is disposed either way.
						while (!timeout && !timeoutSource.Token.IsCancellationRequested)
						{
							timeout = this.MeasurementSuite.State == MeasurementSuiteState.Executable;
							ThreadTools.WaitOne();
						}
						(this.MeasurementSuite as IDisposable)?.Dispose();
					}
				}
				this.disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// The bounds are exclusive, so exactly the minimum or maximum is accepted.
		/// </summary>
		private static bool IsForbidden(double nominalImpedanceZ0) => 
			nominalImpedanceZ0 < CommonDefinitions.MinNominalImpedanceZ0 || nominalImpedanceZ0 > CommonDefinitions.MaxNominalImpedanceZ0;

		private void CheckConfigured()
		{
			// A null or empty point set both count as unconfigured.
			if (MeasurementSuite.MeasurementPoints == null || MeasurementSuite.MeasurementPoints.IsEmpty)
			{
				throw new ArgumentException(Resources.MeasurementHasToBeConfiguredFirst);
			}
		}

		private void RemoveResultEvent()
		{
			if (addedResultsEvent != null)
			{
				MeasurementSuite.NewResultAvailable -= addedResultsEvent;
			}
			addedResultsEvent = null;
		}

		private (double Channel1, double Channel2) GetExternalProbe()
		{
			// Adopts a probe processor already on the suite, so later setters change it instead of
			// adding another. Without any processor, both channels read 1.
			probeProcessor ??= this.MeasurementSuite.PreProcessors?.OfType<ProbePreProcessor>().FirstOrDefault();
			var attenuationChannel1 = probeProcessor?.AttenuationChannel1 ?? 1;
			var attenuationChannel2 = probeProcessor?.AttenuationChannel2 ?? 1;
			return (attenuationChannel1, attenuationChannel2);
		}

		private void SetNominalImpedance(double nominalImpedanceZ0)
		{
			if (IsForbidden(nominalImpedanceZ0))
			{
				throw new ArgumentException(Resources.NominalImpedanceExceedsRange);
			}
			MeasurementSuite.ResultsConfiguration.Z0 = nominalImpedanceZ0;
		}

		/// <summary>
		/// Removes the first port extension post-processor before each run and resets state to Ok.
		/// In impedance mode, a full-range or user-range calibration must be active, or the run
		/// ends early with CalibrationMandatory.
		/// </summary>
		private ExecutionState PrepareExecution()
		{
			var pe = this.MeasurementSuite.PostProcessors.OfType<PortExtensionPostProcessor>().FirstOrDefault();
			this.MeasurementSuite.RemovePostProcessor(pe);

			this.state = ExecutionState.Ok;

			if (this.MeasurementSuite.MeasurementModeCalibrationConfiguration.Impedance == true &&
				!((this.Calibration.FullRangeCalibration?.IsActive ?? false) || (this.Calibration.UserRangeCalibration?.IsActive ?? false)))
			{
				Log.Write(() => Resources.CalibrationMustBeActive, Log.GenericLog, LogLevel.Warning);
				return ExecutionState.CalibrationMandatory;
			}

			return this.state;
		}

		/// <summary>
		/// On success the state is returned as it stands, so Overload or DeviceLost set during the
		/// run are still reported.
		/// </summary>
		private ExecutionState CheckExecutionResult(bool result)
		{
			if (result)
			{
				return this.state;
			}

			// On failure, Cancelled, Error and DeviceLost are kept. Any other state, including Ok,
			// Overload and CalibrationMandatory, is reported as Error.
			switch (this.state)
			{
				case ExecutionState.Cancelled:
				case ExecutionState.Error:
				case ExecutionState.DeviceLost:
					return this.state;
				default:
					this.state = ExecutionState.Error;
					return this.state;
			}
		}
	}
}
