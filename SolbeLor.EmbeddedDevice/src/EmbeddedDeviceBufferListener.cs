/*
 * Streams measurement data from the embedded device into a processing callback through a pipe.
 * Initialize must run before Start, since Start reads the engine's buffer factor, device and pipe
 * options. Start registers a background task with the engine and launches one long-running task.
 * That task runs two loops side by side: one fills the pipe from the device's measurement read,
 * the other drains it into DataProcessor in measurement-block units. Stop and Dispose cancel the
 * shared token to end both loops, but only Dispose waits for them to finish.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Extensions;
using SolbeLor.EmbeddedDevice.Interfaces;
using System;
using System.Buffers;
using System.IO.Pipelines;
using System.Threading.Tasks;

namespace SolbeLor.EmbeddedDevice
{
    internal class EmbeddedDeviceBufferListener : IBufferListener<IEmbeddedDevice>
    {
        private int taskId = -1; //negative taskId;
        private Pipe pipe;

        private Task runner;
        System.Threading.CancellationTokenSource cancellationTokenSource;
        public IEngine<IEmbeddedDevice> Engine { get; private set; }

        public ActionIn<ReadOnlySequence<byte>> DataProcessor { get; private set; }

        public void Initialize(IEngine<IEmbeddedDevice> engine, ActionIn<ReadOnlySequence<byte>> dataProcessor)
        {
            Engine = engine;
            DataProcessor = dataProcessor;
        }

        public void Start()
        {
            // Start returns at once while a task id is registered or a pipe exists, so calling it
            // twice does not start a second pair of loops.
            if (taskId >= 0 || pipe != null)
            {
                return;
            }

            // the buffer size uses the rx buffer factor rounded down to a multiple of 4
            int bufferSize = CommonBode500Definitions.MeasurementBlockSize * ((Engine.RxBufferFactor - Engine.RxBufferFactor % 4));

            // Worked example of the size above: an RxBufferFactor of 10 gives 10 - 10 % 4 = 8, so
            // the pipe holds 8 measurement blocks; a factor below 4 gives 0.
            pipe = new Pipe(Engine.GetDefaultPipeOptions(bufferSize));
            cancellationTokenSource = new System.Threading.CancellationTokenSource();
            taskId = Engine.RegisterBackgroundTask(this);
            // StartNew with an async lambda returns a nested task, and Unwrap makes runner finish
            // only once both loops have ended, which is what Dispose waits on.
            runner = Task.Factory.StartNew ( async () =>
            {
                Task t0 = pipe.FillPipeAsync(bufferSize, Engine.Device.ReadMeasurementDataAsync, cancellationTokenSource.Token);
                // Both loops watch the same token, so one Cancel call ends both the writer and the
                // reader.
                Task t1 = pipe.ReadPipeAsync(DataProcessor, CommonBode500Definitions.MeasurementBlockSize, cancellationTokenSource.Token);

                await Task.WhenAll( new Task[] { t0, t1 } ).ConfigureAwait(false);
            }, TaskCreationOptions.LongRunning ).Unwrap();

        }

        public void Stop()
        {
            cancellationTokenSource?.Cancel();

            if (taskId >= 0)
            {
                // If the engine does not confirm completion, taskId stays set and later Start
                // calls return early.
                if (Engine.CompleteBackgroundTask(taskId))
                {
                    taskId = -1;
                }
            }
            // Stop does not wait for the loops; dropping the pipe lets a later Start create a
            // fresh one.
            pipe = null;
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); //to tell the garbage collector that we have everything disposed of already (we did so by calling Dispose(bool disposing))
        }

        protected virtual void Dispose(bool disposing)
        {
            cancellationTokenSource?.Cancel();
            //Wait for running thread to complete
            // The loops end cancelled once the token fires; that outcome is not rethrown here.
            try { runner?.Wait(); } catch (AggregateException) { }
            // The token source is disposed only after runner has finished, so neither loop is
            // still using its token.
            cancellationTokenSource?.Dispose();
            if (!disposing)
            {
                return;
            }

            runner = null;
            pipe = null;
        }

    }
}
