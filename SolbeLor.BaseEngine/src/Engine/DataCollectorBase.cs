/*
 * Runs the lifecycle of a collector built around a buffer listener that the constructor obtains
 * from the engine's device. Start builds the dataflow pipeline once through the subclass's
 * CreateSubPipeline, ties listener shutdown to the engine token, then starts the listener. Stop
 * halts the listener and forces a rebuild on the next Start. After ShutDown, any Start, Stop or
 * ShutDown call throws DataCollectorNotAvailableException.
 */
using SolbeLor.BaseCommon.Interfaces;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Tools.Common.Logging;
using System;
using System.Diagnostics.CodeAnalysis;

namespace SolbeLor.BaseEngine.Engine;

internal abstract class DataCollectorBase<TDevice> : IStartable where TDevice : class, IDevice<TDevice>, new() {
    private readonly string logSource;
    private bool executionPipelineCreated;

    protected abstract void CreateSubPipeline();

    public bool IsActive { get; internal set; }
    protected IEngine<TDevice> Engine { get; }
    protected DataFlowOptions DataFlowOptions { get; private set; } = null!;
    protected IBufferListener<TDevice> BufferListener { get; }

    protected DataCollectorBase(IEngine<TDevice> engine) {
        logSource = $"Data-Collector [{engine.SerialNumber}]";
        IsActive = true;

        Engine = engine;
        BufferListener = engine.Device.CreateBufferListener();
    }

    [SuppressMessage("ReSharper", "ConditionIsAlwaysTrueOrFalse")]
    public virtual void Start() {
        ThrowIfNotActive();

        try {
            if (!executionPipelineCreated)
                CreateExecutionPipeline();

            // Each Start adds another registration on the engine token, so cancellation stops the
            // listener even when Stop is never called.
            _ = Engine.CancellationToken.Register(() => BufferListener.Stop());
            BufferListener.Start();
        }
        catch (AggregateException ex) {
            if (ex.InnerException is OperationCanceledException)
                Log.Write(() => Exceptions.OperationCanceled, logSource, LogLevel.Error, this, ex);
            else {
                Log.Write(() => Exceptions.UnhandledException, logSource, LogLevel.Error, this, ex);
                throw;
            }
        }
    }

    public virtual void Stop() {
        ThrowIfNotActive();
        BufferListener.Stop();
        executionPipelineCreated = false;

        Log.Write(() => LogMessages.DataCollectorStopped, "Engine", LogLevel.Debug, this);
    }

    public virtual void ShutDown() {
        ThrowIfNotActive();
        try {
            Stop();
        }
        catch (Exception ex) {
            Log.Write(() => Exceptions.UnhandledException, logSource, LogLevel.Error, this, ex);
            throw;
        }
        finally {
            // The collector is deactivated even when Stop throws, so later calls fail fast.
            IsActive = false;
        }
    }

    protected virtual void CreateExecutionPipeline() {
        // The options are rebuilt on every pipeline build and must exist before CreateSubPipeline
        // reads them; a degree of parallelism of 1 makes each execution block handle one message
        // at a time.
        DataFlowOptions = new DataFlowOptions(Engine.CancellationToken) {
            ExecutionDataflowOptions = { MaxDegreeOfParallelism = 1 }
        };

        CreateSubPipeline();
        executionPipelineCreated = true;
    }

    private void ThrowIfNotActive() {
        if (!IsActive)
            throw new DataCollectorNotAvailableException();
    }
}
