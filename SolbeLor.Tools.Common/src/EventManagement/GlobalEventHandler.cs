using System;
using System.Collections.Specialized;
using System.ComponentModel;

namespace SolbeLor.Tools.Common.EventManagement;

#region EventHandler with no EventArgs

/// <summary>
/// Specialized <see cref="GlobalEventHandler{TEventArgs}"/> to be used when the handler doesn't need to reference any
/// arguments for the event it is meant to handle.
/// </summary>
public class GlobalEventHandler : GlobalEventHandler<object>
{
   /// <summary>
   /// The event args are dropped, so a handler built this way only ever sees the sender.
   /// </summary>
   public GlobalEventHandler(object subscriber, Action<object> handler, int priority = 100,
      bool isOneTimeHandler = false) :
      base(subscriber, (s, _) => handler(s), priority, isOneTimeHandler)
   {
   }
}

#endregion

#region EventHandler

/// <summary>
/// A Global Event handler is a special structure that contains all the information needed for an object to handle a
/// specific <see cref="GlobalEvent{TEventArgs}"/> or its dependants.
/// </summary>
/// <typeparam name="TEventArgs">A class that derives from <see cref="System.EventArgs"/>, or any class that contains the needed data for the
/// events handled by this handler.</typeparam>
public class GlobalEventHandler<TEventArgs>
{
   /// <summary>
   /// The lower this number is, the higher in the handling order this will be processed between all other handlers to
   /// the same event.
   /// </summary>
   public int Priority { get; }

   /// <summary>
   /// Defines whether this handler should only trigger once and then unsubscribe itself from the parent event.
   /// </summary>
   public bool IsOneTimeHandler { get; }

   /// <summary>
   /// The object that can be garbage collected at any time, which will also automatically remove this handler from the
   /// subscriptions of its parent event. This is used to avoid having to manually unsubscribe from handled events, and
   /// to allow handling of non-existent events that may be subscribed to at a later time.
   /// </summary>
   public object Subscriber { get; }

   /// <summary>
   /// This is the method that is to be executed when the parent event occurs.
   /// </summary>
   public Action<object, TEventArgs> Handler { get; }

   /// <summary>
   /// The Task returned by handler is discarded, not awaited. Handler returns as soon as the
   /// delegate has produced its task, and the raising code never waits for that task to finish.
   /// </summary>
   public GlobalEventHandler(object subscriber, Func<object, TEventArgs, System.Threading.Tasks.Task> handler, int priority = 100,
      bool isOneTimeHandler = false) :
      this(subscriber, (sender, args) => { handler(sender, args); }, priority, isOneTimeHandler)
   {
   }

   /// <summary>
   /// Nothing is checked here; subscriber and handler are stored exactly as given, including null.
   /// </summary>
   public GlobalEventHandler(object subscriber, Action<object, TEventArgs> handler, int priority = 100,
      bool isOneTimeHandler = false)
   {
      Subscriber = subscriber;
      Priority = priority;
      IsOneTimeHandler = isOneTimeHandler;
      Handler = handler;
   }
}

#endregion

#region Event Class

/// <inheritdoc />
/// <summary>
/// The class representing an Event. This is the class that the subscribers require a handle on, and to which
/// both parties define it's contract. Here we define the <see cref="T:Owner"/>, <see cref="EventId"/> and
/// <see cref="Manager"/> where the event belongs to, as well as exposing the relevant methods from the parent
/// <see cref="GlobalEventManager"/>.
/// </summary>
/// <typeparam name="TEventArgs">A class that derives from <see cref="System.EventArgs"/>, or any class that contains the needed data for the
/// events defined by this event or its subclasses.</typeparam>
public class GlobalEvent<TEventArgs>
{
   /// <summary>
   /// The object that holds a reference to this event. This is used in combination with the <see cref="EventId"/> to
   /// separate it from similar occurrences in the <see cref="Manager"/>.
   /// </summary>
   public object Owner { get; }

   /// <summary>
   /// The unique name for this event. This is used in combination with the <see cref="Owner"/> to
   /// separate it from similar occurrences in the <see cref="Manager"/>.
   /// </summary>
   public string EventId { get; }

   /// <summary>
   /// The parent <see cref="GlobalEventManager"/> of this event.
   /// </summary>
   public GlobalEventManager Manager { get; }

