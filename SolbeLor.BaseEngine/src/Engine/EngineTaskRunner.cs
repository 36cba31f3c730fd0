/*
 * Runs engine work items one at a time on a TPL Dataflow ActionBlock and keeps a count of pending
 * items so callers can wait for them. EnqueueTask runs the pre-check, stamps each item with the
 * current generation and posts it. ProcessTask executes the item, sends failures to logging and
 * the error handler, and decrements the count. Clear installs a fresh cancellation source and
 * block and starts a new generation, so items from the old block no longer affect the count that
 * Flush waits on. The constructor calls Clear, which creates the first block before any item can
 * be posted.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.ResourceLibrary;

namespace SolbeLor.BaseEngine.Engine
{
    internal class EngineTaskRunner : IDisposable
    {
        private IEngine? engine;
        private Action? taskPreCheck;
        private CancellationTokenSource? cancellationToken;
        private ActionBlock<EngineTask>? taskProcessor;

        /// <summary>
        /// Read without a lock, so the value can change between the read and its use.
        /// </summary>
        public int OpenTasks { get => openTasks; }

        /// <summary>
        /// taskLock serialises posting, Flush and Clear. countLock ties the generation check and
        /// decrement in ProcessTask to the generation bump and reset in Clear.
        /// </summary>
        private readonly object taskLock = new();
        private readonly object countLock = new();
        private int openTasks;
        private int generation;

        public EngineTaskRunner(IEngine engine, Action preCheck)
        {
            this.engine = engine;
            taskPreCheck = preCheck;
            Clear();
        }

        /// <summary>
        /// Wraps the parameterless action as an EngineTask&lt;object?&gt; with a null parameter, so
        /// every queued item takes the generic path. The caller's member name becomes the task
        /// name.
        /// </summary>
        public void EnqueueTask(Action task,
                                [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            EnqueueTask<object?>((_) => task(), null, name);
        }

        public void EnqueueTask<T>(Action<T> task,
                                   T parameter,
                                   [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            try
            {
                // A throwing pre-check is logged with the task name. It is rethrown only while the
                // engine is active; when the engine is inactive, control falls through and the
                // task is still queued.
                taskPreCheck!();
            }
            catch (Exception e)
            {
                Log.Write(() => Exceptions.UnhandledException,
                          LogTags.Engine,
                          LogLevel.Critical,
                          exception: new Exception(name, e));
                if (engine!.IsActive)
                    throw;
            }

            lock (taskLock)
            {
                // The count is raised before posting and inside taskLock. Flush therefore cannot
                // see zero while an item is on its way into the block, and Clear cannot reset the
                // count between the two steps.
                Interlocked.Increment(ref openTasks);
                // The generation read here belongs to the same block as taskProcessor, because
                // Clear changes both under taskLock.
                taskProcessor!.Post(new EngineTask<T>(name, task, parameter) { Generation = generation });
            }
        }

        public void Flush()
        {
            // Holding taskLock keeps new items and Clear out while waiting. ProcessTask decrements
            // under countLock only, so the count can still fall to zero.
            lock (taskLock)
            {
                while (openTasks > 0)
                    ThreadTools.WaitOne();
            }
        }

        public void Clear()
        {
            lock (taskLock)
            {
                // Cancelling the old block's token makes it drop buffered items it has not
                // started; an item that is already running finishes.
                cancellationToken?.Cancel();
                taskProcessor?.Complete();
                // A task already running on the old block belongs to the previous generation and
                // does not decrement the new count.
                lock (countLock)
                {
                    generation++;
                    openTasks = 0;
                }

                cancellationToken = new();
                // MaxDegreeOfParallelism = 1 makes the block run one item at a time, in posting
                // order.
                taskProcessor = new(ProcessTask, new ExecutionDataflowBlockOptions()
                    {CancellationToken = cancellationToken.Token, MaxDegreeOfParallelism = 1});
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false it returns at once. Otherwise it clears the engine and pre-check
        /// references and disposes the current token source; the block is not completed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            taskPreCheck = null;
            engine = null;
            cancellationToken?.Dispose();
        }

        private void ProcessTask(EngineTask task)
        {
            // Trace entry naming each item as it starts.
            Log.Write(() => $"{nameof(EngineTaskRunner)}.{nameof(ProcessTask)}: {task.Name}",
                      LogTags.Engine,
                      LogLevel.Trace,
                      this);

            try
            {
                // A HardwareCommunicationException is swallowed only if WaitUntil, given a limit
                // of 1000, sees the engine become inactive; that wait runs inside the filter,
                // before any handler. Any other outcome is wrapped with the task name, logged as
                // critical, and passed to VnaErrorHandler unless ExceptionIsAllowed accepts it.
                task.Execute();
            }
            #region Exception handling
            catch (Exception e) when (e is HardwareCommunicationException
                                          && SolbeLor.Tools.Common.Helper.CommonExtensions.WaitUntil(() => engine?.IsActive != true, 1000))
            {
                // In this case the exception is just caused by the concurrent calling of stopMeasurement !
            }
            catch (Exception e)
            {
                var exception = new Exception(task.Name, e);

                Log.Write(() => Exceptions.UnhandledException,
                          LogTags.Engine,
                          LogLevel.Critical,
                          this,
                          exception);

                // The check uses the original exception, not the wrapper built above.
                if (!ExceptionIsAllowed(e))
                {
                    VnaErrorHandler.OnEngineException(this, ExceptionDispatchInfo.Capture(exception));
                }
            }
            #endregion
            finally
            {
                // Decrements in every outcome for the current generation; skipping it would leave
                // Flush waiting forever.
                lock (countLock)
                {
                    // Example: an item posted in generation 3 that finishes after Clear moved to
                    // generation 4 leaves the new count untouched.
                    if (task.Generation == generation)
                        Interlocked.Decrement(ref openTasks);
                }
            }
        }

        private bool ExceptionIsAllowed(Exception exp)
        {
            // Cancellation, thread abort and disposed-engine exceptions are always accepted.
            // Not-registered and not-available exceptions are accepted only once the engine's own
            // token is cancelled.
            return (exp is TaskCanceledException
                       || exp is ThreadAbortException
                       || exp is EngineDisposedException) ||

                   (exp is EngineNotRegisteredForMeasurementException
                        //+ deferred instantiation delay
                        && (engine!.CancellationToken.IsCancellationRequested)) ||
                   (
                        exp is EngineNotAvailableException
                        //+ deferred instantiation delay
                        && (engine!.CancellationToken.IsCancellationRequested));
        }
    }

    /// <summary>
    /// Carries a typed action and its argument. The base receives a null Action and Execute is
    /// overridden, so the base Task is never invoked for this type.
    /// </summary>
    internal class EngineTask<TParameter> : EngineTask
    {
        public TParameter Parameter { get; }

        public EngineTask(string name, Action<TParameter> task, TParameter parameter)
        : base(name, null)
        {
            action = task;
            Parameter = parameter;
        }

        public override void Execute()
        {
            action(Parameter);
        }

        private readonly Action<TParameter> action;
    }

    internal class EngineTask
    {
        public string Name { get; }
        protected Action Task { get; }
        /// <summary>
        /// Set at posting time to the runner's generation; ProcessTask compares it to decide
        /// whether completion still counts.
        /// </summary>
        public int Generation { get; init; }

        public EngineTask(string name, Action task)
        {
            Name = name;
            Task = task;
        }

        public virtual void Execute()
        {
            Task();
        }
    }
}
