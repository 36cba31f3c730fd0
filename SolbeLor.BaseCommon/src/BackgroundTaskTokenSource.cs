using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace SolbeLor.BaseCommon;

/// <summary>
/// Cancellation source of an engine that can be made usable again after a cancellation and that
/// keeps the registrations of the background tasks (buffer listeners, collectors) running on it.
/// Exceptions thrown by cancellation callbacks go to the error handler given at construction
/// instead of to the caller of <see cref="Cancel"/>. An engine is disposed before it shuts down,
/// so a cancel after <see cref="Dispose"/> does nothing.
/// </summary>
public sealed class BackgroundTaskTokenSource : IDisposable
{
    private readonly Action<ExceptionDispatchInfo>? onError;
    private readonly ConcurrentDictionary<int, (object Runner, string? Method)> backgroundTasks = new();
    private CancellationTokenSource source = new();
    private int lastId = -1;
    private bool disposed;

    public BackgroundTaskTokenSource(Action<ExceptionDispatchInfo>? onError = null)
    {
        this.onError = onError;
    }

    public CancellationToken Token => source.Token;

    public bool IsCancellationRequested => source.IsCancellationRequested;

    public void Cancel()
    {
        if (disposed)
        {
            return;
        }

        try
        {
            source.Cancel();
        }
        catch (AggregateException exp) when (onError is not null)
        {
            foreach (var inner in exp.InnerExceptions)
            {
                onError(ExceptionDispatchInfo.Capture(inner));
            }
        }
    }

    public void CancelAfter(int millisecondsDelay) => source.CancelAfter(millisecondsDelay);

    /// <summary>
    /// Stops a pending <see cref="CancelAfter"/> of a source that is not cancelled; the token stays.
    /// </summary>
    public void ResetCancel() => source.CancelAfter(Timeout.Infinite);

    /// <summary>
    /// Replaces a cancelled token by a new one; the registered background tasks stay.
    /// </summary>
    public void Reset()
    {
        if (!source.IsCancellationRequested)
        {
            return;
        }

        var old = Interlocked.Exchange(ref source, new CancellationTokenSource());
        old.Dispose();
    }

    /// <summary>
    /// Registers a background task of runner; a runner registering again from the same method gets
    /// its existing id.
    /// </summary>
    /// <returns>The id (0 or more) that <see cref="CompleteBackgroundTask"/> takes.</returns>
    public int RegisterBackgroundTask(object runner, string? method)
    {
        foreach (var (id, task) in backgroundTasks)
        {
            if (ReferenceEquals(task.Runner, runner) && task.Method == method)
            {
                return id;
            }
        }

        var newId = Interlocked.Increment(ref lastId);
        backgroundTasks[newId] = (runner, method);
        return newId;
    }

    /// <returns><c>true</c> if the id was registered.</returns>
    public bool CompleteBackgroundTask(int id) => backgroundTasks.TryRemove(id, out _);

    public void Dispose()
    {
        disposed = true;
        source.Dispose();
    }
}
