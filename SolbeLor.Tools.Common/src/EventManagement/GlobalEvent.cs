namespace SolbeLor.Tools.Common.EventManagement;

/// <inheritdoc />
/// <summary>
/// Specialized <see cref="GlobalEvent{TEventArgs}">GlobalEvent</see> to be used when no arguments are needed to
/// subscribe or raise the event.
/// </summary>
public class GlobalEvent : GlobalEvent<object>
{
   /// <summary>
   /// Default constructor.
   /// </summary>
   public GlobalEvent(object owner = null, string eventId = null, GlobalEventManager manager = null) :
      base(owner, eventId, manager)
   {
   }

   /// <summary>
   /// Subscribe to this <see cref="GlobalEvent"/> using the specified handler.
   /// </summary>
   /// <param name="handler"></param>
   /// <returns>The event that the subscription occurred on.</returns>
   public new GlobalEvent Subscribe(GlobalEventHandler handler)
   {
      // base.Subscribe returns this, which is always a GlobalEvent here, so the as-cast cannot
      // produce null.
      return base.Subscribe(handler) as GlobalEvent;
   }

   /// <summary>
   /// Remove a previously subscribed handler from this <see cref="GlobalEvent"/>.
   /// </summary>
   /// <param name="handler"></param>
   /// <returns>The event that the removal occurred on.</returns>
   public new GlobalEvent Remove(GlobalEventHandler handler)
   {
      return base.Remove(handler) as GlobalEvent;
   }

   /// <summary>
   /// Raise this <see cref="GlobalEvent"/>, triggering all of it's subscribed handlers.
   /// </summary>
   /// <param name="sender">The object that raised the event.</param>
   public void Raise(object sender)
   {
      // Handlers of this event always receive null as their event args.
      Raise(sender, null);
   }

   /// <summary>
   /// Raise this <see cref="GlobalEvent"/> asynchronously, triggering all of it's subscribed handlers.
   /// </summary>
   /// <param name="sender">The object that raised the event.</param>
   public void RaiseAsync(object sender)
   {
      RaiseAsync(sender, null);
   }

   /// <summary>
   /// Raise this <see cref="GlobalEvent"/> after a specified delay, triggering all of it's subscribed handlers at that
   /// time.
   /// </summary>
   /// <param name="sender">The object that raised the event.</param>
   public void RaiseDelayed(object sender)
   {
      // The call always goes through the manager with null args, even when a handler collection is
      // already cached.
      RaiseDelayed(sender, null);
   }
}
