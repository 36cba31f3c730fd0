// Stand-in for Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling (not served on NuGet here):
// only the members the code calls. The retrying itself is handed on to Polly.
using Polly;

namespace Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;

/// <summary>Decides whether an exception is worth another try.</summary>
public interface ITransientErrorDetectionStrategy
{
    bool IsTransient(Exception ex);
}

/// <summary>Data of one retry: its number (from 1), the wait before it and the exception that caused it.</summary>
public class RetryingEventArgs(int currentRetryCount, TimeSpan delay, Exception lastException) : EventArgs
{
    public int CurrentRetryCount { get; } = currentRetryCount;

    public TimeSpan Delay { get; } = delay;

    public Exception LastException { get; } = lastException;
}

/// <summary>
/// Runs an action again while it throws a transient exception, up to retryCount more times; the wait
/// before retry n is initialInterval + (n - 1) * increment. The last exception is thrown when the
/// retries run out or the exception is not transient.
/// </summary>
public class RetryPolicy
{
    private readonly Policy policy;

    public RetryPolicy(ITransientErrorDetectionStrategy errorDetectionStrategy, int retryCount, TimeSpan retryInterval)
        : this(errorDetectionStrategy, retryCount, retryInterval, TimeSpan.Zero)
    {
    }

    public RetryPolicy(ITransientErrorDetectionStrategy errorDetectionStrategy, int retryCount, TimeSpan initialInterval, TimeSpan increment)
    {
        this.policy = Policy.Handle<Exception>(errorDetectionStrategy.IsTransient)
            .WaitAndRetry(retryCount, n => initialInterval + (increment * (n - 1)),
                (exception, delay, n, _) => this.Retrying?.Invoke(this, new RetryingEventArgs(n, delay, exception)));
    }

    public event EventHandler<RetryingEventArgs>? Retrying;

    public void ExecuteAction(Action action) => this.policy.Execute(action);

    public TResult ExecuteAction<TResult>(Func<TResult> func) => this.policy.Execute(func);
}
