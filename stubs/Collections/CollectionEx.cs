// Stand-in for JetBrains.Collections.CollectionEx: a hash code made from a collection's items; a tree walk; a dictionary
// entry taken apart into its key and value.
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Collections
{
  public static class CollectionEx
  {
    /// <summary>The root and every node below it, each before its children.</summary>
    public static IEnumerable<T> TraverseTree<T>(this T root, System.Func<T, IEnumerable<T>> children)
    {
      var stack = new Stack<T>(new[] { root });
      while (stack.Count > 0)
      {
        var node = stack.Pop();
        yield return node;
        var below = children(node);
        if (below != null)
          foreach (var child in below.Reverse()) stack.Push(child);
      }
    }

    /// <summary>The nodes below the root (and the root), each before its children; a node where stop holds is not gone into.</summary>
    public static IEnumerable<T> TraverseTree<T>(this T root, System.Func<T, IEnumerable<T>> children, System.Func<T, bool> stop, bool includeRoot) =>
      root.TraverseTree(node => stop != null && stop(node) ? null : children(node)).Skip(includeRoot ? 0 : 1);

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
