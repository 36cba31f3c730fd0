namespace SolbeLor.Tools.Common.EventManagement;

using System;

/// <summary>
/// Contains the information about an event that should be triggered at a specified time in the future.
/// </summary>
internal abstract class DelayedEvent
{
   /// <summary>
   /// The object that owns this event, or <C>null</C> if none.
   /// </summary>
   public object Owner { get; }

   /// <summary>
   /// The Id of the event this is a delayed call for.
   /// </summary>
   public string EventId { get; }

   /// <summary>
   /// Action containing the information needed to execute the event in the future.
   /// </summary>
   public Action Trigger { get; }

   /// <summary>
   /// Trigger is what runs when the delay ends. Owner and EventId record which event it stands for.
   /// </summary>
   protected DelayedEvent(object owner, string eventId, Action trigger)
   {
      Owner = owner;
      EventId = eventId;
      Trigger = trigger;
   }
}

/// <summary>
/// Contains the arguments for a specific event, along with the information about when that event should be
/// triggered.
/// </summary>
internal class DelayedEvent<TEventArgs> : DelayedEvent
{
   /// <summary>
   /// The sender object that triggered this event.
   /// </summary>
   public object Sender { get; }

   /// <summary>
   /// The arguments that should referenced when triggering this event.
   /// </summary>
   public TEventArgs EventArgs { get; }

   public DelayedEvent(object owner, string eventId, object sender, Action trigger, TEventArgs eventArgs) :
      base(owner, eventId, trigger)
   {
      Sender = sender;
      EventArgs = eventArgs;
   }

   /// <summary>
   /// The trigger calls manager.RaiseEvent only when invoked, passing the owner, id, sender and
   /// args captured here at construction.
   /// </summary>
   public DelayedEvent(GlobalEventManager manager, object owner, string eventId, object sender, TEventArgs eventArgs) :
      base(owner, eventId, () => manager.RaiseEvent(owner, eventId, sender, eventArgs))
   {
      Sender = sender;
      EventArgs = eventArgs;
   }

   public override bool Equals(object obj)
   {
      // Only the same closed generic type can match, so a delayed event with a different
      // TEventArgs is never equal to this one.
      if (!(obj is DelayedEvent<TEventArgs> other))
      {
         return false;
      }

      if (Owner != null && !Owner.Equals(other.Owner))
      {
         return false;
      }

      if (EventId != other.EventId)
      {
         return false;
      }

      if (Sender != null && !Sender.Equals(other.Sender))
      {
         return false;
      }

      // object.Equals is true when both args are null. An args type without its own Equals
      // override matches only the same instance.
      return Equals(EventArgs, other.EventArgs);
   }

   public override int GetHashCode()
   {
      var hash = 17;
      hash = hash * 23 + Owner?.GetHashCode() ?? 0;
      hash = hash * 23 + EventId?.GetHashCode() ?? 0;
      hash = hash * 23 + Sender?.GetHashCode() ?? 0;
      hash = hash * 23 + EventArgs?.GetHashCode() ?? 0;

      return hash;
   }
}
