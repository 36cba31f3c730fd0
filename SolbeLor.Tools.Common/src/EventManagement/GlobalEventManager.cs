namespace SolbeLor.Tools.Common.EventManagement;

using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

/// <summary>
/// Keeps the subscriptions of every <see cref="GlobalEvent{TEventArgs}"/>, found by the event's Owner and EventId, and
/// raises them in the order of their handlers' priority. A handler lives only as long as its subscriber.
/// </summary>
public class GlobalEventManager
{
   private const string LogSource = "GlobalEvents";

   /// <summary>
   /// The manager used by every event that is not given another.
   /// </summary>
   public static GlobalEventManager Instance { get; } = new GlobalEventManager();

   /// <summary>
   /// The handler collections of each owner, by event id. The owner is weakly referenced.
   /// </summary>
   private readonly ConditionalWeakTable<object, ConcurrentDictionary<string, object>> events = new();

   /// <summary>
   /// The delayed raises that wait for their time, each with the token that cancels it.
   /// </summary>
   private readonly ConcurrentDictionary<DelayedEvent, CancellationTokenSource> delayedEvents = new();

   #region Subscriptions

   /// <summary>
   /// Adds the handler to the event with the given owner and id, creating the event's collection on first use.
   /// </summary>
   /// <returns>The handler collection of that event.</returns>
   public WeakCollection<GlobalEventHandler<TEventArgs>> SubscribeToEvent<TEventArgs>(object owner, string eventId,
      GlobalEventHandler<TEventArgs> handler)
   {
      var handlers = GetHandlers<TEventArgs>(owner, eventId, true);
      handlers.Add(handler);
      if (handlers.Count > CommonLabDefinitions.GlobalEventMaxListeners)
      {
         Log.Write(() => $"Event {eventId} has {handlers.Count} handlers", LogSource, LogLevel.Warning, owner);
      }

      LogCurrentHandlers(handlers);
      return handlers;
   }

   /// <summary>
   /// Removes the handler from the event with the given owner and id.
   /// </summary>
   public void RemoveEventHandler<TEventArgs>(object owner, string eventId, GlobalEventHandler<TEventArgs> handler)
   {
      var handlers = GetHandlers<TEventArgs>(owner, eventId, false);
      if (handlers != null && handlers.Remove(handler))
      {
         LogCurrentHandlers(handlers);
      }
   }

   /// <summary>
   /// Writes the number of handlers that a collection holds to the log.
   /// </summary>
   public void LogCurrentHandlers<TEventArgs>(WeakCollection<GlobalEventHandler<TEventArgs>> handlers)
   {
      Log.Write(() => $"{typeof(TEventArgs).Name} event has {handlers.Count} handlers", LogSource, LogLevel.Verbose, this);
   }

   private WeakCollection<GlobalEventHandler<TEventArgs>> GetHandlers<TEventArgs>(object owner, string eventId, bool create)
   {
      if (owner == null)
      {
         return null;
      }

      var eventsOfOwner = events.GetValue(owner, _ => new ConcurrentDictionary<string, object>());
      if (!create)
      {
         return eventsOfOwner.TryGetValue(eventId, out var existing) ? existing as WeakCollection<GlobalEventHandler<TEventArgs>> : null;
      }

      return eventsOfOwner.GetOrAdd(eventId, _ => new WeakCollection<GlobalEventHandler<TEventArgs>>(handler => handler.Subscriber))
         as WeakCollection<GlobalEventHandler<TEventArgs>>;
   }

   #endregion

   #region Raising

   /// <summary>
   /// Raises the event on the calling thread, handler after handler.
   /// </summary>
   public void RaiseEvent<TEventArgs>(object owner, string eventId, object sender, TEventArgs eventArgs)
   {
      var handlers = GetHandlers<TEventArgs>(owner, eventId, false);
      if (handlers != null)
      {
         RaiseEventOnHandlers(owner, eventId, sender, eventArgs, handlers, false, false);
      }
   }

   /// <summary>
   /// Raises the event, running the handlers of one priority in parallel.
   /// </summary>
   public void RaiseParallelEvent<TEventArgs>(object owner, string eventId, object sender, TEventArgs eventArgs)
   {
      var handlers = GetHandlers<TEventArgs>(owner, eventId, false);
      if (handlers != null)
      {
         RaiseEventOnHandlers(owner, eventId, sender, eventArgs, handlers, false, true);
      }
   }

