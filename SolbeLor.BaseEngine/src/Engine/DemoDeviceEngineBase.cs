/*
 * Simulates an engine over an in-memory demo device: hardware operations either succeed at once
 * with fixed results or throw NotSupportedException, and power, flash and programmed state live in
 * fields or on the device object. Reset builds MeasurementQueue, which hands each posted
 * TestEngineTask to the subclass's SimulateMeasurement one at a time. ShutDown closes the device
 * and completes that queue, so it expects both Device and the queue to exist. Several members hide
 * EngineBase members of the same name, so the base versions stay separate and unchanged.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks.Dataflow;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.BaseEngine.Testing;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.BaseEngine.Engine;

internal abstract class DemoDeviceEngineBase<TDevice, TCommandDefinition, TDeviceConfiguration> : EngineBase, IEngine<TDevice, TCommandDefinition> where TDevice : class, IDemoDevice<TDeviceConfiguration, TDevice> where TCommandDefinition : ICommandDefinition where TDeviceConfiguration : IDemoDeviceConfiguration
{
	/// <summary>
	/// Starts true, so a demo engine counts as programmed without DownloadFirmware ever running.
	/// </summary>
	private bool isProgrammed = true;

	public bool IsCalibrationAllowed { get; } = true;
	public abstract event EventHandler<IEngineTask> SamplesReady;

	public ConcurrentQueue<IEngineTask> TasksWaitingForSamples { get; } = new();

	public bool IsRegisteredForMeasurement { get; protected set; } = true;

	protected DemoDeviceEngineBase(string serialNumber) : base(serialNumber)
	{
	}

	// IEngineBase
	public string SerialNumber
	{
		// Read from the device configuration, not from the serial number passed to the
		// constructor, which only the hidden EngineBase.SerialNumber holds; Device must be set
		// before this is read.
		get => ((IDemoDevice<TDeviceConfiguration>)Device).DeviceConfiguration.SerialNumber;
		set => throw new InvalidOperationException(Exceptions.SerialNumberCannotBeChanged);
	}
	string IEngineBase.SerialNumber => SerialNumber;

	// IEngine
	public bool IsReconnecting
	{
		// Always false, so EngineBase.OnDeviceNotify never skips notifications for a demo engine
		// on reconnect grounds.
		get => false;
		set => throw new NotSupportedException();
	}

	bool IEngine.IsReconnecting => IsReconnecting;
	public ReadOnlyMemory<byte> Flash { get; set; }
	ReadOnlyMemory<byte> IEngine.Flash => Flash;
	/// <summary>
	/// Hides EngineBase.IsActive; setting it raises no event, so ShutDown raises IsActiveChanged
	/// itself.
	/// </summary>
	public bool IsActive { get; set; }
	bool IEngineBase.IsActive => IsActive;
	public event EventHandler IsProgrammedChanged;
	public event EventHandler<EventArgs<bool>> IsSourceOnChanged;
	public event EventHandler<AuxiliaryMeasurementReadyEventArgs> AuxiliaryMeasurementReady;
	public event EventHandler<CorruptSampleBlockEventArgs> CorruptSampleBlock;
	public event EventHandler<EventArgs<double>> StatusUpdate;
	public event EventHandler IsActiveChanged;

	public bool FailOnHardwareReset { get; set; }
	public bool IsSourcePowerOnDelayRequired => false;
	public bool IsSourceAttenuatorChangeDelayRequired => false;

	public bool IsProgrammed
	{
		get => isProgrammed;
		set
		{
			isProgrammed = value;
			// Raised on every assignment, even when the value is unchanged.
			IsProgrammedChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public override bool SupportGroundLoopMeasurement => true;
	public override bool HasLedIndicators => false;
	public TDevice Device { get; protected set; }
	public IEngineCommands EngineCommands => null!;
	public TCommandDefinition LastCommandQueued { get; protected set; }
	public CommandPool CommandPool { get; protected set; }
	public bool IsPerformingAuxiliaryMeasurement => false;
	public bool IsPowerOn => ((IDemoDevice<TDeviceConfiguration>)this.Device).IsPowerOn;

	public FlashDataCheckBase FlashDataChecker => throw new NotSupportedException();

	internal ActionBlock<TestEngineTask> MeasurementQueue { get; set; }

	protected bool DoNotProcessTasks { get; set; }
	protected bool FailOnSendMeasureCommand { get; set; }

	public FirmwareErrorCode DownloadFirmware(string fileName = null, bool enforceProgramming = false)
	{
		// Reports 100 percent progress at once; no file is read.
		StatusUpdate?.Invoke(this, new EventArgs<double>(100));
		return FirmwareErrorCode.Success;
	}

	public void InitializeMeasurement()
	{
		// Hides EngineBase.ResetCancellationToken: a new token source is made on every call
		// instead of the old one being reused or reset.
		ResetCancellationToken();
		IsRegisteredForMeasurement = true;
	}

	public void MeasurementCompleted(bool powerDown)
	{
		Log.Write(() => $"powerDownDevice: {powerDown}", LogSubject.MeasurementSuite, LogLevel.Debug, this);
		if (powerDown)
		{
			SourceOff();
		}
	}

	public bool PerformAuxiliaryMeasurement(bool performGroundLoopCheck = false)
	{
		// Always reports one fixed sample and returns true; the ground loop flag is ignored.
		AuxiliaryMeasurementReady?.Invoke(this, new AuxiliaryMeasurementReadyEventArgs(new AuxiliaryMeasurementSample(1, 1, 12, ushort.MaxValue, ushort.MaxValue)));
		return true;
	}

	public void ResetCancellationToken()
	{
		// Built without the error callback that EngineBase passes, and cancellation here only logs
		// and raises no EngineCancelled.
		CancellationTokenSource = new BackgroundTaskTokenSource();
		CancellationToken = CancellationTokenSource.Token;
		CancellationToken.Register(() => { Log.Write(() => LogMessages.EngineTokenCanceled, LogSubject.Engine, LogLevel.Trace, this); });
	}

	public void Reset()
	{
		if (FailOnHardwareReset)
		{
			throw new EngineException("FailOnHardwareReset");
		}

		Log.Write(() => LogMessages.TestEngineCommandReset, LogSubject.MeasurementSuite, LogLevel.Debug, this);
		// Replaces any earlier queue with a fresh block; tasks already posted stay with the old
		// block.
		PrepareMeasurementQueue();
		Log.Write(() => LogMessages.TestEngineDataReset, LogSubject.MeasurementSuite, LogLevel.Debug, this);
	}

	public virtual void ShutDown()
	{
		Device.Close();
		IsActive = false;
		IsActiveChanged?.Invoke(this, EventArgs.Empty);
		// Complete stops new posts but lets tasks already queued run to the end.
		MeasurementQueue.Complete();
	}

	public bool WriteCalibrationData(ReadOnlySpan<byte> data)
	{
		// Copied to an array because a span cannot be stored in a field.
		Flash = new ReadOnlyMemory<byte>(data.ToArray());
		return true;
	}

	public ReadOnlySpan<byte> ReadCalibrationData()
	{
	    // Empty when nothing has been written, since Flash then holds the default empty memory.
	    return Flash.Span;
	}

	public void SourceOff()
	{
		((IDemoDevice<TDeviceConfiguration>)Device).IsPowerOn = false;
		// The event carries the power state read back from the device after the write.
		IsSourceOnChanged?.Invoke(this, new EventArgs<bool>(((IDemoDevice<TDeviceConfiguration>)Device).IsPowerOn));
	}

	public void FlushMeasureCommands()
	{
	}

	public void RaiseCorruptSamplesError(CorruptSampleBlockReason reason, Func<string> logMessage)
	{
		Log.Write(logMessage, LogSubject.Engine, LogLevel.Warning, this);
		CorruptSampleBlock?.Invoke(this, new CorruptSampleBlockEventArgs(reason));
	}

	public abstract void SimulateMeasurement(TestEngineTask task);

	public abstract void SendMeasureCommand(ICommandDefinition commandDefinition, IEngineTask task);

	protected override IEngineCommands CreateCommands()
	{
		// The base constructor calls this and builds the base CommandPool from the null result.
		return null;
	}

	protected override void OnRxBufferFactorChanged()
	{
		// EngineBase.RxBufferFactor stores a valid value before calling this, so setting 16 on a
		// demo engine stores 16 and then throws.
		throw new NotSupportedException();
	}

	protected override bool ResetDevice()
	{
		throw new NotSupportedException();
	}

	protected override void Dispose(bool disposing)
	{
		// Base disposal runs first and, when disposing, disposes the token source and clears the
		// base events.
		base.Dispose(disposing);
		if (disposing)
		{
			ShutDown();
		}

		// Runs in both paths, so with disposing true the device is closed twice: once in ShutDown,
		// once here.
		Device.Close();
	}

	protected void PrepareMeasurementQueue()
	{
		// With MaxDegreeOfParallelism 1, SimulateMeasurement never runs for two tasks at the same
		// time.
		MeasurementQueue = new ActionBlock<TestEngineTask>(SimulateMeasurement, new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 1 });
	}
}
