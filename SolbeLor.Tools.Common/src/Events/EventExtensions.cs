using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace SolbeLor.Tools.Common.Events;

public static class EventExtensions
{
    /// <summary>
    /// Raise the event in an async method
    /// </summary>
    /// <param name="theEvent">The <see cref="Delegate"/></param>
    /// <param name="sender">The event sender</param>
    /// <param name="args">The arguments for the subscribers</param>
    public static void RaiseAsync(this Delegate theEvent, object sender, EventArgs args)
    {
        if (theEvent is null)
            return;

        // Only subscribers of type EventHandler run; others are skipped. Each gets its own pool
        // task, so order is not kept and this returns before any handler finishes.
        foreach (var action in theEvent.GetInvocationList().OfType<EventHandler>())
        {
            Task.Run(() =>
            {
                try
                {
                    action(sender, args);
                }
                catch (Exception ex)
                {
                    // A throwing handler is reported with the sender instead of faulting an
                    // unobserved task.
                    ErrorHandler.OnException(sender, ExceptionDispatchInfo.Capture(ex));
                }
            });
        }
    }

    /// <summary>
    /// Raise the event in an async method
    /// </summary>
    /// <param name="theEvent">The <see cref="Delegate"/></param>
    /// <param name="sender">The event sender</param>
    /// <param name="args">The arguments for the subscribers</param>
    public static void RaiseAsync<T>(this Delegate theEvent, object sender, T args)
    {
        if (theEvent is null)
            return;

        // One EventArgs<T> instance is shared by every subscriber.
        var eventArgs = new EventArgs<T>(args);
        // Only EventHandler<EventArgs<T>> subscribers run.
        foreach (var action in theEvent.GetInvocationList().OfType<EventHandler<EventArgs<T>>>())
        {
            Task.Run(() =>
            {
                try
                {
                    action(sender, eventArgs);
                }
                catch (Exception ex)
                {
                    ErrorHandler.OnException(sender, ExceptionDispatchInfo.Capture(ex));
                }
            });
        }
    }
}
