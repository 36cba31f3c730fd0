/*
 * Reads measurement data from the device's read endpoint 2 through a PipeData object, which runs
 * as an engine background task and hands received data to the processor given at setup. Initialize
 * must run before Start, because Start does nothing while no pipe exists. Stop and Dispose end
 * both the background task and the pipe.
 */
namespace SolbeLor.LibUsbDevice
{
    using System;
    using System.Buffers;
    using BaseCommon;
    using BaseCommon.Interfaces;
    using BaseCommon.ResourceLibrary;
    using BaseEngine.Engine;
    using BaseEngine.Engine.Interfaces;
    using LibUsbDotNet.Main;
    using Tools.Common.Logging;

    internal class Bode100R1BufferListener :
        IBufferListener<Bode100R1Device>
    {
        private string logSource = "Data-Collector";

        private PipeData? pipe;
        /// <summary>
        /// Holds the id returned by RegisterBackgroundTask, or -1 while no task is registered;
        /// Start, Stop and Dispose all compare it against zero.
        /// </summary>
        private int taskId = -1;

        public Bode100R1BufferListener()
        {
        }

        ~Bode100R1BufferListener()
        {
            Dispose(false);
        }

        public IEngine<Bode100R1Device>? Engine { get; private set; }

        public void Initialize(IEngine<Bode100R1Device> engine, ActionIn<ReadOnlySequence<byte>> dataProcessor)
        {
            logSource = $"Data-Collector [{engine.SerialNumber}]";
            Engine = engine;
            pipe?.Dispose();

            // Scales 4096 by both factors relative to 64 and rounds up; for example, a block size
            // of 64 with an RxBufferFactor of 128 gives 4096 × 1 × 2 = 8192 bytes.
            var maxXferSize = (int)Math.Ceiling(4096.0 * (CommonDefinitions.MeasurementBlockSize / 64.0) * (Engine.RxBufferFactor / 64.0));

            this.pipe = new PipeData(ReadEndpointID.Ep02, maxXferSize, Engine, dataProcessor);
        }

        public void Start()
        {
            // If a task is already registered or there is no pipe, Start returns at once, so a
            // second call does not register a second task.
            if (this.taskId >= 0 || this.pipe == null)
            {
                return;
            }

            try
            {
                this.taskId = Engine!.RegisterBackgroundTask(this);

                this.pipe.Start();

                Log.Write(() => LogMessages.R1BufferListenerStarted, this.logSource, LogLevel.Debug, this);
            }
            catch (Exception exp)
            {
                Log.Write(() => Exceptions.UnhandledException, this.logSource, LogLevel.Error, this, exp);

                // A failed start cancels the whole engine instead of rethrowing, so callers see it
                // only through the engine's cancellation token.
                if (!Engine!.CancellationToken.IsCancellationRequested)
                {
                    Engine.CancellationTokenSource.Cancel();
                }
            }
        }

        public void Stop()
        {
            this.pipe?.Stop();

            // The id is cleared only when the engine confirms completion; otherwise a later Stop
            // or Dispose tries again.
            if (this.taskId >= 0 && Engine!.CompleteBackgroundTask(this.taskId))
            {
                this.taskId = -1;
            }

            Log.Write(() => LogMessages.R1BufferListenerStopped, this.logSource, LogLevel.Debug, this);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposing flag is not checked, so the finalizer path also completes the task and
            // disposes the pipe.
            if (this.taskId >= 0)
            {
                Engine!.CompleteBackgroundTask(this.taskId);
            }

            this.pipe?.Dispose();
        }
    }
}
