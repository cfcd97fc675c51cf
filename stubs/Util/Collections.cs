// Stand-in for the JetBrains.Util collection helpers the parts call.
using System;
using System.Collections;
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
    public static T[] WhereNotNull<T>(T[] array) where T : class => array.Where(item => item != null).ToArray();
    /// <summary>Whether both are null, or hold equal items in the same order.</summary>
    public static bool Equals<T>(T[] a, T[] b) => a == null ? b == null : b != null && a.SequenceEqual(b);
    public static int GetHashCode<T>(T[] array) => array == null ? 0 : array.Aggregate(17, (hash, item) => hash * 31 + (item?.GetHashCode() ?? 0));
  }

  public static class CollectionUtil
  {
    public static IEnumerable<T> Concat<T>(this IEnumerable<T> items, T item) => Enumerable.Concat(items, new[] { item });

    public static T[] AsArray<T>(this IEnumerable<T> items) => items as T[] ?? items.ToArray();
    public static IList<T> AsIList<T>(this IEnumerable<T> items) => items as IList<T> ?? items.ToList();
    public static T[] ToArray<T>(IEnumerable<T> items) => items.ToArray();
    public static T[] ToArray<T>(this IList<T> items) => Enumerable.ToArray(items);

    public static ulong Sum<T>(this IEnumerable<T> items, Func<T, ulong> selector) => items.Aggregate(0UL, (sum, item) => sum + selector(item));

    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
      foreach (var item in items) action(item);
    }

    /// <summary>The value under the key, or the default value.</summary>
    public static TValue TryGetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) =>
      dictionary.TryGetValue(key, out var value) ? value : default;

    /// <summary>The first key whose value equals the given one, or the default key.</summary>
    public static TKey FindKey<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TValue value) =>
      dictionary.FirstOrDefault(entry => EqualityComparer<TValue>.Default.Equals(entry.Value, value)).Key;

    /// <summary>The same items, in any order.</summary>
    public static bool IsEquivalentTo<T>(this ICollection<T> items, ICollection<T> others) =>
      items.Count == others.Count && items.All(others.Contains) && others.All(items.Contains);

    /// <summary>The same items in the same order.</summary>
    public static bool EqualEnumerables<T>(this IEnumerable<T> items, IEnumerable<T> others) => items.SequenceEqual(others);

    public static TValue GetOrCreateValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
    {
      if (dictionary.TryGetValue(key, out var existing)) return existing;
      dictionary[key] = value;
      return value;
    }

    public static bool AnyItem<T>(this IEnumerable<T> items) => items.Any();

    public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
      foreach (var item in items.ToList()) collection.Remove(item);
    }

    /// <summary>Calls the action for the node and, depth first, for each node below it.</summary>
    public static void Dfs<T>(this T node, Func<T, IEnumerable<T>> children, Action<T> action)
    {
      action(node);
      foreach (var child in children(node)) child.Dfs(children, action);
    }

    public static TimeSpan Milliseconds(this int milliseconds) => TimeSpan.FromMilliseconds(milliseconds);
    public static TimeSpan Seconds(this int seconds) => TimeSpan.FromSeconds(seconds);

    public static TValue GetOrCreateValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> create) =>
      dictionary.TryGetValue(key, out var value) ? value : dictionary[key] = create(key);

    public static TValue GetOrCreateValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> create)
    {
      if (dictionary.TryGetValue(key, out var existing)) return existing;
      return dictionary[key] = create();
    }
  }

  public static class EmptyDictionary<TKey, TValue>
  {
    public static readonly IDictionary<TKey, TValue> Instance = new System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>(new Dictionary<TKey, TValue>());
  }

  public static class EmptyList<T>
  {
    public static readonly IReadOnlyList<T> Instance = EmptyArray<T>.Instance;
    public static readonly IList<T> InstanceList = EmptyArray<T>.Instance;
    public static readonly IEnumerable<T> Enumerable = EmptyArray<T>.Instance;
  }

  public static class EnumerableEx
  {
    public static bool IsEmpty<T>(this IEnumerable<T> items) => !items.Any();
    public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();
    public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> items) => items ?? Enumerable.Empty<T>();
    /// <summary>The items but nulls (every caller imports JetBrains.Util).</summary>
    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items) where T : class => items.Where(item => item != null);
    public static IEnumerable<T?> WhereNotNull<T>(this IEnumerable<T?> items) where T : struct => items.Where(item => item.HasValue);

    /// <summary>The only item, or the default when there are none or several.</summary>
    public static T SingleItem<T>(this IEnumerable<T> items)
    {
      var list = items.Take(2).ToList();
      return list.Count == 1 ? list[0] : default;
    }

    public static ISet<T> AsSet<T>(this IEnumerable<T> items) => items as ISet<T> ?? new HashSet<T>(items);

    public static List<TResult> ToList<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector) => items.Select(selector).ToList();

    /// <summary>Adds the items, and gives the collection.</summary>
    public static TCollection AddRangeFluent<TCollection, T>(this TCollection collection, IEnumerable<T> items) where TCollection : ICollection<T>
    {
      foreach (var item in items) collection.Add(item);
      return collection;
    }
    public static T FirstNotNull<T>(this IEnumerable<T> items) where T : class => items.FirstOrDefault(item => item != null);
    public static T? FirstOrNull<T>(this IEnumerable<T> items, Func<T, bool> predicate) where T : struct
    {
      foreach (var item in items)
        if (predicate(item)) return item;
      return null;
    }


    public static IEnumerable<TResult> SelectNotNull<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector) where TResult : class =>
      items.Select(selector).Where(item => item != null);

    public static IEnumerable<TResult> SelectNotNull<T, TResult>(this IEnumerable<T> items, Func<T, TResult?> selector) where TResult : struct =>
      items.Select(selector).Where(item => item.HasValue).Select(item => item.Value);

    /// <summary>The item with the least key; default when there is none.</summary>
    public static T TakeMin<T>(this IEnumerable<T> items, Func<T, int> key)
    {
      var (min, minKey, found) = (default(T), 0, false);
      foreach (var item in items)
        if (!found || key(item) < minKey) (min, minKey, found) = (item, key(item), true);
      return min;
    }

    public static List<T> AsList<T>(this IEnumerable<T> items) => items as List<T> ?? items.ToList();

    public static T? ToNullable<T>(this T value) where T : struct => value;

    /// <summary>Whether the value is its type's default.</summary>
    public static bool IsDefault<T>(this T value) where T : struct => EqualityComparer<T>.Default.Equals(value, default);

    /// <summary>Adds the item, and removes it when the lifetime ends.</summary>
    public static void Add<T>(this ICollection<T> collection, JetBrains.Lifetimes.Lifetime lifetime, T item)
    {
      collection.Add(item);
      lifetime.OnTermination(() => collection.Remove(item));
    }

    /// <summary>The index of the first item that matches, -1 for none.</summary>
    public static int IndexWhere<T>(this IEnumerable<T> items, Func<T, bool> match)
    {
      var index = 0;
      foreach (var item in items)
      {
        if (match(item)) return index;
        index++;
      }
      return -1;
    }

    /// <summary>The greatest value the selector gives, the default for no items.</summary>
    public static TResult MaxSafe<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector) =>
      items.Select(selector).DefaultIfEmpty().Max();

    public static IReadOnlyList<T> ToIReadOnlyList<T>(this IEnumerable<T> items) => items.ToList();

    /// <summary>Runs the action on the value and gives the value.</summary>
    public static T Set<T>(this T value, Action<T> action)
    {
      action(value);
      return value;
    }

    /// <summary>The nodes and every node below them, each before its children.</summary>
    public static IEnumerable<T> Traverse<T>(this IEnumerable<T> nodes, Func<T, IEnumerable<T>> children) =>
      nodes.SelectMany(node => JetBrains.Collections.CollectionEx.TraverseTree(node, children));

    public static ICollection<T> AsCollection<T>(this IEnumerable<T> items) => items as ICollection<T> ?? items.ToList();

    /// <summary>The items in lists of the limit's length (the last one shorter).</summary>
    public static List<List<T>> SplitByLimit<T>(this IEnumerable<T> items, int limit) =>
      items.Select((item, index) => (item, index)).GroupBy(pair => pair.index / limit, pair => pair.item).Select(group => group.ToList()).ToList();

    /// <summary>Whether the two hold the same items, in whatever order.</summary>
    public static bool IsEquivalentTo<T>(this IEnumerable<T> items, IEnumerable<T> others) => new HashSet<T>(items).SetEquals(others);

    public static IOrderedEnumerable<T> OrderBy<T>(this IEnumerable<T> items) => items.OrderBy(item => item);

    public static TValue GetValueSafe<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) =>
      dictionary.TryGetValue(key, out var value) ? value : default;

    /// <summary>Adds the entry, and removes it when the lifetime ends.</summary>
    public static void Add<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, JetBrains.Lifetimes.Lifetime lifetime, TKey key, TValue value)
    {
      dictionary.Add(key, value);
      lifetime.OnTermination(() => dictionary.Remove(key));
    }

    public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
      foreach (var item in items) collection.Add(item);
    }

    /// <summary>The first item of each key.</summary>
    public static IEnumerable<T> Distinct<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key)
    {
      var seen = new HashSet<TKey>();
      return items.Where(item => seen.Add(key(item)));
    }

    public static int IndexOf<T>(this IReadOnlyList<T> list, T item)
    {
      for (var i = 0; i < list.Count; i++)
        if (EqualityComparer<T>.Default.Equals(list[i], item)) return i;
      return -1;
    }
  }

  /// <summary>A key maps to a set of values.</summary>
  public static class EnumerableExJet
  {
    public static JetHashSet<T> ToJetHashSet<T>(this IEnumerable<T> items) => new JetHashSet<T>(items);
    public static JetHashSet<TKey> ToJetHashSet<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key) => new JetHashSet<TKey>(items.Select(key));
  }

  public static class EmptyAction<T>
  {
    public static readonly Action<T> Instance = _ => { };
  }

  public class OneToSetMap<TKey, TValue> : IEnumerable<KeyValuePair<TKey, ICollection<TValue>>>
  {
    private readonly Dictionary<TKey, HashSet<TValue>> myMap;

    public OneToSetMap() : this(EqualityComparer<TKey>.Default) { }
    public OneToSetMap(IEqualityComparer<TKey> comparer) { myMap = new Dictionary<TKey, HashSet<TValue>>(comparer); }

    public ICollection<TValue> this[TKey key] => myMap.TryGetValue(key, out var values) ? values : (ICollection<TValue>)new TValue[0];

    public void Add(TKey key, TValue value)
    {
      if (!myMap.TryGetValue(key, out var values)) myMap[key] = values = new HashSet<TValue>();
      values.Add(value);
    }

    public bool ContainsKey(TKey key) => myMap.ContainsKey(key);
    public bool ContainsPair(TKey key, TValue value) => myMap.TryGetValue(key, out var values) && values.Contains(value);
    public void Clear() => myMap.Clear();
    public ICollection<TKey> Keys => myMap.Keys;
    public int Count => myMap.Count;
    public ICollection<TValue> Values => myMap.Values.SelectMany(values => values).ToList();

    /// <returns>whether a value was not there yet</returns>
    public bool AddRange(TKey key, IEnumerable<TValue> values)
    {
      if (!myMap.TryGetValue(key, out var set)) myMap[key] = set = new HashSet<TValue>();
      var added = false;
      foreach (var value in values) added |= set.Add(value);
      return added;
    }
    public void RemoveKey(TKey key) => myMap.Remove(key);

    public void Remove(TKey key, TValue value)
    {
      if (myMap.TryGetValue(key, out var values) && values.Remove(value) && values.Count == 0) myMap.Remove(key);
    }

    public IEnumerator<KeyValuePair<TKey, ICollection<TValue>>> GetEnumerator() =>
      myMap.Select(pair => new KeyValuePair<TKey, ICollection<TValue>>(pair.Key, pair.Value)).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }

  /// <summary>Keys are held weakly: an entry goes away with its key.</summary>
  public class WeakToStrongDictionary<TKey, TValue> where TKey : class
  {
    private readonly ConditionalWeakTable<TKey, Box> myTable = new ConditionalWeakTable<TKey, Box>();

    public bool TryGetValue(TKey key, out TValue value)
    {
      var found = myTable.TryGetValue(key, out var box);
      value = found ? box.Value : default;
      return found;
    }

    public TValue this[TKey key]
    {
      set
      {
        myTable.Remove(key);
        myTable.Add(key, new Box { Value = value });
      }
    }

    private sealed class Box
    {
      public TValue Value;
    }

    public bool Remove(TKey key) => myTable.Remove(key);
  }

  /// <summary>Where a target is, or would be, in a list sorted by a key.</summary>
  public readonly struct BinarySearchResult
  {
    private readonly int myNotAbove, myNotBelow;

    public BinarySearchResult(int notAbove, int notBelow)
    {
      myNotAbove = notAbove;
      myNotBelow = notBelow;
    }

    /// <summary>The last index whose key is not above the target, or -1.</summary>
    public int NearestIndexNotAboveTargetOrMinus1 => myNotAbove;
    /// <summary>The last index whose key is not above the target, or 0.</summary>
    public int NearestIndexNotAboveTargetOrFirst => Math.Max(myNotAbove, 0);
    /// <summary>The first index whose key is not below the target, or the count.</summary>
    public int NearestIndexNotBelowTargetOrCount => myNotBelow;
  }

  /// <summary>Where a target is, or would be, in a list: the items around it.</summary>
  public readonly struct BinarySearchResult<T>
  {
    public BinarySearchResult(int notAbove, int notBelow)
    {
      NearestIndexNotAboveTargetOrMinus1 = notAbove;
      NearestIndexNotBelowTargetOrCount = notBelow;
    }

    public int NearestIndexNotAboveTargetOrMinus1 { get; }
    public int NearestIndexNotBelowTargetOrCount { get; }
  }

  public static class BinarySearchListEx
  {
    /// <summary>Searches a list sorted for the comparer, which tells how an item compares with the target (below 0: the
    /// item comes before it).</summary>
    public static BinarySearchResult<T> BinarySearchEx<T>(this IList<T> list, Func<T, int> compareWithTarget)
    {
      int FirstIndex(Func<int, bool> isAtOrAfter)
      {
        int low = 0, high = list.Count;
        while (low < high)
        {
          var middle = (low + high) / 2;
          if (isAtOrAfter(compareWithTarget(list[middle]))) high = middle;
          else low = middle + 1;
        }
        return low;
      }

      return new BinarySearchResult<T>(FirstIndex(comparison => comparison > 0) - 1, FirstIndex(comparison => comparison >= 0));
    }
  }

  public static class BinarySearchUtil
  {
    /// <summary>The index of the item the comparer gives 0 for, or -(where it would go + 1); the comparer tells how the
    /// target compares with an item of the list (below 0: the target goes after it).</summary>
    public static int BinarySearch<T>(IList<T> list, Func<T, int> comparer)
    {
      int low = 0, high = list.Count - 1;
      while (low <= high)
      {
        var middle = (low + high) / 2;
        var comparison = comparer(list[middle]);
        if (comparison == 0) return middle;
        if (comparison > 0) low = middle + 1;
        else high = middle - 1;
      }
      return -(low + 1);
    }
  }

  public static class BinarySearchEx
  {
    public static BinarySearchResult BinarySearch<T, TKey>(this IList<T> list, TKey target, Func<T, TKey> key) where TKey : IComparable<TKey>
    {
      int FirstIndex(Func<int, bool> isAfter)
      {
        int low = 0, high = list.Count;
        while (low < high)
        {
          var middle = (low + high) / 2;
          if (isAfter(key(list[middle]).CompareTo(target))) high = middle;
          else low = middle + 1;
        }
        return low;
      }

      return new BinarySearchResult(FirstIndex(comparison => comparison > 0) - 1, FirstIndex(comparison => comparison >= 0));
    }
  }

  /// <summary>A list equal to another of equal items in the same order.</summary>
  public class EquatableList<T> : List<T>, IEquatable<EquatableList<T>>
  {
    public EquatableList(IEnumerable<T> items) : base(items) { }

    public bool Equals(EquatableList<T> other) => other != null && this.SequenceEqual(other);
    public override bool Equals(object obj) => Equals(obj as EquatableList<T>);
    public override int GetHashCode() => this.Aggregate(17, (hash, item) => hash * 31 + (item?.GetHashCode() ?? 0));
  }

  public struct Pair<TFirst, TSecond> : IEquatable<Pair<TFirst, TSecond>>
  {
    public Pair(TFirst first, TSecond second)
    {
      First = first;
      Second = second;
    }

    public TFirst First { get; }
    public TSecond Second { get; }

    public void Deconstruct(out TFirst first, out TSecond second)
    {
      first = First;
      second = Second;
    }

    public bool Equals(Pair<TFirst, TSecond> other) =>
      EqualityComparer<TFirst>.Default.Equals(First, other.First) && EqualityComparer<TSecond>.Default.Equals(Second, other.Second);
    public override bool Equals(object obj) => obj is Pair<TFirst, TSecond> other && Equals(other);
    public override int GetHashCode() => (EqualityComparer<TFirst>.Default.GetHashCode(First) * 397) ^ EqualityComparer<TSecond>.Default.GetHashCode(Second);
    public override string ToString() => "(" + First + ", " + Second + ")";
  }

  /// <summary>Keys, each with a list of values, in the order the keys came.</summary>
  public class OneToListMap<TKey, TValue> : IEnumerable<KeyValuePair<TKey, IList<TValue>>>
  {
    private readonly List<KeyValuePair<TKey, IList<TValue>>> myItems = new List<KeyValuePair<TKey, IList<TValue>>>();

    private IList<TValue> Find(TKey key) => myItems.FirstOrDefault(item => EqualityComparer<TKey>.Default.Equals(item.Key, key)).Value;

    public void Add(TKey key, TValue value) => AddValueRange(key, new[] { value });
    public void AddValue(TKey key, TValue value) => Add(key, value);

    public void AddValueRange(TKey key, IEnumerable<TValue> values)
    {
      var list = Find(key);
      if (list == null) myItems.Add(new KeyValuePair<TKey, IList<TValue>>(key, list = new List<TValue>()));
      foreach (var value in values) list.Add(value);
    }

    public IList<TValue> this[TKey key] => Find(key) ?? new List<TValue>();

    public void RemoveKey(TKey key) => myItems.RemoveAll(item => EqualityComparer<TKey>.Default.Equals(item.Key, key));

    public IEnumerable<TKey> Keys => myItems.Select(item => item.Key);
    public IEnumerable<TValue> Values => myItems.SelectMany(item => item.Value);

    public IEnumerator<KeyValuePair<TKey, IList<TValue>>> GetEnumerator() => myItems.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public static class Pair
  {
    public static Pair<TFirst, TSecond> Of<TFirst, TSecond>(TFirst first, TSecond second) => new Pair<TFirst, TSecond>(first, second);
  }
}

namespace JetBrains
{
  using System.Collections.Generic;

  /// <summary>A hash set. In the namespace that holds the parts', as their files find it whether they import JetBrains.Util,
  /// JetBrains.Common.Util, both or neither.</summary>
  public class JetHashSet<T> : HashSet<T>
  {
    public static readonly JetHashSet<T> Empty = new JetHashSet<T>();

    public JetHashSet() { }
    public JetHashSet(IEnumerable<T> items) : base(items) { }
    public JetHashSet(IEqualityComparer<T> comparer) : base(comparer) { }
  }

  public static class EnumEx
  {
    public static T[] GetValues<T>() where T : struct, Enum => (T[]) Enum.GetValues(typeof(T));
  }
}
