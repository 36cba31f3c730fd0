/*
 * Wraps a Dictionary and raises PropertyChanged and CollectionChanged after each change made
 * through its mutating members, so bound views can follow adds, removes, replacements and clears.
 * Every mutation ends in OnCollectionChanged, which raises Item[] and Values each time, adds Count
 * and Keys only when the number of entries changed, and raises CollectionChanged last. Reads,
 * lookups and enumeration go straight to the inner dictionary and raise nothing. XML reading and
 * writing go through DictionaryHelper, with per-element key and value serializers that derived
 * classes may override.
 */
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.Tools.Common.Collections
{
    /// <summary>
    /// A dictionary that reports its changes through <see cref="INotifyCollectionChanged"/> and
    /// <see cref="INotifyPropertyChanged"/> (Count, Item[], Keys, Values) and is written to XML in the
    /// <see cref="DictionaryHelper"/> format.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>,
        INotifyCollectionChanged, INotifyPropertyChanged, IXmlSerializable
    {
        /// <summary>
        /// Property names that are passed to PropertyChanged; "Item[]" is the name that binding
        /// frameworks listen for when an indexer's values change.
        /// </summary>
        private const string CountName = "Count";
        private const string IndexerName = "Item[]";
        private const string KeysName = "Keys";
        private const string ValuesName = "Values";

        /// <summary>
        /// Every change goes through this one instance, so the events always match its contents.
        /// </summary>
        private readonly Dictionary<TKey, TValue> dictionary;

        public ObservableDictionary()
        {
            dictionary = new Dictionary<TKey, TValue>();
        }

        public ObservableDictionary(IDictionary<TKey, TValue> dictionary)
        {
            // Copies the given entries, so later changes to the source are not seen here, and no
            // events are raised for the entries copied in.
            this.dictionary = new Dictionary<TKey, TValue>(dictionary);
        }

        public event NotifyCollectionChangedEventHandler? CollectionChanged;

        public event PropertyChangedEventHandler? PropertyChanged;

        #region IDictionary

        public TValue this[TKey key]
        {
            get => dictionary[key];
            set
            {
                // With an existing key, the value is replaced and Replace carries both the new and
                // the old pair. The count stays the same, so Count and Keys are not raised. With a
                // new key, Add handles it and reports an Add.
                if (dictionary.TryGetValue(key, out var oldValue))
                {
                    dictionary[key] = value;
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace,
                        new KeyValuePair<TKey, TValue>(key, value), new KeyValuePair<TKey, TValue>(key, oldValue)), false);
                }
                else
                {
                    Add(key, value);
                }
            }
        }

        public ICollection<TKey> Keys => dictionary.Keys;

        public ICollection<TValue> Values => dictionary.Values;

        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => dictionary.Keys;

        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => dictionary.Values;

        public int Count => dictionary.Count;

        public bool IsReadOnly => false;

        public void Add(TKey key, TValue value)
        {
            // The inner Add runs first, so a duplicate key throws before any event is raised.
            dictionary.Add(key, value);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                new KeyValuePair<TKey, TValue>(key, value)), true);
        }

        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public bool Remove(TKey key)
        {
            // Removing a key that is not present returns false and raises nothing; otherwise the
            // Remove event carries the value that was taken out.
            if (!dictionary.Remove(key, out var value))
            {
                return false;
            }

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove,
                new KeyValuePair<TKey, TValue>(key, value)), true);
            return true;
        }

        /// <summary>
        /// Removes only when both the key and the value match. For example, if "a" maps to 1,
        /// removing ("a", 2) returns false and keeps the entry.
        /// </summary>
        public bool Remove(KeyValuePair<TKey, TValue> item) =>
            ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Contains(item) && Remove(item.Key);

        public void Clear()
        {
            // Clearing an empty dictionary raises nothing; otherwise one Reset is raised, with no
            // item lists.
            if (dictionary.Count == 0)
            {
                return;
            }

            dictionary.Clear();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset), true);
        }

        public bool ContainsKey(TKey key) => dictionary.ContainsKey(key);

        public bool Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Contains(item);

        public bool TryGetValue(TKey key, out TValue value) => dictionary.TryGetValue(key, out value);

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) =>
            ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).CopyTo(array, arrayIndex);

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => dictionary.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        #endregion

        #region Notification

        /// <summary>
        /// Raises <see cref="PropertyChanged"/> with the given sender and args.
        /// </summary>
        protected void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(sender, e);
        }

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs e, bool countChanged)
        {
            // Order for an Add: Count, Keys, Item[], Values, then CollectionChanged. A Replace
            // raises only Item[], Values and CollectionChanged.
            if (countChanged)
            {
                OnPropertyChanged(this, new PropertyChangedEventArgs(CountName));
                OnPropertyChanged(this, new PropertyChangedEventArgs(KeysName));
            }

            OnPropertyChanged(this, new PropertyChangedEventArgs(IndexerName));
            OnPropertyChanged(this, new PropertyChangedEventArgs(ValuesName));
            CollectionChanged?.Invoke(this, e);
        }

        #endregion

        #region Xml

        public XmlSchema? GetSchema() => null;

        /// <summary>
        /// Reads the items written by <see cref="WriteXml"/>; an item whose key is already here replaces the value.
        /// </summary>
        public virtual void ReadXml(XmlReader reader)
        {
            DictionaryHelper.Deserialize(reader, this, DeserializeValue, DeserializeKey, null, true, true);
        }

        public virtual void WriteXml(XmlWriter writer)
        {
            this.Serialize(writer, SerializeValue, SerializeKey);
        }

        /// <summary>
        /// Hooks that derived classes can override to change how a single key or value element is
        /// read or written. By default, each uses a serializer for the element named by
        /// DictionaryHelper.KeyNode or DictionaryHelper.ValueNode.
        /// </summary>
        protected virtual TKey DeserializeKey(XmlReader reader) =>
            SerializationHelper.GetSerializer<TKey>(DictionaryHelper.KeyNode).Deserialize(reader);

        protected virtual TValue DeserializeValue(XmlReader reader) =>
            SerializationHelper.GetSerializer<TValue>(DictionaryHelper.ValueNode).Deserialize(reader);

        protected virtual void SerializeKey(XmlWriter writer, TKey key) =>
            SerializationHelper.GetSerializer<TKey>(DictionaryHelper.KeyNode, true).Serialize(writer, key);

        protected virtual void SerializeValue(XmlWriter writer, TValue value) =>
            SerializationHelper.GetSerializer<TValue>(DictionaryHelper.ValueNode).Serialize(writer, value);

        #endregion
    }
}
