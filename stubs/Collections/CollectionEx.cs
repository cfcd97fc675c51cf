// Stand-in for JetBrains.Collections.CollectionEx: a hash code made from a collection's items; its items but nulls.
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Collections
{
  public static class CollectionEx
  {
    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items) where T : class => items.Where(item => item != null);

    public static int ContentHashCode<T>(this IEnumerable<T> items)
    {
      unchecked
      {
        var hash = 0;
        foreach (var item in items) hash = hash * 31 + (item == null ? 0 : item.GetHashCode());
        return hash;
      }
    }
  }
}