   /// <summary>
   /// Raises the event on the thread pool.
   /// </summary>
   public void RaiseEventAsync<TEventArgs>(object owner, string eventId, object sender, TEventArgs eventArgs)
   {
      var handlers = GetHandlers<TEventArgs>(owner, eventId, false);
      if (handlers != null)
      {
         Task.Run(() => RaiseEventOnHandlers(owner, eventId, sender, eventArgs, handlers, true, false));
      }
   }

   /// <summary>
   /// Raises the event on the thread pool, running the handlers of one priority in parallel.
   /// </summary>
   public void RaiseParallelEventAsync<TEventArgs>(object owner, string eventId, object sender, TEventArgs eventArgs)
   {
      var handlers = GetHandlers<TEventArgs>(owner, eventId, false);
      if (handlers != null)
      {
         Task.Run(() => RaiseEventOnHandlers(owner, eventId, sender, eventArgs, handlers, true, true));
      }
   }

   /// <summary>
   /// Raises the event once <see cref="CommonLabDefinitions.GlobalEventTimeout"/> ms have passed. An equal request
   /// (same owner, id, sender and args) made before then replaces the waiting one, so a burst gives one raise.
   /// </summary>
   public void RaiseDelayedEvent<TEventArgs>(object owner, string eventId, object sender, TEventArgs eventArgs)
   {
      var delayedEvent = new DelayedEvent<TEventArgs>(this, owner, eventId, sender, eventArgs);
      var cancellation = new CancellationTokenSource();
      delayedEvents.AddOrUpdate(delayedEvent, cancellation, (_, waiting) =>
      {
         waiting.Cancel();
         return cancellation;
      });

      Task.Delay(CommonLabDefinitions.GlobalEventTimeout, cancellation.Token).ContinueWith(delay =>
      {
         if (delay.IsCanceled || !delayedEvents.TryRemove(new KeyValuePair<DelayedEvent, CancellationTokenSource>(delayedEvent, cancellation)))
         {
            return;
         }

         delayedEvent.Trigger();
      }, TaskScheduler.Default);
   }

   /// <summary>
   /// Runs the handlers by ascending <see cref="GlobalEventHandler{TEventArgs}.Priority"/>; one-time handlers are
   /// removed before they run. A handler that throws is logged, and is removed after
   /// <see cref="CommonLabDefinitions.GlobalEventMaxErrorCount"/> failures.
   /// </summary>
   /// <param name="isAsync">The raise already runs on the thread pool.</param>
   /// <param name="isParallel">The handlers of one priority run in parallel.</param>
   public static void RaiseEventOnHandlers<TEventArgs>(object owner, string eventId, object sender, TEventArgs eventArgs,
      WeakCollection<GlobalEventHandler<TEventArgs>> handlers, bool isAsync, bool isParallel)
   {
      var ordered = handlers.OrderBy(handler => handler.Priority).ToList();
      foreach (var oneTimeHandler in ordered.Where(handler => handler.IsOneTimeHandler))
      {
         handlers.Remove(oneTimeHandler);
      }

      void Run(GlobalEventHandler<TEventArgs> handler)
      {
         try
         {
            handler.Handler(sender, eventArgs);
         }
         catch (Exception exception)
         {
            var errors = ErrorCounts.AddOrUpdate(handler, 1, (_, count) => count + 1);
            Log.Write(() => $"Handler of event {eventId} failed ({errors}, async: {isAsync})", LogSource, LogLevel.Error, owner, exception);
            if (errors >= CommonLabDefinitions.GlobalEventMaxErrorCount)
            {
               handlers.Remove(handler);
               ErrorCounts.TryRemove(handler, out _);
            }
         }
      }

      if (!isParallel)
      {
         ordered.ForEach(Run);
         return;
      }

      foreach (var samePriority in ordered.GroupBy(handler => handler.Priority))
      {
         Parallel.ForEach(samePriority, Run);
      }
   }

   private static readonly ConcurrentDictionary<object, int> ErrorCounts = new(ReferenceEqualityComparer.Instance);

   #endregion
}