   /// <summary>
   /// Store a possible pointer to this event's subscribed handlers inside the event actual <see cref="Manager"/>, for
   /// faster access when raising this event.
   /// </summary>
   private SolbeLor.Tools.Common.Collections.WeakCollection<GlobalEventHandler<TEventArgs>> handlers;

   /// <summary>
   /// Default constructor for a <see cref="GlobalEvent"/>.
   /// </summary>
   /// <param name="owner">The object that owns this global event. This is usually the Class (ViewModel) that defines
   /// the event.</param>
   /// <param name="eventId">A unique name for this event. This is used to match Subscribers to its other
   /// occurrences.</param>
   /// <param name="manager">The parent <see cref="GlobalEventManager"/>, or the <see cref="GlobalEventManager.Instance"/>
   /// when not defined.</param>
   public GlobalEvent(object owner = null, string eventId = null, GlobalEventManager manager = null)
   {
      // With no owner, the event instance itself becomes Owner. Another GlobalEvent built without
      // an owner therefore carries a different Owner, even if it has the same EventId.
      Owner = owner ?? this;
      // A null, empty or whitespace id is replaced by a random token, so two events created
      // without ids get different EventIds. Subscribers then have to use this very instance to
      // reach its handlers.
      EventId = string.IsNullOrWhiteSpace(eventId) ? Helper.StringExtensions.GetRandomToken() : eventId;
      Manager = manager ?? GlobalEventManager.Instance;
   }

   /// <summary>
   /// Subscribe to this <see cref="GlobalEvent{TEventArgs}"/> using the specified handler.
   /// </summary>
   /// <param name="handler"></param>
   /// <returns>The event that the subscription occurred on.</returns>
   public GlobalEvent<TEventArgs> Subscribe(GlobalEventHandler<TEventArgs> handler)
   {
      // Caches the collection the manager returns. From here on, Remove, ClearSubscribers and the
      // Raise methods act on it directly instead of looking the event up in the manager. Each
      // Subscribe overwrites the cached reference with the latest one returned.
      handlers = Manager.SubscribeToEvent(Owner, EventId, handler);
      return this;
   }

   /// <summary>
   /// Remove a previously subscribed handler from this <see cref="GlobalEvent{TEventArgs}"/>.
   /// </summary>
   /// <param name="handler"></param>
   /// <returns>The event that the removal occurred on.</returns>
   public GlobalEvent<TEventArgs> Remove(GlobalEventHandler<TEventArgs> handler)
   {
      // Until Subscribe has run on this instance there is no cached collection, so removal goes
      // through the manager's lookup by Owner and EventId.
      if (handlers == null)
      {
         Manager.RemoveEventHandler(Owner, EventId, handler);
      }
      else if (handlers.Remove(handler))
      {
         // Handlers are logged only when something was actually removed. Removing a handler that
         // was never subscribed changes nothing.
         Manager.LogCurrentHandlers(handlers);
      }

      return this;
   }

   /// <summary>
   /// Removes all subscribers from this <see cref="GlobalEvent{TEventArgs}"/> and from the Global Event storage. 
   /// </summary>
   public void ClearSubscribers() => handlers?.Clear();

   /// <summary>
   /// Raise this <see cref="GlobalEvent{TEventArgs}"/>, triggering all of it's subscribed handlers.
   /// </summary>
   /// <param name="sender">The object that raised the event.</param>
   /// <param name="eventArgs">The arguments/data that will be passed to each event handling class.</param>
   /// <param name="eventWithoutPriority">An optional EventHandler to raise the event with <see langword="sender"/> and
   /// <see langword="eventArgs"/>.</param>
   /// <returns>The <see langword="eventArgs"/> used when raising this event. This may contain information from the
   /// handlers.</returns>
   public TEventArgs Raise(object sender,TEventArgs eventArgs, System.EventHandler<TEventArgs> eventWithoutPriority = null)
   {
      // The manager lookup is used until this instance has subscribed once. After that, the cached
      // collection is raised directly.
      if (handlers == null)
      {
         Manager.RaiseEvent(Owner, EventId, sender, eventArgs);
      }
      else
      {
         // Both flags are false here, so this runs on the calling thread. RaiseParallel passes
         // true for the last flag, and RaiseAsync passes true for the one before it.
         GlobalEventManager.RaiseEventOnHandlers(Owner, EventId, sender, eventArgs, handlers, false, false);
      }

      // The plain EventHandler runs after the prioritized raise returns, with the same eventArgs
      // instance, so it sees any changes the handlers made.
      eventWithoutPriority?.Invoke(sender, eventArgs);
      return eventArgs;
   }

