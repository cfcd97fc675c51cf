// Stand-in for JetBrains.Collections.CollectionEx: a hash code made from a collection's items; a dictionary entry taken
// apart into its key and value.
using System.Collections.Generic;

namespace JetBrains.Collections
{
  public static class CollectionEx
  {
    public static int ContentHashCode<T>(this IEnumerable<T> items)
    {
      unchecked
      {
        var hash = 0;
        foreach (var item in items) hash = hash * 31 + (item == null ? 0 : item.GetHashCode());
        return hash;
      }
    }

    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> entry, out TKey key, out TValue value)
    {
      key = entry.Key;
      value = entry.Value;
    }
  }
}
