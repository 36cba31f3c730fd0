using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.BaseEngine.Engine
{
    internal abstract class EngineBase<TDevice, TCommandDefinition> : EngineBase,
                                                                      IEngine<TDevice>,
                                                                      IEngine<TDevice, TCommandDefinition>
        where TDevice : class, IDevice<TDevice>, new()
        where TCommandDefinition : ICommandDefinition
    {
        #region Static members

        [ExcludeFromCodeCoverage]
        static EngineBase()
        {
            StaticDevice = new TDevice();
        }

        #endregion

        #region Members

        private readonly string logSource;
        private EngineTaskRunner taskRunner;
        private bool isProgrammed;
        private int numberOfTries;
        private bool isPowerOn;

        #endregion

        #region Properties

        /// <summary>
        ///     Gets the engines default calibration.
        /// </summary>
        /// <value>
        ///     <see cref="byte" /> Array with a minimum of 528 zero value <see cref="byte" />s.
        /// </value>
        /// <remarks>
        ///     If this property returns <see cref="T:null" /> calibration will always fallback on actual data.
        /// </remarks>
        internal abstract byte[] DefaultCalibrationData { get; }

        /// <summary>
        ///     Gets a value that determines if the engine can be calibrated or should use default calibration data.
        /// </summary>
        public abstract bool IsCalibrationAllowed { get; }

        /// <summary>
        ///     Gets a value that determines if the engine has to wait befor releasing the source.
        /// </summary>
        /// <value>
        ///     <c>true</c> if a source power on delay is required; otherwise, <c>false</c>.
        /// </value>
        public abstract bool IsSourcePowerOnDelayRequired { get; }

        /// <summary>
        ///     Gets a value that determines if the engine has to wait befor releasing an attenuator change.
        /// </summary>
        /// <value>
        ///     <c>true</c> if a source attenuator change delay is required; otherwise, <c>false</c>.
        /// </value>
        public abstract bool IsSourceAttenuatorChangeDelayRequired { get; }

        /// <summary>
        ///     Gets the <see cref="FlashDataCheckBase" /> that is used to check the engines flash.
        /// </summary>
        /// <value>
        ///     The <see cref="FlashDataCheckBase" /> that is used to check the engines flash.
        /// </value>
        /// <remarks>
        ///     Is <c><see langword="null" /></c> when no explicit flash data check is required. Therefore the return
        ///     value of <see cref="IEngine{TDevice}.IsProgrammed" /> can be trusted.
        /// </remarks>
        public abstract FlashDataCheckBase FlashDataChecker { get; }

        /// <summary>
        ///     Performs an auxiliary measurement.
        /// </summary>
        /// <param name="performGroundLoopCheck"><c>true</c> to perform a ground loop check.</param>
        /// <returns><c>true</c> if the auxiliary measurement was started; otherwise, <c>false</c>.</returns>
        public abstract bool PerformAuxiliaryMeasurement(bool performGroundLoopCheck = false);

        /// <summary>
        ///     Flushes the open measurement commands on the hardware.
        /// </summary>
        protected abstract void FlushMeasurementCommands();

        /// <summary>
        ///     Switches the source off.
        /// </summary>
        /// <returns><c>true</c> if the source was switched off; otherwise, <c>false</c>.</returns>
        protected abstract bool SwitchSourceOff();

        /// <summary>
        ///     Gets the USB product id of the engine.
        /// </summary>
        internal abstract uint ProductId { get; }

        /// <summary>
        ///     Throws if the engine has already been disposed.
        /// </summary>
        protected abstract void ThrowIfDisposed();

        /// <summary>
        ///     Gets the device instance.
        /// </summary>
        /// <value>
        ///     The <see cref="IDevice{TDevice}" /> instance the engine is using.
        /// </value>
        public TDevice Device { get; }

        /// <summary>
        ///     Gets the <see cref="MeasurementDataCollector{TDevice}" /> instance.
        /// </summary>
        /// <value>
        ///     The <see cref="MeasurementDataCollector{TDevice}" /> instance the engine uses for data collection.
        /// </value>
        internal MeasurementDataCollector<TDevice> MeasurementDataCollector { get; }

        /// <summary>
        ///     Gets the <see cref="AuxiliaryMeasurementDataCollector{TDevice}" /> instance.
        /// </summary>
        /// <value>
        ///     The <see cref="AuxiliaryMeasurementDataCollector{TDevice}" /> instance the engine uses for collecting
        ///     auxiliary sample data.
        /// </value>
        internal AuxiliaryMeasurementDataCollector<TDevice> AuxiliaryMeasurementDataCollector { get; }

        /// <summary>
        ///     Used for class initializing as a static factory.
        /// </summary>
        /// <remarks>
        ///     Use this static instance to initialize your engines with default USB descriptors and resets.
        /// </remarks>
        protected internal static TDevice StaticDevice { get; }

        /// <summary>
        ///     Gets the log source.
        /// </summary>
        /// <value>
        ///     The <see cref="string" /> that will be used as log source.
        /// </value>
        protected string LogSource => this.logSource;

        /// <summary>
        ///     Gets a value that determines wheter the engine is exposing auxiliary sample data.
        /// </summary>
        /// <value>
        ///     <c>true</c> if the engine is exposing auxiliary sample data; otherwise, <c>false</c>.
        /// </value>
        public bool IsPerformingAuxiliaryMeasurement { get; set; }

        /// <summary>
        ///     Gets or sets a value that determines wheter the DUT supplly is switched on.
        /// </summary>
        /// <value>
        ///     <c>true</c> if the DUT supplly is switched on; otherwise, <c>false</c>.
        /// </value>
        public virtual bool IsPowerOn
        {
            get => this.isPowerOn;
            protected set
            {
                // The event fires only on an actual change of value.
                if (this.isPowerOn == value)
                {
                    return;
                }

                this.isPowerOn = value;
                this.IsSourceOnChanged?.Invoke(this, new EventArgs<bool>(this.isPowerOn));
            }
        }
        
        #endregion

        #region Events

        /// <summary>
        ///     Occures when the value of the <see cref="IsPowerOn" /> has changed.
        /// </summary>
        /// <value>
        ///     An event handler that carries information about the new value. Never <see langword="null" />.
        /// </value>
        public event EventHandler<EventArgs<bool>> IsSourceOnChanged;

        /// <summary>
        ///     Occures when an auxiliary measurement is ready to process.
        /// </summary>
        /// <value>
        ///     An event handler that carries the sample data amount of auxiliary measurement results is supposed to return.
        /// </value>
        public event EventHandler<AuxiliaryMeasurementReadyEventArgs> AuxiliaryMeasurementReady;

        /// <summary>
        ///     Occures when samples are lost that cannot be guaranteed to be part of consecutive sample sets.
        /// </summary>
        /// <value>
        ///     An event handler that carries detailed information about the lost samples.
        /// </value>
        public event EventHandler<CorruptSampleBlockEventArgs> CorruptSampleBlock;

        /// <summary>
        ///     Occurs when the samples of an <see cref="IEngineTask" /> are ready.
        /// </summary>
        public event EventHandler<IEngineTask> SamplesReady
        {
            add => this.MeasurementDataCollector.SamplesReady += value;
            remove => this.MeasurementDataCollector.SamplesReady -= value;
        }

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="EngineBase{TDevice, TCommandDefinition}" /> class.
        /// </summary>
        /// <param name="serialNumber">A unique <see cref="string" /> that identifies an engine instance.</param>
        [ExcludeFromCodeCoverage]
        protected EngineBase(string serialNumber)
            : base(serialNumber)
        {
            this.logSource = "Engine [" + serialNumber + "]";

            // The guard runs before every queued task, so work stops once the engine is disposed
            // or inactive.
            this.taskRunner = new EngineTaskRunner(
                this,
                () =>
                    {
                        this.ThrowIfDisposed();
                        this.ThrowIfNotActive();
                    });

            this.Device = new TDevice();
            this.isPowerOn = false;
            this.IsActive = true;

            this.ResetCancellationToken();
            this.InitializeCommandStates();

            this.Device.Open(this);

            // Forward status update
            EngineCommands.ProgrammingStatusUpdate += (s, e) => this.StatusUpdate?.Invoke(s, new EventArgs<double>(e.Value));

            // Initialize Measurement Data Collector
            this.MeasurementDataCollector = this.CreateMeasurementDataCollector();
            // A corrupt sample block unregisters the engine, so the next InitializeMeasurement
            // performs a full reset.
            this.MeasurementDataCollector.CorruptSampleBlock += (_, args) =>
                {
                    this.CorruptSampleBlock?.Invoke(this, args);
                    this.IsRegisteredForMeasurement = false;
                };

            // Initialize Auxiliary data Collector in case of an support
            this.AuxiliaryMeasurementDataCollector = this.CreateAuxiliaryMeasurementDataCollector();
            // A derived engine can return null from CreateAuxiliaryMeasurementDataCollector to
            // signal that auxiliary data is not supported. That is why callers use ?. on this
            // collector.
            if (this.AuxiliaryMeasurementDataCollector != null)
            {
                this.AuxiliaryMeasurementDataCollector.AuxiliaryMeasurementReady +=
                    (_, args) => this.AuxiliaryMeasurementReady?.Invoke(this, args);
            }

            // Register for global engine error handling.
            VnaErrorHandler.EngineException += this.GlobalErrorHandler_EngineException;
        }

        #endregion

        #region Private empty virtual Methods

        [ExcludeFromCodeCoverage]
        protected virtual MeasurementDataCollector<TDevice> CreateMeasurementDataCollector()
        {
            return new MeasurementDataCollector<TDevice>(this);
        }

        protected virtual AuxiliaryMeasurementDataCollector<TDevice> CreateAuxiliaryMeasurementDataCollector()
        {
            return new AuxiliaryMeasurementDataCollector<TDevice>(this);
        }

        #endregion

        #region properties

        /// <summary>
        ///     Gets a value that determines wheter the engine is programmed with a valid flash.
        /// </summary>
        /// <returns>
        ///     <c><see langword="true" /></c> if the engine is programmed with a valid flash; otherwise, <c><see langword="false" /></c>.
        /// </returns>
        public bool IsProgrammed
        {
            get
            {
                this.ThrowIfDisposed();
                return this.isProgrammed;
            }

            internal set
            {
                // The event fires only on an actual change of value.
                if (this.isProgrammed == value)
                {
                    return;
                }

                this.isProgrammed = value;
                this.IsProgrammedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        ///     Gets or sets the engines flash.
        /// </summary>
        /// <value>
        ///     The flash.
        /// </value>
        public ReadOnlyMemory<byte> Flash { get; set; }

        /// <summary>
        ///     Determines if source reset has to be performed.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public bool IsReconnecting { get; set; }

        /// <summary>
        ///     Gets a value indicating whether the USB device is registered for measurements.
        /// </summary>
        /// <returns><c><see langword="true" /></c> if the USB device is registered for measurements; otherwise, <c><see langword="false" /></c>.
        /// </returns>
        public bool IsRegisteredForMeasurement { get; private set; }

        /// <summary>
        ///     Gets the last command that was queued to hardware.
        /// </summary>
        /// <returns><see cref="ICommandDefinition" /> that was queued.</returns>
        public TCommandDefinition LastCommandQueued { get; protected set; }

        bool IEngine<TDevice>.IsActive
        {
            get => this.IsActive;
            set => this.IsActive = value;
        }

        string IEngine<TDevice>.SerialNumber
        {
            get => this.SerialNumber;
            set => this.SerialNumber = value;
        }

        #endregion

        #region Events

        /// <summary>
        ///     Occurs when firmware programming progress changes.
        /// </summary>
        /// <remarks>
        ///     Double value from 0.0 for 0% to 1.0 for 100%  is used to show the current value.
        /// </remarks>
        public event EventHandler<EventArgs<double>> StatusUpdate;

        /// <summary>
        ///     Occures when <see cref="IsProgrammed" /> has changed.
        /// </summary>
        /// <value>
        ///     An event handler that informs about the change.
        /// </value>
        public event EventHandler IsProgrammedChanged;

        public ConcurrentQueue<IEngineTask> TasksWaitingForSamples { get; } = new();

        #endregion

        #region Public Methods

        /// <summary>
        ///     Downloads firmware to instrument.
        /// </summary>
        /// <param name="fileName">
        ///     <para>Firmware is normally already found in binary resources. </para>
        ///     <para>Supply a file name to override embedded firmware.</para>
        /// </param>
        /// <param name="enforceProgramming"><c>true</c> to enforce programming engines flash; otherwise, <c>false</c></param>
        /// <returns>
        ///     The  <see cref="FirmwareErrorCode" /> representing the error code.
        /// </returns>
        [ExcludeFromCodeCoverage]
        public FirmwareErrorCode DownloadFirmware(string fileName = null, bool enforceProgramming = false)
        {
            this.ThrowIfDisposed();

            // An engine that is already programmed returns Success without any activity check
            // unless programming is forced.
            if (this.isProgrammed && !enforceProgramming)
            {
                return FirmwareErrorCode.Success;
            }

            this.ThrowIfNotActive();

            if (this.CancellationToken.IsCancellationRequested)
            {
                return FirmwareErrorCode.Canceled;
            }

            this.InitializeCommandStates();

            // Clearing the flag first means IsProgrammedChanged fires again once programming
            // succeeds.
            this.IsProgrammed = false;

            // This must be reset before the retry loop because IsReprogrammingRequired reads it.
            // Only after the third failed attempt on ZNB or ZNRetro devices does programming
            // become forced.
            this.numberOfTries = 0;

            var policy = new RetryPolicy(ErrorDetectionStrategy.On<EngineException>(),
                                         CommonDefinitions.MaximumNumberOfRetries,
                                         TimeSpan.FromMilliseconds(50));

            // Each attempt runs ProgrammingAndReadingFlash, which increments numberOfTries and
            // throws EngineException on failure, so the retry policy repeats it with a 50 ms
            // interval up to MaximumNumberOfRetries times.
            var result = policy.ExecuteAction(() => this.ProgrammingAndReadingFlash(fileName, enforceProgramming));

            Log.Write(
                () => string.Format(LogMessages.DownloadFirmwareReturns, result), this.logSource, LogLevel.Info,
                this);

            return result;
        }

        /// <summary>
        ///     Reads the calibration data from engine and delivers a byte array that can be stored in a file.
        /// </summary>
        /// <returns>
        ///     If enumeration is successful, return value is the calibration data.
        ///     <para>
        ///         If enumeration fails, return value is an empty array.
        ///     </para>
        /// </returns>
        [ExcludeFromCodeCoverage]
        public ReadOnlySpan<byte> ReadCalibrationData()
        {
            this.ThrowIfDisposed();

            this.AbortAuxiliaryMeasurement(true);

            this.ThrowIfNotActive();

            // Returning null from a ReadOnlySpan yields an empty span, which matches the
            // documented empty result.
            if (this.CancellationToken.IsCancellationRequested || !this.IsProgrammed)
            {
                return null;
            }

            this.InitializeCommandStates();

            return EngineCommands.ReadCalibrationData();
        }

        /// <summary>
        ///     Writes a calibration data to the instrument.
        /// </summary>
        /// <param name="data">The byte array to write.</param>
        /// <returns>
        ///     A value indicating whether the calibration data were successfully written.
        /// </returns>
        /// <remarks>
        ///     Pass just the calibration data to write so that the array length must match the expected calibration data length.
        /// </remarks>
        [ExcludeFromCodeCoverage]
        public bool WriteCalibrationData(ReadOnlySpan<byte> data)
        {
            // The two trailing bytes are logged as crc bytes only when the data is longer than two
            // bytes.
            if (data.Length > 2)
            {
                var crc1 = data[^1];
                var crc2 = data[^2];

                Log.Write(
                    () => $"{nameof(this.WriteCalibrationData)}: {nameof(crc1)} = {crc1} / {nameof(crc2)} = {crc2}",
                    "Generic", LogLevel.Error, null);
            }

            this.ThrowIfDisposed();

            this.AbortAuxiliaryMeasurement(true);

            this.ThrowIfNotActive();

            if (this.CancellationToken.IsCancellationRequested)
            {
                return false;
            }

            if (!this.IsProgrammed || !EngineCommands.WriteCalibrationData(data))
            {
                return false;
            }

            this.InitializeCommandStates();
            // Flash is updated only after the hardware write succeeded.
            this.Flash = new ReadOnlyMemory<byte>(data.ToArray());

            return true;
        }

        /// <summary>
        ///     Initialize the instrument for the upcoming measurements.
        /// </summary>
        /// <remarks>
        ///     Call this method when you set up a new sweep.
        /// </remarks>
        public void InitializeMeasurement()
        {
            if (!this.IsActive)
            {
                Log.Write(
                    () => Exceptions.NotActive, this.logSource, LogLevel.Error, this, new EngineNotAvailableException(Exceptions.NotActive));
                return;
            }

            this.taskRunner.EnqueueTask(() =>
                {
                    Log.Write(
                        () => string.Format(
                            LogMessages.InitMeasuringMode, this.HardwareResetPerformed, this.IsRegisteredForMeasurement, this.IsPowerOn),
                        this.logSource,
                        LogLevel.Info,
                        this);

                    // The token is renewed before the reset so that a cancellation from a previous
                    // measurement does not abort this one.
                    this.ResetCancellationToken();

                    // A new reset is skipped only when a previous reset succeeded, the engine is
                    // still registered and no phase shift check is requested.
                    if (this.HardwareResetPerformed && this.IsRegisteredForMeasurement && !this.CheckForPhaseShiftError)
                    {
                        return;
                    }

                    if (!this.ResetEngine())
                    {
                        if (this.CancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        Log.Write(() => Exceptions.HardwareResetFailed, this.logSource, LogLevel.Error, this);
                        VnaErrorHandler.OnEngineException(
                                   this, ExceptionDispatchInfo.Capture(
                                        new EngineException(Exceptions.HardwareResetFailed)));
                    }

                    // Registration is set even after a failed reset is reported to the global
                    // handler. Only a cancelled reset leaves it unchanged.
                    this.IsRegisteredForMeasurement = true;
                },
                                     "InitializeMeasurement");

            // Flush is called right after enqueuing, before InitializeMeasurement returns.
            this.taskRunner.Flush();
        }

        /// <summary>
        ///     Sends an measure command, so that calculation is initialized with the sent set of sample, frequency and harmonics.
        /// </summary>
        /// <param name="commandDefinition">
        ///     The <see cref="TCommandDefinition" /> for the command to send.
        /// </param>
        /// <param name="task">
        ///     The <see cref="IEngineTask" /> that is the current task that needs samples retrieved  
        /// </param>
        [ExcludeFromCodeCoverage]
        public void SendMeasureCommand(ICommandDefinition commandDefinition, IEngineTask task)
        {
            // The task is queued for samples immediately on the caller thread, while the command
            // itself is only sent later on the task runner.
            this.TasksWaitingForSamples.Enqueue(task);
            this.LastCommandQueued = (TCommandDefinition)commandDefinition;

            this.taskRunner.EnqueueTask(
            commandDefinition1 =>
                {
                    if (this.IsPerformingAuxiliaryMeasurement)
                    {
                        // Aborting resets the cancellation token, because the argument is always
                        // true at this point.
                        this.AbortAuxiliaryMeasurement(this.IsPerformingAuxiliaryMeasurement);
                    }

                    if (!this.IsRegisteredForMeasurement)
                    {
                        Log.Write(
                            () => "[SendMeasureCommand] " + Exceptions.NotRegisteredForMeasurement, this.logSource,
                            LogLevel.Warning,
                            this);
                    }

                    if (this.CancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    if (this.IsProgrammed)
                    {
                        // The command goes out only when the engine is programmed and no
                        // cancellation is pending. A missing registration is only logged as a
                        // warning.
                        if (!this.CommandPool.Send(commandDefinition1))
                        {
                            Log.Write(
                                () => LogMessages.SendMeasureCommandFailed, this.logSource, LogLevel.Error, this);
                        }
                    }
                    else
                    {
                        Log.Write(
                            () => LogMessages.CantSendCommandNotProgrammed, this.logSource, LogLevel.Error, this);
                    }
                },
                commandDefinition, "SendMeasureCommand");
        }

        /// <summary>
        ///     Sends the flush measure commands command so that open sample commands are flushed and will not produce sample blocks.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public void FlushMeasureCommands()
        {
            this.taskRunner.EnqueueTask(this.FlushMeasurementCommands, "FlushMeasureCommands");
        }

        /// <summary>
        ///     Completes the measurement context.
        /// </summary>
        /// <param name="powerDown"><c>true</c> to switch the source off.</param>
        /// <remarks>
        /// Call this method when your measurement has successfully completed or you have to cancel measurement prematurely to reduce USB traffic.
        /// </remarks>
        public void MeasurementCompleted(bool powerDown)
        {
            if (powerDown)
            {
                this.taskRunner?.EnqueueTask(
                    () =>
                        {
                            // The || short-circuits, so ResetEngine runs only when the engine is
                            // not registered. The error is raised only when that reset also fails.
                            if (!(this.IsRegisteredForMeasurement || this.ResetEngine()))
                            {
                                VnaErrorHandler.OnEngineException(
                                this, ExceptionDispatchInfo.Capture(
                                    new EngineNotRegisteredForMeasurementException(nameof(this.MeasurementCompleted))));
                            }

                            // Clear is expected to empty the output, and the loop repeats until
                            // OutputCount reaches zero.
                            while (this.CommandPool.OutputCount > 0)
                            {
                                Log.Write(
                                    () => string.Format(
                                        LogMessages.CommandPoolNotEmpty,
                                        this.CommandPool.OutputCount), this.logSource, LogLevel.Info, this);
                                this.CommandPool.Clear();
                            }

                            // Operator precedence makes this (SwitchSourceOff() &&
                            // !FailOnPowerDownSource) || !IsActive. It returns early when the
                            // source went off and failure is not forced, or when the engine is
                            // already inactive.
                            if (this.SwitchSourceOff() && !FailOnPowerDownSource || !this.IsActive)
                            {
                                return;
                            }

                            // The error is raised only while the device with this serial number is
                            // still enumerated. The engine is shut down in both cases.
                            if (this.Device.EnumerateDevices().Any(d => d.Key == this.SerialNumber))
                            {
                                VnaErrorHandler.OnEngineException(
                                    this, ExceptionDispatchInfo.Capture(
                                        new EngineException(Exceptions.PowerDownSourceFailed)));
                            }

                            this.ShutDown();
                        }, "MeasurementCompleted");
            }

            this.taskRunner?.Flush();
        }

        /// <summary>
        /// Call this method only to prevent fail if power immediately is switched back on.
        /// </summary>
        public void SourceOff()
        {
            this.SwitchSourceOff();
        }

        /// <summary>
        /// Raises the corrupt samples error.
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <param name="logMessage">The log message.</param>
        public void RaiseCorruptSamplesError(CorruptSampleBlockReason reason, Func<string> logMessage)
        {
            this.MeasurementDataCollector?.RaiseCorruptSamplesError(reason, logMessage);
        }

        /// <summary>
        ///     Resets current measurement in case of no data being available.
        /// </summary>
        /// <remarks>
        ///     This method might be called by the base engine if a timeout condition persist.
        /// </remarks>
        public void Reset()
        {
            this.taskRunner?.Clear();
            this.taskRunner?.EnqueueTask(() => this.ResetEngine(), "Reset");
            this.taskRunner?.Flush();
        }

        /// <summary>
        /// Resets the engine.
        /// </summary>
        internal virtual bool ResetEngine()
        {
            // Passing false leaves the token cancelled after an abort, but the following
            // ResetCancellationToken renews it anyway.
            this.AbortAuxiliaryMeasurement(false);

            this.ResetCancellationToken();
            this.ThrowIfDisposed();
            this.ThrowIfNotActive();
            this.HardwareResetPerformed = false;
            // Pending sample tasks are dropped before any reset attempt, so a failed or cancelled
            // reset also discards them.
            this.TasksWaitingForSamples.Clear();

            // This check comes right after ResetCancellationToken, so it is true only if
            // cancellation was requested again in between.
            if (this.CancellationToken.IsCancellationRequested)
            {
                Log.Write(
                    () => LogMessages.CantResetHardware, this.logSource, LogLevel.Error, this);
                return false;
            }

            if (this.IsProgrammed)
            {
                this.CommandPool.Clear();
                this.TasksWaitingForSamples.Clear();

                if (!this.ForceDeviceReset)
                {
                    // With ForceDeviceReset the command-level reset is skipped and only the device
                    // reset below is tried.
                    this.HardwareResetPerformed = EngineCommands.Reset();
                }

                // The device reset is a fallback used only when EnableDeviceReset is set.
                // Otherwise a failed command reset leaves HardwareResetPerformed false.
                if (!this.HardwareResetPerformed && EnableDeviceReset)
                {
                    if (!this.ForceDeviceReset)
                    {
                        Log.Write(
                        () => LogMessages.FailedPerformingHardwareReset, this.logSource, LogLevel.Fatal, this);
                    }

                    this.HardwareResetPerformed = this.ResetDevice();
                }
            }

            // Registration always mirrors the reset outcome. When the engine is not programmed, no
            // reset is attempted and both stay false.
            this.IsRegisteredForMeasurement = this.HardwareResetPerformed;
            
            return this.HardwareResetPerformed;
        }

        protected override bool ResetDevice()
        {
            if (!this.IsActive)
            {
                return false;
            }

            Func<string> logAction = () => LogMessages.PerformingDeviceReset;

            Log.Write(
                logAction, this.logSource,
                this.ForceDeviceReset ? LogLevel.Info : LogLevel.Warning,
                this);

            // This returns false without resetting when EnableDeviceReset is off, but the reset is
            // still logged above.
            return EnableDeviceReset && EngineCommands.ResetDevice();
        }

        #endregion

        #region methods

        /// <summary>
        /// Cancels pending work, stops the task runner and shuts the engine down.
        /// </summary>
        public void ShutDown()
        {
            // Cancellation comes before disposing the task runner so that running tasks can
            // observe it.
            if (this.CancellationToken.CanBeCanceled)
            {
                this.CancellationTokenSource.Cancel();
            }

            // The runner is set to null so the later ?. calls in MeasurementCompleted and Reset
            // become no-ops after shutdown.
            this.taskRunner?.Dispose();
            this.taskRunner = null;

            // ReSharper disable once IntroduceOptionalParameters.Global
            this.ShutDown(true);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> if dispose is called from <see cref="EngineBase.Dispose" />.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            this.taskRunner?.Dispose();
            this.taskRunner = null;

            // Clearing the event fields drops subscribers so they are not kept alive by a disposed
            // engine. SamplesReady is held by the collector instead.
            this.AuxiliaryMeasurementReady = null;
            this.CorruptSampleBlock = null;
            this.IsProgrammedChanged = null;
            this.IsSourceOnChanged = null;
            this.StatusUpdate = null;
        }

        /// <summary>
        /// Call this method to start the actual data collection after all <see cref="IEngineTask" />s are available.
        /// </summary>
        [ExcludeFromCodeCoverage]
        internal void MeasurementDataCollectorStart()
        {
            this.MeasurementDataCollector.Start();
        }

        /// <summary>
        /// Call this method to start the actual data collection after all <see cref="IEngineTask" />s are available.
        /// </summary>
        [ExcludeFromCodeCoverage]
        internal void AuxiliaryDataCollectorStart()
        {
            this.AuxiliaryMeasurementDataCollector.Start();
        }

        /// <summary>
        /// Call this method to stop data collections
        /// </summary>
        internal void DataCollectorsStop()
        {
            this.MeasurementDataCollector.Stop();
            this.AuxiliaryMeasurementDataCollector?.Stop();
        }

        protected internal override void ShutDown(bool checkForDispose)
        {
            if (checkForDispose)
            {
                this.ThrowIfDisposed();
            }

            // The finally block closes the device, unsubscribes from global errors and clears the
            // programmed and active flags, even if the base shutdown throws.
            try
            {
                if (!this.CancellationToken.IsCancellationRequested)
                {
                    this.CancellationTokenSource.Cancel();
                }

                base.ShutDown(checkForDispose);
            }
            finally
            {
                this.CloseDevice();

                VnaErrorHandler.EngineException -= this.GlobalErrorHandler_EngineException;

                this.IsProgrammed = false;
                this.IsActive = false;
            }
        }

        #endregion

        private bool HardwareResetPerformed { get; set; }

        /// <summary>
        /// With numberOfTries incremented at the start of each attempt, this becomes true from the
        /// third attempt onward (numberOfTries 3 &gt; 2), and only for the two listed device types.
        /// </summary>
        private bool IsReprogrammingRequired =>
            (this.Device.DeviceType == DeviceType.ZNB || this.Device.DeviceType == DeviceType.ZNRetro)
            && this.numberOfTries > 2;

        [ExcludeFromCodeCoverage]
        private void GlobalErrorHandler_EngineException(object sender, HandleableEventArgs<Exception> e)
        {
            // The global handler is shared by all engines, so only errors raised for this instance
            // shut it down and are marked handled.
            if (!ReferenceEquals(sender, this))
            {
                return;
            }

            this.ShutDown();
            e.IsHandled = true;
        }

        [ExcludeFromCodeCoverage]
        protected virtual FirmwareErrorCode ProgrammingAndReadingFlash(
            string fileName,
            bool enforceProgramming)
        {
            this.numberOfTries++;

            Log.Write(
                () => string.Format(
                    LogMessages.ProgrammingAndReadingFlashStarted, this.numberOfTries, this.IsReprogrammingRequired),
                this.logSource, LogLevel.Warning, this);
            var result = EngineCommands.ProgramEngine(fileName, enforceProgramming || this.IsReprogrammingRequired);

            if (result == FirmwareErrorCode.Success)
            {
                // IsProgrammed is set only after the flash was read and checked successfully.
                this.ReadFlash(true);
                Log.Write(
                    () => string.Format(
                        LogMessages.ProgrammingAndReadingFlashSucceeded, this.numberOfTries), this.logSource, LogLevel.Debug, this);
                this.IsProgrammed = true;
            }
            else
            {
                Log.Write(
                    () => string.Format(
                        LogMessages.ProgrammingAndReadingFlashProgrammingError + result.ToString(), this.numberOfTries),
                    this.logSource, LogLevel.Error, this);
                throw new EngineException(Exceptions.ProgrammingFailed);
            }

            return result;
        }

        protected void InitializeCommandStates()
        {
            this.IsRegisteredForMeasurement = this.HardwareResetPerformed = false;
        }

        protected void CloseDevice()
        {
            // CloseDevice is idempotent: once IsActive is false, later calls do nothing.
            if (!this.IsActive)
            {
                return;
            }

            this.IsActive = false;
            this.IsProgrammed = false;

            // Close device.
            try
            {
                this.Device.Close();
            }
            catch (Exception e)
            {
                Log.Write(
                    () => Exceptions.UnhandledException, this.logSource, LogLevel.Error, null, e);
            }
        }

        protected override void OnRxBufferFactorChanged()
        {
            // Restarting the collector applies the new receive buffer factor.
            this.MeasurementDataCollector.Stop();
            this.MeasurementDataCollector.Start();
        }

        private void ReadFlash(bool writeDefault)
        {
            var originalFlashData = EngineCommands.ReadCalibrationData();

            // A cancelled read resets the device and throws EngineException, so the retry policy
            // of DownloadFirmware retries it.
            if (this.CancellationToken.IsCancellationRequested)
            {
                Log.Write(
                    () => string.Format(
                        LogMessages.ProgrammingAndReadingFlashReadingFailed, this.numberOfTries), this.logSource, LogLevel.Info, this);
                this.ResetDevice();
                throw new EngineException(Exceptions.ReadingFlashFailed);
            }

            // Flash keeps its own copy of the read data.
            this.Flash = new ReadOnlyMemory<byte>(originalFlashData.ToArray());

            // If no calibration data are present write default if available but check that flag is not already set before to prevent from deadlock
            if (this.Flash.ToArray().All(f => f.Equals(0xFF)) & writeDefault)
            {
                EngineCommands.WriteCalibrationData(new ReadOnlySpan<byte>(this.DefaultCalibrationData));
                this.ReadFlash(false);
            }

            // A failed flash check throws, which also makes DownloadFirmware retry the whole
            // programming step.
            if (this.FlashDataChecker != null && !this.FlashDataChecker.CheckFlashData(this.Flash.Span))
            {
                Log.Write(
                    () => string.Format(
                        LogMessages.ProgrammingAndReadingFlashReadingFailedError, this.numberOfTries), this.logSource, LogLevel.Error, this);
                throw new EngineException(this.SerialNumber, -1, Exceptions.InvalidFlashData);
            }
        }

        [ExcludeFromCodeCoverage]
        private void AbortAuxiliaryMeasurement(bool resetCancellationToken)
        {
            if (!this.IsPerformingAuxiliaryMeasurement)
            {
                return;
            }

            // Cancellation is the signal that ends the auxiliary measurement. The loop then waits
            // until the flag is cleared elsewhere, and it never times out.
            this.CancellationTokenSource.Cancel();

            while (this.IsPerformingAuxiliaryMeasurement)
            {
                ThreadTools.WaitOne();
            }

            if (resetCancellationToken)
            {
                this.ResetCancellationToken();
            }
        }

        protected void ThrowIfNotActive()
        {
            if (this.IsActive)
            {
                return;
            }

            VnaErrorHandler.OnEngineException(
                     this, ExceptionDispatchInfo.Capture(
                          new EngineNotAvailableException(
                              Exceptions.NotActive + Environment.NewLine + Environment.StackTrace)));
        }
    }

    /// <summary>
    /// Indicates that an attempt of using a disposed <see cref="IEngine{TDevice}" /> has been made.
    /// </summary>
    public class EngineDisposedException : ObjectDisposedException
    {
        public EngineDisposedException(string objectName)
            : base(objectName)
        {
        }
    }

    /// <summary>
    ///     Thrown when errors occur during a measurement.
    /// </summary>
    [Serializable]
    public class EngineException : Exception
    {
        public EngineException(string message)
            : base(message)
        {
        }

        public EngineException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public EngineException(string serialNumber, int usbErrorNumber, string message)
            : base(message)
        {
            this.SerialNumber = serialNumber;
            this.UsbErrorNumber = usbErrorNumber;
        }

        /// <summary>
        ///     Gets the U s b error number.
        /// </summary>
        /// <value>
        ///     The U s b error number.
        /// </value>
        public int UsbErrorNumber { get; }

        /// <summary>
        ///     Gets the serial number.
        /// </summary>
        /// <value>
        ///     The serial number.
        /// </value>
        public string SerialNumber { get; }
    }

    /// <summary>
    /// Called when <see cref="IEngine" /> is not active.
    /// </summary>
    public class EngineNotAvailableException : Exception
    {
        public EngineNotAvailableException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    ///     Is thrown if a measurement depending method is called and
    ///     <see cref="IEngine{TDevice}.IsRegisteredForMeasurement" /> is <c><see langword="false" /></c>.
    /// </summary>
    public class EngineNotRegisteredForMeasurementException : EngineException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EngineNotRegisteredForMeasurementException" /> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public EngineNotRegisteredForMeasurementException(string message)
            : base("[" + message + "] " + Exceptions.NotRegisteredForMeasurement)
        {
        }
    }
}