   /// <summary>
   /// Raise this <see cref="GlobalEvent{TEventArgs}"/> on the thread pool, triggering all of it's subscribed handlers
   /// when possible.
   /// </summary>
   /// <param name="sender">The object that raised the event.</param>
   /// <param name="eventArgs">The arguments/data that will be passed to each event handling class.</param>
   /// <param name="eventWithoutPriority">An optional EventHandler to raise the event with <see langword="sender"/> and
   /// <see langword="eventArgs"/>.</param>
   /// <returns>The <see langword="eventArgs"/> used when raising this event. This may contain information from the
   /// handlers.</returns>
   public TEventArgs RaiseParallel(object sender, TEventArgs eventArgs, System.EventHandler<TEventArgs> eventWithoutPriority = null)
   {
      if (handlers == null)
      {
         Manager.RaiseParallelEvent(Owner, EventId, sender, eventArgs);
      }
      else
      {
         // RaiseEventOnHandlers is called directly, not through Task.Run, so whatever it does with
         // the parallel flag starts on the calling thread.
         GlobalEventManager.RaiseEventOnHandlers(Owner, EventId, sender, eventArgs, handlers, false, true);
      }

      // This runs on the calling thread once the parallel raise call has returned.
      eventWithoutPriority?.Invoke(sender, eventArgs);
      return eventArgs;
   }

   /// <summary>
   /// Raise this <see cref="GlobalEvent{TEventArgs}"/> on the thread pool, triggering all of it's subscribed handlers
   /// when possible.
   /// </summary>
   /// <param name="sender">The object that raised the event.</param>
   /// <param name="eventArgs">The arguments/data that will be passed to each event handling class.</param>
   /// <returns>The <see langword="eventArgs"/> used when raising this event. This may contain information from the
   /// handlers.</returns>
   public TEventArgs RaiseAsync(object sender, TEventArgs eventArgs)
   {
      if (handlers == null)
      {
         Manager.RaiseEventAsync(Owner, EventId, sender, eventArgs);
      }
      else
      {
         // Task.Run returns at once and the handlers run later on the thread pool. The lambda
         // reads the handlers field when it runs, not when it was queued.
         System.Threading.Tasks.Task.Run(() => GlobalEventManager.RaiseEventOnHandlers(Owner, EventId, sender, eventArgs, handlers, true, false));
      }

      // This is returned before the handlers have necessarily run, so eventArgs may not yet hold
      // their changes.
      return eventArgs;
   }

   /// <summary>
   /// Raise this <see cref="GlobalEvent{TEventArgs}"/> on the thread pool, triggering all of it's subscribed handlers
   /// in parallel when possible.
   /// </summary>
   /// <param name="sender">The object that raised the event.</param>
   /// <param name="eventArgs">The arguments/data that will be passed to each event handling class.</param>
   /// <returns>The <see langword="eventArgs"/> used when raising this event. This may contain information from the
   /// handlers.</returns>
   public TEventArgs RaiseParallelAsync(object sender, TEventArgs eventArgs)
   {
      if (handlers == null)
      {
         Manager.RaiseParallelEventAsync(Owner, EventId, sender, eventArgs);
      }
      else
      {
         // Both flags are true: the work is queued on the thread pool like RaiseAsync, with
         // parallel handling requested.
         System.Threading.Tasks.Task.Run(() => GlobalEventManager.RaiseEventOnHandlers(Owner, EventId, sender, eventArgs, handlers, true, true));
      }
      return eventArgs;
   }

   /// <summary>
   /// Raise this <see cref="GlobalEvent{TEventArgs}"/> after a specified delay, triggering all of its subscribed
   /// handlers at that time.<br/>
   /// This will pass this event and the needed data to the <see cref="Manager"/>, so that the
   /// response can be sent when the time is up. If another event with the same Id/Owner/EventArgs gets raised, this will
   /// also be replaced by the new request.
   /// </summary>
   /// <param name="sender">The object that raised the event.</param>
   /// <param name="eventArgs">The arguments/data that will be passed to each event handling class.</param>
   /// <returns>The <see langword="eventArgs"/> used when raising this event now. This <strong>won't</strong> contain
   /// the information from the handlers, as those will be sent at a later time.</returns>
   public TEventArgs RaiseDelayed(object sender, TEventArgs eventArgs)
   {
      // A delayed raise always goes through the manager, even when a handler collection is already
      // cached on this instance.
      Manager.RaiseDelayedEvent(Owner, EventId, sender, eventArgs);
      return eventArgs;
   }
}

