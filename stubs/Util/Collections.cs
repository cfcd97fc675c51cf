// Stand-in for the JetBrains.Util collection helpers the parts call.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace JetBrains.Util
{
  public static class EmptyArray
  {
    public static T[] GetInstance<T>() => EmptyArray<T>.Instance;
  }

  public static class EmptyArray<T>
  {
    public static readonly T[] Instance = new T[0];
  }

  public static class ArrayUtil
  {
    public static T[] Add<T>(T[] array, T item) => array.Concat(new[] { item }).ToArray();
    public static T[] RemoveAt<T>(T[] array, int index) => array.Take(index).Concat(array.Skip(index + 1)).ToArray();
  }

  public static class CollectionUtil
  {
    public static IEnumerable<T> Concat<T>(this IEnumerable<T> items, T item) => Enumerable.Concat(items, new[] { item });

    public static T[] AsArray<T>(this IEnumerable<T> items) => items as T[] ?? items.ToArray();

    public static TValue GetOrCreateValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
    {
      if (dictionary.TryGetValue(key, out var existing)) return existing;
      dictionary[key] = value;
      return value;
    }
  }

  /// <summary>Keys are held weakly: an entry goes away with its key.</summary>
  public class WeakToStrongDictionary<TKey, TValue> where TKey : class where TValue : class
  {
    private readonly ConditionalWeakTable<TKey, TValue> myTable = new ConditionalWeakTable<TKey, TValue>();

    public bool TryGetValue(TKey key, out TValue value) => myTable.TryGetValue(key, out value);

    public TValue this[TKey key]
    {
      set
      {
        myTable.Remove(key);
        myTable.Add(key, value);
      }
    }

    public bool Remove(TKey key) => myTable.Remove(key);
  }
}
