// Stand-in for the platform's small helpers (JetBrains.Util): pairs, sorting a list in place, comparing arrays by their
// items, and the attribute that marks thread-safe members.
using System;
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Util
{
  public readonly struct Pair<TFirst, TSecond> : IEquatable<Pair<TFirst, TSecond>>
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

  public static class Pair
  {
    public static Pair<TFirst, TSecond> Of<TFirst, TSecond>(TFirst first, TSecond second) => new Pair<TFirst, TSecond>(first, second);
  }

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