#endregion

#region NotifyCollectionChangedEventArgs

/// <inheritdoc />
/// <summary>
/// Specialized <see cref="GlobalEvent{TEventArgs}">GlobalEvent</see> to be used when wanting to operate with the
/// <see cref="NotifyCollectionChangedEventArgs"/> events type.
/// </summary>
public class GlobalNotifyCollectionChangedEvent : GlobalEvent<NotifyCollectionChangedEventArgs>
{
   /// <summary>
   /// Default constructor.
   /// </summary>
   public GlobalNotifyCollectionChangedEvent(object owner = null, string eventId = null,
      GlobalEventManager manager = null) : base(owner, eventId, manager)
   {
   }

   /// <summary>
   /// Subscribe to this <see cref="GlobalNotifyCollectionChangedEvent"/> using the specified handler.
   /// </summary>
   /// <param name="handler"></param>
   /// <returns>The event that the subscription occurred in.</returns>
   public new GlobalNotifyCollectionChangedEvent Subscribe(GlobalNotifyCollectionChangedEventHandler handler)
   {
      // base.Subscribe returns this, which is always a GlobalNotifyCollectionChangedEvent here, so
      // the cast cannot produce null.
      return base.Subscribe(handler) as GlobalNotifyCollectionChangedEvent;
   }

   /// <summary>
   /// Remove a previously subscribed handler from this <see cref="GlobalNotifyCollectionChangedEvent"/>.
   /// </summary>
   /// <param name="handler"></param>
   /// <returns>The event that the removal occurred in.</returns>
   public new GlobalNotifyCollectionChangedEvent Remove(GlobalNotifyCollectionChangedEventHandler handler)
   {
      return base.Remove(handler) as GlobalNotifyCollectionChangedEvent;
   }

   /// <summary>
   /// Raise this <see cref="GlobalEvent"/>, triggering all of it's subscribed handlers.
   /// </summary>
   /// <param name="sender">The object that raised the event.</param>
   /// <param name="args">The arguments/data that will be passed to each event handling class.</param>
   /// <param name="eventWithoutPriority">An optional EventHandler to raise the event with <see langword="sender"/> and
   /// <see langword="args"/>.</param>
   /// <returns>The <see langword="args"/> used when raising this event. This may contain information from the
   /// handlers.</returns>
   public NotifyCollectionChangedEventArgs Raise(object sender, NotifyCollectionChangedEventArgs args,
      NotifyCollectionChangedEventHandler eventWithoutPriority = null)
   {
      // The base Raise gets no fallback delegate because NotifyCollectionChangedEventHandler is
      // not an EventHandler<NotifyCollectionChangedEventArgs>. That delegate is invoked below,
      // after the prioritized handlers.
      base.Raise(sender, args);

      eventWithoutPriority?.Invoke(sender, args);
      return args;
   }
}

/// <summary>
/// Specialized <see cref="GlobalEventHandler{TEventArgs}"/> to be used when the handler is <i>specifically</i> for
/// <see cref="NotifyCollectionChangedEventArgs"/> events.
/// </summary>
public class GlobalNotifyCollectionChangedEventHandler : GlobalEventHandler<NotifyCollectionChangedEventArgs>
{
   /// <summary>
   /// Only the synchronous Action form is accepted here, unlike GlobalPropertyChangedEventHandler,
   /// which also takes a Task-returning delegate.
   /// </summary>
   public GlobalNotifyCollectionChangedEventHandler(object subscriber,
      Action<object, NotifyCollectionChangedEventArgs> handler, int priority = 100, bool isOneTimeHandler = false) :
      base(subscriber, handler, priority, isOneTimeHandler)
   {
   }
}

#endregion

#region PropertyChangedEventArgs

/// <inheritdoc />
/// <summary>
/// Specialized <see cref="GlobalEvent{TEventArgs}">GlobalEvent</see> to be used when wanting to operate with the
/// <see cref="PropertyChangedEventArgs"/> events type.
/// </summary>
public class GlobalPropertyChangedEvent : GlobalEvent<PropertyChangedEventArgs>
{
   /// <summary>
   /// Default constructor.
   /// </summary>
   public GlobalPropertyChangedEvent(object owner = null, string eventId = null,
      GlobalEventManager manager = null) : base(owner, eventId, manager)
   {
   }

