// Stand-in for the platform's persistent sorted maps: a map of the database keeps its keys and values as the bytes their
// marshallers write, in key byte order; an optimized map over it keeps what it read in its cache and writes through.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Lifetimes;
using JetBrains.Serialization;
using JetBrains.Util.Caches;
using JetBrains.Util.PersistentMap;

namespace JetBrains.Util.PersistentMap
{
  public interface IPersistentSortedMap<TKey, TValue> : IDictionary<TKey, TValue> { }

  /// <summary>The dictionary members, over the five that a map defines.</summary>
  public abstract class PersistentSortedMapBase<TKey, TValue> : IPersistentSortedMap<TKey, TValue>
  {
    public abstract bool TryGetValue(TKey key, out TValue value);
    protected abstract void Set(TKey key, TValue value);
    public abstract bool Remove(TKey key);
    /// <summary>The keys as they are now, in order.</summary>
    protected abstract IEnumerable<TKey> EnumerateKeys();
    public abstract int Count { get; }

    public TValue this[TKey key]
    {
      get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException($"No key {key}");
      set => Set(key, value);
    }

    public ICollection<TKey> Keys => EnumerateKeys().ToList();
    public ICollection<TValue> Values => this.Select(pair => pair.Value).ToList();
    public bool IsReadOnly => false;
    public bool ContainsKey(TKey key) => TryGetValue(key, out _);
    public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
    public bool Contains(KeyValuePair<TKey, TValue> item) => TryGetValue(item.Key, out var value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);
    public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);

    public void Add(TKey key, TValue value)
    {
      if (ContainsKey(key)) throw new ArgumentException($"Key {key} is already there");
      Set(key, value);
    }

    public void Clear()
    {
      foreach (var key in EnumerateKeys()) Remove(key);
    }

    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int index)
    {
      foreach (var pair in this) array[index++] = pair;
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
      foreach (var key in EnumerateKeys())
        if (TryGetValue(key, out var value))
          yield return new KeyValuePair<TKey, TValue>(key, value);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  /// <summary>A map of the database: its entries are the bytes that the marshallers write.</summary>
  public sealed unsafe class PersistentSortedMap<TKey, TValue> : PersistentSortedMapBase<TKey, TValue>
  {
    private readonly SortedDictionary<byte[], byte[]> myEntries;
    private readonly IUnsafeMarshaller<TKey> myKeyMarshaller;
    private readonly IUnsafeMarshaller<TValue> myValueMarshaller;

    public PersistentSortedMap(SortedDictionary<byte[], byte[]> entries, IUnsafeMarshaller<TKey> keyMarshaller, IUnsafeMarshaller<TValue> valueMarshaller)
    {
      myEntries = entries;
      myKeyMarshaller = keyMarshaller;
      myValueMarshaller = valueMarshaller;
    }

    public override bool TryGetValue(TKey key, out TValue value)
    {
      var keyBytes = ToBytes(myKeyMarshaller, key);
      byte[] valueBytes;
      lock (myEntries)
        if (!myEntries.TryGetValue(keyBytes, out valueBytes))
        {
          value = default;
          return false;
        }
      value = FromBytes(myValueMarshaller, valueBytes);
      return true;
    }

    protected override void Set(TKey key, TValue value)
    {
      var keyBytes = ToBytes(myKeyMarshaller, key);
      var valueBytes = ToBytes(myValueMarshaller, value);
      lock (myEntries) myEntries[keyBytes] = valueBytes;
    }

    public override bool Remove(TKey key)
    {
      var keyBytes = ToBytes(myKeyMarshaller, key);
      lock (myEntries) return myEntries.Remove(keyBytes);
    }

    protected override IEnumerable<TKey> EnumerateKeys()
    {
      byte[][] keys;
      lock (myEntries) keys = myEntries.Keys.ToArray();
      return keys.Select(bytes => FromBytes(myKeyMarshaller, bytes));
    }

    public override int Count
    {
      get { lock (myEntries) return myEntries.Count; }
    }

    private static byte[] ToBytes<T>(IUnsafeMarshaller<T> marshaller, T value)
    {
      var writer = new UnsafeWriter();
      marshaller.Marshal(writer, value);
      return writer.ToArray();
    }

    private static T FromBytes<T>(IUnsafeMarshaller<T> marshaller, byte[] bytes)
    {
      fixed (byte* data = bytes) return marshaller.Unmarshal(new UnsafeReader(data, bytes.Length));
    }
  }
}

