// Stand-in for the platform's small helpers (JetBrains.Util): sorting a list in place, comparing arrays by their
// items, and the attribute that marks thread-safe members.
using System;
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Util
{
  public static class ArrayStructuralEx
  {
    public static bool StructuralEquals<T>(this T[] array, T[] other) =>
      array != null && other != null && ((IStructuralEquatable) array).Equals(other, EqualityComparer<T>.Default);
  }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class ThreadSafeAttribute : Attribute { }
}

namespace JetBrains.Util.Collections
{
  using System;
  using System.Collections.Generic;

  public static class QuickSorter
  {
    public static void QuickSort<T>(IList<T> list, Comparison<T> comparison)
    {
      var items = new List<T>(list);
      items.Sort(comparison);
      for (var i = 0; i < items.Count; i++) list[i] = items[i];
    }
  }
}

namespace JetBrains.Util.Collections
{
  public static class ViewableMapEx
  {
    /// <summary>Sets the entry, and removes it when the lifetime ends.</summary>
    public static void Add<TKey, TValue>(this JetBrains.Collections.Viewable.IViewableMap<TKey, TValue> map, JetBrains.Lifetimes.Lifetime lifetime, TKey key, TValue value)
    {
      map[key] = value;
      lifetime.OnTermination(() => map.Remove(key));
    }
  }
}

namespace JetBrains.Util
{
  public static class ViewableMapValueEx
  {
    public static TValue GetValueSafe<TKey, TValue>(this JetBrains.Collections.Viewable.IViewableMap<TKey, TValue> map, TKey key) =>
      System.Linq.Enumerable.FirstOrDefault(map, entry => System.Collections.Generic.EqualityComparer<TKey>.Default.Equals(entry.Key, key)).Value;
  }
}
