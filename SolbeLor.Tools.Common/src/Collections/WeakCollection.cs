using System.Collections;
using System.Runtime.CompilerServices;

namespace SolbeLor.Tools.Common.Collections
{
    /// <summary>
    /// A collection whose items live only as long as their owner: each item is kept alive by the
    /// object the owner selector names for it (and not by this collection), so an item disappears
    /// from the collection once its owner has been garbage collected.
    /// </summary>
    /// <typeparam name="T">Type of the items.</typeparam>
    public class WeakCollection<T> : IEnumerable<T> where T : class
    {
        private readonly Func<T, object> ownerOf;
        private readonly ConditionalWeakTable<object, List<T>> itemsOfOwner = new();
        private readonly List<WeakReference<T>> items = new();

        /// <param name="ownerOf">Gives the object whose lifetime bounds the item's; null keeps the item as long as the collection.</param>
        public WeakCollection(Func<T, object> ownerOf)
        {
            this.ownerOf = ownerOf;
        }

        /// <summary>
        /// Number of items that are still alive.
        /// </summary>
        public int Count
        {
            get
            {
                lock (items)
                {
                    Purge();
                    return items.Count;
                }
            }
        }

        public void Add(T item)
        {
            lock (items)
            {
                Purge();
                itemsOfOwner.GetValue(ownerOf(item) ?? this, _ => new List<T>()).Add(item);
                items.Add(new WeakReference<T>(item));
            }
        }

        /// <summary>
        /// Removes the item; true when it was in the collection.
        /// </summary>
        public bool Remove(T item)
        {
            lock (items)
            {
                if (itemsOfOwner.TryGetValue(ownerOf(item) ?? this, out var ofOwner))
                {
                    ofOwner.Remove(item);
                }

                return items.RemoveAll(reference => reference.TryGetTarget(out var target) && ReferenceEquals(target, item)) > 0;
            }
        }

        public void Clear()
        {
            lock (items)
            {
                itemsOfOwner.Clear();
                items.Clear();
            }
        }

        /// <summary>
        /// Enumerates a snapshot of the living items, in the order they were added.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            List<T> alive;
            lock (items)
            {
                Purge();
                alive = items.Select(reference => reference.TryGetTarget(out var target) ? target : null).OfType<T>().ToList();
            }

            return alive.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void Purge() => items.RemoveAll(reference => !reference.TryGetTarget(out _));
    }
}
