/*
 * Reads one USB read endpoint of the engine's device and passes the data to a caller-supplied
 * processor through a System.IO.Pipelines pipe. The constructor opens the endpoint reader. Start
 * builds the pipe and a token source linked to the engine's token, then runs a long-running task
 * that fills the pipe from ReadUsbPipeAsync while the processor reads it using the measurement
 * block size. Stop cancels and waits for that task. Dispose also releases the reader.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Pipelines;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LibUsbDotNet.Main;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Extensions;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.LibUsbDevice;

internal class PipeData: IDisposable
{
	private readonly int bufferSize;
	private readonly ActionIn<ReadOnlySequence<byte>> dataProcessor;
	private readonly string logSource = "Data-Collector";
	private UsbEndpointReader? readPipe;
	private IEngine<Bode100R1Device>? bodeEngine;
	private CancellationTokenSource? cancellationTokenSource;
	private Task? rxBufferListener;
	private Pipe? pipe;

	public ReadEndpointID PipeNumber { get; }

	public PipeData(ReadEndpointID pipeNumber, int readBufferSize, IEngine<Bode100R1Device> engine, ActionIn<ReadOnlySequence<byte>> dataProcessor)
	{
		bufferSize = readBufferSize;
		bodeEngine = engine;
		PipeNumber = pipeNumber;
		this.dataProcessor = dataProcessor;

		// The engine's Device.Device must be set here, since the reader is opened before Start.
		readPipe = bodeEngine.Device.Device!.OpenEndpointReader(PipeNumber, bufferSize);
	}
	~PipeData()
	{
		Dispose(false);
	}
	public void Start()
	{
		// A new pipe and token source are built on every Start, so a stopped collector can be
		// started again; cancelling the engine token also cancels this one.
		pipe = new Pipe(bodeEngine!.GetDefaultPipeOptions(bufferSize));

		cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(bodeEngine.CancellationToken);

		rxBufferListener = Task.Factory
			.StartNew(async () =>
			{
				// The fill runs on its own long-running task because each USB transfer blocks its
				// thread, while reading the pipe proceeds alongside it.
				var fillTask = Task.Factory.StartNew(async () =>
				{
					await pipe.FillPipeAsync(bufferSize, ReadUsbPipeAsync, cancellationTokenSource.Token).ConfigureAwait(false);
				}, cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();


				var readTask = pipe.ReadPipeAsync(dataProcessor, CommonDefinitions.MeasurementBlockSize, cancellationTokenSource.Token);

				// The outer task completes only when both fill and read finish, which is what Stop
				// polls for.
				await Task.WhenAll(fillTask, readTask).ConfigureAwait(false);

			}, cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
		

		Log.Write(() => LogMessages.DataCollectorStarted, logSource, sender: this);
	}
	public void Stop()
	{
		// Null-conditional access makes Stop before Start a no-op.
		cancellationTokenSource?.Cancel();

		// Blocks the caller, polling until the listener task has finished; the read path reads the
		// token source until then.
		while (rxBufferListener?.IsCompleted == false)
		{
			ThreadTools.WaitOne();
		}

		cancellationTokenSource?.Dispose();
		cancellationTokenSource = null;
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	/// <summary>
	/// When disposing, Stop runs first so no transfer is using the reader as it is released; from
	/// the finalizer only the reader is disposed.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
			Stop();

		readPipe?.Dispose();

		if (disposing == false)
			return;
		
		readPipe = null;

		bodeEngine = null;
	}
	/// <summary>
	/// The fill delegate ignores its token argument; cancellation is checked through the field
	/// instead, with 100 timeout retries.
	/// </summary>
	private Task<int> ReadUsbPipeAsync(Memory<byte> dataBuffer, CancellationToken cancellationToken)
	{
		return ReadUsbPipeAsync(dataBuffer, 100);
	}
	/// <summary>
	/// Pins the buffer and does a synchronous transfer of bufferSize bytes with a 1000 timeout,
	/// returning the count as a completed task.
	/// </summary>
	private unsafe Task<int> ReadUsbPipeAsync(Memory<byte> dataBuffer, int retryCount)
	{
		try
		{
			fixed (byte* bufferPointer = &MemoryMarshal.GetReference(dataBuffer.Span))
			{
				// The read lock covers only the open check and the transfer, and the finally
				// releases it even if the transfer throws.
				bodeEngine!.Device.UsbOpenLock.EnterReadLock();

				ErrorCode errorCode;
				int transferLenght;
				try
				{
					if (readPipe!.Device.IsOpen==false)
						throw new ObjectDisposedException("DeviceNotFound");
					errorCode = readPipe!.Transfer((IntPtr)bufferPointer, 0, bufferSize, 1000, out transferLenght);
				}
				finally
				{
					bodeEngine.Device.UsbOpenLock.ExitReadLock();
				}

				// the pipe timed out, will retry
				if (errorCode == ErrorCode.IoTimedOut && cancellationTokenSource!.IsCancellationRequested == false && retryCount > 0)
				{
					return ReadUsbPipeAsync(dataBuffer, retryCount -= 1);
				}

				if (errorCode != ErrorCode.Success)
					throw new IOException(errorCode.ToString());

				return Task.FromResult(transferLenght);
			}
		}
		catch (ObjectDisposedException e)
		{
			// Logged at Debug if cancellation was requested, otherwise Warning.
			Log.Write(() => Exceptions.UnhandledException, LogCategory.Hardware,
				cancellationTokenSource!.IsCancellationRequested ? LogLevel.Debug : LogLevel.Warning, this, e);
		}
		catch (Exception e)
		{
			Log.Write(() => Exceptions.UnhandledException, LogCategory.Hardware,
				cancellationTokenSource!.IsCancellationRequested ? LogLevel.Error : LogLevel.Critical, this, e);
		}

		// Any caught failure yields 0 bytes rather than a faulted task.
		return Task.FromResult(0);
	}
}
