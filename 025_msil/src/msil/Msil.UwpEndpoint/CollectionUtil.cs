/*
 * Collection helpers: a range-checked binary search over sorted lists that can return any, the
 * first or the last of several equal items; a wrapper that turns an enumerator factory into an
 * IEnumerable; and stack-style Push, Peek and Pop on the end of a list. Search results come back
 * as BinarySearchResult, whose raw value is either the hit index or the bitwise complement of the
 * insertion point, the same encoding List<T>.BinarySearch uses.
 */
using System;
using System.Collections.Generic;

namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  /// <summary>
  /// Each GetEnumerator call invokes the supplied factory, so every foreach gets whatever
  /// enumerator the factory returns at that moment.
  /// </summary>
  internal class EnumeratorEnumerable : System.Collections.IEnumerable
  {
    public EnumeratorEnumerable(Func<System.Collections.IEnumerator> λGetEnumerator)
    {
      myΛGetEnumerator = λGetEnumerator ?? throw new ArgumentNullException("λGetEnumerator");
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => myΛGetEnumerator();

    private readonly Func<System.Collections.IEnumerator> myΛGetEnumerator;
  }

  internal static class CollectionUtil
  {
    /// <summary>
    /// The list must be sorted by keycomparer within the searched range. A length of -1 means the
    /// whole list and is accepted only with index 0; otherwise index through index+length must lie
    /// inside the list. An empty range returns ~0.
    /// </summary>
    public static BinarySearchResult<TItem> BinarySearch<TItem>(this IList<TItem> list, TItem itemLookFor,
      IComparer<TItem> keycomparer = null, int index = 0, int length = -1,
      OfEqualItems which = OfEqualItems.TakeAny)
    {
      if (list == null)
        throw new ArgumentNullException("list");
      var count = list.Count;
      if (index < 0)
        throw new ArgumentOutOfRangeException("index", index, "The starting index must be nonnegative.");
      if (index > count)
        throw new ArgumentOutOfRangeException("index", index,
          "The starting index must not fall beyond the end of the list.");
      if (length == -1)
      {
        if (index != 0)
          throw new ArgumentOutOfRangeException("length", length,
            "A length equal to -1 means the whole list should be taken. The only valid starting index in this case is zero.");
        length = count;
      }
      else
      {
        if (length < 0)
          throw new ArgumentOutOfRangeException("length", length,
            "The range length must be nonnegative, or -1 for the whole list.");
        if (index + length > count)
          throw new ArgumentOutOfRangeException("length", length, "The range must not fall outside the list.");
      }
      keycomparer = keycomparer ?? Comparer<TItem>.Default;

      var lo = index;
      var hi = (index + length) - 1;
      if (lo > hi)
        return new BinarySearchResult<TItem>(list, ~0);

      switch (which)
      {
        case OfEqualItems.TakeAny:
          while (lo <= hi)
          {
            // The midpoint is taken as lo plus half the span, rather than (lo + hi) / 2, so the
            // sum cannot overflow.
            var i = lo + ((hi - lo) >> 1);
            var order = keycomparer.Compare(list[i], itemLookFor);
            if (order == 0)
              return new BinarySearchResult<TItem>(list, i);
            if (order < 0)
              lo = i + 1;
            else
              hi = i - 1;
          }
          return new BinarySearchResult<TItem>(list, ~lo);
        case OfEqualItems.TakeFirst:
          // Lower-bound search: hi moves onto any item not less than the target, so the loop ends
          // with lo == hi at the first such item in the range, or at the range's last item if
          // every item is smaller. For example, searching [1,3,3,5] for 3: mid 1 sets hi=1, mid 0
          // sets lo=1, and the result is 1.
          while (lo < hi)
          {
            var mid = lo + ((hi - lo) >> 1);
            if (keycomparer.Compare(list[mid], itemLookFor) < 0)
              lo = mid + 1;
            else
              hi = mid;
          }
          var first = keycomparer.Compare(list[lo], itemLookFor);
          if (first == 0)
            return new BinarySearchResult<TItem>(list, lo);
          if (first > 0)
            return new BinarySearchResult<TItem>(list, ~lo);
          // Every item in the range is smaller, so the insertion point is just past lo.
          return new BinarySearchResult<TItem>(list, ~(lo + 1));
        case OfEqualItems.TakeLast:
          while (lo < hi)
          {
            // The midpoint rounds up here; rounding down would leave lo unchanged when hi == lo +
            // 1 and loop forever. For example, searching [1,3,3,5] for 3: mid 2 sets lo=2, mid 3
            // sets hi=2, and the result is 2.
            var mid = lo + ((hi - lo + 1) >> 1);
            if (keycomparer.Compare(list[mid], itemLookFor) > 0)
              hi = mid - 1;
            else
              lo = mid;
          }
          var last = keycomparer.Compare(list[lo], itemLookFor);
          if (last == 0)
            return new BinarySearchResult<TItem>(list, lo);
          if (last > 0)
            return new BinarySearchResult<TItem>(list, ~lo);
          return new BinarySearchResult<TItem>(list, ~(lo + 1));
        default:
          throw new ArgumentOutOfRangeException("which");
      }
    }

    public static BinarySearchResult<TItem> BinarySearchEx<TItem>(this IList<TItem> thіs, TItem item)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      // Uses the default comparer over the whole list and accepts any equal item.
      return thіs.BinarySearch(item);
    }

    /// <summary>
    /// Hidden from IntelliSense but still callable.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public static void ForEach<T>(this IEnumerable<T> collection, Action<T> action)
    {
      foreach (var t in collection)
        action(t);
    }

    /// <summary>
    /// Peek, Pop and Push treat the last element as the top of the stack; Peek and Pop throw on an
    /// empty list.
    /// </summary>
    public static T Peek<T>(this IList<T> list)
    {
      if (list == null)
        throw new ArgumentNullException("list");
      return list.Count > 0
        ? list[list.Count - 1]
        : throw new ArgumentOutOfRangeException("list", "Cannot peek because the stack is empty.");
    }

    public static T Pop<T>(this IList<T> list)
    {
      if (list == null)
        throw new ArgumentNullException("list");
      if (list.Count > 0)
      {
        var item = list[list.Count - 1];
        list.RemoveAt(list.Count - 1);
        return item;
      }

      throw new ArgumentOutOfRangeException("list", "Cannot pop because the stack is empty.");
    }

    public static void Push<T>(this IList<T> list, T item)
    {
      if (list == null)
        throw new ArgumentNullException("list");
      list.Add(item);
    }
  }
}
