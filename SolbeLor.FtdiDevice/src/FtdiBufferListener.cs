using System.Buffers;
using System.IO.Pipelines;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Extensions;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

using SolbeLor.FtdiDevice.FtdiWin;

namespace SolbeLor.FtdiDevice;

/// <inheritdoc cref="IBufferListener{TDevice}" />
internal class FtdiBufferListener<TDevice> : IBufferListener<TDevice>
    where TDevice : FtdiUsbDevice<TDevice>, new()
{
    /// <summary>
    ///     A task that runs the receiving thread.
    /// </summary>
    private Task rxBufferListener;

    /// <summary>
    ///     A pipe to fill in the bytes received.
    /// </summary>
    private Pipe pipe;

    /// <inheritdoc cref="IBufferListener{TDevice}.Engine" />
    public FtdiEngine<TDevice> Engine { get; private set; }

    /// <inheritdoc cref="IBufferListener{TDevice}.DataProcessor" />
    public ActionIn<ReadOnlySequence<byte>> DataProcessor { get; private set; }

    /// <inheritdoc cref="IBufferListener{TDevice}.PackageSize" />
    public int PackageSize { get; private set; }

    /// <summary>
    ///     Gets the cancellation token.
    /// </summary>
    /// <value>The cancellation token.</value>
    private CancellationToken CancellationToken { get; set; }

    /// <summary>
    ///     Gets the cancellation token source.
    /// </summary>
    /// <value>The cancellation token source.</value>
    private CancellationTokenSource CancellationTokenSource { get; set; }

    /// <summary>
    ///     Gets a source for an cancellation token that can be used to abort all communication.
    /// </summary>
    /// <value>The cancellation token source for aborting the communication.</value>
    private CancellationTokenSource AbortTokenSource { get; set; }

    /// <inheritdoc cref="IBufferListener{TDevice}.Initialize" />
    public void Initialize(IEngine<TDevice> engine, ActionIn<ReadOnlySequence<byte>> dataProcessor)
    {
        // The serial number in the log source tells several devices apart.
        this.logSource = $"Data-Collector [{engine.SerialNumber}]";

        this.Engine = (FtdiEngine<TDevice>)engine;
        this.DataProcessor = dataProcessor;
        this.PackageSize = CommonDefinitions.MeasurementBlockSize;
    }

    /// <inheritdoc cref="IBufferListener{TDevice}.Start" />
    public void Start()
    {
        this.pipe = new(this.Engine.GetDefaultPipeOptions(4096));

        // The tokens must exist before the tasks start, because they are read when the tasks are
        // created.
        this.ResetCancellationToken();

        // THE DATA CHANEL WRITER
        this.rxBufferListener = Task.Factory
            .StartNew(
                async () =>
                {
                    // The writer gets its own long-running thread because ReadRxBufferAsync blocks
                    // while polling. Unwrap is needed because StartNew with an async lambda
                    // returns a nested task.
                    var dataWriter = Task.Factory.StartNew(
                        async () => await this.pipe
                            .FillPipeAsync(
                                this.PackageSize,
                                this.ReadRxBufferAsync,
                                this.AbortTokenSource.Token)
                            .ConfigureAwait(false),
                        this.CancellationToken,
                        TaskCreationOptions.LongRunning,
                        TaskScheduler.Default)
                        .Unwrap();

                    var dataReader = this.pipe.ReadPipeAsync(
                        this.DataProcessor,
                        CommonDefinitions.MeasurementBlockSize,
                        this.AbortTokenSource.Token);

                    // The listener task completes only after both the writer and the reader have
                    // finished.
                    await Task.WhenAll(dataWriter, dataReader).ConfigureAwait(false);
                },
                this.CancellationToken,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default).Unwrap();

        Log.Write(
            () => LogMessages.DataCollectorStarted,
            this.logSource,
            LogLevel.Debug,
            this);
    }

    /// <inheritdoc cref="IBufferListener{TDevice}.Stop" />
    public void Stop()
    {
        this.CancellationTokenSource?.Cancel();

        // Gives the tasks one hardware timeout to finish after the regular cancellation.
        using var timeoutToken = new CancellationTokenSource(CommonDefinitions.HardwareTimeout);

        while (this.rxBufferListener is { IsCompleted: false } && !timeoutToken.IsCancellationRequested)
        {
            ThreadTools.WaitOne();
        }

        // Returns when the listener has completed or was never started.
        if (this.rxBufferListener is not { IsCompleted: false })
        {
            return;
        }

        Log.Write(
            () => "AbortTokenSource.Cancel",
            this.logSource,
            LogLevel.Warning,
            this);

        this.AbortTokenSource.Cancel();

        while (this.rxBufferListener is { IsCompleted: false })
        {
            ThreadTools.WaitOne();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    ///     Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing">
    ///     <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged
    ///     resources.
    /// </param>
    protected virtual void Dispose(bool disposing)
    {
        this.AbortTokenSource?.Dispose();

        if (disposing)
        {
            this.pipe = null;
        }
    }

    private string logSource = "Data-Collector";

    /// <summary>
    ///     Resets the cancellation token if necessary.
    /// </summary>
    private void ResetCancellationToken()
    {
        // A live source is kept. A new one is created only when there is none or the current token
        // is already cancelled.
        if (this.CancellationTokenSource is not null && this.CancellationToken != default &&
            !this.CancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Linked to the engine token, so cancelling the engine also stops this listener.
        this.CancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
            this.Engine.CancellationToken);
        this.CancellationToken = this.CancellationTokenSource.Token;

        this.CancellationToken.Register(() =>
        {
            Log.Write(
                () => LogMessages.BufferListenerCanceled,
                nameof(Engine),
                LogLevel.Debug,
                this);
        });

        this.AbortTokenSource?.Dispose();
        // Linked to the listener token, so cancelling either one stops the pipe operations. The
        // previous abort source is disposed before it is replaced.
        this.AbortTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.CancellationToken);
    }

    /// <summary>
    ///     Periodically reads data from the FTDI and puts it in the pipe.
    /// </summary>
    /// <param name="buffer">The buffer to write the data in.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The number of bytes received.</returns>
    private Task<int> ReadRxBufferAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        try
        {
            // Reads only whole measurement blocks: with a block size of 100 and 250 bytes queued,
            // 200 bytes are read and 50 stay in the chip. If the buffer is shorter than one block,
            // the count rounds down to 0.
            var bytesRead = Math.Min(this.WaitForData(), buffer.Length);

            // only read whole measurement block
            // because overlapped operations are not yet supported by FTDIchip at least not in this lib
            var returnValue = this.CancellationToken.IsCancellationRequested
                ? 0
                : this.Engine.Device.ReadMeasurement(
                    buffer.Span,
                    bytesRead - bytesRead % (int) this.PackageSize);

            return Task.FromResult(returnValue);
        }
        catch (Exception e)
        {
            Log.Write(
                () => Exceptions.UnhandledException,
                this.logSource,
                LogLevel.Error,
                this,
                e);
            // On a failed read, the whole engine is cancelled unless this listener is already
            // stopping. The method then returns 0 bytes.
            if (!this.CancellationToken.IsCancellationRequested)
            {
                this.Engine.CancellationTokenSource.Cancel();
            }
        }
        finally
        {
            Log.Write(
                () => string.Format(LogMessages.TaskCompleted, nameof(this.ReadRxBufferAsync)),
                this.logSource,
                LogLevel.Trace,
                this);
        }

        return Task.FromResult(0);
    }

    /// <summary>
    ///     Loops until data is available to read.
    /// </summary>
    /// <exception cref="IOException">
    ///     The reading from the device had no success.
    /// </exception>
    private int WaitForData()
    {
        uint bytesInQueue = 0;

        // Polls until at least one full block is queued. When cancelled, it can return fewer bytes
        // than a block, and the caller then reads nothing.
        while (bytesInQueue < this.PackageSize && !this.CancellationToken.IsCancellationRequested)
        {
            var status = this.Engine.Device.FtdiDevice.GetRxBytesWaiting(ref bytesInQueue);
            if (status != FT_STATUS.FT_OK)
            {
                Log.Write(
                    () => string.Format(LogMessages.DeviceWasSignalingAnError, status),
                    nameof(this.Engine),
                    LogLevel.Error,
                    this);

                if (status == FT_STATUS.FT_IO_ERROR)
                {
                    if (!this.CancellationToken.IsCancellationRequested)
                    {
                        // After an I/O error, waits one hardware timeout and then checks whether a
                        // device with the same serial number is still enumerated. A present device
                        // that still fails ends the listener with an exception; a missing device
                        // shuts the engine down.
                        Thread.Sleep(CommonDefinitions.HardwareTimeout);
                        if (this.Engine.Device.EnumerateDevices().Any(d => d.Key == this.Engine.SerialNumber))
                        {
                            var s = this.Engine.Device.FtdiDevice.GetRxBytesWaiting(ref bytesInQueue);
                            if (s == FT_STATUS.FT_IO_ERROR)
                            {
                                // The listener token is cancelled before throwing, so the catch in
                                // ReadRxBufferAsync sees the cancellation and does not cancel the
                                // engine as well.
                                this.CancellationTokenSource.Cancel();
                                throw new IOException(string.Format(LogMessages.DeviceWasSignalingAnError, status));
                            }
                        }
                        else
                        {
                            this.CancellationTokenSource.Cancel();

                            // The shutdown is started without being awaited, so this loop can end
                            // and the listener can complete.
                            _ = Task.Run(() => this.Engine.ShutDown(false));
                        }
                    }
                }
            }

            // Sleeps only when a full block is still missing and no stop was requested.
            if (bytesInQueue < this.PackageSize)
            {
                if (!this.CancellationToken.IsCancellationRequested)
                {
                    ThreadTools.WaitForHardware();
                }
            }
        }

        return (int)bytesInQueue;
    }
}