   /// <summary>
   /// Subscribe to this <see cref="GlobalPropertyChangedEvent"/> using the specified handler.
   /// </summary>
   /// <param name="handler"></param>
   /// <returns>The event that the subscription occurred in.</returns>
   public new GlobalPropertyChangedEvent Subscribe(GlobalPropertyChangedEventHandler handler)
   {
      return base.Subscribe(handler) as GlobalPropertyChangedEvent;
   }

   /// <summary>
   /// Remove a previously subscribed handler from this <see cref="GlobalPropertyChangedEvent"/>.
   /// </summary>
   /// <param name="handler"></param>
   /// <returns>The event that the removal occurred in.</returns>
   public new GlobalPropertyChangedEvent Remove(GlobalPropertyChangedEventHandler handler)
   {
      return base.Remove(handler) as GlobalPropertyChangedEvent;
   }
   
   /// <summary>
   /// Raise this <see cref="GlobalEvent"/>, triggering all of it's subscribed handlers.
   /// </summary>
   /// <param name="sender">The object that raised the event.</param>
   /// <param name="propertyName">The specified property that was modified and must be used in this event.</param>
   /// <param name="eventWithoutPriority">An optional EventHandler to raise the event with <see langword="sender"/> and
   /// <see langword="args"/>.</param>
   /// <returns>The <see langword="args"/> used when raising this event. This may contain information from the
   /// handlers.</returns>
   public PropertyChangedEventArgs Raise(object sender, string propertyName,
      PropertyChangedEventHandler eventWithoutPriority = null)
   {
      // The argument is PropertyChangedEventArgs, not string, so this binds to the base Raise and
      // does not recurse. The base gets no fallback delegate because PropertyChangedEventHandler
      // is a different delegate type.
      var args = Raise(sender, new PropertyChangedEventArgs(propertyName));

      eventWithoutPriority?.Invoke(sender, args);
      return args;
   }
   
   /// <summary>
   /// Raise this <see cref="GlobalPropertyChangedEvent"/> on the thread pool, triggering all of it's subscribed handlers
   /// when possible.
   /// </summary>
   /// <param name="sender">The object that raised the event.</param>
   /// <param name="propertyName">The name of the property that has been changed.</param>
   /// <returns>The <see cref="EventArgs"/> used when raising this event. This may contain information from the
   /// handlers.</returns>
   public PropertyChangedEventArgs RaiseAsync(object sender, string propertyName)
   {
      // This binds to the base RaiseAsync for the same reason, and a new args object is created on
      // every call.
      return RaiseAsync(sender, new PropertyChangedEventArgs(propertyName));
   }

   /// <summary>
   /// Raise this <see cref="GlobalPropertyChangedEvent"/> after a specified delay, triggering all of its subscribed
   /// handlers at that time.
   /// </summary>
   /// <param name="sender">The object that raised the event.</param>
   /// <param name="propertyName">The name of the property that has been changed.</param>
   /// <returns>The <see cref="PropertyChangedEventArgs"/> used when raising this event now. This <b>won't</b> contain
   /// the information from the handlers, as those will be sent at a later time.</returns>
   public PropertyChangedEventArgs RaiseDelayed(object sender, string propertyName)
   {
      // Each call creates new PropertyChangedEventArgs. That type does not override Equals, so two
      // delayed raises for the same property name hold args that compare unequal.
      return RaiseDelayed(sender, new PropertyChangedEventArgs(propertyName));
   }
}

/// <summary>
/// Specialized <see cref="GlobalEventHandler{TEventArgs}"/> to be used when the handler is <i>specifically</i> for
/// <see cref="PropertyChangedEventArgs"/> events.
/// </summary>
public class GlobalPropertyChangedEventHandler : GlobalEventHandler<PropertyChangedEventArgs>
{
   /// <summary>
   /// This forwards to the base Task overload, which does not await the returned Task.
   /// </summary>
   public GlobalPropertyChangedEventHandler(object subscriber, Func<object, PropertyChangedEventArgs, System.Threading.Tasks.Task> handler,
      int priority = 100, bool isOneTimeHandler = false) : base(subscriber, handler, priority, isOneTimeHandler)
   {
   }

   public GlobalPropertyChangedEventHandler(object subscriber, Action<object, PropertyChangedEventArgs> handler,
      int priority = 100, bool isOneTimeHandler = false) : base(subscriber, handler, priority, isOneTimeHandler)
   {
   }
}

#endregion
