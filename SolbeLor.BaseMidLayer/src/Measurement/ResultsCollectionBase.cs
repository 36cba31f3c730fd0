/*
 * Exposes a thread-safe IDictionary keyed by frequency, with every member forwarding to one
 * ConcurrentDictionary. Unlike the usual IDictionary contract, both Add overloads overwrite an
 * existing key instead of throwing, so the last write wins. Keys are doubles compared exactly, so
 * 1e6 and 1e6 + 1e-9 become separate entries. Remove(KeyValuePair) removes by key alone, whatever
 * the stored value. Enumeration runs over the live concurrent dictionary, so it does not throw
 * when other threads change it, but it may or may not show those changes.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace SolbeLor.BaseMidLayer.Measurement;

[ExcludeFromCodeCoverage]
public class ResultsCollectionBase<TResult> : IDictionary<double, TResult>
{
 #region Fields

 /// <summary>
 /// Sole storage for all members; subclasses that override members still reach the data only
 /// through these virtual members.
 /// </summary>
 private readonly ConcurrentDictionary<double, TResult> dictionary = new();
 #endregion

 #region Methods

 #region Methods of IDictionary<TKey, TValue>

 /// <inheritdoc />
 public virtual void Add(double frequency, TResult result)
 =>
  this.dictionary.AddOrUpdate(
   frequency,
   result,
   (
    _,
    _
   ) => result
  );

 /// <inheritdoc />
 public virtual bool ContainsKey(double frequency) => this.dictionary.ContainsKey(frequency);

 /// <inheritdoc />
 public virtual ICollection<double> Keys => this.dictionary.Keys;

 /// <inheritdoc />
 public virtual bool Remove(double frequency) => ((IDictionary<double, TResult>)this.dictionary).Remove(frequency);

 /// <inheritdoc />
 public virtual bool TryGetValue(double frequency, out TResult result) => this.dictionary.TryGetValue(frequency, out result);

 /// <inheritdoc />
 public virtual ICollection<TResult> Values => this.dictionary.Values;

 /// <inheritdoc />
 public virtual TResult this[double frequency]
 {
  // Throws KeyNotFoundException when no result exists at exactly this frequency.
  get => this.dictionary[frequency];
  // Adds or replaces, matching the overwrite behaviour of Add.
  set => this.dictionary[frequency] = value;
 }
 #endregion

 #region Methods of ICollection<KeyValuePair<TKey, TValue>>
 
 /// <inheritdoc />
 public virtual void Add(KeyValuePair<double, TResult> item)
 =>
  this.dictionary.AddOrUpdate(
   item.Key,
   item.Value,
   (
    _,
    _
   ) => item.Value
  );

 /// <inheritdoc />
 public virtual void Clear() => this.dictionary.Clear();

 /// <inheritdoc />
 public virtual bool Contains(KeyValuePair<double, TResult> result)
  => this.dictionary.Contains(result);

 /// <summary>
 /// Returns a point-in-time snapshot; CopyTo relies on it, so a destination array too small for the
 /// snapshot makes Array.CopyTo throw.
 /// </summary>
 public virtual KeyValuePair<double, TResult>[] ToArray() 
   => this.dictionary.ToArray();

 /// <inheritdoc />
 public virtual void CopyTo(KeyValuePair<double, TResult>[] array, int arrayIndex) => this.dictionary.ToArray().CopyTo(array, arrayIndex);

 /// <inheritdoc />
 public virtual int Count => this.dictionary.Count;

 /// <inheritdoc />
 public virtual bool IsReadOnly => false;

 /// <inheritdoc />
 public virtual bool Remove(KeyValuePair<double, TResult> item) => this.Remove(item.Key);
 #endregion

 #region Methods of IEnumerable<KeyValuePair<TKey, TValue>>

 /// <inheritdoc />
 public virtual IEnumerator<KeyValuePair<double, TResult>> GetEnumerator() => this.dictionary.GetEnumerator();
 #endregion

 #region Methods of IEnumerable

 /// <inheritdoc />
 System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => ((System.Collections.IEnumerable)this.dictionary).GetEnumerator();
 #endregion
 #endregion
}