namespace JetBrains.Util.Caches
{
  /// <summary>A cache that keeps every value put in it.</summary>
  public class UnlimitedCache<TKey, TValue> : Dictionary<TKey, TValue> { }
}

namespace JetBrains.Application.PersistentMap
{
  public interface IKeyValueEnumerator<TKey, TValue> : IDisposable
  {
    bool MoveNext();
    TKey CurrentKey { get; }
    TValue CurrentValue { get; }
    /// <summary>Raised, while the entry is still there, for each entry that a cleaning enumerator removes.</summary>
    event Action<TKey> OnKeyMarkedForRemoval;
  }

  public sealed class OptimizedPersistentSortedMap<TKey, TValue> : PersistentSortedMapBase<TKey, TValue>
  {
    private readonly IPersistentSortedMap<TKey, TValue> myMap;

    public OptimizedPersistentSortedMap(Lifetime lifetime, IPersistentSortedMap<TKey, TValue> map)
    {
      myMap = map;
    }

    public UnlimitedCache<TKey, TValue> Cache { get; set; }

    public override bool TryGetValue(TKey key, out TValue value) => TryGetValue(key, out value, true);

    private bool TryGetValue(TKey key, out TValue value, bool cacheValue)
    {
      var cache = Cache;
      if (cache != null)
        lock (cache)
          if (cache.TryGetValue(key, out value))
            return true;
      if (!myMap.TryGetValue(key, out value)) return false;
      if (cache != null && cacheValue)
        lock (cache) cache[key] = value;
      return true;
    }

    protected override void Set(TKey key, TValue value)
    {
      myMap[key] = value;
      var cache = Cache;
      if (cache != null)
        lock (cache) cache[key] = value;
    }

    public override bool Remove(TKey key)
    {
      var cache = Cache;
      if (cache != null)
        lock (cache) cache.Remove(key);
      return myMap.Remove(key);
    }

    protected override IEnumerable<TKey> EnumerateKeys() => myMap.Keys;
    public override int Count => myMap.Count;

    /// <param name="cacheValues">whether the values read on the way go into the cache</param>
    public IKeyValueEnumerator<TKey, TValue> GetEnumerator(bool cacheValues) => new KeyValueEnumerator(this, cacheValues, null);

    /// <summary>Goes over every entry, and removes each whose key matches once it has been raised.</summary>
    public IKeyValueEnumerator<TKey, TValue> GetCleaningEnumerator(Func<TKey, bool> removeAllMatches) => new KeyValueEnumerator(this, false, removeAllMatches);

    private sealed class KeyValueEnumerator : IKeyValueEnumerator<TKey, TValue>
    {
      private readonly OptimizedPersistentSortedMap<TKey, TValue> myMap;
      private readonly IEnumerator<TKey> myKeys;
      private readonly bool myCacheValues;
      private readonly Func<TKey, bool> myRemoveAllMatches;

      public KeyValueEnumerator(OptimizedPersistentSortedMap<TKey, TValue> map, bool cacheValues, Func<TKey, bool> removeAllMatches)
      {
        myMap = map;
        myKeys = map.EnumerateKeys().GetEnumerator();
        myCacheValues = cacheValues;
        myRemoveAllMatches = removeAllMatches;
      }

      public TKey CurrentKey { get; private set; }
      public TValue CurrentValue { get; private set; }
      public event Action<TKey> OnKeyMarkedForRemoval;

      public bool MoveNext()
      {
        while (myKeys.MoveNext())
        {
          if (!myMap.TryGetValue(myKeys.Current, out var value, myCacheValues)) continue;
          CurrentKey = myKeys.Current;
          CurrentValue = value;
          if (myRemoveAllMatches != null && myRemoveAllMatches(CurrentKey))
          {
            OnKeyMarkedForRemoval?.Invoke(CurrentKey);
            myMap.Remove(CurrentKey);
          }
          return true;
        }
        return false;
      }

      public void Dispose() => myKeys.Dispose();
    }
  }
}
