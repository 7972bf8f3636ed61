/*
 * Presents an untyped IDictionary through the generic IDictionary<TKey, TValue> interface by
 * forwarding each call to the wrapped table and casting keys and values as they come out. No state
 * is held apart from the wrapped table: the Keys and Values lists are built by casting on each
 * access. Writes pass typed keys and values straight through, while reads
 * use direct casts, so an entry of another type fails only when it is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

public class CastedDictionary<TKey, TValue> : IDictionary<TKey, TValue>
{
  private readonly IDictionary originalDictionary;

  /// <summary>
  /// Rejects a null table up front, so every other member can use originalDictionary without a null
  /// check.
  /// </summary>
  public CastedDictionary(IDictionary original)
    : this()
  {
    if (original == null) throw new ArgumentNullException("original");
    originalDictionary = original;
  }

  [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1642:ConstructorSummaryDocumentationMustBeginWithStandardText",
      Justification = "Style Cop does not analyze private generic class constructor comments properly")]
  private CastedDictionary() { }

  IEnumerator IEnumerable.GetEnumerator()
  {
    return GetEnumerator();
  }

  public int Count { get { return originalDictionary.Count; } }

  public bool IsReadOnly { get { return originalDictionary.IsReadOnly; } }

  public ICollection<TKey> Keys
  {
    get { return originalDictionary.Keys.Cast<TKey>().ToList(); }
  }

  public ICollection<TValue> Values
  {
    get { return originalDictionary.Values.Cast<TValue>().ToList(); }
  }

  public TValue this[TKey key]
  {
    get { return (TValue)originalDictionary[key]; }
    set { originalDictionary[key] = value; }
  }

  public IEnumerator<KeyValuePair<TKey,TValue>> GetEnumerator()
  {
    IDictionaryEnumerator enumerator = originalDictionary.GetEnumerator();
    while (enumerator.MoveNext())
    {
      // Each entry is cast as it is yielded, so a mismatched entry throws partway through
      // enumeration, after earlier pairs have already been returned.
      yield return new KeyValuePair<TKey, TValue>((TKey)enumerator.Key, (TValue)enumerator.Value);
    }
  }

  public void Add(KeyValuePair<TKey,TValue> item)
  {
    originalDictionary.Add(item.Key, item.Value);
  }

  public void Clear()
  {
    originalDictionary.Clear();
  }

  public bool Contains(KeyValuePair<TKey,TValue> item)
  {
    // The key is checked first so the indexer is read only for present keys; values are compared
    // with the default equality comparer, so two nulls match.
    return originalDictionary.Contains(item.Key) &&
           EqualityComparer<TValue>.Default.Equals(this[item.Key], item.Value);
  }

  public void CopyTo(KeyValuePair<TKey,TValue>[] array, int arrayIndex)
  {
    foreach (KeyValuePair<TKey,TValue> pair in this)
    {
      array[arrayIndex++] = pair;
    }
  }

  public bool Remove(KeyValuePair<TKey,TValue> item)
  {
    if (Contains(item))
    {
      originalDictionary.Remove(item.Key);
      return true;
    }

    return false;
  }

  public bool ContainsKey(TKey key)
  {
    return originalDictionary.Contains(key);
  }

  public void Add(TKey key, TValue value)
  {
    originalDictionary.Add(key, value);
  }

  public bool Remove(TKey key)
  {
    if (ContainsKey(key))
    {
      originalDictionary.Remove(key);
      return true;
    }

    return false;
  }

  public bool TryGetValue(TKey key, out TValue value)
  {
    // For reference-type keys, a null key throws here instead of reaching the wrapped table;
    // value-type keys skip this check.
    if (!typeof(TKey).IsValueType && Equals(key, default(TKey)))
    {
      throw new ArgumentNullException("key");
    }
    
    if (ContainsKey(key))
    {
      value = this[key];
      return true;
    }

    value = default(TValue);
    return false;
  }
}
